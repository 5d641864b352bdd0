namespace AlriMex.Diagnostics;

/// <summary>
/// Only Missing blocks a run; a Warning is reported and the run goes on.
/// </summary>
public enum CheckStatus { Ok, Warning, Missing }

/// <summary>
/// Fix defaults to empty when a check has no suggestion.
/// </summary>
public sealed record PrerequisiteResult(string Name, CheckStatus Status, string Found, string Fix = "");

/// <summary>
/// Major gives back the whole Version when it contains no dot.
/// </summary>
public sealed record InstalledBrowser(string Name, string Path, string Version)
{
    // The "147" half of "147.2.1".
    public string Major => Version.Split('.')[0];
}
