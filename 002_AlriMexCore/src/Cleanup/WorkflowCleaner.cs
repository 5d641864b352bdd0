namespace AlriMex.Core.Cleanup;

/// <summary>One change a cleanup made, named by the step number it had before the cleanup.</summary>
public sealed record CleanupChange(int StepNumber, string Description);
