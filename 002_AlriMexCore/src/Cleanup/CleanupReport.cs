/*
 * Records a cleanup's step counts before and after, with its changes.
 */
namespace AlriMex.Core.Cleanup;

public sealed record CleanupReport(
    int StepsBefore,
    int StepsAfter,
    System.Collections.Generic.List<CleanupChange> Changes)
{
    /// <summary>
    /// True once Changes holds any entry; a null list throws here.
    /// </summary>
    public bool HasChanges => Changes.Count > 0;
};
