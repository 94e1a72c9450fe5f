/*
 * Holds a scoped text span for highlighting, where an empty span is marked by a Start of -1 and a
 * Length of 0.
 */
namespace MessageEditor
{
    public sealed class MessageHighlightRange
    {
        public string ScopeId { get; set; } = string.Empty;
        public int Start { get; set; } = -1;
        public int Length { get; set; }

        /// <summary>
        /// True only when the scope is not blank, Start is zero or more and Length is positive, so
        /// Empty() always yields false.
        /// </summary>
        public bool HasRange => !string.IsNullOrWhiteSpace(ScopeId) && Start >= 0 && Length > 0;

        public static MessageHighlightRange Empty(string scopeId = "")
        {
            return new MessageHighlightRange
            {
                ScopeId = scopeId ?? string.Empty,
                Start = -1,
                Length = 0
            };
        }
    }
}
