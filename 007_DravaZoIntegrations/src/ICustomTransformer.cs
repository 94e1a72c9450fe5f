/*
 * Transforms a message within a workflow, given string-keyed string parameters.
 */
using System.Collections.Generic;

namespace DravaZo.Integrations
{
    public interface ICustomTransformer
    {
        void Transform(IWorkflowInstance workflowInstance, IMessage message, Dictionary<string, string> parameters);
    }
}
