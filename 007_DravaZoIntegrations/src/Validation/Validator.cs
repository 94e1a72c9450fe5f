using DravaZo.BaseTypes;
using DravaZo.Integrations.Condition;
using System;
using System.Collections.Generic;

namespace DravaZo.Integrations.Validation
{
    /// <summary>
    /// Base for all validators; a new Id is made per instance and is not written to JSON, so it
    /// changes after each load.
    /// </summary>
    public abstract class Validator : IValidator
    {
        /// <summary>
        /// Gets the type of validator.
        /// </summary>
        public abstract ValidationTypes Type { get; }

        /// <summary>
        /// The ID of the validator.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Gets or sets the value indicating that the validator should be true if there is no value or not.
        /// ex. if true then not(VALUE) or !(VALUE).
        /// </summary>
        [System.ComponentModel.DefaultValue(false)]
        public bool Not { get; set; }

        /// <summary>
        /// Gets or sets the group to organize it under in the interface.
        /// </summary>
        [System.ComponentModel.DefaultValue(null)]
        public string InterfaceConditionGroup { get; set; } = null;

        /// <summary>
        /// Gets a semi unique string that can be used to signature a unique validator.
        /// </summary>
        public abstract string GetSignature(IValueSourceProvider sourceProvider);

        /// <summary>
        /// Gets a description of what this validator is for.
        /// </summary>
        public abstract string GetDescription(IValueSourceProvider sourceProvider);

        /// <summary>
        /// Evaluates the specified field.
        /// </summary>
        public abstract List<ValidatorResult> Evaluate(IStructureField fromValue, IValueSourceProvider sourceProvider);

        /// <summary>
        /// To be called when there are changes to the bidning paths in a validator/
        /// </summary>
        public abstract void UpdateBindingPaths(Binding binding, string oldPath);

        /// <summary>
        /// SerializeToString has no matching working DeserializeFromString in this class.
        /// </summary>
        public abstract string SerializeToString();

        public virtual IValidator Clone()
        {
            // MemberwiseClone copies references, so subclasses with mutable members must override
            // Clone to copy them.
            IValidator validator = (IValidator)this.MemberwiseClone();
            // A clone always gets a new Id so it is never confused with its source.
            validator.Id = Guid.NewGuid().ToString();

            return validator;
        }

        public IValidator DeserializeFromString(string serializedString)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Used to determine if the "Type" should be serialized (used by the Newtonsoft serialize library).
        /// </summary>
        public bool ShouldSerializeType()
        {
            // Type is computed by each subclass, so writing it to JSON would only add a value that
            // is never read back.
            return false;
        }

        /// <summary>
        /// Used to determine if the "Id" should be serialized (used by the Newtonsoft serialize library).
        /// </summary>
        public bool ShouldSerializeId()
        {
            // Id is left out of JSON, so every load gives each validator a new Id.
            return false;
        }
    }
}
