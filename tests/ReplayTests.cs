/*
 * Builds an order workflow by hand with OrderProject, serves OrderPage from LocalSite and replays
 * it with Replayer, checking the run and step statuses for a clean pass, a healed locator, a
 * failed assertion, a cancelled run, a closed main tab and a missing secret. The page's Send
 * button asks for confirmation and then writes a message built from the name, size and gift box,
 * so the expected message of each test case proves that every earlier step took effect. Target and
 * OrderProject are internal so other tests in the assembly can build the same data.
 */
using AlriMex.Core.Locators;
using AlriMex.Core.Model;
using AlriMex.Recorder;

namespace AlriMex.Tests;

public sealed class ReplayTests
{
    /// <summary>
    /// The message reads the name through aria-label, not the id, so it still works when the
    /// healing test renames the id; it only changes if the confirm is accepted.
    /// </summary>
    private const string OrderPage = """
        <title>Order</title>
        <input id="name" aria-label="Name">
        <select id="size" aria-label="Size"><option>Small</option><option>Large</option></select>
        <label><input type="checkbox" id="gift"> Gift</label>
        <button id="send" onclick="if (confirm('Send?')) document.getElementById('msg').textContent = 'Sent ' + document.querySelector('[aria-label=Name]').value + ' ' + document.getElementById('size').value + (document.getElementById('gift').checked ? ' gift' : '')">Send</button>
        <p id="msg"></p>
        """;

    /// <summary>
    /// Builds an ElementTarget from engine, strategy and value tuples, then lets
    /// LocatorRanker.Apply score the candidates and pick a locator per engine, so callers get a
    /// target ready to replay.
    /// </summary>
    internal static ElementTarget Target(string key, string tag, params (string Engine, string Strategy, string Value)[] candidates)
    {
        var target = new ElementTarget
        {
            Key = key, Tag = tag, Description = key,
            Candidates = candidates.Select(c => new LocatorCandidate { Engine = c.Engine, Strategy = c.Strategy, Value = c.Value }).ToList(),
        };
        LocatorRanker.Apply(target);
        return target;
    }

    /// <summary>A fill, a select, a check, a click that raises a confirm and a text assertion, bound to test data.</summary>
    internal static Project OrderProject(string baseUrl)
    {
        // Two candidates: a css id usable by both engines and a Playwright label fallback that the
        // healing test falls back to.
        var name = Target("order.name", "input", ("both", "css", "#name"), ("playwright", "label", "Name"));
        // The recorded primary is the id, as a user would choose in the locator inspector.
        name.SelectedPlaywright = name.Candidates.First(c => c.Strategy == "css");
        // For TC001 the page writes "Sent " + name + " " + size + " gift": "Sent Ada Large gift",
        // since the check step always ticks the box.
        var workflow = new Workflow
        {
            Name = "Place order",
            Steps =
            [
                new() { Action = StepAction.Navigate, Description = "Open the order page", PageName = "Order" },
                new() { Action = StepAction.Fill, Target = name, Parameter = new() { Name = "name" }, Description = "Enter name", PageName = "Order" },
                new() { Action = StepAction.Select, Target = Target("order.size", "select", ("both", "css", "#size")), Parameter = new() { Name = "size" }, Description = "Choose size", PageName = "Order" },
                new() { Action = StepAction.Check, Target = Target("order.gift", "input", ("both", "css", "#gift")), Description = "Tick gift", PageName = "Order" },
                new() { Action = StepAction.Click, Target = Target("order.send", "button", ("playwright", "role", "button|Send")), Description = "Click Send", PageName = "Order" },
                new() { Action = StepAction.AcceptDialog, Description = "Accept the confirmation", PageName = "Order" },
                new() { Action = StepAction.Assert, Target = Target("order.msg", "p", ("both", "css", "#msg")), Assertion = new() { Kind = AssertionKind.TextEquals, Expected = "${expectedMsg}" }, Description = "Verify the message", PageName = "Order" },
            ],
            TestCases =
            [
                new() { Id = "TC001", Name = "Ada", Values = [new() { Parameter = "name", Value = "Ada" }, new() { Parameter = "size", Value = "Large" }, new() { Parameter = "expectedMsg", Value = "Sent Ada Large gift" }] },
                new() { Id = "TC002", Name = "Bob", Values = [new() { Parameter = "name", Value = "Bob" }, new() { Parameter = "size", Value = "Small" }, new() { Parameter = "expectedMsg", Value = "Sent Bob Small gift" }] },
            ],
        };
        // The steps are built without numbers; Renumber assigns them in list order before the
        // project is returned.
        workflow.Renumber();
        return new Project
        {
            Id = "shop", Name = "Shop",
            Environments = [new() { Name = "qa", BaseUrl = baseUrl, StartPath = "/order" }],
            Workflows = [workflow],
            Generation = new() { Timeouts = new() { ActionMs = 3000, AssertionMs = 2000 } },
        };
    }

    /// <summary>
    /// Each run gets a fresh temporary artifacts directory; the token is passed through to
    /// RunAsync.
    /// </summary>
    private static Task<Execution> Replay(Project project, string testCase = "TC001", CancellationToken cancel = default) =>
        new Replayer(project, project.Workflows[0]).RunAsync(new ReplayOptions
        {
            Browser = "chrome", TestCaseId = testCase, ArtifactsDirectory = Directory.CreateTempSubdirectory().FullName,
        }, cancel: cancel);

    [Fact]
    public async Task A_recorded_workflow_passes_every_step()
    {
        using var site = new LocalSite(new() { ["/order"] = OrderPage });
        // TC002 expects "Sent Bob Small gift".
        var run = await Replay(OrderProject(site.Url), "TC002");
        Assert.Equal("passed", run.Status);
        Assert.All(run.Steps, s => Assert.Equal(StepStatus.Passed, s.Status));
        // One result per workflow step.
        Assert.Equal(7, run.Steps.Count);
    }

    [Fact]
    public async Task A_broken_primary_locator_heals_through_a_stable_fallback()
    {
        // With the id renamed, css=#name matches nothing, while the aria-label still matches the
        // label fallback.
        using var site = new LocalSite(new() { ["/order"] = OrderPage.Replace("id=\"name\"", "id=\"full-name\"") });
        var run = await Replay(OrderProject(site.Url));
        Assert.Equal("passed", run.Status);
        var fill = run.Steps[1];
        Assert.Equal(StepStatus.Healed, fill.Status);
        // The healing note names the failed primary and the fallback used.
        Assert.Contains("Primary css=#name failed; used label=Name", fill.Healing);
    }

    [Fact]
    public async Task A_failed_assertion_fails_the_run_with_a_screenshot_and_a_diagnosis()
    {
        // The page now writes "Rejected ...", so the text assertion at index 6 fails.
        using var site = new LocalSite(new() { ["/order"] = OrderPage.Replace("'Sent '", "'Rejected '") });
        var project = OrderProject(site.Url);
        // An extra step after the assertion shows that steps after a failure are skipped, not run.
        project.Workflows[0].Steps.Add(new() { Action = StepAction.Click, Target = Target("order.send", "button", ("playwright", "role", "button|Send")), Description = "Send again" });
        // Renumber again so the appended step gets the next number.
        project.Workflows[0].Renumber();

        var run = await Replay(project);

        Assert.Equal("failed", run.Status);
        var failed = run.Steps[6];
        Assert.Equal(StepStatus.Failed, failed.Status);
        // The failed step's screenshot was written to disk.
        Assert.True(File.Exists(failed.Screenshot));
        Assert.Equal("An assertion did not hold", failed.Error);
        Assert.Equal("AssertionFailed", failed.Failure!.Category);
        Assert.Equal(StepStatus.Skipped, run.Steps[7].Status);
    }

    [Fact]
    public async Task A_run_cancelled_or_failing_after_its_main_tab_closed_does_not_pass()
    {
        using var site = new LocalSite(new() { ["/order"] = OrderPage });
        // An already cancelled token: no step runs, each is Skipped, and the run counts as failed
        // rather than passed.
        var cancelled = await Replay(OrderProject(site.Url), cancel: new CancellationToken(canceled: true));
        Assert.Equal("failed", cancelled.Status);
        Assert.All(cancelled.Steps, s => Assert.Equal(StepStatus.Skipped, s.Status));

        var project = OrderProject(site.Url);
        // Closing the tab at index 1 leaves the fill, now at index 2, with no main page to act on.
        project.Workflows[0].Steps.Insert(1, new() { Action = StepAction.ClosePage, Description = "Close the tab" });
        project.Workflows[0].Renumber();
        var run = await Replay(project);
        Assert.Equal("failed", run.Status);
        Assert.Contains("Page alias 'main' is not open.", run.Steps[2].Failure!.TechnicalDetails);
    }

    [Fact]
    public async Task A_missing_secret_blocks_the_run_before_the_browser_starts()
    {
        // The run is blocked before the browser starts, so this URL is never contacted.
        var project = OrderProject("http://127.0.0.1:9");
        // Marks the name parameter secret and points TC001's value at an environment variable the
        // test expects to be unset.
        project.Workflows[0].Steps[1].Parameter = new() { Name = "name", Sensitivity = Sensitivity.Secret, DataType = "secret" };
        project.Workflows[0].TestCases[0].Values[0] = new() { Parameter = "name", SecretRef = "env:ALRIMEX_UNSET_TEST_SECRET" };

        var run = await Replay(project);

        Assert.Equal("blocked", run.Status);
        // No step results, because no browser was started.
        Assert.Empty(run.Steps);
        var line = Assert.Single(run.Prerequisites);
        Assert.Contains("Secret env:ALRIMEX_UNSET_TEST_SECRET", line);
        // The prerequisite line names the missing secret and gives the export command to set it.
        Assert.Contains("export ALRIMEX_UNSET_TEST_SECRET=", line);
    }
}
