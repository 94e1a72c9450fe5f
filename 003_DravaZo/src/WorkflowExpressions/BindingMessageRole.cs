namespace DravaZo.WorkflowExpressions
{
    /// <summary>
    /// Which message of its source activity a Binding reads.
    /// </summary>
    public enum BindingMessageRole
    {
        /// <summary>No role was written; the source's default message applies.</summary>
        Auto,
        /// <summary>The message the receiver received.</summary>
        Received,
        /// <summary>The message the activity sent.</summary>
        Sent,
        /// <summary>The response to the activity's message.</summary>
        Response,
        /// <summary>A role or direction that names no message.</summary>
        Unknown
    }
}
