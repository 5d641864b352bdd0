/*
 * Carries optional, nullable details that place a failure: the step and element involved, its
 * locator, browser and driver versions, environment, page URL, and screenshot and trace
 * references; every property starts as null.
 */
namespace AlriMex.Diagnostics;

/// <summary>Where a failure happened: step, element, browser and environment details.</summary>
public sealed class FailureContext
{
    public int? StepNumber { get; set; }
    public string? StepDescription { get; set; }
    public string? ElementKey { get; set; }
    public string? Locator { get; set; }
    public string? Browser { get; set; }
    public string? BrowserVersion { get; set; }
    public string? DriverVersion { get; set; }
    public string? Environment { get; set; }
    public string? Url { get; set; }
    public string? Screenshot { get; set; }
    public string? Trace { get; set; }
}
