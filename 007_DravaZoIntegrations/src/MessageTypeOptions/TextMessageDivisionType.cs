/*
 * Division modes for text messages: by line, by document or by characters.
 */
namespace DravaZo.Integrations.MessageTypeOptions
{
    public enum TextMessageDivisionType
    {
        LinePerMessage,
        DocumentPerMessage,
        SplitByCharacters
    }
}
