/*
 * Recognises and splits a Binding expression. TryParse checks only the "${" prefix and the
 * "Binding" keyword followed by ':' or '[', then hands the body to Parse. Parse walks the body
 * left to right: bracket selectors after the keyword, then the ':' that opens the path, then the
 * first ':' outside brackets that opens the formatter text. Each check records its error with ??=,
 * so the first problem found is the one reported, while later steps still fill in whatever parts
 * they can read.
 */
namespace DravaZo.WorkflowExpressions
{
    /// <summary>
    /// Reads "${Binding[source][role]:path:formatter}". The source is an activity id (omitted: the
    /// receiver root); the role is Received, Sent or Response, and stands alone in the first
    /// selector when no source is written. The path ends at the first ':' outside brackets; the
    /// rest is the formatter chain.
    /// </summary>
    public static class BindingExpressionParser
    {
        private const string Keyword = "Binding";

        /// <summary>
        /// False when the text is no Binding expression: "${", then "Binding" followed by ':' or
        /// '[' (case-insensitive). True otherwise, even when malformed (see IsValid and ParseError).
        /// </summary>
        public static bool TryParse(string expressionText, out BindingExpression expression)
        {
            expression = null;
            if (expressionText == null || !expressionText.StartsWith("${", StringComparison.Ordinal))
            {
                return false;
            }

            // A text without the final '}' is still parsed; Parse turns that into the "missing
            // closing brace" error.
            bool closed = expressionText.Length > 2 && expressionText.EndsWith("}", StringComparison.Ordinal);
            // For example, "${Binding:PID-3}" gives the body "Binding:PID-3"; without the brace
            // the body runs to the end of the text.
            string body = expressionText.Substring(2, expressionText.Length - (closed ? 3 : 2));
            string trimmed = body.TrimStart();
            // Trimming is only for this check: the body passed on keeps its leading spaces, and
            // the keyword needs at least one character after it, so "${Binding}" returns false.
            if (trimmed.Length <= Keyword.Length ||
                !trimmed.StartsWith(Keyword, StringComparison.OrdinalIgnoreCase) ||
                trimmed[Keyword.Length] is not (':' or '['))
            {
                return false;
            }

            expression = Parse(body, closed);
            return true;
        }

        /// <summary>
        /// Parses a body already known to start with "Binding" followed by ':' or '['.
        /// </summary>
        internal static BindingExpression Parse(string body, bool closed)
        {
            string error = closed ? null : "missing closing brace";
            // This starts just past the keyword after any leading spaces; for the body "
            // Binding[Sent]:x" it is 2 + 7 = 9, the '['.
            int index = body.Length - body.TrimStart().Length + Keyword.Length;

            var selectors = new List<string>();
            // The loop only runs while no error is set, so an unclosed text reads no selectors,
            // and its path colon is then looked for straight after the keyword.
            while (error == null && index < body.Length && body[index] == '[')
            {
                // A selector ends at the first ']', so it can't hold brackets; its content is
                // trimmed, so "[ Sent ]" gives "Sent".
                int close = body.IndexOf(']', index + 1);
                if (close < 0)
                {
                    error = "unclosed '[' selector";
                    break;
                }

                selectors.Add(body.Substring(index + 1, close - index - 1).Trim());
                index = close + 1;
            }

            Guid? sourceActivityId = null;
            var role = BindingMessageRole.Auto;
            string roleText = null;
            // With three or more selectors, neither a source nor a role is taken from any of them.
            if (selectors.Count > 2)
            {
                error ??= "more than two selectors";
            }
            else if (selectors.Count > 0)
            {
                // A lone selector is a source when it parses as a Guid and a role otherwise; with
                // two selectors, the first must be a Guid and the second is the role.
                if (Guid.TryParse(selectors[0], out Guid source))
                {
                    sourceActivityId = source;
                    roleText = selectors.Count == 2 ? selectors[1] : null;
                }
                else if (selectors.Count == 2)
                {
                    error ??= $"'{selectors[0]}' is not a source activity id";
                }
                else
                {
                    roleText = selectors[0];
                }
            }

            if (roleText != null)
            {
                // Role names match case-insensitively. Anything else, including an empty "[]",
                // becomes Unknown, is still returned as the role with HasExplicitRole true, and
                // sets an error worded by whether a source was read.
                role = roleText.ToLowerInvariant() switch
                {
                    "received" => BindingMessageRole.Received,
                    "sent" => BindingMessageRole.Sent,
                    "response" => BindingMessageRole.Response,
                    _ => BindingMessageRole.Unknown
                };
                if (role == BindingMessageRole.Unknown)
                {
                    error ??= sourceActivityId.HasValue
                        ? $"unknown role '{roleText}'"
                        : $"'{roleText}' is neither a source activity id nor a message role";
                }
            }

            // The path's own brackets (repeat indexes, predicates) may hold ':'.
            int pathColon = index < body.Length && body[index] == ':' ? index : -1;
            int formatterColon = -1;
            int depth = 0;
            // The path colon must follow the last selector directly. The scan counts bracket depth
            // so that a ':' inside the path's brackets stays in the path, and it ignores a ']' at
            // depth 0. For example, "Binding:PID-3[1:2]:upper" gives the path "PID-3[1:2]" and the
            // formatter "upper".
            for (int i = pathColon + 1; pathColon >= 0 && i < body.Length && formatterColon < 0; i++)
            {
                if (body[i] == '[')
                {
                    depth++;
                }
                else if (body[i] == ']' && depth > 0)
                {
                    depth--;
                }
                else if (body[i] == ':' && depth == 0)
                {
                    formatterColon = i;
                }
            }

            // Head keeps any leading spaces and the selectors as written. Without a path colon,
            // Head is the whole body and the path is empty.
            string head = pathColon >= 0 ? body.Substring(0, pathColon) : body;
            int pathEnd = formatterColon >= 0 ? formatterColon : body.Length;
            string rawPath = pathColon >= 0 ? body.Substring(pathColon + 1, pathEnd - pathColon - 1) : string.Empty;
            // Everything after the first formatter colon stays together, so "a:b" is kept as one
            // chain.
            string formatterText = formatterColon >= 0 ? body.Substring(formatterColon + 1) : string.Empty;

            // These checks run last, so a brace or selector error that is already set takes
            // precedence over them.
            if (pathColon < 0)
            {
                error ??= "missing ':' before the path";
            }
            else if (rawPath.Trim().Length == 0)
            {
                error ??= "missing path";
            }
            else if (formatterColon >= 0 && formatterText.Trim().Length == 0)
            {
                error ??= "empty formatter";
            }

            return new BindingExpression(
                body,
                head,
                rawPath,
                sourceActivityId,
                role,
                roleText != null,
                formatterColon >= 0,
                formatterText,
                error);
        }
    }
}
