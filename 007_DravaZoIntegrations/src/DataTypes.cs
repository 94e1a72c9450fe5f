using System;

namespace DravaZo.Integrations
{
    /// <summary>
    /// Value kinds for message fields. These are different from Condition.DataTypes.
    /// </summary>
    public enum DataTypes
    {
        String,
        Integer,
        Float,
        Double,
        Boolean,
        Date,
        Bytes,
        Number,
        /// <summary>
        /// Not known. Set apart from 0, so a field whose type was never set stays String.
        /// </summary>
        Unknown = -1
    }
}
