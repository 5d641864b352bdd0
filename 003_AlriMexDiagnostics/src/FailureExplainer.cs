/*
 * Classifies failure text, taken from an exception chain or from a raw string, into a
 * FailureReport for non-technical readers. Context values are copied into the report first. The
 * text is then tried against the ordered Rules table, and the first rule whose pattern matches
 * sets the category and fills the title, user message and suggested fix. Flatten turns an
 * exception chain into one text block so that rules can match messages from inner exceptions too.
 * When no rule matches, the report is marked "Unknown" and its message is the first line of the
 * text. The rule table is static and built once, so its order alone decides which explanation
 * wins.
 */
using System.Text.RegularExpressions;

namespace AlriMex.Diagnostics;

/// <summary>Turns raw technical error text into a FailureReport for a non-technical reader.</summary>
public static class FailureExplainer
{
    /// <summary>
    /// Every rule pattern is built with these options. IgnoreCase lets "ChromeDriver" also match
    /// "chromedriver". Singleline makes "." match newlines, so lazy ".*?" gaps can span the several
    /// lines of a flattened exception, as the version-mismatch, Appium and Grid patterns need.
    /// </summary>
    private static Regex R(string pattern) =>
        new(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>Categorises an exception. Rules are checked from most specific to broad.</summary>
    public static FailureReport Explain(Exception exception, FailureContext? context = null)
        => Explain(Flatten(exception), context);

    /// <summary>Categorises the technical details of a failure and suggests a fix.</summary>
    public static FailureReport Explain(string details, FailureContext? context = null)
    {
        // A missing context becomes an empty FailureContext, so every rule lambda can read
        // c.Browser, c.Url or c.Locator without checking c itself for null.
        context ??= new FailureContext();
        // Context values are copied before any rule runs. A rule may overwrite them, as the
        // version-mismatch rule does with BrowserVersion and DriverVersion, and the fallback path
        // keeps them unchanged.
        var report = new FailureReport
        {
            TechnicalDetails = details,
            StepNumber = context.StepNumber,
            StepDescription = context.StepDescription,
            ElementKey = context.ElementKey,
            Locator = context.Locator,
            Browser = context.Browser,
            BrowserVersion = context.BrowserVersion,
            DriverVersion = context.DriverVersion,
            Environment = context.Environment,
            Url = context.Url,
            Screenshot = context.Screenshot,
            Trace = context.Trace,
        };

        // Rules are tried in array order and the first success returns at once. Moving a broad
        // rule above a specific one therefore hides the specific one completely.
        foreach (var rule in Rules)
        {
            // The match is not anchored, so a pattern may hit anywhere in the text: in an inner
            // exception line or even in the stack trace.
            var match = rule.Pattern.Match(details);
            if (!match.Success)
            {
                continue;
            }
            // The category comes from the rule entry, and several entries share one category
            // (three use "BrowserNotInstalled"). The category therefore does not identify which
            // pattern matched.
            report.Category = rule.Category;
            rule.Apply(match, report, context);
            return report;
        }

        report.Category = "Unknown";
        report.Title = "Unexpected error";
        // Only the first line is shown. Trim drops the trailing '\r' of CRLF text. For flattened
        // exceptions this line is "Full.Type.Name: outer message".
        report.UserMessage = details.Split('\n')[0].Trim();
        report.SuggestedFix = "Review the technical details, the screenshot and the log. Report the message to the " +
                              "AlriMex team if it should be explained automatically.";
        return report;
    }

    /// <summary>Flattens an exception chain into one text block for matching.</summary>
    public static string Flatten(Exception exception)
    {
        var sb = new System.Text.StringBuilder();
        // Walks the InnerException chain from the outermost exception inward and writes one
        // "FullName: Message" line per level, so messages of wrapped exceptions become matchable.
        for (var current = exception; current is not null; current = current.InnerException)
        {
            sb.AppendLine($"{current.GetType().FullName}: {current.Message}");
        }
        // Only the outermost exception's stack trace is appended. If the exception was never
        // thrown, StackTrace is null and StringBuilder.Append adds nothing.
        sb.Append(exception.StackTrace);
        return sb.ToString();
    }

    /// <summary>
    /// One table entry: the category label, the compiled pattern, and the callback that fills the
    /// report from the successful match.
    /// </summary>
    private sealed record Rule(string Category, Regex Pattern, Fill Apply);
    /// <summary>
    /// Receives the successful match, the report to mutate in place, and the context. Explain has
    /// already replaced a null context, so the context is never null here.
    /// </summary>
    private delegate void Fill(Match m, FailureReport r, FailureContext c);

    private static readonly Rule[] Rules =
    {
        // Browser/driver version mismatch must be tested before generic connection errors.
        new("BrowserDriverVersionMismatch",
            R(@"This version of (ChromeDriver|Microsoft Edge WebDriver|MSEdgeDriver) only supports (?:Chrome|Microsoft Edge) version (\d+).*?Current browser version is ([\d.]+)(?: with binary path ([^\r\n]+?\.exe|/[^\s]+))?"),
            (m, r, c) =>
            {
                // Group 1 holds which driver produced the message. Both Edge spellings contain
                // "Edge", so either selects the Edge texts.
                var isEdge = m.Groups[1].Value.Contains("Edge", StringComparison.OrdinalIgnoreCase);
                var browser = isEdge ? "Microsoft Edge" : "Chrome";
                var driver = isEdge ? "Microsoft Edge WebDriver (msedgedriver)" : "ChromeDriver";
                // Group 2 is the major version the driver supports. A non-empty context
                // DriverVersion is kept only if it starts with that major version. For example,
                // with group 2 "114", a context of "114.0.5735.90" is kept, while a context of
                // "120.0" is replaced by "114".
                var driverVersion = (c.DriverVersion is { Length: > 0 } dv && dv.StartsWith(m.Groups[2].Value))
                    ? dv : m.Groups[2].Value;
                r.BrowserVersion = m.Groups[3].Value;
                r.DriverVersion = $"{driver} {driverVersion}";
                // Split(' ')[0] keeps only the text before the first space, so the title shows
                // just the version token even when the context value carries more.
                r.Title = $"{browser} version {m.Groups[3].Value} did not match the Selenium {driver} version {driverVersion.Split(' ')[0]}";
                // Group 4, the optional binary path, appears in the message only when the message
                // contained "with binary path".
                r.UserMessage = $"{browser} {m.Groups[3].Value} is installed" +
                                (m.Groups[4].Success ? $" at {m.Groups[4].Value.Trim()}" : "") +
                                $", but the {driver} that Selenium started only supports {browser} {m.Groups[2].Value}. " +
                                "The browser was updated (or the driver is old), so the session could not be created.";
                // The suggested driver line uses the browser's major version. For example, a
                // browser version of "120.0.6099.71" gives "install ChromeDriver 120.x".
                r.SuggestedFix = $"Remove the outdated {(isEdge ? "msedgedriver.exe" : "chromedriver.exe")} from PATH (or from the project folder) so Selenium Manager downloads the matching driver automatically, " +
                                 $"or install {driver} {m.Groups[3].Value.Split('.')[0]}.x. In locked-down networks set SE_DRIVER_MIRROR_URL or pre-provision the driver.";
            }),

        // Selenium couldn't start the browser at all — its own message says to set the
        // browser executable path, but from a test run's point of view the fix is
        // installing the browser (or pointing the launcher at a different one).
        new("BrowserNotInstalled",
            R(@"Expected browser binary location|unable to find binary in default location|Unable to find a matching set of capabilities"),
            (m, r, c) =>
            {
                // Title and messages here are fixed text and do not read the match, the report or
                // the context.
                r.Title = "Firefox could not be started by geckodriver";
                r.UserMessage = $"geckodriver could not find a compatible Firefox installation.";
                r.SuggestedFix = "Install Firefox (or set the browser binary path in environments.json), and remove any old geckodriver.exe from PATH so Selenium Manager can resolve a matching version.";
            }),

        // Playwright browsers live in the user profile (%LOCALAPPDATA%\ms-playwright).
        new("PlaywrightBrowserNotInstalled",
            R(@"Executable doesn't exist at ([^\r\n]+)"),
            (m, r, c) =>
            {
                // Group 1 is the rest of the line after "Executable doesn't exist at", trimmed of
                // trailing spaces.
                var exe = m.Groups[1].Value.Trim();
                // Uses default options, so this is case-sensitive. It takes the folder name right
                // after "ms-playwright". For example,
                // ".../ms-playwright/chromium-1097/chrome-win/chrome.exe" gives "chromium-1097",
                // and a path without that folder gives an empty string.
                var owningBuild = System.Text.RegularExpressions.Regex.Match(exe, @"ms-playwright[\\/]+([a-z_-]+-\d+)").Groups[1].Value;
                // With an empty build name the text would contain a double space ("build  is
                // not"), and Replace collapses it to one space.
                r.Title = $"Playwright browser build {(owningBuild.Length > 0 ? owningBuild : "")} is not installed".Replace("  ", " ");
                r.UserMessage = $"Playwright needs its own browser build at {exe}, but it has not been downloaded on this machine (or was downloaded for a different Playwright version).";
                // When the context names no browser, the install command defaults to chromium.
                r.SuggestedFix = $"Run: pwsh bin/Debug/<tfm>/playwright.ps1 install --with-deps {c.Browser ?? "chromium"}   (offline machines: copy the ms-playwright folder from a connected machine and set PLAYWRIGHT_BROWSERS_PATH). Or use channel 'chrome'/'msedge' to run on installed browsers.";
            }),

        // Chromium's own launcher output when Windows refuses to start chrome.exe
        // (SxS/activation context problems, spawn EPERM/EACCES, side-by-side failures).
        new("BrowserLaunchBlocked",
            R(@"spawn (UNKNOWN|EACCES|EPERM)|side-by-side configuration is incorrect"),
            (m, r, c) =>
            {
                // Searches the whole technical text for the token after "<launching> ". If no
                // launch line exists, the result is empty and the parenthesised path is left out
                // of the message.
                var exe = System.Text.RegularExpressions.Regex.Match(r.TechnicalDetails, @"<launching> (\S+)").Groups[1].Value;
                r.Title = $"Windows refused to start the {c.Browser ?? "browser"} executable";
                // Group 1 succeeds only for the "spawn ..." alternative. When the side-by-side
                // text matched, the message says "spawn error" instead.
                r.UserMessage = $"The browser files are present{(exe == "" ? "" : $" ({exe})")} but the operating system would not start them (spawn {(m.Groups[1].Success ? m.Groups[1].Value : "error")}). " +
                                "Typical causes: a side-by-side (SxS) dependency that cannot be activated on this Windows build, an incomplete download, or antivirus / application control blocking unsigned executables in the user profile.";
                r.SuggestedFix = "Open Event Viewer → Windows Logs → Application and look for 'SideBySide' errors naming the missing assembly; " +
                                 $"reinstall with playwright.ps1 install --force {c.Browser ?? "<browser>"}; ask IT to allow %LOCALAPPDATA%\\ms-playwright in application control; " +
                                 "or run this browser through Selenium with the installed edition / a Selenium Grid node.";
            }),

        // Playwright's channel (RP_BROWSERS=chrome|msedge) points at an installed browser; do not confuse
        // it with the 'chromium' distribution which is downloaded to the user profile.
        new("BrowserNotInstalled",
            R(@"Chromium distribution '([^']+)' is not found at ([^\r\n]+)"),
            (m, r, c) =>
            {
                // Maps channel names to product names. The switch is case-sensitive while the
                // pattern is not, so a channel written "Chrome" is shown as is.
                var name = m.Groups[1].Value switch { "chrome" => "Google Chrome", "msedge" => "Microsoft Edge", var other => other };
                r.Title = $"{name} is not installed";
                r.UserMessage = $"The test asked Playwright to use the installed {name} (channel '{m.Groups[1].Value}'), but it was not found at {m.Groups[2].Value.Trim()}.";
                r.SuggestedFix = $"Install {name}, or run: pwsh bin/Debug/<tfm>/playwright.ps1 install {m.Groups[1].Value}, or switch RP_BROWSERS to 'chromium'.";
            }),

        new("BrowserNotInstalled",
            R(@"cannot find (Chrome|Firefox|Edge|MicrosoftEdge) binary|no (?:chrome|msedge|firefox) binary|Unable to (?:find|locate) (?:a )?(?:browser|(chrome|firefox|edge)) (?:binary|installation)"),
            (m, r, c) =>
            {
                // Group 1 holds the name of the "cannot find" form and group 2 that of the "Unable
                // to" form; both are empty when the "no ... binary" alternative matched, or the
                // "Unable to" form without a browser name, so the browser from the context is
                // preferred when it is set.
                r.Title = $"{c.Browser ?? m.Groups[1].Value + m.Groups[2].Value} is not installed";
                // In the concatenation below, + binds tighter than ??. The two groups are joined
                // only when c.Browser is null. For example, with no context browser, "cannot find
                // Firefox binary" gives "Firefox".
                r.UserMessage = $"Selenium could not find the {c.Browser ?? m.Groups[1].Value + m.Groups[2].Value} executable on this machine.";
                r.SuggestedFix = "Install the browser, or remove it from RP_BROWSERS / environments.json 'browsers', or run on Selenium Grid (RP_GRID_URL).";
            }),

        new("DriverDownloadFailed",
            R(@"(Unable to obtain driver for \w+|Selenium Manager (?:failed|did not)|error sending request for url \(https://[^)]*(?:googleapis|chrome-for-testing|msedgedriver|github)[^)]*\))"),
            (m, r, c) =>
            {
                // The URL alternative matches only when the failed request URL inside the
                // parentheses contains one of the listed download hosts. Other request errors fall
                // through to later rules.
                r.Title = "Selenium Manager could not download the browser driver";
                r.UserMessage = "Selenium tried to download the driver that matches your browser but the download failed (no internet, proxy, or firewall).";
                r.SuggestedFix = "Set HTTPS_PROXY for Selenium Manager, or set SE_DRIVER_MIRROR_URL to an internal mirror, or place the exact matching driver on PATH and set SE_OFFLINE=true.";
            }),

        // Mobile (Appium/Android) rules — must come before the generic connection-refused rule.
        new("AppiumServerUnreachable",
            R(@"(?=.*(?:4723|appium))(?=.*(?:actively refused|Unable to connect to the remote server|ECONNREFUSED|No connection could be made))"),
            (m, r, c) =>
            {
                // The pattern is two zero-width lookaheads, and with Singleline both scan to the
                // end of the text. It matches when the port 4723 or the word "appium" and a
                // refusal phrase both appear anywhere, in either order. It sits above
                // GridConnectionFailure, which would otherwise claim "Unable to connect to the
                // remote server".
                r.Title = "The Appium server is not running";
                r.UserMessage = "The test tried to reach the Appium server (default http://127.0.0.1:4723) but nothing answered.";
                r.SuggestedFix = "Start it: appium --address 127.0.0.1 --port 4723   (install once, free: npm install -g appium && appium driver install uiautomator2). Use RP_APPIUM_URL for another address.";
            }),

        new("AppiumDriverMissing",
            R(@"Could not find a driver for automationName '([^']+)'"),
            (m, r, c) =>
            {
                // Group 1 is the automationName the server had no driver for.
                r.Title = $"The Appium {m.Groups[1].Value} driver is not installed";
                r.UserMessage = $"Appium is running but has no driver for '{m.Groups[1].Value}'.";
                // Only XCUITest, compared case-insensitively, gets the Mac instruction. Every
                // other automation name gets the uiautomator2 command.
                r.SuggestedFix = m.Groups[1].Value.Equals("XCUITest", StringComparison.OrdinalIgnoreCase)
                    ? "On the Mac run: appium driver install xcuitest"
                    : "Run: appium driver install uiautomator2   (then restart the Appium server)";
            }),

        new("DeviceNotConnected",
            R(@"(Device ([\w\-.:]+) was not in the list of connected devices|Could not find a connected Android device|No device connected|device '([^']+)' not found)"),
            (m, r, c) =>
            {
                r.Title = "The Android device or emulator is not connected";
                // Group 1 spans the whole alternation, so the message is the exact phrase that
                // matched, including any device serial it contains.
                r.UserMessage = m.Groups[1].Value;
                r.SuggestedFix = "Start the emulator (emulator -avd <name>) or plug in the phone with USB debugging on; check with: adb devices. Set RP_DEVICE to the serial shown there.";
            }),

        new("AndroidSdkMissing",
            R(@"(Neither ANDROID_HOME nor ANDROID_SDK_ROOT environment variable was exported|ANDROID_HOME is not set)"),
            (m, r, c) =>
            {
                r.Title = "Appium cannot find the Android SDK";
                r.UserMessage = "The Appium server process does not see ANDROID_HOME / ANDROID_SDK_ROOT.";
                r.SuggestedFix = "Set ANDROID_HOME (setx ANDROID_HOME \"<sdk folder>\"), then restart the Appium server from a new terminal.";
            }),

        new("JavaMissing",
            R(@"(JAVA_HOME is not set|The JAVA_HOME environment variable is not set|Cannot find any JDK)"),
            (m, r, c) =>
            {
                r.Title = "Appium cannot find Java";
                r.UserMessage = "UiAutomator2 needs a JDK (for apksigner) and the Appium server cannot find one.";
                r.SuggestedFix = "Install a free JDK 17+ and set JAVA_HOME, then restart the Appium server from a new terminal.";
            }),

        new("AppInstallFailed",
            R(@"(INSTALL_FAILED_[A-Z_]+|INSTALL_PARSE_FAILED_[A-Z_]+)"),
            (m, r, c) =>
            {
                r.Title = $"The app could not be installed ({m.Groups[1].Value})";
                // Arms are tested top to bottom on substrings of the code. For example,
                // "INSTALL_FAILED_OLDER_SDK" gets the newer-Android text, and any code containing
                // none of the three substrings, including the INSTALL_PARSE_FAILED ones, falls to
                // the last arm.
                r.UserMessage = m.Groups[1].Value switch
                {
                    var code when code.Contains("UPDATE_INCOMPATIBLE") => "A copy of the app signed with a different key is already installed.",
                    var code when code.Contains("OLDER_SDK") => "The app needs a newer Android version than the device has.",
                    var code when code.Contains("INSUFFICIENT_STORAGE") => "The device is out of storage.",
                    var code => $"Android refused the install ({code}).",
                };
                r.SuggestedFix = "Uninstall the existing app (adb uninstall <package>), use an emulator with a newer Android version, or free storage; then run again.";
            }),

        new("AppLaunchFailed",
            R(@"(Activity used to start app doesn't exist|Cannot start the '([^']+)' application|Activity class \{[^}]+\} does not exist)"),
            (m, r, c) =>
            {
                r.Title = "The app could not be launched";
                // Group 1 is the whole matched phrase, so the user sees the launcher's own
                // wording.
                r.UserMessage = m.Groups[1].Value;
                r.SuggestedFix = "Check appPackage / appActivity in TestData/mobile.json (adb shell cmd package resolve-activity --brief <package> prints the launch activity).";
            }),

        new("GridConnectionFailure",
            R(@"(Could not start a new session\. (?:Error while connecting|Possible causes)|Unable to connect to the remote server|No connection could be made because the target machine actively refused it.*?(?:4444|/wd/hub|/session))"),
            (m, r, c) =>
            {
                // The "actively refused" alternative needs 4444, /wd/hub or /session somewhere
                // later in the text. A refusal without these and without Appium markers reaches
                // the later network rules or the fallback instead.
                r.Title = "Selenium Grid could not be reached";
                r.UserMessage = "The test is configured to run on a remote Selenium Grid, but the Grid did not respond or has no free node for this browser.";
                r.SuggestedFix = "Check RP_GRID_URL (e.g. http://grid-host:4444), that the Grid is running (open <grid>/status), and that a node exists for the requested browser. Unset RP_GRID_URL to run locally.";
            }),

        new("BrowserCrash",
            R(@"(DevToolsActivePort file doesn't exist|chrome not reachable|browser has disconnected|Target (?:page, context or browser|closed)|Browser closed|session deleted because of page crash|tab crashed|Failed to decode response from marionette)"),
            (m, r, c) =>
            {
                r.Title = "The browser crashed or was closed";
                // Group 1 carries the exact crash phrase into the message, for example "tab
                // crashed".
                r.UserMessage = $"The browser process stopped unexpectedly ({m.Groups[1].Value}).";
                r.SuggestedFix = "In containers add --disable-dev-shm-usage or increase /dev/shm; check memory; avoid closing the browser while the test runs; re-run headed to observe.";
            }),

        new("DnsResolutionFailure",
            R(@"(net::ERR_NAME_NOT_RESOLVED|NS_ERROR_UNKNOWN_HOST|No such host is known|Could not resolve host)"),
            (m, r, c) =>
            {
                r.Title = "The application's host name could not be resolved";
                // Falls back to generic wording when the context has no URL.
                r.UserMessage = $"DNS lookup failed for {c.Url ?? "the application URL"}. Internal sites usually need the corporate VPN or private DNS.";
                r.SuggestedFix = "Connect to the VPN, check the baseUrl for typos in environments.json (or RP_BASE_URL), and verify with: nslookup <host>.";
            }),

        new("ConnectionRefused",
            R(@"(net::ERR_CONNECTION_REFUSED|NS_ERROR_CONNECTION_REFUSED|ERR_CONNECTION_RESET|ERR_CONNECTION_TIMED_OUT|NS_ERROR_NET_TIMEOUT|ERR_ADDRESS_UNREACHABLE)"),
            (m, r, c) =>
            {
                r.Title = "The application did not accept the connection";
                // Tested after the DNS rule, so a name that cannot be resolved is never reported
                // as a refused connection.
                r.UserMessage = $"The browser reached the host but the connection failed ({m.Groups[1].Value}). The server may be down, on another port, or blocked by a firewall.";
                r.SuggestedFix = "Confirm the application is running and the port in baseUrl is correct; check firewall/VPN rules.";
            }),

        new("CertificateError",
            R(@"(net::ERR_CERT_[A-Z_]+|SEC_ERROR_[A-Z_]+|SSL_ERROR_[A-Z_]+|MOZILLA_PKIX_ERROR_[A-Z_]+|certificate (?:verify|has expired|is not trusted))"),
            (m, r, c) =>
            {
                r.Title = "The site's TLS certificate is not trusted";
                // Group 1 is the browser's certificate error code, or the matched "certificate
                // ..." phrase.
                r.UserMessage = $"The browser rejected the certificate ({m.Groups[1].Value}). Test environments often use self-signed or internal-CA certificates.";
                r.SuggestedFix = "Preferred: install your corporate root CA on the machine/agent. For non-production only: set \"ignoreCertificateErrors\": true for this environment in environments.json.";
            }),

        new("ProxyError",
            R(@"(net::ERR_PROXY_CONNECTION_FAILED|ERR_TUNNEL_CONNECTION_FAILED|NS_ERROR_PROXY_[A-Z_]+|ERR_PROXY_[A-Z_]+)"),
            (m, r, c) =>
            {
                r.Title = "The proxy server refused or failed the connection";
                // Group 1 is the proxy error code reported by the browser.
                r.UserMessage = $"Traffic goes through a proxy that failed ({m.Groups[1].Value}).";
                r.SuggestedFix = "Check the 'proxy' value for this environment in environments.json and that the proxy allows the application host; add the host to the bypass list if it is internal.";
            }),

        new("AuthenticationFailure",
            R(@"(net::ERR_INVALID_AUTH_CREDENTIALS|401 Unauthorized|HTTP Error 401|Access is denied)"),
            (m, r, c) =>
            {
                r.Title = "Authentication was rejected";
                r.UserMessage = "The application rejected the supplied credentials.";
                r.SuggestedFix = "Check the secret referenced for this environment (environment variable value), that the account is not locked, and that it has access to this environment. AlriMex never bypasses authentication.";
            }),

        new("MissingSecret",
            R(@"Secret '([^']+)' is not set"),
            (m, r, c) =>
            {
                // Group 1 is the secret reference exactly as it appears between the quotes.
                r.Title = $"Secret {m.Groups[1].Value} is not configured";
                r.UserMessage = $"The test needs the secret '{m.Groups[1].Value}' but it is not available on this machine.";
                // The prefix check is case-sensitive. [4..] strips the four characters "env:", so
                // "env:MY_VAR" tells the user to set MY_VAR.
                r.SuggestedFix = m.Groups[1].Value.StartsWith("env:")
                    ? $"Set the environment variable {m.Groups[1].Value[4..]} (locally: setx {m.Groups[1].Value[4..]} \"...\" then restart the shell; in CI: map it from the pipeline secret store)."
                    : "Configure the secret provider for this reference.";
            }),

        new("MultipleElementsMatched",
            R(@"strict mode violation: (.+?) resolved to (\d+) elements"),
            (m, r, c) =>
            {
                // Group 2 is the element count, and group 1 is the locator text up to " resolved
                // to".
                r.Title = $"Locator matched {m.Groups[2].Value} elements instead of one";
                r.UserMessage = $"{m.Groups[1].Value} is ambiguous: the page now contains {m.Groups[2].Value} matching elements, so the test refuses to guess.";
                r.SuggestedFix = "Choose a more specific primary locator in element-locators.csv (a test id, role + name, or a locator scoped to a parent), or ask developers to add data-testid.";
            }),

        new("ElementObscured",
            R(@"(?:element click intercepted.*?Other element would receive the click: (<[^>]+>)|(<[^>]+>) (?:from .*? subtree )?intercepts pointer events)"),
            (m, r, c) =>
            {
                // The Selenium wording puts the covering element in group 1, and the Playwright
                // wording puts it in group 2.
                var intercepting = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                r.Title = "Another element covered the target";
                r.UserMessage = $"The element was found but {intercepting} was on top of it (overlay, spinner, cookie banner or sticky header).";
                r.SuggestedFix = "Add a wait for the overlay/spinner to disappear before this step, close the banner in an earlier step, or scroll the element into view.";
            }),

        new("StaleElement",
            R(@"stale element reference|element is not attached to the (?:page )?document|Element is not attached to the DOM"),
            (m, r, c) =>
            {
                r.Title = "The page re-rendered the element";
                r.UserMessage = "The element was found, but the application replaced it (re-render, refresh, or list update) before the action ran.";
                r.SuggestedFix = "Usually transient: the step is retried automatically when retryCount > 0. If it persists, wait for the re-render to finish (e.g. wait for a spinner to disappear).";
            }),

        new("FrameNotFound",
            R(@"no such frame|Unable to locate frame|frame was detached|Frame not found"),
            (m, r, c) =>
            {
                // Uses fixed text only, because the frame phrases carry no frame name to show.
                r.Title = "The iframe could not be found";
                r.UserMessage = "The step runs inside an iframe that is not present (or was reloaded).";
                r.SuggestedFix = "Check the frame_chain column in element-locators.csv and wait for the iframe to load.";
            }),

        new("WindowNotFound",
            R(@"no such window|target window already closed|Popup did not open|Page alias '([^']+)' is not open"),
            (m, r, c) =>
            {
                r.Title = "The expected browser window or popup is not open";
                r.UserMessage = "The step targets a window/popup that was never opened, was blocked, or has already been closed.";
                r.SuggestedFix = "Check that the previous step really opens the popup (popup blockers, changed link target), and the window column in element-locators.csv.";
            }),

        new("DownloadFailure",
            R(@"(Download did not complete[^\r\n]*|download (?:was )?(?:canceled|failed)[^\r\n]*)"),
            (m, r, c) =>
            {
                r.Title = "The file download did not complete";
                r.UserMessage = m.Groups[1].Value;
                r.SuggestedFix = "Check the download directory is writable, increase timeouts.downloadMs, and confirm the link still produces a file.";
            }),

        new("UploadFailure",
            R(@"(File not found[^\r\n]*|ENOENT[^\r\n]*|Upload file '([^']+)' does not exist)"),
            (m, r, c) =>
            {
                r.Title = "The file to upload was not found";
                r.UserMessage = m.Groups[1].Value;
                r.SuggestedFix = "Put the file in TestData/files and reference it by name in test-data.csv (data_type=file).";
            }),

        new("ElementNotInteractable",
            R(@"(element not interactable|element is not visible|element is disabled|Element is not enabled|invalid element state)"),
            (m, r, c) =>
            {
                r.Title = "The element exists but cannot be used yet";
                r.UserMessage = $"The element was found but it is hidden, disabled or read-only ({m.Groups[1].Value}).";
                r.SuggestedFix = "Add a wait for the element to become enabled/visible, or check that a previous step (e.g. ticking a checkbox) enables it.";
            }),

        new("ElementNotFound",
            R(@"(no such element: Unable to locate element: (\{[^}]*\})|An element could not be located on the page using the given search parameters[^\r\n]*|Timeout \d+ms exceeded.*?waiting for (Locator\([^\r\n]*?\)|Get[A-Za-z]+\([^\r\n]*?\)|locator\([^\r\n]*?\))|Element not found[^\r\n]*)"),
            (m, r, c) =>
            {
                // The locator comes from group 2 (Selenium's "{...}" selector), then group 3
                // (Playwright's "waiting for ..." locator), then the context. Only if all three
                // are missing does the message say "the locator".
                var locator = m.Groups[2].Success ? m.Groups[2].Value
                            : m.Groups[3].Success ? m.Groups[3].Value
                            : c.Locator;
                r.Title = "The element was not found";
                // This rule sits above Timeout, so a Playwright timeout that names a locator is
                // reported as a missing element. Bare timeouts reach the Timeout rule.
                r.UserMessage = $"No element matched {locator ?? "the locator"} within the timeout. The page may not have loaded, the step may be on a different page/frame, or the locator changed.";
                r.SuggestedFix = "Open the failure screenshot to see the page state; update the locator in element-locators.csv (try the fallback column), or increase timeouts.actionMs if the page is slow.";
            }),

        new("AssertionFailed",
            R(@"(Expected[: ].*?(?:But was|but was|Received)[: ].*?)(?:\r?\n\s*at |\z)|(Locator expected to [^\r\n]+)|(Expected (?:url|title|text|value)[^\r\n]+)"),
            (m, r, c) =>
            {
                r.Title = "An assertion did not hold";
                // The first successful group among the three alternatives is used. Group 1 runs
                // lazily until a stack-trace line ("\n at ") or the end of the text, so a
                // multi-line expected/actual pair is kept whole.
                r.UserMessage = $"The application did not show the expected result: {(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value).Trim()}";
                r.SuggestedFix = "Decide whether this is a product defect or outdated expected data; update expected_result in test-data.csv if the change is intended.";
            }),

        new("Timeout",
            R(@"(Timed out after \d+ seconds?[^\r\n]*|Timeout \d+ms exceeded[^\r\n]*|WebDriverTimeoutException[^\r\n]*)"),
            (m, r, c) =>
            {
                r.Title = "The wait condition was not met in time";
                // Group 1 is the timeout line up to its end. It is reached only when no element or
                // assertion rule matched first.
                r.UserMessage = m.Groups[1].Value;
                r.SuggestedFix = "Check whether the application is slower in this environment; raise the relevant value under 'timeouts' in environments.json; never add fixed sleeps.";
            }),

        new("InvalidTestData",
            R(@"(CSV ends inside a quoted field[^\r\n]*|Missing required column[^\r\n]*|No test data row[^\r\n]*|Locator key '([^']+)' not found[^\r\n]*)"),
            (m, r, c) =>
            {
                r.Title = "The data or locator file is invalid";
                // Shows the exact validation line, for example the missing-column or
                // unknown-locator-key text.
                r.UserMessage = m.Groups[1].Value;
                r.SuggestedFix = "Open the CSV in AlriMex's CSV validation screen (or a text editor) and fix the reported row/column.";
            }),

        new("UnsupportedBrowser",
            R(@"Unsupported browser '([^']+)'"),
            (m, r, c) =>
            {
                r.Title = $"Browser '{m.Groups[1].Value}' is not supported by this project";
                // Group 1 is the browser name as given in the error text.
                r.UserMessage = $"'{m.Groups[1].Value}' is not one of the browsers this framework supports.";
                r.SuggestedFix = "Selenium: chrome, edge, firefox. Playwright: chromium, chrome, msedge, firefox, webkit.";
            }),

        new("MissingDependency",
            R(@"(Could not load file or assembly '([^',]+)|DllNotFoundException[^\r\n]*|The type or namespace name '([^']+)' could not be found)"),
            (m, r, c) =>
            {
                r.Title = "A required library is missing";
                // Group 1 is the whole matched alternative. For the assembly form it stops before
                // the comma or closing quote that ends the name, so the opening quote stays in the
                // message.
                r.UserMessage = m.Groups[1].Value;
                r.SuggestedFix = "Run 'dotnet restore' (NuGet access is required once), then rebuild.";
            }),

        new("SessionNotCreated",
            R(@"(session not created[^\r\n]*)"),
            (m, r, c) =>
            {
                // As the last rule, it catches the generic "session not created" line only when no
                // more specific rule above, such as the version-mismatch rule, has matched.
                r.Title = "The browser session could not be created";
                r.UserMessage = m.Groups[1].Value;
                r.SuggestedFix = "Run the AlriMex prerequisite check (doctor) to compare installed browser and driver versions.";
            }),
    };
}
