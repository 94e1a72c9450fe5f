/*
 * A segment part that reads fields, components and subcomponents directly by numeric position,
 * with overloads that add a repeat index, so callers need not walk through IHL7Field objects.
 */
namespace DravaZo.Integrations
{
    public interface IHL7Segment : IHL7Part
    {
        IHL7Fields GetFields();
        IHL7Field GetField(int fieldLocation);
        IHL7Field GetField(int fieldLocation, int repeatIndex);
        IHL7Field GetField(string locationCode);
        string GetFieldValue(int fieldLocation);
        string GetFieldValue(int fieldLocation, int repeatIndex);
        string GetComponentValue(int fieldLocation, int componentLocation);
        /// <summary>
        /// All parameters are ints, so order matters: GetComponentValue(3, 1, 2) passes 1 as
        /// fieldRepeatIndex and 2 as componentLocation.
        /// </summary>
        string GetComponentValue(int fieldLocation, int fieldRepeatIndex, int componentLocation);
        string GetSubComponentValue(int fieldLocation, int componentLocation, int subComponentLocation);
        string GetSubComponentValue(int fieldLocation, int fieldRepeatIndex, int componentLocation, int subComponentLocation);
        string Header { get; }
        string LocationCode { get; }
        string GetPath();
    }
}
