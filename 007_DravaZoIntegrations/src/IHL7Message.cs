/*
 * Top of the HL7 part tree: a message returns IHL7Segment objects, which return fields, then
 * components, then subcomponents, each of them an IHL7Part.
 */
using System;

namespace DravaZo.Integrations
{
    /// <summary>
    /// Text is declared by both IHL7Part and IMessage, and one public property satisfies both.
    /// </summary>
    public interface IHL7Message : IHL7Part, IMessage, IDisposable
    {
        IHL7Segments GetSegments();
        IHL7Segments GetSegments(string header);
        IHL7Segment GetSegment(string locationCode);
        void AddSegment(IHL7Segment segment);
        void AddSegment(string segment);
        IHL7Part GetPart(string path);
        void RemoveSegment(IHL7Segment segment);
        void BeginUpdate();
        void EndUpdate();
        string ValidateWithHighlighters(string profileName);
        bool ValidatesWithHighlighters(string profileName);
    }
}
