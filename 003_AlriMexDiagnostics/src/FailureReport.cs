/*
 * Renders a failure two ways: a fixed-width text block for people and indented JSON. ToText always
 * prints category, title, user message and fix, then only the context lines whose values are set,
 * then the timestamp and at most 25 lines of technical details. ToJson serializes every public
 * property.
 */
using System.Text.Json;

namespace AlriMex.Diagnostics;

/// <summary>Meets design.md section 40.3: every failure explains what happened, the step and locator involved,
/// the browser and driver versions, a screenshot path when available, a relevant log excerpt, and a suggested fix.</summary>
public sealed class FailureReport
{
    public string Category { get; set; } = "Unknown"; // WebDriver | Locator | Timing | Navigation | Assertion | ...
    public string Title { get; set; } = "";
    public string UserMessage { get; set; } = "";
    public string SuggestedFix { get; set; } = "";
    public string TechnicalDetails { get; set; } = "";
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
    /// <summary>
    /// Defaults to local time with offset, captured when the report object is constructed.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;

    public string ToText()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"FAILURE [{Category}] {Title}");
        sb.AppendLine($"  What happened : {UserMessage}");
        sb.AppendLine($"  How to fix    : {SuggestedFix}");
        // The step line appears only when a number is set; a null description leaves just the
        // number.
        if (StepNumber.HasValue)
        {
            sb.AppendLine($"  Step          : {StepNumber} {StepDescription}");
        }
        if (ElementKey is not null)
        {
            sb.AppendLine($"  Element       : {ElementKey}");
        }
        if (Locator is not null)
        {
            sb.AppendLine($"  Locator       : {Locator}");
        }
        if (Browser is not null)
        {
            // TrimEnd drops the trailing space left when BrowserVersion is null, so "chrome"
            // prints without a dangling blank.
            sb.AppendLine($"  Browser       : {Browser} {BrowserVersion}".TrimEnd());
        }
        if (DriverVersion is not null)
        {
            sb.AppendLine($"  Driver        : {DriverVersion}");
        }
        if (Environment is not null)
        {
            sb.AppendLine($"  Environment   : {Environment}");
        }
        if (Url is not null)
        {
            sb.AppendLine($"  URL           : {Url}");
        }
        if (Screenshot is not null)
        {
            sb.AppendLine($"  Screenshot    : {Screenshot}");
        }
        if (Trace is not null)
        {
            sb.AppendLine($"  Trace         : {Trace}");
        }
        sb.AppendLine($"  Timestamp     : {Timestamp:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine("  Technical details:");
        // Splitting on '\n' plus TrimEnd also strips '\r' from CRLF text; an empty string still
        // yields one blank indented line.
        foreach (var line in TechnicalDetails.Split('\n').Take(25))
        {
            sb.AppendLine("    " + line.TrimEnd());
        }
        return sb.ToString();
    }

    /// <summary>
    /// Default options keep null properties, so unset context fields appear as null in the JSON.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
}
