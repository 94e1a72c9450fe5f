/*
 * Carries execution identifiers and the trace level, and offers tracing keyed by a minimum level.
 */
using System;

namespace DravaZo.Integrations
{
    public interface ICustomActivityExecutionContext
    {
        string ExecutionId { get; }
        CustomActivityExecutionTraceLevel TraceLevel { get; }
        Guid SettingId { get; }
        string Direction { get; }
        string Transport { get; }

        bool IsTraceEnabled(CustomActivityExecutionTraceLevel minimumLevel);
        /// <summary>
        /// The "" default for detail is compiled into each caller, so changing it requires
        /// recompiling those callers.
        /// </summary>
        void Trace(CustomActivityExecutionTraceLevel minimumLevel, string phase, string outcome, string detail = "");
    }
}
