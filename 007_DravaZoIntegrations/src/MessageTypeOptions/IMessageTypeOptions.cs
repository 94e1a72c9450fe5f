namespace DravaZo.Integrations.MessageTypeOptions
{
    /// <summary>
    /// The options of a whole message type (HL7, XML, CSV, JSON, text). Callers cast to the
    /// concrete class they need.
    /// </summary>
    public interface IMessageTypeOptions
    {
    }
}
