/*
 * Values match the MessageTypes members of the same name; HL7 matches HL7V2.
 */
namespace DravaZo.Integrations
{
    public enum TypeOfMessages
    {
        UserDefined = 0,
        HL7 = 1,
        XML = 4,
        CSV = 5,
        JSON = 11,
        Text = 13,
        Binary = 14
    }
}
