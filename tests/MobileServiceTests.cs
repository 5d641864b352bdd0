/*
 * Drives the server's mobile recording routes in process through WebApplicationFactory. The
 * fixture starts the Appium server and points RP_WORKSPACE at an empty temporary folder. It
 * creates project "shop" with mobile settings, records a login through the center, perform and
 * device routes, then reads a snapshot and stops. The tests check what was saved and audited, and
 * run the Appium project generated from the recording. They also check the error answers the
 * routes give for bad input.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using AlriMex.Core;
using AlriMex.Core.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;

namespace AlriMex.Tests;

/// <summary>The service on an empty workspace, the Appium stand-in, and one login recorded through the service's mobile routes.</summary>
public sealed class MobileServiceFixture : IAsyncLifetime
{
    /// <summary>
    /// The typed password, used both to check it never reaches project.json and to feed the
    /// generated run through the PASSWORD variable.
    /// </summary>
    public const string Password = "s3cret-Pw!";
    public string Workspace { get; } = Directory.CreateTempSubdirectory("alrimex-mws").FullName;
    public string AppiumUrl { get; private set; } = "";
    public HttpClient Client { get; private set; } = null!;
    /// <summary>What stop answered, and the notices of the snapshot taken just before it.</summary>
    public Workflow Stopped { get; private set; } = null!;
    public List<string> Notices { get; private set; } = [];
    private WebApplication _appium = null!;
    private WebApplicationFactory<AlriMex.Server.Workspace> _factory = null!;

    /// <summary>
    /// Posts with no body and reads the JSON answer even for error statuses. The status check puts
    /// the URL, code and body into the failure message.
    /// </summary>
    public async Task<JsonElement> PostAsync(string url, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await Client.PostAsync(url, null);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(response.StatusCode == expected, $"{url}: {(int)response.StatusCode} {body}");
        return body;
    }

    public async Task InitializeAsync()
    {
        (_appium, AppiumUrl) = await MobileRecordingTests.StartAppiumStandIn();
        // Set before the factory exists, because the host reads the workspace path when it starts.
        Environment.SetEnvironmentVariable("RP_WORKSPACE", Workspace);
        _factory = new WebApplicationFactory<AlriMex.Server.Workspace>();
        Client = _factory.CreateClient();
        var project = new Project
        {
            Name = "Shop", Generation = new() { Frameworks = ["appium"] },
            Mobile = new() { AppiumUrl = AppiumUrl, AppPackage = "com.example.shop", AppActivity = ".login.LoginActivity" },
        };
        (await Client.PutAsJsonAsync("/api/projects/shop", project, IrJson.Options)).EnsureSuccessStatusCode();

        // The id returned by record addresses every /api/mobile/{id} route below.
        var rid = (await PostAsync("/api/projects/shop/mobile/record")).GetProperty("id").GetString();
        async Task Perform(string target, string action, string? value = null)
        {
            // center looks an element up by id or visible text and returns its x and y, which go
            // straight into the perform query.
            var at = await Client.GetFromJsonAsync<JsonElement>($"/api/mobile/{rid}/center?target={Uri.EscapeDataString(target)}");
            await PostAsync($"/api/mobile/{rid}/perform?x={at.GetProperty("x")}&y={at.GetProperty("y")}&action={action}"
                            + (value is null ? "" : "&value=" + Uri.EscapeDataString(value)));
        }
        await Perform("user_name", "tap");
        await Perform("user_name", "fill", "ada");
        await Perform("password", "fill", Password);
        await Perform("Remember me", "check");
        await Perform("greeting", "assertText");
        await PostAsync($"/api/mobile/{rid}/device?action=back");
        // Notices are taken from a snapshot before stop, since stop answers with the workflow.
        var snapshot = await Client.GetFromJsonAsync<JsonElement>($"/api/mobile/{rid}/snapshot");
        Notices = [.. snapshot.GetProperty("notices").EnumerateArray().Select(n => n.GetString()!)];
        // stop returns the recorded workflow as JSON.
        Stopped = IrJson.Deserialize<Workflow>((await PostAsync($"/api/mobile/{rid}/stop")).GetRawText())!;
    }

    public async Task DisposeAsync()
    {
        // The host is disposed before the Appium server, and the workspace is deleted last.
        await _factory.DisposeAsync();
        await _appium.DisposeAsync();
        Directory.Delete(Workspace, recursive: true);
    }
}

// The host reads RP_WORKSPACE from the process environment when it starts, so these run apart from ServerTests.
[Collection(nameof(AndroidSdkEnvironment))]
public sealed class MobileServiceTests(MobileServiceFixture fixture) : IClassFixture<MobileServiceFixture>
{
    [Fact]
    public async Task A_login_recorded_through_the_service_is_saved_with_the_password_as_a_secret_reference()
    {
        // Reads the project back over GET and picks the workflow by the id that stop returned.
        var saved = (await fixture.Client.GetFromJsonAsync<Project>("/api/projects/shop", IrJson.Options))!.Workflows.Single(w => w.Id == fixture.Stopped.Id);
        Assert.Equal(
            [StepAction.Navigate, StepAction.Click, StepAction.Fill, StepAction.Fill, StepAction.Check, StepAction.Assert, StepAction.GoBack],
            saved.Steps.Select(s => s.Action));
        // The tap and the fill on the user field share one element key; the password and checkbox
        // each get their own.
        Assert.Equal(["login.userName", "login.userName", "login.password", "login.rememberMe"], saved.Steps.Skip(1).Take(4).Select(s => s.Target!.Key));
        var values = saved.TestCases.Single().Values;
        Assert.Equal("ada", values.Single(v => v.Parameter == saved.Steps[2].Parameter!.Name).Value);
        var secret = values.Single(v => v.Parameter == saved.Steps[3].Parameter!.Name);
        Assert.Equal(("env:PASSWORD", null), (secret.SecretRef, secret.Value));
        Assert.Contains(fixture.Notices, n => n.Contains("env:PASSWORD"));
        Assert.DoesNotContain(MobileServiceFixture.Password, File.ReadAllText(Path.Combine(fixture.Workspace, "projects", "shop", "project.json")));
        // The audit log gains a line for the stop event that carries the step count.
        Assert.Contains(File.ReadLines(Path.Combine(fixture.Workspace, "audit.jsonl")), l => l.Contains("mobile.record.stop") && l.Contains("7 steps"));
    }

    [Fact]
    public async Task The_appium_project_generated_from_the_recording_passes_against_the_stand_in()
    {
        // build=false only writes the project. The test builds and runs it itself from the export
        // folder.
        var generate = await fixture.Client.PostAsJsonAsync($"/api/projects/shop/generate?workflow={fixture.Stopped.Id}", new { build = false });
        generate.EnsureSuccessStatusCode();
        var dir = Path.Combine(fixture.Workspace, "projects", "shop", "export", "generated", "csharp", "appium");
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "AlriMex.sln"))) root = Path.GetDirectoryName(root)!;

        // PASSWORD supplies the value behind env:PASSWORD. ANDROID_HOME points at the stub SDK so
        // the prerequisite checks pass.
        var (exit, output) = GeneratedProjectTests.Dotnet(dir,
            ("RP_APPIUM_URL", fixture.AppiumUrl), ("ANDROID_HOME", Path.Combine(root, "stubs", "android-sdk")), ("PASSWORD", MobileServiceFixture.Password));
        Assert.True(exit == 0, output);
        // Every recorded step passed, and the run as a whole.
        var report = File.ReadAllText(Path.Combine(dir, "reports", "android", "RecordedWorkflow_TC001", "report.html"));
        // One Passed mark per recorded step plus one for the run as a whole.
        Assert.Equal(fixture.Stopped.Steps.Count + 1, Regex.Matches(report, "class=\"Passed\">Passed").Count);
    }

    [Fact]
    public async Task Mobile_routes_refuse_a_project_without_mobile_settings_and_what_the_recorder_cannot_do()
    {
        (await fixture.Client.PutAsJsonAsync("/api/projects/web", new Project { Name = "Web" }, IrJson.Options)).EnsureSuccessStatusCode();
        // A project saved without Mobile settings is refused with 400.
        Assert.Contains("no mobile settings", (await fixture.PostAsync("/api/projects/web/mobile/record", HttpStatusCode.BadRequest)).GetProperty("error").GetString());

        var rid = (await fixture.PostAsync("/api/projects/shop/mobile/record")).GetProperty("id").GetString();
        async Task<string?> Refused(string url, HttpStatusCode status = HttpStatusCode.BadRequest) =>
            (await fixture.PostAsync($"/api/mobile/{rid}/{url}", status)).GetProperty("error").GetString();
        // An unknown action and an off-screen point are refused with 400, while inspect at an
        // off-screen point answers 404.
        Assert.Equal("Unknown mobile action 'wave'.", await Refused("perform?x=540&y=570&action=wave"));
        Assert.Equal("No element at (5000, 5000).", await Refused("perform?x=5000&y=5000&action=tap"));
        Assert.Equal("Unknown device action 'spin'.", await Refused("device?action=spin"));
        Assert.Equal(HttpStatusCode.NotFound, (await fixture.Client.GetAsync($"/api/mobile/{rid}/inspect?x=5000&y=5000")).StatusCode);
        await fixture.PostAsync($"/api/mobile/{rid}/stop");
        // After stop the id is no longer known, so a second stop answers 404.
        Assert.Equal($"No mobile recording '{rid}'.", await Refused("stop", HttpStatusCode.NotFound));
    }
}
