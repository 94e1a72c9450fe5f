/*
 * Highlight colours with implicit values; None is 0 and thus the default.
 */
namespace DravaZo.Integrations.Validation
{
    public enum HightlightColors
    {
        None,
        Red,
        Orange,
        Blue,
        Green
    }
}
