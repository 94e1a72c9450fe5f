using System.Collections.Generic;

namespace DravaZo.Integrations.Validation
{
    /// <summary>
    /// This class is used by validators to include a possible fix in its results that can be sent to the user interface.
    /// </summary>
    public class ValidatorFix
    {
        public ValidatorFix()
        {
        }

        /// <summary>
        /// Use this form when the fix adds validators; ValidatorsToRemove stays null.
        /// </summary>
        public ValidatorFix(string description, List<IValidator> validatorsToAddOrAppend)
        {
            this.ValidatorsToAddOrAppend = validatorsToAddOrAppend;
            this.Description = description;
        }

        /// <summary>
        /// Use this form when the fix removes one validator; ValidatorsToAddOrAppend stays null.
        /// </summary>
        public ValidatorFix(string description, IValidator validatorsToRemove)
        {
            this.ValidatorsToRemove = validatorsToRemove;
            this.Description = description;
        }


        /// <summary>
        /// The description of the fix.
        /// </summary>
        public string Description { get; set; }


        /// <summary>
        /// Gets or sets the validators to add.
        /// </summary>
        public List<IValidator> ValidatorsToAddOrAppend { get; set; }

        /// <summary>
        /// Gets or sets the validator to remove.
        /// </summary>
        public IValidator ValidatorsToRemove { get; set; }
    }
}
