/*
 * Replays a recorded workflow in a real browser through Playwright and returns an Execution that
 * records each step's outcome. RunAsync first runs prerequisite checks. It then launches the
 * browser and a context that use the project's timeouts, and runs the enabled steps in order over
 * a map of page aliases. Dialog handlers are armed one step ahead, and popups and downloads are
 * captured. Once one step fails or the run is cancelled, every later step is skipped. ResolveAsync
 * and Build turn a step's recorded target into a locator, trying alternates when the primary is
 * not found, while AssertAsync, Value and Expected turn step data into actions and checks.
 */
using Microsoft.Playwright;
using AlriMex.Core.Model;
using AlriMex.Diagnostics;
using System.Diagnostics;

namespace AlriMex.Recorder;

/// <summary>Deterministic replay. AI is never involved — the workflow runs the way it was recorded.</summary>
public sealed class Replayer
{
    /// <summary>
    /// The project supplies the environment, the timeouts and the id; the workflow supplies the
    /// steps and the test cases.
    /// </summary>
    private readonly Project _project;
    private readonly Workflow _workflow;

    public Replayer(Project project, Workflow workflow)
    {
        _project = project;
        _workflow = workflow;
    }

    /// <summary>
    /// Returns an Execution whose status is "blocked", "failed" or "passed". progress is called
    /// once for every step result, skipped ones included. Cancellation is checked only before each
    /// step, so a step already running still completes, and the steps after it are recorded as
    /// Skipped.
    /// </summary>
    public async Task<Execution> RunAsync(ReplayOptions options, Action<StepResult>? progress = null, CancellationToken cancel = default)
    {
        var env = _project.GetEnvironment(options.EnvironmentName);
        var timeouts = _project.Generation.Timeouts;
        var execution = new Execution { ProjectId = _project.Id, WorkflowId = _workflow.Id, Browser = options.Browser, Environment = env.Name, TestCaseId = options.TestCaseId };

        // Created up front so that failure screenshots and downloaded files have somewhere to be
        // saved.
        Directory.CreateDirectory(options.ArtifactsDirectory);

        // Preflight: fail fast and actionably instead of a cryptic launch error.
        var precheck = Prerequisites.CheckPlaywrightBrowser(options.Browser, options.PlaywrightBaseDir ?? System.AppContext.BaseDirectory, options.Headless);
        // Uses the test case with the requested id, else the first one, else an empty TestCase;
        // with the empty case, any parameter-bound step later fails with KeyNotFoundException in
        // Value.
        var data = _workflow.TestCases.FirstOrDefault(t => t.Id == options.TestCaseId) ?? _workflow.TestCases.FirstOrDefault() ?? new TestCase();
        // Adds one secret check for each value backed by a secret; a location hint naming the test
        // case and parameter is given only when a project file is known.
        precheck.AddRange(data.Values.Where(v => v.SecretRef is not null).Select(v => Prerequisites.CheckSecret(v.SecretRef!,
            options.ProjectFile == null ? null : $"{options.ProjectFile} (test case {data.Id}, parameter {v.Parameter})")));
        // Only checks with status Missing stop the run; any other status lets it continue.
        var blocked = precheck.Where(r => r.Status == CheckStatus.Missing).ToList();
        if (blocked.Count > 0)
        {
            // Each blocker becomes one line such as "Name: Found. Fix: Fix", and the run ends with
            // no browser started.
            execution.Prerequisites = blocked.Select(m => $"{m.Name}: {m.Found}. Fix: {m.Fix}").ToList();
            execution.Status = "blocked";
            execution.FinishedAt = DateTimeOffset.UtcNow;
            return execution;
        }

        IPlaywright? playwright = null;
        IBrowser browser;
        try
        {
            playwright = await Playwright.CreateAsync();
            // "firefox" and "webkit" choose those engines; every other name, including "chrome"
            // and "msedge", uses Chromium, and those two names are also passed as the Channel.
            IBrowserType launcher = options.Browser switch
            {
                "firefox" => playwright.Firefox,
                "webkit" => playwright.Webkit,
                _ => playwright.Chromium,
            };
            var launch = new BrowserTypeLaunchOptions
            {
                Headless = options.Headless,
                Channel = options.Browser is "chrome" or "msedge" ? options.Browser : null,
                Proxy = string.IsNullOrEmpty(env.Proxy) ? null : new Proxy { Server = env.Proxy },
            };
            browser = await launcher.LaunchAsync(launch);
        }
        catch (Exception ex)
        {
            execution.Status = "failed";
            var report = FailureExplainer.Explain(ex, new FailureContext { Browser = options.Browser, Environment = env.Name, Url = env.StartUrl });
            execution.Steps.Add(new StepResult { StepNumber = 0, Description = "Start browser", Status = StepStatus.Failed, Error = report.Title, Failure = ToInfo(report) });
            execution.FinishedAt = DateTimeOffset.UtcNow;
            playwright?.Dispose();
            return execution;
        }

        // Kept nullable so that the finally block disposes the context only if NewContextAsync
        // succeeded.
        IBrowserContext? context = null;
        try
        {
            context = await browser.NewContextAsync(new BrowserNewContextOptions
            {
                IgnoreHTTPSErrors = env.IgnoreCertificateErrors,
                AcceptDownloads = true,
                ViewportSize = new ViewportSize { Width = 1600, Height = 1000 },
            });
            context.SetDefaultTimeout(timeouts.ActionMs);
            context.SetDefaultNavigationTimeout(timeouts.NavigationMs);
            // Assertions.SetDefaultExpectTimeout is a static setting, so it applies to every
            // Playwright assertion in the process, not only to this context.
            Microsoft.Playwright.Assertions.SetDefaultExpectTimeout(timeouts.AssertionMs);

            // Open tabs are keyed by alias, with "main" as the first tab; current is the alias
            // used by steps that have no element target.
            var pages = new Dictionary<string, IPage> { ["main"] = await context.NewPageAsync() };
            var current = "main";
            // A FIFO of planned dialog responses. Each dialog dequeues one entry, and when the
            // queue is empty the dialog is accepted with no text.
            var dialogPlan = new Queue<(bool accept, string? text)>();
            // Wired on the main page and on every popup, so all tabs draw from the same queue.
            void WireDialogs(IPage page)
            {
                page.Dialog += async (_, d) =>
                {
                    var (accept, text) = dialogPlan.Count > 0 ? dialogPlan.Dequeue() : (true, null);
                    if (accept) await d.AcceptAsync(text); else await d.DismissAsync();
                };
            }
            WireDialogs(pages["main"]);
            // Disabled steps are dropped before the loop, so i counts enabled steps only: the
            // one-step lookahead and the i == 0 rule for Navigate both apply to enabled steps.
            var steps = _workflow.Steps.Where(s => s.Enabled).ToList();
            var failed = false;

            for (var i = 0; i < steps.Count; i++)
            {
                var step = steps[i];
                var result = new StepResult { StepNumber = step.Number, Description = step.Description };
                // Skipped results carry no duration and no error, but are still reported through
                // progress.
                if (failed || cancel.IsCancellationRequested)
                {
                    result.Status = StepStatus.Skipped;
                    execution.Steps.Add(result);
                    progress?.Invoke(result);
                    continue;
                }
                var clock = Stopwatch.StartNew();
                try
                {
                    // Arm the dialog the *next* step expects (Playwright needs the handler
                    // registered before the triggering step).
                    if (steps.ElementAtOrDefault(i + 1) is { Action: StepAction.AcceptDialog or StepAction.DismissDialog } next)
                        dialogPlan.Enqueue((next.Action == StepAction.AcceptDialog, next.Literal));

                    // Element steps know their target page at record time; switching tabs
                    // changes which page later steps run on.
                    var pageAlias = step.Target is not null ? step.Context.PageAlias : current;
                    // SwitchPage makes the alias in its literal current (or "main" when there is
                    // none), and runs on that page, so the alias must already be open.
                    if (step.Action == StepAction.SwitchPage) current = step.Literal ?? "main";
                    if (step.Action == StepAction.SwitchPage) pageAlias = current;
                    // An unknown or closed alias throws here, which fails the step like any other
                    // error.
                    if (!pages.TryGetValue(pageAlias, out var page)) throw new PlaywrightException($"Page alias '{pageAlias}' is not open.");
                    // An element step on another tab also makes that tab current. For example, a
                    // click recorded on "popup1" makes a following Press with no target go to
                    // popup1.
                    current = pageAlias;

                    // A local function, so that it can be handed to RunAndWaitForPopupAsync or
                    // RunAndWaitForDownloadAsync, which must run the triggering action themselves.
                    // The locator is resolved only when the step has a target, which is why
                    // element actions use a!.
                    async Task ActAsync()
                    {
                        var a = step.Target is null ? null : await ResolveAsync(page, step, result, timeouts.ActionMs);
                        var text = Value(step, data);
                        switch (step.Action)
                        {
                            // The first enabled step navigates to the environment's StartPath
                            // whatever its literal says; later Navigate steps use their literal,
                            // or "/" when there is none.
                            case StepAction.Navigate: await page.GotoAsync(Combine(env, i == 0 ? env.StartPath : step.Literal ?? "/")); break;
                            case StepAction.GoBack: await page.GoBackAsync(); break;
                            case StepAction.GoForward: await page.GoForwardAsync(); break;
                            case StepAction.Reload: await page.ReloadAsync(); break;
                            case StepAction.Click: await a!.ClickAsync(); break;
                            case StepAction.DoubleClick: await a!.DblClickAsync(); break;
                            case StepAction.RightClick: await a!.ClickAsync(new LocatorClickOptions { Button = MouseButton.Right }); break;
                            case StepAction.Hover: await a!.HoverAsync(); break;
                            case StepAction.Scroll: await a!.ScrollIntoViewIfNeededAsync(); break;
                            case StepAction.Fill: await a!.FillAsync(text ?? ""); break;
                            // The text is split on ';' and each part is matched by option label,
                            // so "Red;Blue" selects two options.
                            case StepAction.Select: await a!.SelectOptionAsync((text ?? "").Split(';').Select(o => new SelectOptionValue { Label = o }).ToArray()); break;
                            case StepAction.Upload: await a!.SetInputFilesAsync(text ?? ""); break;
                            case StepAction.Check: await a!.CheckAsync(); break;
                            case StepAction.Uncheck: await a!.UncheckAsync(); break;
                            case StepAction.Press:
                                // With no target the key goes to the page keyboard; the key
                                // defaults to Enter in both cases.
                                if (a is null) await page.Keyboard.PressAsync(step.Literal ?? "Enter"); else await a.PressAsync(step.Literal ?? "Enter");
                                break;
                            // The closed alias is removed and control falls back to "main", so a
                            // later step on the closed alias fails at the alias lookup.
                            case StepAction.ClosePage:
                                await page.CloseAsync();
                                pages.Remove(pageAlias);
                                current = "main";
                                break;
                            case StepAction.Assert: await AssertAsync(page, a!, step, data); break;
                            // Dialog steps do nothing here because their response was queued while
                            // the previous step ran; SwitchPage was handled before the page
                            // lookup.
                            case StepAction.AcceptDialog: case StepAction.DismissDialog: case StepAction.SwitchPage: break;
                            default: throw new NotSupportedException($"Replay of {step.Action} is not supported yet.");
                        }
                    }

                    // The popup is waited on until it loads, given dialog handling, and stored
                    // under the step's alias, replacing any tab already stored under that name.
                    if (step.OpensPage is { } newAlias)
                    {
                        var popup = await page.RunAndWaitForPopupAsync(ActAsync);
                        await popup.WaitForLoadStateAsync();
                        WireDialogs(popup);
                        pages[newAlias] = popup;
                    }
                    else if (step.ExpectsDownload)
                    {
                        // Waits up to DownloadMs for the download, then saves it in the artifacts
                        // directory under the browser's suggested file name.
                        var download = await page.RunAndWaitForDownloadAsync(ActAsync, new PageRunAndWaitForDownloadOptions { Timeout = timeouts.DownloadMs });
                        await download.SaveAsAsync(Path.Combine(options.ArtifactsDirectory, download.SuggestedFilename));
                    }
                    else await ActAsync();
                    // ResolveAsync sets Healing only when a fallback locator was used, which turns
                    // a pass into Healed.
                    result.Status = result.Healing is null ? StepStatus.Passed : StepStatus.Healed;
                }
                catch (Exception ex)
                {
                    // Setting failed makes every remaining step Skipped and the run "failed".
                    failed = true;
                    result.Status = StepStatus.Failed;
                    // The step number is padded to three digits, so step 7 gives
                    // failure-step-007.png.
                    string? shot = Path.Combine(options.ArtifactsDirectory, $"failure-step-{step.Number:000}.png");
                    try
                    {
                        // The current tab may already be closed, so the screenshot falls back to
                        // the main page, and is skipped when that is closed too.
                        var p = pages.GetValueOrDefault(current) ?? pages.GetValueOrDefault("main") ?? throw new PlaywrightException("No page is open.");
                        // Password inputs and elements marked data-rp-sensitive are masked in the
                        // screenshot.
                        await p.ScreenshotAsync(new PageScreenshotOptions { Path = shot, Mask = new[] { p.Locator("input[type=password], [data-rp-sensitive]") } });
                        result.Screenshot = shot;
                    }
                    catch (PlaywrightException) { shot = null; }
                    // LocatorUsed may name the primary candidate even when fallbacks were tried,
                    // because ResolveAsync keeps the first attempted locator on failure.
                    var report = FailureExplainer.Explain(ex, new FailureContext
                    {
                        StepNumber = step.Number, StepDescription = step.Description, ElementKey = step.Target?.Key,
                        Locator = result.LocatorUsed, Browser = options.Browser, BrowserVersion = browser.Version,
                        Environment = env.Name, Url = pages.GetValueOrDefault(current)?.Url, Screenshot = result.Screenshot,
                    });
                    result.Error = report.Title;
                    result.Failure = ToInfo(report);
                }
                // The duration covers locator resolution, the action, any popup or download wait,
                // and the failure screenshot.
                result.DurationMs = clock.ElapsedMilliseconds;
                execution.Steps.Add(result);
                progress?.Invoke(result);
            }

            // A run that skipped steps, after a failure or a cancellation, has not passed.
            execution.Status = failed || execution.Steps.Any(s => s.Status == StepStatus.Skipped) ? "failed" : "passed";
            execution.FinishedAt = DateTimeOffset.UtcNow;
            return execution;
        }
        finally
        {
            // The context, the browser and Playwright are released on every path, including
            // exceptions.
            if (context is not null) await context.DisposeAsync();
            // The browser is closed after the context is disposed.
            await browser.CloseAsync();
            playwright.Dispose();
        }
    }

    /// <summary>Replay-time locator resolution: recorded winner first, then stable
    /// alternatives — the autonomous self-healing path.</summary>
    private static async Task<ILocator> ResolveAsync(IPage page, TestStep step, StepResult result, int timeoutMs)
    {
        var target = step.Target!;
        var ordered = new List<LocatorCandidate>();
        if (target.SelectedPlaywright is not null) ordered.Add(target.SelectedPlaywright);
        ordered.AddRange(target.ForEngine("playwright")
            .Where(c => c.MatchCount != 0 && c.Stable
                && !(c.Strategy == target.SelectedPlaywright?.Strategy && c.Value == target.SelectedPlaywright?.Value))
            .Take(3)); // a few healing attempts, not the whole candidate list
        // Fails the step at once when there is nothing to try.
        if (ordered.Count == 0) throw new PlaywrightException($"Element '{target.Key}' has no Playwright locator.");

        // Assertions on "nothing matched" must stay deterministic — don't heal those.
        if (step.Assertion?.Kind is AssertionKind.Hidden or AssertionKind.CountEquals)
        {
            // For Hidden and CountEquals the primary is returned without waiting, since an absent
            // element is a valid result there.
            result.LocatorUsed = ordered[0].ToString();
            return Build(page, step.Context.FrameChain, ordered[0]);
        }

        TimeoutException? last = null;
        for (var i = 0; i < ordered.Count; i++)
        {
            var locator = Build(page, step.Context.FrameChain, ordered[i]);
            try
            {
                // Waits only for the element to be attached, not visible. The primary gets the
                // full action timeout and each fallback gets at most 3000 ms, so ActionMs 10000
                // with three fallbacks can wait up to 19000 ms.
                await locator.WaitForAsync(new LocatorWaitForOptions
                {
                    State = WaitForSelectorState.Attached,
                    Timeout = i == 0 ? timeoutMs : Math.Min(3000, timeoutMs),
                });
                result.LocatorUsed = ordered[i].ToString();
                if (i > 0)
                    result.Healing = $"Primary {ordered[0]} failed; used {ordered[i]} (confidence {ordered[i].Score}/100). Review and accept in the locator inspector.";
                return locator;
            }
            catch (TimeoutException ex)
            {
                last = ex;
                // ??= keeps the first candidate tried, so a failure report names the primary
                // rather than the last fallback.
                result.LocatorUsed ??= ordered[i].ToString();
            }
        }
        // Reached only when every candidate timed out. Any exception other than TimeoutException
        // leaves the loop at once without trying further candidates.
        throw last!;
    }

    /// <summary>
    /// Scopes the candidate under the recorded iframe chain. For a chain ["#outer", "#inner"], the
    /// root becomes page.FrameLocator("#outer").FrameLocator("#inner").Locator(":root"); with an
    /// empty chain, the root is the page's own :root.
    /// </summary>
    internal static ILocator Build(IPage page, IReadOnlyList<string> frameChain, LocatorCandidate c)
    {
        // Iframe handling: walk the recorded chain with FrameLocator, so the locator
        // doesn't depend on frame load order or URLs.
        ILocator root = page.Locator(":root");
        if (frameChain.Count > 0)
        {
            IFrameLocator frame = page.FrameLocator(frameChain[0]);
            foreach (var sel in frameChain.Skip(1)) frame = frame.FrameLocator(sel);
            root = frame.Locator(":root");
        }
        return PlaywrightLocators.Build(root, c);
    }

    /// <summary>
    /// Expected is resolved before the switch, so a missing ${name} parameter fails even assertions
    /// that do not use the value.
    /// </summary>
    private static async Task AssertAsync(IPage page, ILocator locator, TestStep step, TestCase data)
    {
        var a = step.Assertion!;
        var expected = Expected(a.Expected, data);
        switch (a.Kind)
        {
            case AssertionKind.Visible: await Microsoft.Playwright.Assertions.Expect(locator).ToBeVisibleAsync(); break;
            case AssertionKind.Hidden: await Microsoft.Playwright.Assertions.Expect(locator).ToBeHiddenAsync(); break;
            case AssertionKind.Enabled: await Microsoft.Playwright.Assertions.Expect(locator).ToBeEnabledAsync(); break;
            case AssertionKind.Disabled: await Microsoft.Playwright.Assertions.Expect(locator).ToBeDisabledAsync(); break;
            case AssertionKind.Checked: await Microsoft.Playwright.Assertions.Expect(locator).ToBeCheckedAsync(); break;
            case AssertionKind.TextEquals: await Microsoft.Playwright.Assertions.Expect(locator).ToHaveTextAsync(expected); break;
            case AssertionKind.TextContains: await Microsoft.Playwright.Assertions.Expect(locator).ToContainTextAsync(expected); break;
            case AssertionKind.ValueEquals: await Microsoft.Playwright.Assertions.Expect(locator).ToHaveValueAsync(expected); break;
            case AssertionKind.AttributeEquals: await Microsoft.Playwright.Assertions.Expect(locator).ToHaveAttributeAsync(a.Attribute ?? "", expected); break;
            // int.Parse throws on a non-integer expected value, which fails the step.
            case AssertionKind.CountEquals: await Microsoft.Playwright.Assertions.Expect(locator).ToHaveCountAsync(int.Parse(expected)); break;
            // The text is escaped and matched case-insensitively, so "Cart" passes on a URL
            // containing "/cart?id=1"; UrlEquals below needs an exact match.
            case AssertionKind.UrlContains: await Microsoft.Playwright.Assertions.Expect(page).ToHaveURLAsync(new System.Text.RegularExpressions.Regex(System.Text.RegularExpressions.Regex.Escape(expected), System.Text.RegularExpressions.RegexOptions.IgnoreCase)); break;
            case AssertionKind.UrlEquals: await Microsoft.Playwright.Assertions.Expect(page).ToHaveURLAsync(expected); break;
            case AssertionKind.TitleContains: await Microsoft.Playwright.Assertions.Expect(page).ToHaveTitleAsync(new System.Text.RegularExpressions.Regex(System.Text.RegularExpressions.Regex.Escape(expected), System.Text.RegularExpressions.RegexOptions.IgnoreCase)); break;
            case AssertionKind.TitleEquals: await Microsoft.Playwright.Assertions.Expect(page).ToHaveTitleAsync(expected); break;
        }
    }

    /// <summary>
    /// Returns the literal for unbound steps. Bound steps take the test case value with the same
    /// parameter name, or fail when there is none. A secret reference loses any "env:" prefix
    /// before lookup, so "env:API_KEY" is looked up as "API_KEY", and an unset secret fails the
    /// step.
    /// </summary>
    private static string? Value(TestStep step, TestCase data)
    {
        if (step.Parameter is not { } binding) return step.Literal;
        var value = data.Values.FirstOrDefault(v => v.Parameter == binding.Name)
            ?? throw new KeyNotFoundException($"No test data row for parameter '{binding.Name}' in test case '{data.Id}'.");
        if (value.SecretRef is { } secret)
        {
            var (resolved, _) = SecretStore.Resolve(secret.StartsWith("env:") ? secret[4..] : secret);
            return resolved ?? throw new InvalidOperationException($"Secret '{secret}' is not set.");
        }
        return value.Value;
    }

    private static string Expected(string? expected, TestCase data)
    {
        // Only "${name}" with a non-empty name is a parameter reference; "${}" has length 3 and is
        // kept as literal text. "${user}" looks up the parameter "user".
        if (expected is not null && expected.Length > 3 && expected.StartsWith("${") && expected.EndsWith('}'))
            return data.Values.FirstOrDefault(v => v.Parameter == expected[2..^1])?.Value
                ?? throw new KeyNotFoundException($"No test data row for parameter '{expected[2..^1]}'.");
        // A null expected value compares as the empty string.
        return expected ?? "";
    }

    // A leading "/" is a path under BaseUrl, even where the OS would read it as an absolute file URI.
    private static string Combine(EnvironmentConfig env, string path) =>
        Uri.TryCreate(path, UriKind.Absolute, out _) && !path.StartsWith('/') ? path : env.BaseUrl.TrimEnd('/') + "/" + path.TrimStart('/');

    /// <summary>
    /// Copies the report's five fields into the FailureInfo stored on the step result.
    /// </summary>
    private static FailureInfo ToInfo(FailureReport r) => new()
    {
        Category = r.Category, Title = r.Title, UserMessage = r.UserMessage,
        SuggestedFix = r.SuggestedFix, TechnicalDetails = r.TechnicalDetails,
    };
}
