/*
 * Exception for an uploaded HL7 document session that the server no longer has; IsExpired tells
 * expiry apart from other loss and picks the message.
 */
namespace DravaZoWeb.Services;

public sealed class DravaZoServerDocumentUnavailableException : Exception
{
    public DravaZoServerDocumentUnavailableException(bool isExpired)
        : base(isExpired
            ? "The uploaded HL7 document session expired on the server."
            : "The uploaded HL7 document session is no longer available on the server.")
    {
        IsExpired = isExpired;
    }

    public bool IsExpired { get; }
}
