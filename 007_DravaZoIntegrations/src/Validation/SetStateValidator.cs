/*
 * A validator that marks every runtime value of a field with a chosen highlight color and text,
 * without testing any condition. Its results carry IsExpectationFailure false, so
 * ValidatorResult.FailedValidation stays false even when the color is Red. The signature,
 * description and serialized form are built from the color, the text and the interface group.
 */
using DravaZo.BaseTypes;
using DravaZo.Integrations.Condition;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace DravaZo.Integrations.Validation
{
    public class SetStateValidator : Validator
    {
        public override ValidationTypes Type
        {
            get { return ValidationTypes.SetState; }
        }

        [DefaultValue(HightlightColors.Orange)]
        public HightlightColors Color { get; set; } = HightlightColors.Orange;

        [DefaultValue("")]
        public string Text { get; set; } = "";


        /// <summary>
        /// Evaluates the specified field.
        /// </summary>
        public override List<ValidatorResult> Evaluate(IStructureField field, IValueSourceProvider sourceProvider)
        {
            List<ValidatorResult> result = new List<ValidatorResult>();

            // A field with no runtime values produces an empty list.
            if (field.RuntimeValues == null) return result;

            string description = GetDescription(sourceProvider);

            foreach (var runtimeValue in field.RuntimeValues)
            {
                // Item2 of each runtime value is passed as the message type path, and every result
                // shares the one description computed above.
                result.Add(new ValidatorResult(Color, description, runtimeValue.Item2) { IsExpectationFailure = false });
            }

            return result;
        }

        /// <summary>
        /// Gets a semi unique string that can be used to signature a unique validator.
        /// </summary>
        public override string GetSignature(IValueSourceProvider sourceProvider)
        {
            StringBuilder sb = new StringBuilder();

            // Group "A" with Text "check" gives "CA", then the color's integer, then "-check". A
            // null group adds nothing.
            sb.Append("C");
            sb.Append(InterfaceConditionGroup);
            sb.Append((int)Color);

            sb.Append("-");
            sb.Append(Text ?? "");

            return sb.ToString();
        }

        /// <summary>
        /// Gets a description of what this validator is for.
        /// </summary>
        public override string GetDescription(IValueSourceProvider sourceProvider)
        {
            return ExpectationText.GetMarkerDescription(this);
        }

        public override string SerializeToString()
        {
            // Uses the color's enum name, so the default values give "Orange|".
            return $"{Color}|{Text}";
        }

        /// <summary>
        /// This validator holds no comparer or binding, so a path change has nothing to update.
        /// </summary>
        public override void UpdateBindingPaths(Binding binding, string oldPath)
        {

        }
    }
}
