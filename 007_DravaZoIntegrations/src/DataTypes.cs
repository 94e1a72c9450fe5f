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
        Number
    }
}
