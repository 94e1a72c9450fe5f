/*
 * Represents a condition operand whose value comes from a message binding rather than a literal.
 * It round-trips through the text form Binding[name][source]:path, where the source part is
 * optional: SerializeToString writes that form, and the string constructor parses the text that
 * follows the leading "Binding[". At runtime the value comes from an IValueSourceProvider, and
 * UpdateBindingPaths retargets the operand when a binding's path changes.
 */
using System;
using System.Linq;
using System.Text;

namespace DravaZo.Integrations.Condition
{
    public class BindingValuePart : ValuePart, IBindingValuePart
    {
        /// <summary>
        /// From a binding field!
        /// </summary>
        /// <param name="value"></param>
        public BindingValuePart(MessageParsers.StructureField value)
        {
            this.Name = value.Name;
            this.Path = value.StructurePath;
        }

        public BindingValuePart(string name, string path)
        {
            this.Name = name;
            this.Path = path;
        }

        /// <summary>
        /// E.g. "Pid][Src]:PID.5" gives Name "Pid", Source "Src" and Path "PID.5"; with no ']' the
        /// whole string becomes Name and Path is empty.
        /// </summary>
        public BindingValuePart(string serializedString)
        {
            int pos = serializedString.IndexOf(']');
            if (pos < 0)
            {
                Name = serializedString;
                Path = string.Empty;
            }
            else
            {
                Name = serializedString.Substring(0, pos); // binding.name is token before ]
                string bindingRest = serializedString.Substring(pos + 1);
                if (bindingRest.StartsWith("[", StringComparison.Ordinal))
                {
                    // binding Source
                    int valLen = bindingRest.IndexOf(']');
                    // Without a closing ']' the bracketed text is not taken as a source and stays
                    // at the start of Path.
                    if (valLen > 0)
                    {
                        this.Source = bindingRest.Substring(1, valLen - 1);
                        bindingRest = bindingRest.Substring(valLen + 1);
                    }
                }
                if (bindingRest.StartsWith(":", StringComparison.Ordinal))
                {
                    bindingRest = bindingRest.Substring(1);
                }
                Path = bindingRest;
            }
        }

        public string Name { get; set; }

        public string Path { get; set; }

        public string Source { get; set; }

        public override string GetRuntimeValue(IValueSourceProvider sourceProvider)
        {
            return sourceProvider.GetBindingValue(this);
        }

        public override string GetSignature(IValueSourceProvider sourceProvider)
        {
            // The signature leaves out Name, so two bindings with the same source and path give
            // the same signature.
            return "Binding:" + (string.IsNullOrEmpty(Source) ? "" : "(" + Source + ")") + this.Path;
        }

        public override void SerializeToString(StringBuilder sb)
        {
            sb.Append("Binding[");
            sb.Append(Name);
            sb.Append("]");
            if (!string.IsNullOrEmpty(Source))
            {
                sb.AppendFormat("[{0}]", this.Source);
            }
            sb.Append(":");
            sb.Append(Path);
        }

        /// <summary>
        /// Matches on path alone, ignoring case, then also takes the name and source from the new
        /// binding.
        /// </summary>
        public override void UpdateBindingPaths(Binding binding, string oldPath)
        {
            if (this.Path.Equals(oldPath, StringComparison.OrdinalIgnoreCase))
            {
                this.Path = binding.Path;
                this.Name = binding.Name;
                this.Source = binding.Source;
            }
        }
    }
}
