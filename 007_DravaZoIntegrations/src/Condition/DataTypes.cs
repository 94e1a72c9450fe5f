/*
 * Data kinds a condition can handle, numbered explicitly from Text 0 to List 3.
 */
namespace DravaZo.Integrations.Condition
{
    public enum DataTypes
    {
        Text = 0,
        Date = 1,
        Numeric = 2,
        List = 3
    }
}
