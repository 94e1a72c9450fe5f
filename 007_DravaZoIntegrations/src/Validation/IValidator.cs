/*
 * A validator with an id, a type and a Not flag that evaluates a structure field into
 * ValidatorResult entries. It can also describe, clone and serialize itself, and rebuild itself
 * from a string.
 */
using DravaZo.Integrations.Condition;
using System.Collections.Generic;
using System.ComponentModel;

namespace DravaZo.Integrations.Validation
{
    public interface IValidator
    {
        string Id { get; set; }

        ValidationTypes Type { get; }

        /// <summary>
        /// DefaultValue attributes set nothing; false and null are already the defaults for these
        /// types.
        /// </summary>
        [DefaultValue(false)]
        bool Not { get; set; }

        [DefaultValue((string)null)]
        string InterfaceConditionGroup { get; set; }

        string GetSignature(IValueSourceProvider sourceProvider);
        string GetDescription(IValueSourceProvider sourceProvider);
        IValidator Clone();
        List<ValidatorResult> Evaluate(IStructureField field, IValueSourceProvider sourceProvider);
        void UpdateBindingPaths(Binding binding, string oldPath);
        string SerializeToString();
        IValidator DeserializeFromString(string serializedString);
    }
}
