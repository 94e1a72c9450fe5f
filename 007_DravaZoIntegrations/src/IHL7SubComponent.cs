/*
 * Lowest HL7 part level, exposing a location code and a path.
 */
namespace DravaZo.Integrations
{
    public interface IHL7SubComponent : IHL7Part
    {
        string LocationCode { get; }
        string GetPath();
        void SetTextEncoded(string text);
    }
}
