/*
 * Internal enum with four history batch dispositions; the default is Active.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace IntegrationHost.WorkflowDesigner.Core;

enum WorkflowAiHistoryBatchDisposition
{
	Active,
	Kept,
	Undone,
	Interrupted,
}
