using DravaZo.BaseTypes;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace DravaZo.MessageParsers
{
    /// <summary>
    /// Provides lightweight validation for structure-designer message paths.
    /// </summary>
    public static class WorkflowDesignerMessagePathValidation
    {
        /// <summary>
        /// Gets a validation message for a path, or an empty string when the path is valid.
        /// </summary>
        /// <param name="path">The path to validate.</param>
        /// <param name="messageType">The source message type.</param>
        /// <param name="fieldLabel">The user-facing field label.</param>
        /// <returns>A validation message, or an empty string when valid.</returns>
        public static string GetValidationMessage(string path, int messageType, string fieldLabel = "Source path")
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return fieldLabel + " is required.";
            }

            // The integer is cast without a range check, so an undefined value falls to the
            // default case and passes.
            MessageTypes resolvedMessageType = (MessageTypes)messageType;
            switch (resolvedMessageType)
            {
                case MessageTypes.HL7V2:
                    // Both an invalid result and a parse exception give the same hint.
                    try
                    {
                        return new PathSplitter(path, true).IsValid ? string.Empty : "HL7 paths look like MSH-9.2.1.";
                    }
                    catch
                    {
                        return "HL7 paths look like MSH-9.2.1.";
                    }

                case MessageTypes.CSV:
                    // Only the surrounding brackets are checked, not what is inside.
                    return path.StartsWith("[", StringComparison.Ordinal) && path.EndsWith("]", StringComparison.Ordinal)
                        ? string.Empty
                        : "CSV paths look like [1].";

                case MessageTypes.XML:
                    // Backslashes, or a segment-like prefix such as PID-3, mark a path as not an
                    // XML path.
                    return path.Contains("\\") || LooksLikeHl7MessagePath(path)
                        ? "XML paths look like rootnode/node[1]."
                        : string.Empty;

                case MessageTypes.JSON:
                case MessageTypes.FHIR:
                    return path.Contains("\\") || LooksLikeHl7MessagePath(path)
                        ? "JSON paths look like rootnode/node[1]."
                        : string.Empty;

                default:
                    return string.Empty;
            }
        }

        private static bool LooksLikeHl7MessagePath(string path)
        {
            // Matches a letter, one to seven letters or digits, a hyphen and a digit at the start,
            // ignoring case.
            return Regex.IsMatch(path.Trim(), @"^[A-Z][A-Z0-9]{1,7}-\d", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
