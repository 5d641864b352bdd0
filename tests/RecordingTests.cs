/*
 * Drives a real headless Chrome through RecorderSession against a LocalSite, performs user actions
 * with Playwright, then checks the Workflow that StopAsync returns: step actions and numbering,
 * bound test data and how secrets are kept. Recording runs alongside the page events, so each test
 * polls Snapshot until the expected step count appears before stopping. StopAsync sits in finally
 * so the session is stopped even when an assertion inside the try fails. The first test then
 * replays the recorded workflow through Replayer, supplying the password only through an
 * environment variable.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Playwright;
using AlriMex.Core;
using AlriMex.Core.Model;
using AlriMex.Recorder;

namespace AlriMex.Tests;

public sealed class RecordingTests
{
    /// <summary>
    /// A distinctive value, so its absence from the serialized project can be proved with a plain
    /// substring check.
    /// </summary>
    private const string Password = "Tr0ub4dor&3xyz";

    [Fact]
    public async Task Records_a_form_with_a_popup_and_an_assertion_keeps_the_password_out_and_replays()
    {
        // Maps each path to the HTML served for it; the using disposes the site when the test
        // ends.
        using var site = new LocalSite(new()
        {
            ["/form"] = """
                <!doctype html><title>Shop — Sign up</title><h1>Sign up</h1>
                <label for=user>User name</label><input id=user name=user>
                <label for=pw>Password</label><input id=pw name=pw type=password>
                <label for=country>Country</label><select id=country><option>Spain</option><option>France</option></select>
                <label><input type=checkbox id=terms> I accept the terms</label>
                <button id=help onclick="window.open('/help')">Open help</button>
                <a href="/done">Continue</a>
                """,
            ["/help"] = "<!doctype html><title>Help</title><p>Help text</p>",
            ["/done"] = "<!doctype html><title>Shop — Done</title><p id=msg>Thanks for signing up</p>",
        });
        // A start path without the leading slash: Replayer's Combine takes "/form" for an absolute file URI on Unix.
        var project = new Project { Id = "shop", Environments = [new EnvironmentConfig { BaseUrl = site.Url, StartPath = "form" }] };
        // The session records into the empty Workflow passed here and opens the start page itself,
        // which yields the leading Navigate step.
        var session = await RecorderSession.StartAsync(project, new Workflow(), browser: "chrome", headless: true);
        Workflow workflow;
        try
        {
            // The first tab has the alias "main"; a tab opened from it gets a numbered popup
            // alias, checked below.
            var page = session.Pages["main"];
            await page.FillAsync("#user", "ada");
            await page.FillAsync("#pw", Password);
            await page.SelectOptionAsync("#country", new SelectOptionValue { Label = "France" });
            await page.CheckAsync("#terms");
            // Waiting for the popup inside the click makes sure the new tab exists before the next
            // action, so the recorder has seen it.
            await page.RunAndWaitForPopupAsync(() => page.ClickAsync("#help"));
            await page.ClickAsync("text=Continue");
            // The Alt-click below targets #msg on /done, so the navigation must finish first.
            await page.WaitForURLAsync("**/done");
            // Alt+click marks an assertion (README, Recording).
            await page.ClickAsync("#msg", new() { Modifiers = [KeyboardModifier.Alt] });
            // Eight steps: the opening Navigate, two fills, the select, the check, two clicks and
            // the assertion.
            await WaitForStepsAsync(session, 8);
            // The help window was registered under the alias popup1.
            Assert.True(session.Pages.ContainsKey("popup1"));
        }
        finally { workflow = await session.StopAsync(); }

        var steps = workflow.Steps;
        // The password fill is recorded like any fill; only its stored value differs.
        Assert.Equal([StepAction.Navigate, StepAction.Fill, StepAction.Fill, StepAction.Select, StepAction.Check,
            StepAction.Click, StepAction.Click, StepAction.Assert], steps.Select(s => s.Action));
        // Numbers are contiguous from 1 in recording order.
        Assert.Equal(Enumerable.Range(1, 8), steps.Select(s => s.Number));
        // The help click at index 5 names the page it opens, which ties later steps on that tab to
        // it.
        Assert.Equal("popup1", steps[5].OpensPage);
        // A single test case holds one value per parameter the steps bind to.
        var data = workflow.TestCases.Single().Values;
        Assert.Equal("ada", data.Single(v => v.Parameter == steps[1].Parameter!.Name).Value);
        // Step index 2 is the password fill: its parameter is typed secret and its value holds an
        // env: reference instead of the text.
        var secret = data.Single(v => v.Parameter == steps[2].Parameter!.Name);
        Assert.Equal("secret", steps[2].Parameter!.DataType);
        Assert.StartsWith("env:", secret.SecretRef);
        Assert.Null(secret.Value);
        Assert.Equal("France", data.Single(v => v.Parameter == steps[3].Parameter!.Name).Value);
        Assert.Equal(AssertionKind.TextEquals, steps[7].Assertion!.Kind);
        // The assertion's Expected is a "${name}" placeholder; the captured text lives in the test
        // data under that parameter.
        Assert.Equal("Thanks for signing up", data.Single(v => "${" + v.Parameter + "}" == steps[7].Assertion!.Expected).Value);
        project.Workflows.Add(workflow);
        // The workflow is added only to show that nothing serialized from the whole project
        // carries the password.
        Assert.DoesNotContain(Password, IrJson.Serialize(project));

        // The recorded steps replay as recorded, the password read from its secret reference.
        var secretName = secret.SecretRef![4..];
        // Replayer resolves the secret from this variable; the finally clears it so it does not
        // outlive the test.
        Environment.SetEnvironmentVariable(secretName, Password);
        try
        {
            var run = await new Replayer(project, workflow).RunAsync(new ReplayOptions
            {
                Browser = "chrome", ArtifactsDirectory = Directory.CreateTempSubdirectory().FullName,
            });
            // On failure the message lists each step's number, status and error.
            Assert.True(run.Status == "passed", string.Join("\n", run.Steps.Select(s => $"{s.StepNumber} {s.Status} {s.Error}")));
        }
        finally { Environment.SetEnvironmentVariable(secretName, null); }
    }

    [Fact]
    public async Task Records_dialogs_downloads_mouse_keys_uploads_frames_and_rejects_bad_events()
    {
        using var site = new LocalSite(new()
        {
            ["/events"] = """
                <!doctype html><title>Events</title>
                <button id=ask onclick="document.getElementById('out').textContent = confirm('Sure?') ? 'yes' : 'no'">Ask</button>
                <a id=report href="/report.csv">Report</a>
                <div id=tile ondblclick="this.textContent = 'Opened'">Tile</div>
                <input id=doc type=file><input id=q name=q>
                <p id=out></p>
                <iframe name=pay src="/pay"></iframe>
                """,
            ["/pay"] = "<!doctype html><title>Pay</title><input id=card autocomplete=cc-number>",
            ["/report.csv"] = "a,b\n1,2\n",
        });
        // This project is never replayed, so the leading slash in StartPath does not matter here.
        var project = new Project { Environments = [new EnvironmentConfig { BaseUrl = site.Url, StartPath = "/events" }] };
        var upload = Path.Combine(Directory.CreateTempSubdirectory().FullName, "notes.txt");
        File.WriteAllText(upload, "notes");
        // No browser is named, so the session uses its default.
        var session = await RecorderSession.StartAsync(project, new Workflow(), headless: true);
        Workflow workflow;
        List<string> notices;
        try
        {
            var page = session.Pages["main"];
            // Without a handler Playwright dismisses dialogs, so "yes" in #out (checked below)
            // shows the recorder accepted the confirm, recorded as an AcceptDialog step after the
            // click.
            await page.ClickAsync("#ask");
            // The link serves a CSV, so the click produces a download that the recorder flags on
            // the click step.
            await page.RunAndWaitForDownloadAsync(() => page.ClickAsync("#report"));
            await page.DblClickAsync("#tile");
            await page.ClickAsync("#tile", new() { Button = MouseButton.Right });
            await page.SetInputFilesAsync("#doc", upload);
            await page.FillAsync("#q", "shoes");
            await page.PressAsync("#q", "Enter");
            // Sends two events straight through the recorder's page binding: text that is not
            // valid JSON and a 70000-character payload. Neither becomes a step; each adds one
            // notice, counted at the end.
            await page.EvaluateAsync("() => { window.__rpRecord('{oops'); window.__rpRecord('x'.repeat(70000)); }");
            // The field inside the frame named pay carries autocomplete=cc-number; its value is
            // asserted below to be stored as a secret reference.
            await page.FrameLocator("iframe[name=pay]").Locator("#card").FillAsync("4111 1111 1111 1111");
            // Nine steps are waited for; the tenth, the frame fill, only arrives at stop.
            await WaitForStepsAsync(session, 9);
            Assert.Equal("yes", await page.TextContentAsync("#out"));
        }
        finally
        {
            // The card number is still being typed: stopping reports it.
            workflow = await session.StopAsync();
            // Notices are read from a snapshot after stop, so the ones raised by stopping are
            // included.
            notices = session.Snapshot().Notices;
        }

        var steps = workflow.Steps;
        // The confirm shows as a Click followed by AcceptDialog; the Enter key is a Press after
        // the Fill.
        Assert.Equal([StepAction.Navigate, StepAction.Click, StepAction.AcceptDialog, StepAction.Click, StepAction.DoubleClick,
            StepAction.RightClick, StepAction.Upload, StepAction.Fill, StepAction.Press, StepAction.Fill], steps.Select(s => s.Action));
        Assert.True(steps[3].ExpectsDownload);
        // The key name is kept as a literal on the Press step.
        Assert.Equal("Enter", steps[8].Literal);
        // The key press is recorded against the same element as the fill before it.
        Assert.Equal(steps[7].Target!.Key, steps[8].Target!.Key);
        var data = workflow.TestCases.Single().Values;
        // The upload stores only the file name, not the temporary directory around it.
        Assert.Equal("notes.txt", data.Single(v => v.Parameter == steps[6].Parameter!.Name).Value);
        // The frame is located by a selector built from its name attribute.
        Assert.Equal(["iframe[name=\"pay\"]"], steps[9].Context.FrameChain);
        Assert.NotNull(data.Single(v => v.Parameter == steps[9].Parameter!.Name).SecretRef);
        // The serialized workflow must not carry the card digits.
        Assert.DoesNotContain("4111", IrJson.Serialize(workflow));
        // Exactly the two events sent at the binding are reported as ignored.
        Assert.Equal(2, notices.Count(n => n.StartsWith("Ignored a page event")));
    }

    /// <summary>
    /// Polls every 100 ms for at most 100 rounds, about ten seconds, and returns silently on
    /// timeout so the following assertions report what went wrong.
    /// </summary>
    private static async Task WaitForStepsAsync(RecorderSession session, int count)
    {
        for (var i = 0; i < 100 && session.Snapshot().Steps.Count < count; i++) await Task.Delay(100);
    }
}
