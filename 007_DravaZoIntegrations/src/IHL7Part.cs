/*
 * Common base of HL7 parts: a Text getter and a SetText method.
 */
namespace DravaZo.Integrations
{
    public interface IHL7Part
    {
        string Text { get; }
        void SetText(string text);
    }
}
