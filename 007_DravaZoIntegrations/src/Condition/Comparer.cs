using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DravaZo.Integrations.Condition
{
    /// <summary>
    /// Base class representation of data with other data.
    /// </summary>
    public abstract class Comparer
    {
        /// <summary>
        /// Gets the value this is comparing to with any runtime binding values injected as needed.
        /// </summary>
        public abstract string GetToRuntimeValue(IValueSourceProvider sourceProvider);

        /// <summary>
        /// Gets the value this is comparing to with any signature binding values injected as needed.
        /// </summary>
        public abstract string GetToSignature(IValueSourceProvider sourceProvider);

        /// <summary>
        /// Gets the description for UIs.
        /// By default this will return the value to the with bindings resolved into strings.
        /// </summary>
        public abstract string GetDescription(IValueSourceProvider sourceProvider);

        /// <summary>
        /// Gets the comparison operation type as an integer for signatures
        /// (This is needed because each comparer may have different operations).
        /// </summary>
        public abstract int GetOperator();

        /// <summary>
        /// Gets a description of the type of comparison such as "Equals" for UIs.
        /// </summary>
        public abstract string GetOperatorDescription();

        /// <summary>
        /// Serializes to string.
        /// </summary>
        public abstract void SerializeToString(StringBuilder sb);

        /// <summary>
        /// To be called when there are changes to the bidning paths in a validator/
        /// </summary>
        internal abstract void UpdateBindingPaths(Binding binding, string oldPath);

        /// <summary>
        /// Creates a clone of the comparer.
        /// </summary>
        public virtual Comparer Clone()
        {
            // A shallow copy; subclasses that hold value part lists should deep copy them with
            // CloneValueParts.
            return (Comparer)MemberwiseClone();
        }

        protected static List<IValuePart> CloneValueParts(List<IValuePart> parts)
        {
            // Null parts and null clones are dropped, and a null list becomes an empty one, so
            // callers never get null.
            return parts?.Select(part => part?.Clone()).Where(part => part != null).ToList()
                ?? new List<IValuePart>();
        }
    }
}
