using System.Collections.Generic;

namespace DravaZo.Integrations.Validation
{
    /// <summary>
    /// Represents the result of a field and a validator against the validator's rules.
    /// </summary>
    public class ValidatorResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether  [condition met].
        /// Where Red is always a failure and orange will be based on if this value is true or not.
        /// (It's an odd design but it works.)
        /// </summary>
        public bool IsExpectationFailure { get; set; } = true;

        /// <summary>
        /// Gets a value indicating whether this instance has a condition failure.
        /// </summary>
        public bool FailedValidation
        {
            get
            {
                // Only a Red result that is still an expectation failure counts as failed; Orange
                // results and results with IsExpectationFailure false never do.
                return IsExpectationFailure && State == HightlightColors.Red;
            }
        }

        /// <summary>
        /// Gets or sets the state of the result.
        /// </summary>
        public HightlightColors State { get; set; }

        /// <summary>
        /// Gets or sets the text description of the result.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Null unless the four-argument constructor or a setter provides fixes.
        /// </summary>
        public List<ValidatorFix> Fixes { get; set; }

        /// <summary>
        /// Gets or sets the path of the field that was evaluated.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the field name the field that was evaluated.
        /// </summary>
        public string FieldName { get; set; }

        /// <summary>
        /// Gets or sets the messag type path of the field that was evaluated.
        /// </summary>
        public string MessageTypePath { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="state"></param>
        public ValidatorResult(HightlightColors state)
        {
            State = state;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ValidatorResult(HightlightColors state, string text, string messageTypePath)
        {
            State = state;
            Text = text;
            this.MessageTypePath = messageTypePath;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ValidatorResult(
            HightlightColors state,
            string text,
            string messageTypePath,
            List<ValidatorFix> fixes)
                : this(state, text, messageTypePath)
        {
            Fixes = fixes;
        }
    }
}
