/*
 * Validator kinds with implicit values 0 to 6; Required is 0.
 */
namespace DravaZo.Integrations.Validation
{
    public enum ValidationTypes
    {
        Required,
        Text,
        Date,
        Numeric,
        Format,
        List,
        SetState
    }
}
