using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace AlriMex.Diagnostics;

/// <summary>One diagnosed section of the doctor report (e.g. "Product", "C# Selenium generation").</summary>
public sealed record DoctorSection(string Title, List<PrerequisiteResult> Results);

/// <summary>Full diagnosis: everything in one glance — what's installed, what's missing, how to fix it.</summary>
public sealed record DoctorReport(DateTimeOffset CheckedAt, string Machine, string Os, List<DoctorSection> Sections)
{
    /// <summary>
    /// Only Missing counts here; warnings, including every downgraded browser and optional tool,
    /// never raise this number.
    /// </summary>
    public int MissingCount => Sections.SelectMany(s => s.Results).Count(r => r.Status == CheckStatus.Missing);

    /// <summary>True when the named section has nothing missing (warnings allowed).</summary>
    public bool ReadyFor(string section) => Sections.First(s => s.Title == section).Results.All(r => r.Status != CheckStatus.Missing);

    public string ToText()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"AlriMex prerequisite check — {CheckedAt:yyyy-MM-dd HH:mm} on {Machine} ({Os})");
        foreach (var section in Sections)
        {
            sb.AppendLine().AppendLine($"== {section.Title} ==");
            sb.Append(Prerequisites.Format(section.Results));
        }
        sb.AppendLine().AppendLine(MissingCount == 0
            ? "Result: everything required is present."
            : $"Result: {MissingCount} required item(s) missing — see Fix lines above.");
        return sb.ToString();
    }
}

/// <summary>
/// One-glance prerequisite diagnosis (design.md section 40.5: every failure explains what is missing and how to fix it).
/// Probes the machine for everything generation and product replay need, across the supported languages and browsers,
/// and reports each gap with the exact fix — no build step, no guessing.
/// </summary>
public static partial class PrerequisiteDoctor
{
    /// <summary>Generated C# projects target this SDK (design.md section 48.6.13).</summary>
    public const int RequiredDotnetMajor = 10;

    /// <param name="workspaceDir">Where generated projects go (for the writable check).</param>
    /// <param name="playwrightBaseDir">App base to resolve the deployed .playwright folder.</param>
    public static DoctorReport Run(string workspaceDir, string playwrightBaseDir)
    {
        var product = new List<PrerequisiteResult>
        {
            CheckDotnetSdk(),
            Prerequisites.CheckWritable(workspaceDir),
            CheckTool("PowerShell (runs playwright.ps1 to install browsers)",
                OperatingSystem.IsWindows() ? "powershell" : "pwsh", "-NoProfile -Command $PSVersionTable.PSVersion.ToString()",
                "Install PowerShell 7 from https://aka.ms/powershell", required: true),
            CheckNuGet(),
        };

        var recording = new List<PrerequisiteResult>();
        var chrome = Prerequisites.FindBrowser("chrome");
        var edge = Prerequisites.FindBrowser("edge");
        // Either Chrome or Edge satisfies recording; Found lists each one present, e.g. "Chrome
        // 120.0; Edge 119.0" when both are found.
        recording.Add(chrome is not null || edge is not null
            ? new PrerequisiteResult("Recording browser", CheckStatus.Ok,
                string.Join("; ", new[] { chrome, edge }.Where(b => b is not null).Select(b => $"{b!.Name} {b.Version}")), "")
            : new PrerequisiteResult("Recording browser", CheckStatus.Missing, "neither Google Chrome nor Microsoft Edge is installed",
                "Install Chrome or Edge, or install Playwright Chromium: pwsh playwright.ps1 install chromium"));

        var seleniumBrowsers = new List<PrerequisiteResult>();
        foreach (var family in new[] { "chrome", "edge", "firefox" })
        {
            // A browser family that is simply not installed is downgraded to a warning; any other
            // Missing result, such as a driver mismatch, stays Missing and counts against
            // readiness.
            seleniumBrowsers.AddRange(Prerequisites.CheckSeleniumBrowser(family, null)
                .Select(r => r with { Status = r.Status == CheckStatus.Missing && r.Found == "not installed" ? CheckStatus.Warning : r.Status }));
        }

        var playwright = new List<PrerequisiteResult>();
        foreach (var b in new[] { "chrome", "msedge", "chromium", "firefox", "webkit" })
        {
            // Every Playwright browser gap becomes a warning, so this section never adds to
            // MissingCount.
            playwright.AddRange(Prerequisites.CheckPlaywrightBrowser(b, playwrightBaseDir, headless: false).Select(r =>
                r.Status == CheckStatus.Missing ? r with { Status = CheckStatus.Warning } : r)); // not installed == optional until replay needs it
        }

        var otherLanguages = new List<PrerequisiteResult>
        {
            CheckTool("Java JDK 17+ (Java generators, phase 10)", "java", "-version", "Install a JDK 17+ (e.g. Microsoft Build of OpenJDK).", minimum: new(17, 0)),
            CheckTool("Maven (Java generators)", OperatingSystem.IsWindows() ? "mvn.cmd" : "mvn", "-v", "Install Apache Maven 3.9+."),
            CheckTool("Python 3.10+ (Python generators, phase 11)", OperatingSystem.IsWindows() ? "python" : "python3", "--version", "Install Python 3.10+.", minimum: new(3, 10)),
            CheckTool("Node.js 20+ (JavaScript/TypeScript generators, phase 12)", "node", "--version", "Install Node.js LTS.", minimum: new(20, 0)),
        };

        // Section order here is the order ToText prints them, and the titles are the keys ReadyFor
        // looks up.
        return new DoctorReport(DateTimeOffset.Now, Environment.MachineName, RuntimeInformation.OSDescription,
        [
            new DoctorSection("Product", product),
            new DoctorSection("Recording", recording),
            new DoctorSection("Selenium browsers (generated C# Selenium projects)", seleniumBrowsers),
            new DoctorSection("Playwright browsers (product replay + generated C# Playwright projects)", playwright),
            new DoctorSection("Other languages (informational)", otherLanguages),
        ]);
    }

    /// <summary>The .NET SDK check: "dotnet --list-sdks" parses versions properly ("10.0.104 [&lt;path&gt;]")
    /// and the diagnosis states the required major rather than a vague message.</summary>
    private static PrerequisiteResult CheckDotnetSdk()
    {
        var output = RunCapture("dotnet", "--list-sdks");
        if (output is null)
        {
            return new PrerequisiteResult(".NET SDK", CheckStatus.Missing, "dotnet not found on PATH",
                $"Install the .NET {RequiredDotnetMajor} SDK from https://dotnet.microsoft.com/download");
        }
        // Trust listing contents, not the exit code: listing is read-only and succeeds even on a mangled default install.
        var versions = SdkRegex().Matches(output).Select(m => m.Groups[1].Value).ToList();
        // Versions that fail Version.TryParse are dropped; Max() over an empty sequence of
        // nullable references returns null, so no SDK at all falls into the Missing branch instead
        // of throwing.
        if (versions.Select(v => Version.TryParse(v, out var parsed) ? parsed : null)
                .Where(v => v is not null).Max() is not { } best || best!.Major < RequiredDotnetMajor)
        {
            return new PrerequisiteResult(".NET SDK", CheckStatus.Missing,
                versions.Count == 0 ? "no SDK installed (runtime only)" : $"found {string.Join(", ", versions)}; need {RequiredDotnetMajor}.0 or later",
                $"Install the .NET {RequiredDotnetMajor} SDK from https://dotnet.microsoft.com/download (generated projects target net{RequiredDotnetMajor}.0).");
        }
        return new PrerequisiteResult(".NET SDK", CheckStatus.Ok, string.Join(", ", versions), "");
    }

    /// <summary>Reachable nuget.org (warning, not a failure): generated projects need packages once — online
    /// restore or a local mirror/offline cache on locked-down networks.</summary>
    private static PrerequisiteResult CheckNuGet()
    {
        try
        {
            // The five-second timeout keeps an offline or filtered network from stalling the whole
            // report; a timeout surfaces as an exception and becomes a warning below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            // A HEAD request checks reachability without downloading the service index; a
            // non-success status is still only a warning.
            var resp = http.Send(new HttpRequestMessage(HttpMethod.Head, "https://api.nuget.org/v3/index.json"));
            return new PrerequisiteResult("NuGet package source", resp.IsSuccessStatusCode ? CheckStatus.Ok : CheckStatus.Warning,
                $"api.nuget.org HTTP {(int)resp.StatusCode}", "Configure an internal NuGet feed (nuget.config) if nuget.org is blocked.");
        }
        catch (Exception ex)
        {
            return new PrerequisiteResult("NuGet package source", CheckStatus.Warning, $"api.nuget.org unreachable ({ex.GetType().Name})",
                "Generated projects need packages once: configure an internal NuGet mirror in nuget.config or restore on a connected machine (offline: use the offline package cache).");
        }
    }

    private static PrerequisiteResult CheckTool(string name, string exe, string args, string fix, bool required = false, Version? minimum = null)
    {
        var output = RunCapture(exe, args);
        if (output is null)
        {
            // Optional toolchains default to a warning when absent; only callers passing required:
            // true turn a missing executable into a failure.
            return new PrerequisiteResult(name, required ? CheckStatus.Missing : CheckStatus.Warning, $"'{exe}' not found on PATH", fix);
        }
        // Takes the first dotted number in the output, e.g. "openjdk version \"17.0.9\"" gives
        // "17.0.9"; no match still reports Ok as "present", since the tool ran.
        var found = Regex.Match(output, @"\d+\.\d+(\.\d+)?").Value;
        // A version below the minimum that the label names is reported like a missing tool.
        if (minimum is not null && Version.TryParse(found, out var version) && version < minimum)
            return new PrerequisiteResult(name, required ? CheckStatus.Missing : CheckStatus.Warning, $"{found}, below {minimum}", fix);
        return new PrerequisiteResult(name, CheckStatus.Ok, found.Length > 0 ? found : "present", "");
    }

    private static string? RunCapture(string file, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            using var process = Process.Start(psi);
            if (process is null)
            {
                return null;
            }
            // Both streams are drained asynchronously before waiting, so a tool that fills one
            // pipe buffer cannot block while WaitForExit waits on it.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(15_000))
            {
                try { process.Kill(entireProcessTree: true); } catch { /* best effort */ }
                return null; // a hanging toolchain probe reports as missing rather than freezing the app
            }
            // Both streams are concatenated because some tools print their version only to stderr;
            // CheckTool's version regex then scans the combined text.
            return stdoutTask.GetAwaiter().GetResult() + stderrTask.GetAwaiter().GetResult(); // java -version writes to stderr
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Thrown when the executable cannot be found or started, which maps to the same
            // not-found result as a null process.
            return null;
        }
    }

    /// <summary>
    /// Multiline anchors each listing line, so only the leading "major.minor.patch" of every line
    /// is captured and the bracketed install path is ignored.
    /// </summary>
    [GeneratedRegex(@"^(\d+\.\d+\.\d+)", RegexOptions.Multiline)]
    private static partial Regex SdkRegex();
}
