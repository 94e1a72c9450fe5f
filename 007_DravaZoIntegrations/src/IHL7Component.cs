/*
 * An HL7 part that returns its IHL7SubComponent children by number or by location code, and
 * reports its own path and location code.
 */
namespace DravaZo.Integrations
{
    public interface IHL7Component : IHL7Part
    {
        IHL7SubComponents GetSubComponents();
        IHL7SubComponent GetSubComponent(int subComponentLocation);
        IHL7SubComponent GetSubComponent(string locationCode);
        string GetSubComponentValue(int subComponentLocation);
        string GetPath();
        string LocationCode { get; }
        void SetTextEncoded(string text);
    }
}
