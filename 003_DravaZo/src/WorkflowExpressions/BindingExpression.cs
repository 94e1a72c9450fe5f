namespace DravaZo.WorkflowExpressions
{
    /// <summary>
    /// One parsed "${Binding[source][role]:path:formatter}" expression. A malformed one keeps what
    /// could be read, with IsValid false and ParseError saying why.
    /// </summary>
    public sealed class BindingExpression
    {
        internal BindingExpression(
            string rawBody,
            string head,
            string rawPath,
            Guid? sourceActivityId,
            BindingMessageRole role,
            bool hasExplicitRole,
            bool hasFormatter,
            string formatterText,
            string parseError)
        {
            RawBody = rawBody;
            Head = head;
            RawPath = rawPath;
            SourceActivityId = sourceActivityId;
            Role = role;
            HasExplicitRole = hasExplicitRole;
            HasFormatter = hasFormatter;
            FormatterText = formatterText;
            ParseError = parseError;
        }

        /// <summary>
        /// The text between "${" and "}", as written.
        /// </summary>
        public string RawBody { get; }

        /// <summary>
        /// "Binding" with its selectors: the body before the ':' that starts the path.
        /// </summary>
        private string Head { get; }

        private string RawPath { get; }

        public string Path => RawPath.Trim();

        /// <summary>
        /// Null when no source is written, which means the receiver root.
        /// </summary>
        public Guid? SourceActivityId { get; }

        public BindingMessageRole Role { get; }

        public bool HasExplicitRole { get; }

        public bool HasFormatter { get; }

        /// <summary>
        /// Everything after the formatter ':' as written (one formatter or a ':' chain), so it is
        /// always the tail of RawBody.
        /// </summary>
        public string FormatterText { get; }

        public string ParseError { get; }

        public bool IsValid => ParseError == null;

        public BindingExpression WithFormatter(string formatter) =>
            BindingExpressionParser.Parse(Head + ":" + RawPath + ":" + formatter, closed: true);

        public BindingExpression WithoutFormatter() =>
            BindingExpressionParser.Parse(Head + ":" + RawPath, closed: true);

        public string ToExpression() => "${" + RawBody + "}";
    }
}
