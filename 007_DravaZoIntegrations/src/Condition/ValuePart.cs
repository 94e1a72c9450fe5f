/*
 * Defines value parts and three static helpers that fold a list of them into one string by runtime
 * value, by signature or by serialized text, always in list order and with no separator. A null
 * list gives null from the two combine helpers and writes nothing from the serialize helper. An
 * empty list gives an empty string.
 */
using System.Collections.Generic;
using System.Text;

namespace DravaZo.Integrations.Condition
{
    public interface IValuePart
    {
        string GetRuntimeValue(IValueSourceProvider sourceProvider);
        string GetSignature(IValueSourceProvider sourceProvider);
        void SerializeToString(StringBuilder sb);
        IValuePart Clone();
        void UpdateBindingPaths(Binding binding, string oldPath);
    }

    public abstract class ValuePart : IValuePart
    {
        public abstract string GetRuntimeValue(IValueSourceProvider sourceProvider);

        public abstract string GetSignature(IValueSourceProvider sourceProvider);

        public static string CombinePartsRuntimeValuesToString(List<IValuePart> parts, IValueSourceProvider sourceProvider)
        {
            if (parts == null)
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();

            // Two parts with runtime values "x" and "12" combine to "x12"; a part that returns
            // null adds nothing, since StringBuilder ignores a null string.
            foreach (IValuePart part in parts)
            {
                sb.Append(part.GetRuntimeValue(sourceProvider));
            }

            return sb.ToString();
        }

        public static string CombinePartsSignaturesToString(List<IValuePart> parts, IValueSourceProvider sourceProvider)
        {
            if (parts == null)
            {
                return null;
            }

            StringBuilder sb = new StringBuilder();

            foreach (IValuePart part in parts)
            {
                sb.Append(part.GetSignature(sourceProvider));
            }

            return sb.ToString();
        }

        public abstract void SerializeToString(StringBuilder sb);

        public static void SerializeToString(List<IValuePart> parts, StringBuilder sb)
        {
            if (parts == null)
            {
                return;
            }

            foreach (IValuePart part in parts)
            {
                part.SerializeToString(sb);
            }
        }

        /// <summary>
        /// MemberwiseClone is shallow, so fields of reference type end up shared by the copy and
        /// the source object. The method is not virtual, so subclasses cannot change this
        /// behaviour.
        /// </summary>
        public IValuePart Clone()
        {
            return (IValuePart)MemberwiseClone();
        }

        public abstract void UpdateBindingPaths(Binding binding, string oldPath);
    }
}
