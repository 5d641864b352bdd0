/*
 * Records an Android session through Appium. Start opens a driver with capabilities built from the
 * app config and adds a launch step to an empty workflow. Each Perform call re-reads the page
 * source and resolves the point with AndroidHierarchy. It then builds a target with StepBuilder,
 * finds the live element using the first unique locator that Appium accepts, carries out the
 * action, and appends a TestStep to the shared Workflow. PerformDevice records back, keyboard and
 * swipe actions the same way but without a target. Builder calls and step additions run under
 * _gate, and Dispose ends the driver and renumbers the steps.
 */
using OpenQA.Selenium;
using OpenQA.Selenium.Appium;
using OpenQA.Selenium.Appium.Android;
using OpenQA.Selenium.Interactions;
using AlriMex.Core.Model;
using AlriMex.Core.Security;

namespace AlriMex.Recorder.Mobile;

public sealed record MobileSnapshot(string ScreenshotPngBase64, int Width, int Height, string? Activity, int StepCount);

/// <summary>
/// In Inspect, Checked is null for non-checkable elements and Text is null for editable ones.
/// </summary>
public sealed record MobileElementInfo(string Description, string ElementType, bool Editable, bool Checkable, bool? Checked, string? Text, List<LocatorCandidate> Candidates);

/// <summary>
/// Android watch-and-record. A screen point is resolved to an element in the live hierarchy, the
/// action is performed through Appium and recorded as a workflow step.
/// </summary>
public sealed class MobileRecorderSession : IDisposable
{
    private readonly AndroidDriver _driver;
    private readonly StepBuilder _builder;
    private readonly Workflow _workflow;
    /// <summary>
    /// Builder calls and step additions are made while holding this lock. Page-source reads and
    /// screenshots are not.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Collects user-facing messages, such as the note that a secret value was not stored.
    /// </summary>
    public List<string> Notices { get; } = [];

    private MobileRecorderSession(AndroidDriver driver, Workflow workflow)
    {
        _driver = driver;
        _workflow = workflow;
        _builder = new StepBuilder(workflow);
    }

    public Workflow Workflow => _workflow;

    public static MobileRecorderSession Start(Workflow workflow, MobileAppConfig app)
    {
        // The Appium command timeout is three minutes. An implicit wait of zero makes FindElement
        // fail at once, so Find moves straight on to its next candidate.
        var driver = new AndroidDriver(new Uri(app.AppiumUrl), CreateOptions(app), TimeSpan.FromMinutes(3));
        driver.Manage().Timeouts().ImplicitWait = TimeSpan.Zero;
        var session = new MobileRecorderSession(driver, workflow);
        lock (session._gate)
        {
            // The value is discarded; the read runs under the lock before any step is added.
            _ = session._builder.DataCase;
            // A launch step is added only to an empty workflow, so resuming a workflow that
            // already has steps does not insert a second launch.
            if (workflow.Steps.Count == 0)
                session.Add(new TestStep { Action = StepAction.Navigate, Literal = "app", Description = "Launch the app", PageName = session.PageName() });
        }
        return session;
    }

    public static AppiumOptions CreateOptions(MobileAppConfig app)
    {
        var options = new AppiumOptions();
        options.PlatformName = "Android";
        options.AutomationName = app.AutomationName;
        options.DeviceName = app.DeviceName;
        if (!string.IsNullOrEmpty(app.PlatformVersion)) options.PlatformVersion = app.PlatformVersion;
        if (!string.IsNullOrEmpty(app.AppPath)) options.App = app.AppPath;
        if (!string.IsNullOrEmpty(app.AppPackage)) options.AddAdditionalAppiumOption("appPackage", app.AppPackage);
        if (!string.IsNullOrEmpty(app.AppActivity)) options.AddAdditionalAppiumOption("appActivity", app.AppActivity);
        // The device name is used as the udid as well.
        options.AddAdditionalAppiumOption("udid", app.DeviceName);
        // noReset and fullReset are always set to opposite values of FullReset.
        options.AddAdditionalAppiumOption("noReset", !app.FullReset);
        options.AddAdditionalAppiumOption("fullReset", app.FullReset);
        // Appium reads newCommandTimeout in seconds, so this is ten minutes.
        options.AddAdditionalAppiumOption("newCommandTimeout", 600);
        options.AddAdditionalAppiumOption("forceAppLaunch", true);
        options.AddAdditionalAppiumOption("shouldTerminateApp", true);
        return options;
    }

    // ---------------- observation ----------------

    /// <summary>Screenshot plus screen size and current activity, for the live panel.</summary>
    public MobileSnapshot Snapshot()
    {
        var shot = _driver.GetScreenshot();
        var size = _driver.Manage().Window.Size;
        return new MobileSnapshot(shot.AsBase64EncodedString, size.Width, size.Height, SafeActivity(), _workflow.Steps.Count);
    }

    public (int X, int Y)? CenterOf(string idOrText)
    {
        // A resource id matches by its suffix after "/", so "name" matches "pkg:id/name". The
        // first match in document order is used.
        var node = new AndroidHierarchy(_driver.PageSource).Nodes.FirstOrDefault(n =>
            n.ResourceId.EndsWith("/" + idOrText, StringComparison.Ordinal) || n.Text == idOrText || n.ContentDesc == idOrText);
        // Integer centre, for example bounds [0,100][200,300] give (100, 200).
        return node is null ? null : ((node.Left + node.Right) / 2, (node.Top + node.Bottom) / 2);
    }

    public MobileElementInfo? Inspect(int x, int y)
    {
        var hierarchy = new AndroidHierarchy(_driver.PageSource);
        var node = hierarchy.ElementAt(x, y);
        if (node is null) return null;
        var captured = hierarchy.Describe(node);
        ElementTarget target;
        // Only the builder call is locked, while the page-source read happens outside the lock.
        lock (_gate) target = _builder.BuildTarget(captured, PageName());
        return new MobileElementInfo(
            target.Description,
            captured.ElementType,
            node.IsEditable,
            node.Flag("checkable"),
            node.Flag("checkable") ? node.Flag("checked") : null,
            node.IsEditable ? null : node.Text,
            target.Candidates);
    }

    // ---------------- recording ----------------

    public TestStep Perform(int x, int y, string action, string? value = null)
    {
        var hierarchy = new AndroidHierarchy(_driver.PageSource);
        // assertText uses exact mode, so the text node under the finger is chosen instead of the
        // button that encloses it.
        var node = hierarchy.ElementAt(x, y, exact: action == "assertText")
            ?? throw new InvalidOperationException($"No element at ({x}, {y}).");
        // The check runs before anything touches the device, so a rejected request leaves no
        // trace.
        if (action == "assertText" && node.Text.Length == 0)
            throw new InvalidOperationException("That element shows no text, so a text check would always pass. "
                                              + "Choose 'assert visible' instead, or tap the text itself.");
        // The page name is read before the action, so the step records the screen on which the
        // action started.
        var captured = hierarchy.Describe(node);
        var page = PageName();
        TestStep step;
        lock (_gate)
        {
            var target = _builder.BuildTarget(captured, page);
            // A locator that fails here has its MatchCount set to 0 inside Find. If all locators
            // fail, Find throws and no step is added.
            var element = Find(target);
            switch (action)
            {
                case "tap":
                    element.Click();
                    step = new TestStep { Action = StepAction.Click, Target = target, Description = "Tap " + target.Description };
                    break;
                case "longPress":
                    LongPress(_driver, element);
                    step = new TestStep { Action = StepAction.LongPress, Target = target, Description = "Long-press " + target.Description };
                    break;
                case "fill":
                    element.Clear();
                    element.SendKeys(value ?? "");
                    step = new TestStep { Action = StepAction.Fill, Target = target, Description = "Enter " + target.Description };
                    // A password value is never passed on; BindParameter gets null together with
                    // the sensitive flag.
                    step.Parameter = _builder.BindParameter(target, captured,
                        captured.InputType == "password" ? null : value,
                        captured.InputType == "password");
                    if (step.Parameter.Sensitivity == Sensitivity.Secret)
                        Notices.Add($"Sensitive value for {target.Description} not stored; it will be read from {SensitiveDataClassifier.SecretRefFor(step.Parameter.Name)}.");
                    break;
                case "select":
                    // The dropdown is opened first, because its rows exist in the hierarchy only
                    // while they are on screen.
                    element.Click();
                    SelectOption(value ?? throw new ArgumentException("select needs the option text."));
                    step = new TestStep { Action = StepAction.Select, Target = target, Description = "Choose " + target.Description };
                    step.Parameter = _builder.BindParameter(target, captured, value, false);
                    break;
                case "check" or "uncheck":
                {
                    var wantOn = action == "check";
                    // The element is clicked only when its state differs from the wanted one. For
                    // example, checked="true" with "uncheck" compares true with false and clicks,
                    // while "check" just records the step.
                    if ((element.GetAttribute("checked") == "true") != wantOn) element.Click();
                    step = new TestStep { Action = wantOn ? StepAction.Check : StepAction.Uncheck, Target = target, Description = (wantOn ? "Turn on" : "Turn off") + " " + target.Description };
                    break;
                }
                case "assertText":
                    var actual = element.Text;
                    // The key is the part of target.Key after the first dot; with no dot, IndexOf
                    // returns -1 and the whole key is used. That part goes through
                    // ToPascalIdentifier with "Element" as the fallback and is prefixed with
                    // "expected".
                    var key = "expected" + Sanitizer.ToPascalIdentifier(target.Key[(target.Key.IndexOf('.') + 1)..], "Element");
                    // The observed text is stored as test data, and the assertion refers to it
                    // through a ${key} placeholder instead of the literal text.
                    _builder.SetData(key, actual);
                    step = new TestStep
                    {
                        Action = StepAction.Assert,
                        Target = target,
                        Assertion = new Assertion { Kind = AssertionKind.TextEquals, Expected = "${" + key + "}" },
                        Description = "Verify " + target.Description + " shows the expected text",
                    };
                    break;
                case "assertVisible":
                    step = new TestStep
                    {
                        Action = StepAction.Assert,
                        Target = target,
                        Assertion = new Assertion { Kind = AssertionKind.Visible },
                        Description = "Verify " + target.Description + " is visible",
                    };
                    break;
                case "assertChecked":
                    step = new TestStep
                    {
                        Action = StepAction.Assert,
                        Target = target,
                        Assertion = new Assertion { Kind = AssertionKind.Checked },
                        Description = "Verify " + target.Description + " is on",
                    };
                    break;
                default:
                    throw new ArgumentException($"Unknown mobile action '{action}'.");
            }
            step.PageName = page;
            Add(step);
            return step;
        }
    }

    public TestStep PerformDevice(string action)
    {
        lock (_gate)
        {
            TestStep step;
            switch (action)
            {
                case "back":
                    _driver.Navigate().Back();
                    step = new TestStep { Action = StepAction.GoBack, Description = "Press the device Back button" };
                    break;
                case "hideKeyboard":
                    // Any WebDriverException from hiding the keyboard is ignored, and the step is
                    // still recorded.
                    try { _driver.HideKeyboard(); } catch (WebDriverException) { }
                    step = new TestStep { Action = StepAction.HideKeyboard, Description = "Hide the on-screen keyboard" };
                    break;
                case "swipeUp" or "swipeDown" or "swipeLeft" or "swipeRight":
                    // "swipeUp"[5..] gives "Up", which becomes "up".
                    var direction = action[5..].ToLowerInvariant();
                    Swipe(_driver, direction);
                    step = new TestStep { Action = StepAction.Swipe, Literal = direction, Description = "Swipe " + direction };
                    break;
                default:
                    throw new ArgumentException($"Unknown device action '{action}'.");
            }
            // Unlike Perform, the page name here is read after the action runs.
            step.PageName = PageName();
            Add(step);
            return step;
        }
    }

    // ---------------- gesture mechanics ----------------

    /// <summary>OpenQA's element.Click() is a one-shot tap. A real long-press needs a held pointer.</summary>
    public static void LongPress(AppiumDriver driver, IWebElement element)
    {
        var device = new PointerInputDevice(PointerKind.Touch, "finger");
        var sequence = new ActionSequence(device);
        // Offset (0,0) from an element origin is the element's centre in W3C actions.
        sequence.AddAction(device.CreatePointerMove(element, 0, 0, TimeSpan.Zero));
        sequence.AddAction(device.CreatePointerDown(MouseButton.Left));
        // The pointer is held down for 1200 ms before it is released.
        sequence.AddAction(device.CreatePause(TimeSpan.FromMilliseconds(1200)));
        sequence.AddAction(device.CreatePointerUp(MouseButton.Left));
        driver.PerformActions([sequence]);
    }

    public static void Swipe(AppiumDriver driver, string direction)
    {
        var size = driver.Manage().Window.Size;
        var cx = size.Width / 2;
        // Example on a 1080×2400 screen: cx is 540, top is 600, bottom is 1800, left is 135 and
        // right is 945. So "up" drags from (540,1800) to (540,600) over 400 ms.
        var top = size.Height / 4;
        var bottom = size.Height * 3 / 4;
        var left = size.Width / 8;
        var right = size.Width * 7 / 8;
        var (x1, y1, x2, y2) = direction switch
        {
            "up" => (cx, bottom, cx, top),       // finger up = scroll content down
            "down" => (cx, top, cx, bottom),
            "left" => (right, size.Height / 2, left, size.Height / 2),
            "right" => (left, size.Height / 2, right, size.Height / 2),
            _ => throw new ArgumentException($"Unknown swipe direction '{direction}'."),
        };
        var device = new PointerInputDevice(PointerKind.Touch, "finger");
        var sequence = new ActionSequence(device);
        sequence.AddAction(device.CreatePointerMove(CoordinateOrigin.Viewport, x1, y1, TimeSpan.Zero));
        sequence.AddAction(device.CreatePointerDown(MouseButton.Left));
        sequence.AddAction(device.CreatePointerMove(CoordinateOrigin.Viewport, x2, y2, TimeSpan.FromMilliseconds(400)));
        sequence.AddAction(device.CreatePointerUp(MouseButton.Left));
        driver.PerformActions([sequence]);
    }

    public void Dispose()
    {
        // A failing Quit is ignored so that the driver is still disposed and the steps are still
        // renumbered.
        try { _driver.Quit(); } catch (WebDriverException) { }
        _driver.Dispose();
        lock (_gate) _workflow.Renumber();
    }

    // ---------------- internals ----------------

    private IWebElement Find(ElementTarget target)
    {
        // Only candidates that matched exactly once in the parsed page are tried, in the order
        // ForEngine returns them.
        foreach (var candidate in target.ForEngine("appium").Where(c => c.MatchCount == 1))
        {
            try
            {
                var found = _driver.FindElement(ToBy(candidate));
                target.SelectedSelenium = target.SelectedPlaywright = null;
                return found;
            }
            catch (NoSuchElementException)
            {
                // A failed candidate is marked with a count of 0 and given a reason, so it no
                // longer counts as unique.
                candidate.MatchCount = 0;
                candidate.Reasons.Add("Not found by Appium at record time.");
            }
        }
        throw new NoSuchElementException("No unique locator worked for " + target.Description + ".");
    }

    /// <summary>
    /// Any strategy not listed is treated as XPath, which covers the "xpath" candidates from
    /// Describe.
    /// </summary>
    public static By ToBy(LocatorCandidate c) => c.Strategy switch
    {
        "accessibilityId" => MobileBy.AccessibilityId(c.Value),
        "id" => By.Id(c.Value),
        "uiautomator" => MobileBy.AndroidUIAutomator(c.Value),
        "predicate" => MobileBy.IosNSPredicate(c.Value),
        "classChain" => MobileBy.IosClassChain(c.Value),
        "className" => By.ClassName(c.Value),
        _ => By.XPath(c.Value),
    };

    /// <summary>
    /// Dropdown rows exist in the hierarchy only while on screen, so the option is scrolled into view
    /// first, with a plain text match as the fallback.
    /// </summary>
    private void SelectOption(string option)
    {
        // The option text is escaped the same way as AndroidHierarchy.Quote so it can sit inside
        // the quoted UiSelector text.
        var escaped = option.Replace("\\", "\\\\").Replace("\"", "\\\"");
        var by = MobileBy.AndroidUIAutomator(
            $"new UiScrollable(new UiSelector().scrollable(true)).scrollIntoView(new UiSelector().text(\"{escaped}\"))");
        IWebElement row;
        try
        {
            row = _driver.FindElement(by);
        }
        catch (NoSuchElementException)
        {
            // This fallback is a plain text match on the rows that are already visible.
            row = _driver.FindElement(MobileBy.AndroidUIAutomator($"new UiSelector().text(\"{escaped}\")"));
        }
        row.Click();
    }

    private void Add(TestStep step)
    {
        step.RecordedAt = DateTimeOffset.UtcNow;
        step.Context = new StepContext { PageAlias = "main", Title = SafeActivity() };
        _workflow.Steps.Add(step);
        // Steps are renumbered after every addition, so their numbers follow list order.
        _workflow.Renumber();
    }

    private string? SafeActivity() { try { return _driver.CurrentActivity; } catch (WebDriverException) { return null; } }

    /// <summary>Activity names read well as page names: ".login.LoginActivity" -> "Login".</summary>
    private string PageName()
    {
        var activity = SafeActivity();
        if (string.IsNullOrEmpty(activity)) return "App";
        var simple = activity[(activity.LastIndexOf('.') + 1)..];
        // The Length > 8 check keeps a bare "Activity" as it is instead of stripping it to an
        // empty string. For example, "com.app.Activity" stays "Activity", while "MainActivity"
        // becomes "Main".
        return simple.EndsWith("Activity", StringComparison.Ordinal) && simple.Length > 8 ? simple[..^8] : simple;
    }
}
