namespace AlriMex.Recorder;

/// <summary>How one replay runs: browser, environment, test data row and where artifacts go.</summary>
public sealed class ReplayOptions
{
    /// <summary>"chromium", "chrome", "msedge", "firefox" or "webkit".</summary>
    public string Browser { get; set; } = "chromium";
    /// <summary>Null picks the project's first environment.</summary>
    public string? EnvironmentName { get; set; }
    /// <summary>Null or unknown falls back to the first test case.</summary>
    public string? TestCaseId { get; set; }
    public bool Headless { get; set; } = true;
    /// <summary>Failure screenshots and downloads.</summary>
    public string ArtifactsDirectory { get; set; } = "";
    /// <summary>Where Playwright's .playwright folder was deployed; defaults to the app base.</summary>
    public string? PlaywrightBaseDir { get; set; }
    /// <summary>Only used to say where a secret reference was found.</summary>
    public string? ProjectFile { get; set; }
}
