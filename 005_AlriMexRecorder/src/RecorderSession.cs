using System.Collections.Concurrent;
using Microsoft.Playwright;
using AlriMex.Core.Locators;
using AlriMex.Core.Model;
using AlriMex.Core.Security;

namespace AlriMex.Recorder;

/// <summary>Records a web workflow in a Playwright-driven browser.</summary>
public sealed class RecorderSession : IAsyncDisposable
{
    /// <summary>The page script (page-script.js): captures actions for the recorder and answers window.__rpScan for the scanner.</summary>
    public static string PageScript { get; } = LoadPageScript();

    // [id, "tag#id" when unique, a unique name/title/src selector, the positional path] of an iframe element.
    private const string FrameSelectorScript = """
        e => {
          const t = e.localName, r = e.getRootNode(), one = s => { try { return r.querySelectorAll(s).length === 1; } catch { return false; } };
          const attr = ['name', 'title', 'src'].map(a => e.getAttribute(a) && `${t}[${a}="${e.getAttribute(a).replace(/["\\]/g, '\\$&')}"]`).find(s => s && one(s));
          const parts = [];
          for (let n = e; n; n = n.parentElement) {
            const same = n.parentElement ? [...n.parentElement.children].filter(c => c.localName === n.localName) : [n];
            parts.unshift(same.length > 1 ? `${n.localName}:nth-of-type(${same.indexOf(n) + 1})` : n.localName);
          }
          return [e.id, e.id && one(t + '#' + CSS.escape(e.id)) ? t + '#' + CSS.escape(e.id) : '', attr || '', parts.join(' > ')];
        }
        """;

    private readonly IPlaywright _playwright;
    private readonly IBrowser _browser;
    private readonly Workflow _workflow;
    private readonly StepBuilder _builder;
    private readonly Lock _gate = new();
    private readonly List<string> _notices = [];
    private readonly ConcurrentDictionary<string, IPage> _pages = new();
    // Page events are handled one after another in arrival order, so a dialog or popup follows the step that caused it.
    private Task _queue = Task.CompletedTask;
    private int _popups;
    private bool _stopped;

    private RecorderSession(IPlaywright playwright, IBrowser browser, Workflow workflow)
    {
        _playwright = playwright;
        _browser = browser;
        _workflow = workflow;
        _builder = new StepBuilder(workflow);
    }

    public Workflow Workflow => _workflow;

    /// <summary>The open pages by alias: "main", then "popup1", "popup2"… as steps refer to them.</summary>
    public IReadOnlyDictionary<string, IPage> Pages => _pages;

    /// <summary>The iframe selectors leading to the frame, outermost first; empty for the main frame.</summary>
    public static async Task<List<string>> FrameChainAsync(IFrame frame)
    {
        var chain = new List<string>();
        try
        {
            for (var f = frame; f.ParentFrame is not null; f = f.ParentFrame)
            {
                var found = await (await f.FrameElementAsync()).EvaluateAsync<string[]>(FrameSelectorScript);
                // A generated id would not survive the next build, so it loses to name, title, src and position.
                chain.Insert(0, found[1].Length > 0 && LocatorRanker.AssessStability(found[0]).Stable ? found[1]
                    : found[2].Length > 0 ? found[2] : found[3]);
            }
        }
        // A frame detached while it was being read keeps the part of the chain already known.
        catch (PlaywrightException) { }
        return chain;
    }

    /// <summary>Opens the browser on the environment's start page and records into the workflow.</summary>
    public static async Task<RecorderSession> StartAsync(Project project, Workflow workflow, string? environmentName = null,
        string browser = "chrome", bool headless = false)
    {
        var env = project.GetEnvironment(environmentName);
        var playwright = await Playwright.CreateAsync();
        RecorderSession? session = null;
        try
        {
            var launched = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
            {
                Headless = headless,
                Channel = browser == "msedge" ? "msedge" : "chrome",
                Proxy = string.IsNullOrEmpty(env.Proxy) ? null : new Proxy { Server = env.Proxy },
            });
            session = new RecorderSession(playwright, launched, workflow);
            var context = await launched.NewContextAsync(new BrowserNewContextOptions
            {
                IgnoreHTTPSErrors = env.IgnoreCertificateErrors,
                AcceptDownloads = true,
            });
            var s = session;
            await context.ExposeBindingAsync("__rpRecord", (BindingSource source, string json) =>
                s.Enqueue(() => s.OnCaptureAsync(source, json)));
            await context.AddInitScriptAsync(PageScript);
            var page = await context.NewPageAsync();
            session.Watch(page, "main");
            bool fresh;
            lock (session._gate)
            {
                // Created under the lock before any step binds a parameter.
                _ = session._builder.DataCase;
                fresh = workflow.Steps.Count == 0;
            }
            await page.GotoAsync(env.StartUrl);
            // Replay always opens the start page first, so a new workflow starts with that step.
            if (fresh)
            {
                var title = await page.TitleAsync();
                lock (session._gate)
                {
                    workflow.Steps.Insert(0, new TestStep
                    {
                        Action = StepAction.Navigate, Literal = env.StartPath, Description = "Open the start page",
                        PageName = StepBuilder.PageNameFrom(title, null, page.Url), RecordedAt = DateTimeOffset.UtcNow,
                        Context = new StepContext { Url = page.Url, Title = title },
                    });
                    workflow.Renumber();
                }
            }
            return session;
        }
        catch
        {
            if (session is not null) await session.DisposeAsync();
            else playwright.Dispose();
            throw;
        }
    }

    /// <summary>Copies of the steps and notices recorded so far.</summary>
    public (List<TestStep> Steps, List<string> Notices) Snapshot()
    {
        lock (_gate) return ([.. _workflow.Steps], [.. _notices]);
    }

    /// <summary>Closes the browser, renumbers and hands the workflow back.</summary>
    public async Task<Workflow> StopAsync()
    {
        // A value still being typed has had no change event yet.
        foreach (var frame in _pages.Values.SelectMany(p => p.Frames))
        {
            try { await frame.EvaluateAsync("() => window.__rpFlush && window.__rpFlush()"); }
            catch (PlaywrightException) { }
        }
        Task queue;
        lock (_gate) queue = _queue;
        try { await queue.WaitAsync(TimeSpan.FromSeconds(10)); }
        catch (TimeoutException) { lock (_gate) _notices.Add("The last page events were still being read when recording stopped; they were left out."); }
        await DisposeAsync();
        lock (_gate) _workflow.Renumber();
        return _workflow;
    }

    public async ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_stopped) return;
            _stopped = true;
        }
        try { await _browser.CloseAsync(); }
        catch (PlaywrightException) { }
        _playwright.Dispose();
    }

    private static string LoadPageScript()
    {
        using var stream = typeof(RecorderSession).Assembly.GetManifestResourceStream("AlriMex.Recorder.page-script.js")!;
        return new StreamReader(stream).ReadToEnd();
    }

    private void Watch(IPage page, string alias)
    {
        _pages[alias] = page;
        page.Close += (_, _) => _pages.TryRemove(alias, out _);
        page.Popup += (_, popup) =>
        {
            var popupAlias = "popup" + Interlocked.Increment(ref _popups);
            Watch(popup, popupAlias);
            Enqueue(() => Mark(alias, step => step.OpensPage is null && !step.ExpectsDownload,
                step => step.OpensPage = popupAlias, $"opens a new page, recorded as '{popupAlias}'"));
        };
        page.Download += (_, download) => Enqueue(() => Mark(alias, step => step.OpensPage is null,
            step => step.ExpectsDownload = true, $"downloads {download.SuggestedFilename}"));
        // Dialogs are accepted (a prompt with its default text), as replay does for the step that expects them.
        page.Dialog += async (_, dialog) =>
        {
            var text = dialog.Type == "prompt" ? dialog.DefaultValue : null;
            Enqueue(() =>
            {
                lock (_gate)
                {
                    var last = _workflow.Steps.LastOrDefault();
                    if (!_stopped && last is not null)
                        Add(new TestStep
                        {
                            Action = StepAction.AcceptDialog, Literal = text, Description = $"Accept the {dialog.Type} dialog",
                            PageName = last.PageName, Context = new StepContext { PageAlias = alias },
                        });
                }
                return Task.CompletedTask;
            });
            try { await dialog.AcceptAsync(text); }
            catch (PlaywrightException) { }
        };
    }

    // Flags the last step recorded on the page, when it qualifies.
    private Task Mark(string alias, Func<TestStep, bool> qualifies, Action<TestStep> apply, string what)
    {
        lock (_gate)
        {
            var step = _workflow.Steps.LastOrDefault(s => s.Context.PageAlias == alias);
            if (!_stopped && step is not null && qualifies(step))
            {
                apply(step);
                _notices.Add($"Step {step.Number} {what}.");
            }
        }
        return Task.CompletedTask;
    }

    private void Enqueue(Func<Task> work)
    {
        lock (_gate)
            _queue = _queue.ContinueWith(async _ =>
            {
                try { await work(); }
                catch (Exception ex) { lock (_gate) _notices.Add("A page event could not be recorded: " + ex.Message); }
            }, TaskScheduler.Default).Unwrap();
    }

    private async Task OnCaptureAsync(BindingSource source, string json)
    {
        var evt = CaptureEvent.Parse(json);
        var alias = _pages.FirstOrDefault(p => p.Value == source.Page).Key;
        StepAction? action = evt?.Action switch
        {
            "click" => StepAction.Click, "doubleClick" => StepAction.DoubleClick, "rightClick" => StepAction.RightClick,
            "fill" => StepAction.Fill, "select" => StepAction.Select, "check" => StepAction.Check, "uncheck" => StepAction.Uncheck,
            "upload" => StepAction.Upload, "press" => StepAction.Press, "assert" => StepAction.Assert, _ => null,
        };
        // Anything on the page can call the binding, so only well-formed events of this session's pages count.
        if (evt is null || alias is null || action is not { } act || evt.Element is null && act != StepAction.Press)
        {
            lock (_gate) _notices.Add("Ignored a page event that was malformed, too large or not an action.");
            return;
        }
        var chain = await FrameChainAsync(source.Frame);
        lock (_gate)
        {
            if (_stopped) return;
            var pageName = StepBuilder.PageNameFrom(evt.Context.Title, evt.Context.H1, evt.Context.Url);
            var target = evt.Element is null ? null : _builder.BuildTarget(evt.Element, pageName);
            var step = act == StepAction.Assert
                ? _builder.BuildAssertion(evt, target!, pageName)
                : new TestStep { Action = act, Target = target, Description = StepBuilder.DescribeAction(act, target, evt.Keys) };
            if (act is StepAction.Fill or StepAction.Select or StepAction.Upload)
            {
                // A redacted value never left the page; BindParameter keeps only a secret reference for it.
                step.Parameter = _builder.BindParameter(target!, evt.Element!, evt.Redacted ? null : evt.Value, evt.Redacted);
                if (step.Parameter.Sensitivity == Sensitivity.Secret)
                    _notices.Add($"Sensitive value for {target!.Description} not stored; it will be read from {SensitiveDataClassifier.SecretRefFor(step.Parameter.Name)}.");
            }
            if (act == StepAction.Press) step.Literal = evt.Keys;
            step.PageName = pageName;
            step.RecordedAt = DateTimeOffset.UtcNow;
            step.Context = new StepContext
            {
                PageAlias = alias, FrameChain = chain, ShadowHosts = evt.Element?.ShadowHosts ?? [],
                Url = evt.Context.Url, Title = evt.Context.Title,
            };
            var last = _workflow.Steps.LastOrDefault();
            // The page reports the first click of a double click as well.
            if (act == StepAction.DoubleClick && last is { Action: StepAction.Click, OpensPage: null, ExpectsDownload: false }
                && last.Target?.Key == target!.Key)
                _workflow.Steps.Remove(last);
            // A step without an element runs on the current page at replay, so a change of page is recorded first.
            if (target is null && (last?.Context.PageAlias ?? "main") != alias)
                Add(new TestStep
                {
                    Action = StepAction.SwitchPage, Literal = alias, Description = $"Switch to page '{alias}'", PageName = pageName,
                    Context = new StepContext { PageAlias = alias }, RecordedAt = DateTimeOffset.UtcNow,
                });
            Add(step);
        }
    }

    private void Add(TestStep step)
    {
        _workflow.Steps.Add(step);
        _workflow.Renumber();
    }
}
