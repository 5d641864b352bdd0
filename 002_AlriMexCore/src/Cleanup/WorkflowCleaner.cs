using AlriMex.Core.Model;

namespace AlriMex.Core.Cleanup;

/// <summary>One change a cleanup made, named by the step number it had before the cleanup.</summary>
public sealed record CleanupChange(int StepNumber, string Description);

/// <summary>
/// Tidies what the recorder captures without changing what the workflow does: a Fill overwritten
/// by the next Fill of the same element, a Click that only focused the field filled, selected or
/// ticked next, and a Navigate to the address the previous Navigate already opened.
/// </summary>
public static class WorkflowCleaner {
  public static CleanupReport Clean(Workflow workflow) {
    workflow.Renumber();
    var before = workflow.Steps.Count;
    var changes = new List<CleanupChange>();
    var removed = new List<TestStep>();
    var kept = new List<TestStep>();
    foreach (var step in workflow.Steps) {
      var prev = kept.LastOrDefault();
      // A step that opens a popup or a download does more than its action, so it is never removed.
      var plain = prev is { OpensPage: null, ExpectsDownload: false };
      var sameElement = plain && prev!.Target is not null && prev.Target.Key == step.Target?.Key;
      if (sameElement && prev!.Action == StepAction.Fill && step.Action == StepAction.Fill) {
        changes.Add(new(prev.Number, $"Removed step {prev.Number}: step {step.Number} fills {prev.Target!.Description} again, so only the last value is kept."));
      } else if (sameElement && prev!.Action == StepAction.Click && step.Action is StepAction.Fill or StepAction.Select or StepAction.Check or StepAction.Uncheck) {
        changes.Add(new(prev.Number, $"Removed step {prev.Number}: the click only focused {prev.Target!.Description}, which step {step.Number} uses."));
      } else if (step.Action == StepAction.Navigate && prev?.Action == StepAction.Navigate && prev.Literal == step.Literal && step is { OpensPage: null, ExpectsDownload: false }) {
        changes.Add(new(step.Number, $"Removed step {step.Number}: it opens {step.Literal ?? "the start page"} again, as step {prev.Number} just did."));
        removed.Add(step);
        continue;
      } else {
        kept.Add(step);
        continue;
      }
      removed.Add(prev);
      kept[^1] = step;
    }
    workflow.Steps = kept;
    workflow.Renumber();
    DropUnusedData(workflow, removed);
    return new CleanupReport(before, kept.Count, changes);
  }

  // Test data bound only by removed steps goes with them; expectations that assertions name stay.
  private static void DropUnusedData(Workflow workflow, List<TestStep> removed) {
    var used = workflow.Steps.Select(s => s.Parameter?.Name).Concat(workflow.Steps.Select(s => s.Assertion?.Expected is { Length: > 3 } e ? e[2..^1] : null)).ToHashSet();
    var orphans = removed.Select(s => s.Parameter?.Name).OfType<string>().Where(n => !used.Contains(n)).ToHashSet();
    foreach (var tc in workflow.TestCases) tc.Values.RemoveAll(v => orphans.Contains(v.Parameter));
  }
}
