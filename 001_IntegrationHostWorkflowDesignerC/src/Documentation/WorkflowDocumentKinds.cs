namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

/// <summary>What a section documents. The lower-case name is the section's CSS class.</summary>
public enum WorkflowDocumentSectionKind { Receiver, Activity, Response, Sender }

/// <summary>How a value reads: plain text (with variables), a message path, a variable or code.</summary>
public enum WorkflowDocumentValueKind { Text, Path, Variable, Code }

/// <summary>A group of steps that runs under a condition or once per repeat.</summary>
public enum WorkflowDocumentGroupKind { When, ForEach }

public enum WorkflowDocumentTextStepKind { AppendLine, Notification, Comment, Code, Custom, Unknown }

/// <summary>A box of the transformer-logic diagram: steps, a decision, a loop, or the other branch.</summary>
public enum WorkflowDocumentLogicKind { Step, When, ForEach, Otherwise }

public enum WorkflowDocumentDiagramStageKind { Receiver, Variables, Activity, Response }
