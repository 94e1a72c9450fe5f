/*
 * Identifies a binding by three strings: Name, Path and Source.
 */
namespace DravaZo.Integrations.Condition
{
    public interface IBindingValuePart
    {
        string Name { get; set; }
        string Path { get; set; }
        string Source { get; set; }
    }
}
