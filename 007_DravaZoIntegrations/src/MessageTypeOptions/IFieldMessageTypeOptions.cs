namespace DravaZo.Integrations.MessageTypeOptions
{
    /// <summary>
    /// The options of one structure field for one message type (CSV, JSON, XML). Callers cast to
    /// the concrete class they need.
    /// </summary>
    public interface IFieldMessageTypeOptions
    {
    }
}
