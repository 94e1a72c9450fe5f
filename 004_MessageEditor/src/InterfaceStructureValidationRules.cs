/*
 * Holds switches for interface structure validation and an optional per-field sample-value cap. A
 * helper clamps any requested cap into the range 1 to 1000.
 */
namespace MessageEditor;

public class InterfaceStructureValidationRules
{
    public const int DefaultMaxSampleValuesPerField = 20;

    public const int MinSampleValuesPerField = 1;

    public const int MaxSampleValuesPerFieldLimit = 1000;

    public bool ValidateFieldsHaveValues { get; set; } = true;

    public bool ValidateDateFormat { get; set; }

    public bool ValidateDatesAreValid { get; set; } = true;

    public bool AddCommonFieldDataTables { get; set; } = true;

    public bool AttemptToSetIdAndNumberWithVaraibles { get; set; }

    public int? MaxSampleValuesPerField { get; set; }

    /// <summary>
    /// Clamps to the inclusive range MinSampleValuesPerField..MaxSampleValuesPerFieldLimit: 0 or -5
    /// gives 1, 5000 gives 1000, and 20 stays 20.
    /// </summary>
    public static int NormalizeMaxSampleValuesPerField(int value)
    {
        if (value < MinSampleValuesPerField)
        {
            return MinSampleValuesPerField;
        }

        if (value > MaxSampleValuesPerFieldLimit)
        {
            return MaxSampleValuesPerFieldLimit;
        }

        return value;
    }
}
