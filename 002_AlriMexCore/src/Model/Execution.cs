namespace AlriMex.Core.Model;

/// <summary>One replay of a workflow: status "running", "passed", "failed" or "blocked".</summary>
public sealed class Execution {
  public string ProjectId { get; set; } = "";
  public string WorkflowId { get; set; } = "";
  public string Browser { get; set; } = "";
  public string Environment { get; set; } = "";
  public string? TestCaseId { get; set; }
  public string Status { get; set; } = "running";
  public List<string> Prerequisites { get; set; } = [];
  public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
  public DateTimeOffset? FinishedAt { get; set; }
  public List<StepResult> Steps { get; set; } = [];
}

public sealed class StepResult {
  public int StepNumber { get; set; }
  public string Description { get; set; } = "";
  public StepStatus Status { get; set; }
  public string? Error { get; set; }
  public FailureInfo? Failure { get; set; }
  public string? Screenshot { get; set; }
  public string? LocatorUsed { get; set; }
  public string? Healing { get; set; }
  public long DurationMs { get; set; }
}

/// <summary>The Core copy of a diagnostics FailureReport, so Core needs no Diagnostics reference.</summary>
public sealed class FailureInfo {
  public string Category { get; set; } = "";
  public string Title { get; set; } = "";
  public string UserMessage { get; set; } = "";
  public string SuggestedFix { get; set; } = "";
  public string TechnicalDetails { get; set; } = "";
}
