/*
 * A field part that returns IHL7Component children by position, by position plus repeat index, or
 * by location code.
 */
using System.Collections.Generic;

namespace DravaZo.Integrations
{
    public interface IHL7Field : IHL7Part
    {
        IHL7Components GetComponents();
        IHL7Component GetComponent(int componentLocation);
        IHL7Component GetComponent(int componentLocation, int repeatIndex);
        IHL7Component GetComponent(string locationCode);
        string GetComponentValue(int componentLocation);
        string GetSubComponentValue(int componentLocation, int subComponentLocation);

        /// <summary>
        /// The bool overload takes excludeCurrent, which says whether this field itself is left out
        /// of the related repeats.
        /// </summary>
        ICollection<IHL7Field> GetRelatedRepeatFields();
        ICollection<IHL7Field> GetRelatedRepeatFields(bool excludeCurrent);

        string LocationCode { get; }
        bool IsFieldRepeated { get; }
        string GetPath();
        void SetTextEncoded(string text);
    }
}
