/*
 * Tracks one batch tied to an owner session, giving it a fresh random batch ID when created and
 * recording a disposition when completed.
 */
namespace IntegrationHost.WorkflowDesigner.Core;

internal sealed class WorkflowAiHistoryBatch
{
    private WorkflowAiHistoryBatch(Guid ownerSessionId)
    {
        OwnerSessionId = ownerSessionId;
        BatchId = Guid.NewGuid();
    }

    internal Guid OwnerSessionId { get; }

    internal Guid BatchId { get; }

    internal WorkflowAiHistoryBatchDisposition Disposition { get; private set; }

    internal static WorkflowAiHistoryBatch Create(Guid ownerSessionId)
        => new(ownerSessionId);

    internal void Complete(WorkflowAiHistoryBatchDisposition disposition)
    {
        // None is refused, so Complete cannot set the disposition back to None; a later call with
        // another value overwrites the earlier one.
        if (disposition == WorkflowAiHistoryBatchDisposition.None)
        {
            throw new ArgumentOutOfRangeException(nameof(disposition));
        }

        Disposition = disposition;
    }
}
