/*
 * Trace detail levels, rising from Off (0) through Workflow to Engineering (2).
 */
namespace DravaZo.Integrations
{
    public enum CustomActivityExecutionTraceLevel
    {
        Off = 0,
        Workflow = 1,
        Engineering = 2
    }
}
