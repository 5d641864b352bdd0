/*
 * Inspects the local machine and the services a UI test run depends on, and reports each check as
 * a PrerequisiteResult with a status, what was found and, when something is wrong, a hint for
 * fixing it. The Selenium, Playwright and Android checks share the browser lookup, the PATH search
 * and the short-lived process runner at the bottom of the class. Selenium hands off to the Grid
 * probe when a grid URL is given, and Android calls the Appium probe. Nothing is cached: every
 * call queries the file system, environment variables, child processes or the network again.
 * Format turns any collection of results into a plain text report.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AlriMex.Diagnostics;

/// <summary>
/// One-step setup checks for AlriMex.
/// </summary>
public static class Prerequisites
{
    /// <summary>
    /// Used for the per-user browser install location on Windows and for the default Playwright
    /// browser cache there.
    /// </summary>
    private static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    /// <summary>
    /// Used for the default Playwright browser cache on macOS and Linux.
    /// </summary>
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Returns null when the name is not one of the three supported ones or when none of its
    /// candidate paths exists.
    /// </summary>
    public static InstalledBrowser? FindBrowser(string browser)
    {
        // Maps "msedge" to "edge" so both spellings share one candidate list, and the returned
        // InstalledBrowser always carries "edge".
        var name = browser.ToLowerInvariant() switch { "msedge" => "edge", var b => b };
        string[] candidates;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // Candidates are tried in the order listed, so an install under Program Files wins
            // over the 32-bit folder or the per-user folder.
            candidates = name switch
            {
                "chrome" => [pf + @"\Google\Chrome\Application\chrome.exe", pfx86 + @"\Google\Chrome\Application\chrome.exe", LocalAppData + @"\Google\Chrome\Application\chrome.exe"],
                "edge" => [pfx86 + @"\Microsoft\Edge\Application\msedge.exe", pf + @"\Microsoft\Edge\Application\msedge.exe"],
                "firefox" => [pf + @"\Mozilla Firefox\firefox.exe", pfx86 + @"\Mozilla Firefox\firefox.exe"],
                _ => []
            };
            // Returns on the first existing file. On Windows the version comes from the
            // executable's file version resource and no process is started.
            foreach (var path in candidates.Where(File.Exists))
            {
                // ProductVersion can be null when the file has no version resource, and then
                // "unknown" is reported.
                return new InstalledBrowser(name, path, FileVersionInfo.GetVersionInfo(path).ProductVersion ?? "unknown");
            }
            return null;
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            candidates = name switch
            {
                "chrome" => ["/Applications/Google Chrome.app/Contents/MacOS/Google Chrome"],
                "edge" => ["/Applications/Microsoft Edge.app/Contents/MacOS/Microsoft Edge"],
                "firefox" => ["/Applications/Firefox.app/Contents/MacOS/firefox"],
                _ => []
            };
        }
        else
        {
            // Any OS that is neither Windows nor macOS uses these Linux paths.
            candidates = name switch
            {
                "chrome" => ["/usr/bin/google-chrome", "/usr/bin/google-chrome-stable", "/opt/google/chrome/chrome"],
                "edge" => ["/usr/bin/microsoft-edge", "/usr/bin/microsoft-edge-stable"],
                "firefox" => ["/usr/bin/firefox", "/snap/bin/firefox"],
                _ => []
            };
        }
        // Off Windows the version is read by running the executable with --version, limited to the
        // five seconds that Run allows.
        foreach (var path in candidates.Where(File.Exists))
        {
            // If Run times out or fails, or its output has no dotted number, the version becomes
            // "unknown" but the browser is still reported as found.
            return new InstalledBrowser(name, path, ExtractVersion(Run(path, "--version")) ?? "unknown");
        }
        return null;
    }

    /// <summary>
    /// Walks PATH in order and returns the first matching executable. It is used for web drivers
    /// and also for adb, java and pwsh.
    /// </summary>
    public static (string Path, string Version)? FindDriverOnPath(string driver)
    {
        // Only Windows needs the ".exe" suffix, so callers pass the bare tool name.
        var exe = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? driver + ".exe" : driver;
        // A missing PATH variable gives an empty string, so the loop does not run and the method
        // returns null.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate;
            // Quotes around a PATH entry are trimmed so a quoted folder still combines into a
            // usable path.
            try { candidate = Path.Combine(dir.Trim('"'), exe); }
            catch (ArgumentException) { continue; }   // a bare drive letter on PATH ("C:")
            // The tool is run with --version even when only its path is needed, so every hit costs
            // up to five seconds.
            if (File.Exists(candidate))
                return (candidate, ExtractVersion(Run(candidate, "--version")) ?? "unknown");
        }
        return null;
    }

    /// <summary>
    /// When a grid URL is given, the only result is the Grid probe and no local browser or driver
    /// is examined.
    /// </summary>
    public static List<PrerequisiteResult> CheckSeleniumBrowser(string browser, string? gridUrl)
    {
        var results = new List<PrerequisiteResult>();
        if (!string.IsNullOrWhiteSpace(gridUrl))
        {
            results.Add(CheckGrid(gridUrl));
            return results;
        }
        // Same "msedge" to "edge" mapping as in FindBrowser, so error text and RP_BROWSERS hints
        // use "edge".
        var name = browser.ToLowerInvariant() switch { "msedge" => "edge", var b => b };
        var (displayName, driverExe, downloadUrl) = name switch
        {
            "chrome" => ("Google Chrome", "chromedriver", "https://www.google.com/chrome/"),
            "edge" => ("Microsoft Edge", "msedgedriver", "https://www.microsoft.com/edge"),
            "firefox" => ("Mozilla Firefox", "geckodriver", "https://www.mozilla.org/firefox/"),
            _ => ("", "", "")
        };
        // An unsupported name returns only this one result and skips the browser and driver
        // lookups.
        if (displayName.Length == 0)
        {
            results.Add(new PrerequisiteResult($"Browser '{browser}'", CheckStatus.Missing, "not supported",
                "Selenium projects support chrome, edge, firefox."));
            return results;
        }
        var brw = FindBrowser(name);
        results.Add(brw is null
            ? new PrerequisiteResult(displayName, CheckStatus.Missing, "not installed",
                $"Install {displayName} from {downloadUrl}, or remove '{name}' from RP_BROWSERS, or run on Selenium Grid (RP_GRID_URL).")
            : new PrerequisiteResult(displayName, CheckStatus.Ok, $"{brw.Version} at {brw.Path}"));
        // Past the support check driverExe is one of the three driver names, never empty.
        var driver = FindDriverOnPath(driverExe!);
        // The driver's major version is compared only when both the driver and the browser were
        // found.
        if (driver is not null && brw is not null && name != "firefox") // geckodriver majors don't track Firefox
        {
            // The major is the text before the first dot, so "120.0.6099.71" gives "120". An
            // "unknown" version stays "unknown" and never matches.
            var driverMajor = driver.Value.Version.Split('.')[0];
            // The comparison is an exact string match against brw.Major, so driver 119.x with
            // browser 120 is reported Missing.
            results.Add(driverMajor == brw.Major
                ? new PrerequisiteResult($"{driverExe} on PATH", CheckStatus.Ok, $"{driver.Value.Version} at {driver.Value.Path} (matches {displayName} {brw.Major})")
                : new PrerequisiteResult($"{driverExe} on PATH", CheckStatus.Missing,
                    $"{displayName} version {brw.Version} did not match with Selenium {driverExe} version {driver.Value.Version} ({driver.Value.Path})",
                    $"Delete or update {driver.Value.Path}. Without a driver on PATH, Selenium Manager downloads {driverExe} {brw.Major}.x automatically."));
        }
        else if (driver is not null)
        {
            results.Add(new PrerequisiteResult($"{driverExe} on PATH", CheckStatus.Ok, $"{driver.Value.Version} at {driver.Value.Path}"));
        }
        else
        {
            // A driver that is absent from PATH is still reported Ok, because the run resolves one
            // automatically.
            results.Add(new PrerequisiteResult(driverExe!, CheckStatus.Ok,
                "not on PATH — Selenium Manager will resolve the matching version on first run (needs internet or SE_DRIVER_MIRROR_URL once)"));
        }
        return results;
    }

    /// <summary>
    /// Branded channels need an installed browser, while chromium, firefox and webkit need a build
    /// downloaded into the Playwright cache.
    /// </summary>
    public static List<PrerequisiteResult> CheckPlaywrightBrowser(string browser, string appBaseDir, bool headless)
    {
        var name = browser.ToLowerInvariant();
        // "edge" and "msedge" both go through FindBrowser, which maps them to the same install.
        if (name is "chrome" or "msedge" or "edge")
        {
            var brw = FindBrowser(name);
            var label = name == "chrome" ? "Google Chrome (Playwright channel 'chrome')" : "Microsoft Edge (Playwright channel 'msedge')";
            return [brw is null
                ? new PrerequisiteResult(label, CheckStatus.Missing, "not installed",
                    $"Install {(name == "chrome" ? "Google Chrome" : "Microsoft Edge")}, or run: pwsh bin/Debug/<tfm>/playwright.ps1 install {(name == "chrome" ? "chrome" : "msedge")}, or use 'chromium'.")
                : new PrerequisiteResult(label, CheckStatus.Ok, $"{brw.Version} at {brw.Path}")];
        }
        // Any other name gives one Missing result, before browsers.json is read.
        if (name is not ("chromium" or "firefox" or "webkit"))
        {
            return [new PrerequisiteResult($"Browser '{browser}'", CheckStatus.Missing, "not supported",
                "Playwright projects support chromium, chrome, msedge, firefox, webkit.")];
        }
        // browsers.json lists the browser builds that the Playwright driver in the build output
        // expects, and it exists only after a build.
        var browsersJson = Path.Combine(appBaseDir, ".playwright", "package", "browsers.json");
        if (!File.Exists(browsersJson))
        {
            return [new PrerequisiteResult("Playwright driver", CheckStatus.Missing, $"{browsersJson} not found",
                "Build the project first (dotnet build) so Microsoft.Playwright copies its driver into the output folder.")];
        }
        var pathVar = Environment.GetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH");
        // PLAYWRIGHT_BROWSERS_PATH wins unless it is empty or "0". Otherwise the OS default cache
        // folder is used.
        var browsersDir = pathVar is { Length: > 0 } && pathVar != "0"
            ? pathVar
            : RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? Path.Combine(LocalAppData, "ms-playwright")
                : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                    ? Path.Combine(Home, "Library", "Caches", "ms-playwright")
                    : Path.Combine(Home, ".cache", "ms-playwright");
        // A malformed file, or one without "browsers", "name" or "revision", throws, and the
        // exception propagates to the caller.
        using var doc = JsonDocument.Parse(File.ReadAllText(browsersJson));
        var names = new List<string> { name };
        // Headless chromium checks only the headless shell build, not the full chromium build.
        if (name == "chromium" && headless) names = ["chromium-headless-shell"];
        var results = new List<PrerequisiteResult>();
        foreach (var b in names)
        {
            JsonElement entry = default;
            var found = false;
            // Linear search of the "browsers" array, taking the first entry whose name matches.
            foreach (var candidate in doc.RootElement.GetProperty("browsers").EnumerateArray())
            {
                if (candidate.GetProperty("name").GetString() == b) { entry = candidate; found = true; break; }
            }
            // A name the file does not list adds no result, so the returned list can be empty.
            if (!found) continue; // name the driver doesn't know
            var revision = entry.GetProperty("revision").GetString()!;
            var browserVersion = entry.TryGetProperty("browserVersion", out var ver) ? ver.GetString() : null;
            // The cache folder name uses underscores and the revision, so
            // "chromium-headless-shell" with revision "1148" becomes
            // "chromium_headless_shell-1148".
            var folder = b.Replace('-', '_') + "-" + revision;
            // Only the folder's existence is checked, not its contents.
            var present = Directory.Exists(Path.Combine(browsersDir, folder));
            results.Add(present
                ? new PrerequisiteResult($"Playwright {b} {browserVersion}", CheckStatus.Ok, Path.Combine(browsersDir, folder))
                : new PrerequisiteResult($"Playwright {b} {browserVersion}", CheckStatus.Missing, $"build {folder} not found in {browsersDir}",
                    $"Run: {PowerShellInvocation()} {Path.Combine(appBaseDir, "playwright.ps1")} install {name}   (offline: copy '{folder}' from a connected machine into {browsersDir})"));
        }
        return results;
    }

    /// <summary>
    /// Runs five checks in order: SDK, adb with the device state, Java, the Appium server, and the
    /// app file when a path is given.
    /// </summary>
    public static List<PrerequisiteResult> CheckAndroid(string appiumUrl, string device, string? appPath)
    {
        var results = new List<PrerequisiteResult>();
        // ANDROID_HOME is preferred. ANDROID_SDK_ROOT is used only when ANDROID_HOME is unset or
        // empty.
        var sdkRaw = new[] { "ANDROID_HOME", "ANDROID_SDK_ROOT" }
            .Select(Environment.GetEnvironmentVariable).FirstOrDefault(v => !string.IsNullOrEmpty(v));
        // Three outcomes: no variable set, variable pointing to an existing folder, or variable
        // pointing nowhere.
        results.Add(sdkRaw is null
            ? new PrerequisiteResult("Android SDK", CheckStatus.Missing, "ANDROID_HOME and ANDROID_SDK_ROOT are not set",
                "Install the Android SDK command-line tools (free, from developer.android.com) and set ANDROID_HOME to the SDK folder, e.g. setx ANDROID_HOME \"Y:\\DevTools\\android-sdk\"")
            : Directory.Exists(sdkRaw)
                ? new PrerequisiteResult("Android SDK", CheckStatus.Ok, sdkRaw)
                : new PrerequisiteResult("Android SDK", CheckStatus.Missing, $"ANDROID_HOME points to {sdkRaw}, which does not exist",
                    "Fix ANDROID_HOME or reinstall the SDK."));
        // sdk keeps the value even when the folder does not exist. The File.Exists test below then
        // fails and the PATH search takes over.
        var sdk = sdkRaw;

        var adbExe = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "adb.exe" : "adb";
        // adb under the SDK's platform-tools folder takes priority over adb on PATH.
        string? adb = sdk is not null && File.Exists(Path.Combine(sdk, "platform-tools", adbExe))
            ? Path.Combine(sdk, "platform-tools", adbExe)
            : FindDriverOnPath("adb")?.Path;
        if (adb is null)
        {
            results.Add(new PrerequisiteResult("adb (Android platform tools)", CheckStatus.Missing,
                "not found in ANDROID_HOME\\platform-tools or on PATH",
                "Run: android sdk install platform-tools   (or sdkmanager \"platform-tools\")"));
        }
        else
        {
            // If adb cannot be run or times out, the output is empty, so the device matches no
            // line and the list of connected serials is empty.
            var listed = Run(adb, "devices") ?? "";
            // The serial must be followed by a tab or space, so "emulator-5554" does not match a
            // line for "emulator-55540".
            var line = listed.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(device + "\t", StringComparison.Ordinal) || l.StartsWith(device + " ", StringComparison.Ordinal));
            // The state is the second field, so the line "emulator-5554\tdevice" yields "device".
            var state = line?.Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1);
            // Skip(1) drops the header line printed by adb devices. Each remaining line
            // contributes its first tab-separated field.
            var connected = listed.Split('\n').Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => l.Split('\t')[0]).ToList();
            // A missing line or any other state falls to the default arm, which lists the serials
            // that are connected.
            results.Add(state switch
            {
                "device" => new PrerequisiteResult($"Android device {device}", CheckStatus.Ok, "connected"),
                "unauthorized" => new PrerequisiteResult($"Android device {device}", CheckStatus.Missing,
                    "connected but not authorized for USB debugging", "Unlock the phone and accept the 'Allow USB debugging' prompt."),
                "offline" => new PrerequisiteResult($"Android device {device}", CheckStatus.Missing, "offline",
                    "Restart the emulator or reconnect the device; then run: adb kill-server && adb start-server"),
                _ => new PrerequisiteResult($"Android device {device}", CheckStatus.Missing,
                    connected.Count == 0 ? "no device or emulator is connected" : $"not connected (connected: {string.Join(", ", connected)})",
                    device.StartsWith("emulator-", StringComparison.Ordinal)
                        ? "Start an emulator: emulator -avd <name>   (list them with: emulator -list-avds), or set RP_DEVICE to a connected serial."
                        : "Connect the phone with USB debugging enabled, or set RP_DEVICE to one of the connected serials.")
            });
        }

        var java = Environment.GetEnvironmentVariable("JAVA_HOME");
        // A JAVA_HOME folder that exists is Ok. Java found only on PATH is a Warning. Neither is
        // Missing.
        results.Add(!string.IsNullOrEmpty(java) && Directory.Exists(java)
            ? new PrerequisiteResult("Java (needed by UiAutomator2)", CheckStatus.Ok, java)
            : FindDriverOnPath("java") is { } jdk
                ? new PrerequisiteResult("Java (needed by UiAutomator2)", CheckStatus.Warning, $"java on PATH ({jdk.Path}) but JAVA_HOME is not set",
                    "Set JAVA_HOME to the JDK folder.")
                : new PrerequisiteResult("Java (needed by UiAutomator2)", CheckStatus.Missing, "no JDK found",
                    "Install a free JDK 17+ (e.g. Eclipse Temurin or Microsoft Build of OpenJDK) and set JAVA_HOME."));

        results.Add(CheckAppium(appiumUrl));
        // The app file is checked only when a path is given.
        if (!string.IsNullOrEmpty(appPath))
        {
            results.Add(File.Exists(appPath)
                ? new PrerequisiteResult("App file", CheckStatus.Ok, appPath)
                : new PrerequisiteResult("App file", CheckStatus.Missing, $"{appPath} not found",
                    "Build the app or set RP_APP_PATH to the .apk to install (or leave it empty to use the installed app)."));
        }
        return results;
    }

    /// <summary>
    /// Performs one synchronous GET of the server's status endpoint and never throws. Every failure
    /// becomes a Missing result.
    /// </summary>
    public static PrerequisiteResult CheckAppium(string appiumUrl)
    {
        try
        {
            // A new client per call with a five-second timeout keeps an unreachable server from
            // blocking the check for long.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var body = client.GetStringAsync(appiumUrl.TrimEnd('/') + "/status").GetAwaiter().GetResult();
            // Takes the first "version" string value in the JSON text. When none is present it is
            // empty and no version is shown.
            var version = Regex.Match(body, "\"version\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
            return new PrerequisiteResult("Appium server", CheckStatus.Ok, $"{appiumUrl} ready" + (version.Length > 0 ? ", Appium " + version : ""));
        }
        catch (Exception ex)
        {
            // Only the exception type name is shown, for example TaskCanceledException on a
            // timeout.
            return new PrerequisiteResult("Appium server", CheckStatus.Missing, $"{appiumUrl} not reachable ({ex.GetType().Name})",
                "Start it: appium --address 127.0.0.1 --port 4723   (install once, free: npm install -g appium && appium driver install uiautomator2), or set RP_APPIUM_URL.");
        }
    }

    /// <summary>
    /// Resolves an "env:NAME" reference through <see cref="SecretStore"/>.
    /// </summary>
    public static PrerequisiteResult CheckSecret(string reference, string? referencedIn = null)
    {
        // Any reference without the "env:" prefix is a Warning, and no lookup is attempted.
        if (!reference.StartsWith("env:", StringComparison.Ordinal))
        {
            return new PrerequisiteResult($"Secret {reference}", CheckStatus.Warning, "provider not built in",
                "Configure the secret provider extension for this scheme.");
        }
        // "env:API_KEY" yields the name "API_KEY".
        var name = reference["env:".Length..];
        var (value, where) = SecretStore.Resolve(name);
        // The pointer text is appended only to the Missing result, to name the file that holds the
        // reference.
        var pointer = referencedIn is null ? "" : $" Referenced in {referencedIn} (the file holds only the reference, never the value).";
        if (value is not null)
        {
            // The result reports only where the value was found, never the value.
            return new PrerequisiteResult($"Secret {reference}", CheckStatus.Ok, $"set via {where} (value hidden)");
        }
        var windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        // On Windows the hint offers the store, setx and a session-only variable. Elsewhere it
        // shows export.
        var fix = windows
            ? $"Option 1 (recommended): AlriMex → Secrets → enter the value for {name} → Save. " +
              $"It is stored encrypted in {SecretStore.CredentialLocation(name)}; no restart needed. " +
              $"Option 2 (permanent for your Windows user): run  setx {name} \"<value>\"  then close and reopen the terminal / restart AlriMex. " +
              $"Option 3 (one PowerShell window only): $env:{name} = '<value>'  and start AlriMex or 'dotnet test' from that same window. " +
              $"CI/CD: map {name} from the pipeline secret store."
            : $"Run  export {name}='<value>'  in the shell that starts AlriMex or 'dotnet test' (add it to your shell profile to keep it). CI/CD: map {name} from the pipeline secret store.";
        // The "looked in" text names the credential location only on Windows.
        var location = windows
            ? $"environment variable {name} and {SecretStore.CredentialLocation(name)}"
            : $"environment variable {name}";
        return new PrerequisiteResult($"Secret {reference}", CheckStatus.Missing, $"not set — looked in {location}.{pointer}", fix);
    }

    /// <summary>
    /// An empty URL is Ok, because native-app runs have no base URL.
    /// </summary>
    public static PrerequisiteResult CheckHost(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return new PrerequisiteResult("Application URL", CheckStatus.Ok, "not used (native app)");
        }
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            return new PrerequisiteResult("Application URL", CheckStatus.Missing, $"'{baseUrl}' is not a valid URL",
                "Fix baseUrl in environments.json or RP_BASE_URL.");
        }
        // Loopback hosts and literal IP addresses skip DNS, since there is nothing to resolve.
        if (uri.IsLoopback || System.Net.IPAddress.TryParse(uri.Host, out _))
        {
            return new PrerequisiteResult($"Host {uri.Host}", CheckStatus.Ok, "local or literal address");
        }
        try
        {
            // The lookup is synchronous. At most two of the resolved addresses are listed.
            var addresses = System.Net.Dns.GetHostAddresses(uri.Host);
            return new PrerequisiteResult($"Host {uri.Host}", CheckStatus.Ok, "resolves to " + string.Join(", ", addresses.Take(2).Select(a => a.ToString())));
        }
        catch (Exception ex)
        {
            // A failed lookup is only a Warning, since the host may resolve once a private network
            // is reachable.
            return new PrerequisiteResult($"Host {uri.Host}", CheckStatus.Warning, $"DNS lookup failed: {ex.Message}",
                "Connect to the corporate VPN / private DNS, or check the host name.");
        }
    }

    public static PrerequisiteResult CheckGrid(string gridUrl)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            // GetAsync does not throw on an error status, so any reply that answers is judged by
            // its body.
            var status = client.GetAsync(gridUrl.TrimEnd('/') + "/status").GetAwaiter().GetResult();
            var body = status.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // A plain text search that accepts "ready" true written with or without one space
            // after the colon. Other spacing counts as not ready.
            return body.Contains("\"ready\": true") || body.Contains("\"ready\":true")
                ? new PrerequisiteResult("Selenium Grid", CheckStatus.Ok, $"{gridUrl} is ready")
                : new PrerequisiteResult("Selenium Grid", CheckStatus.Warning, $"{gridUrl} answered but reports not ready",
                    "Check that at least one node is registered for the requested browser.");
        }
        catch (Exception ex)
        {
            // Connection failures and the five-second timeout both land here as Missing.
            return new PrerequisiteResult("Selenium Grid", CheckStatus.Missing, $"{gridUrl} unreachable: {ex.Message}",
                "Start the Grid or fix RP_GRID_URL (e.g. http://grid-host:4444). Unset it to run locally.");
        }
    }

    /// <summary>
    /// Creates the folder when needed, then writes and deletes a throwaway file. Any exception
    /// along the way becomes Missing with its message.
    /// </summary>
    public static PrerequisiteResult CheckWritable(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            // The N format gives 32 hex digits with no hyphens, so probes from parallel checks do
            // not collide.
            var probe = Path.Combine(directory, $".probe-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return new PrerequisiteResult($"Writable {directory}", CheckStatus.Ok, "yes");
        }
        catch (Exception ex)
        {
            return new PrerequisiteResult($"Writable {directory}", CheckStatus.Missing, ex.Message,
                "Choose a folder the current user can write to.");
        }
    }

    /// <summary>
    /// Each result takes one line. A second "Fix:" line appears only for non-Ok results with a
    /// non-empty fix.
    /// </summary>
    public static string Format(IEnumerable<PrerequisiteResult> results)
    {
        var sb = new StringBuilder();
        foreach (var r in results)
        {
            // The tags are padded to equal width so names line up. Any status other than Ok or
            // Warning prints as MISSING.
            var tag = r.Status switch { CheckStatus.Ok => "[OK]     ", CheckStatus.Warning => "[WARN]   ", _ => "[MISSING]" };
            sb.AppendLine($"{tag} {r.Name}: {r.Found}");
            // The Fix line is indented to start under the result name.
            if (r.Status != CheckStatus.Ok && r.Fix.Length > 0) sb.AppendLine($"          Fix: {r.Fix}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Builds the command prefix used in Playwright install hints: pwsh when it is on PATH,
    /// otherwise Windows PowerShell with -File, otherwise a note to install PowerShell 7.
    /// </summary>
    public static string PowerShellInvocation()
    {
        return FindDriverOnPath("pwsh") is not null
            ? "pwsh"
            : RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "powershell -ExecutionPolicy Bypass -File" : "pwsh (install PowerShell 7 first)";
    }

    private static string? ExtractVersion(string? text) => text is null ? null : Regex.Match(text, @"\d+\.\d+(?:\.\d+){0,2}") is { Success: true } match ? match.Value : null;

    /// <summary>
    /// Runs a tool without a shell or window and returns its standard output, or null on any
    /// failure or after five seconds.
    /// </summary>
    private static string? Run(string file, string args)
    {
        try
        {
            // Both streams are redirected so the child writes nothing to this console.
            var psi = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi);
            // Process.Start can return null without throwing, and that case is treated as a
            // failure.
            if (p is null) return null;
            // Both streams are read asynchronously before waiting, so a full pipe cannot stall the
            // child while this waits for it to exit; standard error is drained and dropped.
            var output = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            // Waits five seconds at most. A tool that hangs, such as a GUI that ignores --version,
            // is killed with its children.
            if (!p.WaitForExit(5000))
            {
                // A failure to kill, such as the process having just exited, is swallowed so that
                // null is still returned.
                try { p.Kill(entireProcessTree: true); } catch { /* ignore */ }
                return null;
            }
            // After a normal exit the output task completes, so this wait returns the full text.
            return output.GetAwaiter().GetResult();
        }
        catch
        {
            // A missing or non-executable file throws at Start and ends here.
            return null;
        }
    }
}
