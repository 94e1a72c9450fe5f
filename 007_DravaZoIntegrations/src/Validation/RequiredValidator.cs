/*
 * Flags each runtime value of a field that is null or empty, unless Not is set, in which case
 * nothing is checked. Values that contain only whitespace count as present.
 */
using System;
using System.Collections.Generic;
using DravaZo.Integrations.Condition;

namespace DravaZo.Integrations.Validation
{
    public class RequiredValidator : Validator
    {
		public override ValidationTypes Type => ValidationTypes.Required;

		public override List<ValidatorResult> Evaluate(IStructureField field, IValueSourceProvider? sourceProvider)
		{
			var ret = new List<ValidatorResult>();
			if (Not)
			{
				//nothing you have to check for something missing
				return ret;
			}

			if (field.RuntimeValues == null)
			{
				//again nothing offical to check, existing empty rules could be to turn the message green
				return ret;
			}

			foreach(var tuple in field.RuntimeValues)
			{
				if(String.IsNullOrEmpty(tuple.Item1))
				{
					ret.Add(new ValidatorResult(HightlightColors.Red, GetDescription(sourceProvider), tuple.Item2));
				}
			}

			return ret;
		}

		public override string GetSignature(IValueSourceProvider? sourceProvider)
		{
			var sb = new System.Text.StringBuilder();
			// The signature is just "R" plus the group and Not, since this validator has no other
			// settings.
			sb.Append("R");
			sb.Append(this.InterfaceConditionGroup);
			sb.Append(this.Not);
			return sb.ToString();
		}

		public override string GetDescription(IValueSourceProvider? sourceProvider)
		{
			return ExpectationText.GetRequiredDescription(this);
		}

		/// <summary>
		/// Writes "true" for a required field and "false" when Not is set.
		/// </summary>
		public override string SerializeToString()
		{
			//not
			if (Not == false)
			{
				return "true";
			}
			return "false";
		}

		public override void UpdateBindingPaths(Binding binding, string? oldPath)
		{
		}
	}
}
