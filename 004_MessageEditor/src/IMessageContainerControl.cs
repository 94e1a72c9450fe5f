using System;
using System.Threading.Tasks;

namespace MessageEditor
{
    /// <summary>
    /// Control interface used to identify Controls that can display IMessageContainers
    /// </summary>
    public interface IMessageContainerControl
    {
        /// <summary>
        /// The <see cref="IMessageContainer"/> being hosted by the implementing Control
        /// </summary>
        IMessageContainer MessageContainer { get; set; }

        /// <summary>
        /// Sets content of the implementing Control to match the parsed content of the given Message
        /// </summary>
        /// <param name="message">The <see cref="IMessage"/> to take data from to fill in the content of the implementing Control</param>
        Task SetMessageFromMessageContainer(IMessage message);

        /// <summary>
        /// Gets a new <see cref="IMessage"/> containing the parsed content of the implementing Control
        /// </summary>
        /// <returns>A <see cref="IMessage"/> containing the parsed content of the implementing Control</returns>
        IMessage GetMessageFromMessageContainer();

        /// <summary>
        /// Stable identity for the concrete Control instance.
        /// </summary>
        Guid ControlId { get; }

        /// <summary>
        /// Optional: replace the backing text buffer as an atomic document action.
        /// Return true if handled; false if this control does not support atomic replacement.
        /// </summary>
        /// <param name="text">The replacement text.</param>
        Task<bool> TryReplaceDocumentTextAsAtomicActionAsync(string text)
        {
            // Default interface implementation, so existing controls compile unchanged and report
            // no support; callers must handle false, for example by setting the text another way.
            return Task.FromResult(false);
        }

        /// <summary>
        /// Optional: like <see cref="TryReplaceDocumentTextAsAtomicActionAsync(string)"/> but allows the caller
        /// to provide a mapping for a preserved logical cursor position (Line/Offset as integers 0-based).
        /// The mapper receives a tuple (logicalLine, logicalOffset) and returns the text/absolute overlay
        /// position as (line, column) zero-based integers. Implementations that do not support mapping may ignore
        /// the mapper and simply attempt the atomic replacement.
        /// </summary>
        Task<bool> TryReplaceDocumentTextAsAtomicActionAsync(string text, Func<(int Line, int Offset), (int Line, int Column)> mapPosition)
        {
            // Falls back to the plain overload, so a control that overrides only that one still
            // does the replacement and the cursor mapper is dropped. Overriding this overload
            // alone leaves the single-argument call returning false.
            return TryReplaceDocumentTextAsAtomicActionAsync(text);
        }
    }
}
