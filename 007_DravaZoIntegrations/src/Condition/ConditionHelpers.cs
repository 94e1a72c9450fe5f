using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace DravaZo.Integrations.Condition
{
    public static class ConditionHelpers
    {
        /// <summary>
        /// Turns the result round when not is set.
        /// </summary>
        public static bool Invert(bool value, bool not)
        {
            return not ? !value : value;
        }

        /// <summary>
        /// The member's Description attribute, or its name when it has none.
        /// </summary>
        public static string GetEnumDescription(Enum value)
        {
            var description = value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>();
            return description?.Description ?? value.ToString();
        }

        /// <summary>
        /// Every word starts with a capital and goes on in lower case, e.g. "John Smith".
        /// </summary>
        public static bool IsTitleCase(string value)
        {
            return value == CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.ToLowerInvariant());
        }

        public static bool IsUpperCase(string value)
        {
            return value == value.ToUpperInvariant();
        }

        public static bool IsLowerCase(string value)
        {
            return value == value.ToLowerInvariant();
        }
    }
}
