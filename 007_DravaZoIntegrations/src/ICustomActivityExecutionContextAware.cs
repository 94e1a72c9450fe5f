/*
 * Lets an execution context be assigned to an object through a settable property.
 */
namespace DravaZo.Integrations
{
    public interface ICustomActivityExecutionContextAware
    {
        ICustomActivityExecutionContext ExecutionContext { get; set; }
    }
}
