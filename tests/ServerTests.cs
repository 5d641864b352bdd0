using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AlriMex.Core;
using AlriMex.Core.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;

namespace AlriMex.Tests;

/// <summary>The real host on an empty workspace, and a one-page site on 127.0.0.1 to replay and scan.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Created when the fixture is built and deleted with its contents in DisposeAsync.
    /// </summary>
    public string Workspace { get; } = Directory.CreateTempSubdirectory("alrimex-ws").FullName;
    /// <summary>
    /// Only known once the site has started, because port 0 is resolved at start.
    /// </summary>
    public string SiteUrl { get; private set; } = "";
    public HttpClient Client { get; private set; } = null!;
    private WebApplication _site = null!;
    /// <summary>
    /// The generic argument picks the server assembly whose host the factory starts.
    /// </summary>
    private WebApplicationFactory<AlriMex.Server.Workspace> _factory = null!;

    public async Task InitializeAsync()
    {
        _site = WebApplication.Create();
        // Port 0 lets the system choose a free port.
        _site.Urls.Add("http://127.0.0.1:0");
        // Go writes "Hi " followed by the field's value into #out, using the element ids as
        // globals.
        _site.MapGet("/", () => Results.Content("""
            <!doctype html><title>Shop</title><h1>Login</h1><input id="user">
            <button id="go" onclick="out.textContent='Hi '+user.value">Go</button><p id="out"></p>
            """, "text/html"));
        await _site.StartAsync();
        // After StartAsync, Urls holds the bound address with its real port.
        SiteUrl = _site.Urls.First();
        // Set before the factory is created so the host reads this workspace when it starts.
        Environment.SetEnvironmentVariable("RP_WORKSPACE", Workspace);
        // Plugin folders also hold native libraries, which the start passes over.
        Directory.CreateDirectory(Path.Combine(Workspace, "plugins"));
        File.WriteAllBytes(Path.Combine(Workspace, "plugins", "native.dll"), [0x7f, (byte)'E', (byte)'L', (byte)'F']);
        // The generated run's dotnet test inherits these, so its build leaves no MSBuild node or compiler server behind.
        Environment.SetEnvironmentVariable("MSBUILDDISABLENODEREUSE", "1");
        Environment.SetEnvironmentVariable("UseSharedCompilation", "false");
        // Tests run as root, where Chromium needs the container arguments.
        Environment.SetEnvironmentVariable("RP_IN_CONTAINER", "1");
        // CreateClient starts the host, after every environment variable above is in place.
        _factory = new WebApplicationFactory<AlriMex.Server.Workspace>();
        Client = _factory.CreateClient();
    }

    public async Task DisposeAsync()
    {
        // The server is disposed first, then the site, then the workspace is deleted.
        await _factory.DisposeAsync();
        await _site.DisposeAsync();
        Directory.Delete(Workspace, recursive: true);
    }
}

public sealed class ServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    private readonly HttpClient _client = server.Client;

    /// <summary>
    /// Builds a step whose target key is "login." plus the selector without its first character,
    /// e.g. "#user" gives "login.user"; its single css candidate is marked stable with one match,
    /// and no ranker runs.
    /// </summary>
    private static TestStep Step(string id, StepAction action, string? selector = null, string? literal = null, Assertion? assertion = null) => new()
    {
        Id = id, Action = action, Literal = literal, Assertion = assertion, Description = $"{action} {selector}",
        Target = selector is null ? null : new ElementTarget
        {
            Key = "login." + selector[1..], Description = selector,
            Candidates = [new LocatorCandidate { Strategy = "css", Value = selector, Stable = true, Score = 75, MatchCount = 1 }],
        },
    };

    // Navigate, a click that only focuses the field filled next, fill, click, and the greeting it shows.
    private async Task<Project> PutShopAsync(string id)
    {
        // Click on #user followed by a fill of #user gives cleanup a step to drop (s2).
        var workflow = new Workflow
        {
            Id = "login",
            Steps =
            [
                Step("s1", StepAction.Navigate), Step("s2", StepAction.Click, "#user"), Step("s3", StepAction.Fill, "#user", "ada"),
                Step("s4", StepAction.Click, "#go"), Step("s5", StepAction.Assert, "#out", assertion: new Assertion { Kind = AssertionKind.TextEquals, Expected = "Hi ada" }),
            ],
        };
        workflow.Renumber();
        // The id in the body is "ignored": the saved project takes the id from the URL, as the
        // list test checks.
        var project = new Project { Id = "ignored", Name = "Shop", Environments = [new EnvironmentConfig { Name = "qa", BaseUrl = server.SiteUrl }], Workflows = [workflow] };
        // IrJson.Options is used both ways so the model serializes as the server reads and writes
        // it.
        var response = await _client.PutAsJsonAsync($"/api/projects/{id}", project, IrJson.Options);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<Project>(IrJson.Options))!;
    }

    /// <summary>
    /// Reads any response as loose JSON with default web options.
    /// </summary>
    private async Task<JsonElement> GetAsync(string url) => await _client.GetFromJsonAsync<JsonElement>(url);

    /// <summary>
    /// Asserts the status first, then parses the body, which for errors carries an "error" property
    /// read by Error.
    /// </summary>
    private async Task<JsonElement> PostAsync(string url, object body, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await _client.PostAsJsonAsync(url, body);
        Assert.Equal(expected, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private static string Error(JsonElement e) => e.GetProperty("error").GetString()!;

    /// <summary>
    /// Polls every 250 ms until done accepts the response or the deadline passes, then throws
    /// TimeoutException naming the URL.
    /// </summary>
    private async Task<JsonElement> UntilAsync(string url, Func<JsonElement, bool> done, int seconds)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(250))
            if (await GetAsync(url) is var job && done(job)) return job;
        throw new TimeoutException($"{url} did not finish in {seconds} s.");
    }

    /// <summary>
    /// Checks the zip media type and returns an archive over the response stream; callers dispose
    /// it.
    /// </summary>
    private async Task<ZipArchive> ZipAsync(string url)
    {
        var response = await _client.GetAsync(url);
        Assert.Equal("application/zip", response.Content.Headers.ContentType?.MediaType);
        return new ZipArchive(await response.Content.ReadAsStreamAsync());
    }

    [Fact]
    public async Task Projects_save_list_newest_first_load_and_refuse_bad_or_unknown_ids()
    {
        // Saved in this order so the listing must show newer before older.
        await PutShopAsync("older");
        var saved = await PutShopAsync("newer");
        Assert.Equal("newer", saved.Id);
        Assert.True(File.Exists(Path.Combine(server.Workspace, "projects", "newer", "project.json")));

        var ids = (await GetAsync("/api/projects")).EnumerateArray().Select(p => p.GetProperty("id").GetString()).ToList();
        Assert.True(ids.IndexOf("newer") < ids.IndexOf("older"));
        var loaded = await _client.GetFromJsonAsync<Project>("/api/projects/newer", IrJson.Options);
        Assert.Equal(AssertionKind.TextEquals, loaded!.Workflows[0].Steps[4].Assertion!.Kind);

        // A malformed id is a 400, kept apart from an unknown but valid id, which is a 404.
        var bad = await _client.GetAsync("/api/projects/shop..x");
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Equal("Invalid project id.", Error(await bad.Content.ReadFromJsonAsync<JsonElement>()));
        var unknown = await _client.GetAsync("/api/projects/nothere");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Contains("'nothere' does not exist", Error(await unknown.Content.ReadFromJsonAsync<JsonElement>()));
        // "a-b" is also refused as an id on save.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PutAsJsonAsync("/api/projects/a-b", new Project(), IrJson.Options)).StatusCode);
    }

    [Fact]
    public async Task Recording_starts_on_the_start_page_shows_its_steps_and_saves_the_workflow_on_stop()
    {
        await PutShopAsync("rec");
        // Starting a recording returns its id; headless comes from the query string.
        var rid = (await PostAsync("/api/projects/rec/record?headless=true", new { })).GetProperty("id").GetString();
        // Waits up to 30 s for the first step, the Navigate to the start page.
        var live = await UntilAsync($"/api/recordings/{rid}", r => r.GetProperty("steps").GetArrayLength() > 0, 30);
        Assert.Equal("Navigate", live.GetProperty("steps")[0].GetProperty("action").GetString());

        // Stop saves the workflow into the project and returns it with its id.
        var saved = await PostAsync($"/api/recordings/{rid}/stop", new { });
        var project = await _client.GetFromJsonAsync<Project>("/api/projects/rec", IrJson.Options);
        Assert.Equal([StepAction.Navigate], project!.Workflows.Single(w => w.Id == saved.GetProperty("id").GetString()).Steps.Select(s => s.Action));
        // A stopped recording is no longer available.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/api/recordings/{rid}")).StatusCode);

        // A workflow with no page actions yet still generates projects that build.
        var built = await PostAsync($"/api/projects/rec/generate?workflow={saved.GetProperty("id").GetString()}", new { build = true });
        Assert.All(built.GetProperty("projects").EnumerateArray(), p => Assert.True(p.GetProperty("buildSucceeded").GetBoolean(), p.GetProperty("buildOutput").GetString()));
    }

    [Fact]
    public async Task Replay_passes_in_the_background_and_keeps_its_result_under_the_project()
    {
        await PutShopAsync("replay");
        // An unknown environment is refused before any run starts.
        var unknownEnv = await PostAsync("/api/projects/replay/replay", new { browser = "chrome", environment = "prod", headless = true }, HttpStatusCode.BadRequest);
        Assert.Equal("Unknown environment 'prod'.", Error(unknownEnv));

        var id = (await PostAsync("/api/projects/replay/replay?workflow=login", new { browser = "chrome", environment = "qa", headless = true })).GetProperty("id").GetString();
        // The run leaves "running" when done; up to 90 s.
        var run = await UntilAsync($"/api/runs/{id}", r => r.GetProperty("status").GetString() != "running", 90);

        Assert.True(run.GetProperty("status").GetString() == "passed", run.ToString());
        // All five steps of the login workflow pass.
        Assert.Equal(["Passed", "Passed", "Passed", "Passed", "Passed"], run.GetProperty("steps").EnumerateArray().Select(s => s.GetProperty("status").GetString()));
        // The result is persisted under runs/<id> in the project folder.
        Assert.True(File.Exists(Path.Combine(server.Workspace, "projects", "replay", "runs", id!, "execution.json")));
    }

    [Fact]
    public async Task Generate_writes_the_export_folder_and_serves_it_as_a_zip()
    {
        await PutShopAsync("gen");
        // Before anything is generated there is no export to serve.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/api/projects/gen/export.zip")).StatusCode);

        var result = await PostAsync("/api/projects/gen/generate?workflow=login", new { build = false });
        // Two C# projects, Selenium first, then Playwright.
        Assert.Equal(["generated/csharp/selenium", "generated/csharp/playwright"], result.GetProperty("projects").EnumerateArray().Select(p => p.GetProperty("relativePath").GetString()));
        using var zip = await ZipAsync("/api/projects/gen/export.zip");
        Assert.Contains(zip.Entries, e => e.FullName == "manifest.json");
        Assert.Contains(zip.Entries, e => e.FullName.StartsWith("generated/csharp/selenium/"));
    }

    [Fact]
    public async Task Generated_run_refuses_an_unknown_framework_and_runs_the_generated_tests_to_their_exit_code()
    {
        await PutShopAsync("grun");
        // An unknown framework is a 400; a known one not yet generated is a 404 telling to
        // generate first.
        var refused = await PostAsync("/api/projects/grun/generated-runs", new { framework = "cypress", browsers = "chrome" }, HttpStatusCode.BadRequest);
        Assert.Contains("Unknown framework 'cypress'", Error(refused));
        Assert.Contains("generate it first", Error(await PostAsync("/api/projects/grun/generated-runs", new { framework = "selenium", browsers = "chrome" }, HttpStatusCode.NotFound)));

        await PostAsync("/api/projects/grun/generate", new { build = false });
        var id = (await PostAsync("/api/projects/grun/generated-runs", new { framework = "selenium", browsers = "chrome" })).GetProperty("id").GetString();
        // Waits until the job reports an exit code, up to 600 s, since it builds and runs dotnet
        // test.
        var run = await UntilAsync($"/api/generated-runs/{id}", r => r.TryGetProperty("exitCode", out _), 600);

        Assert.True(run.GetProperty("state").GetString() == "passed", run.GetProperty("log").GetString());
        Assert.Equal(0, run.GetProperty("exitCode").GetInt32());
        // The log holds the test runner's summary.
        Assert.Contains("Passed!", run.GetProperty("log").GetString());
    }

    [Fact]
    public async Task Csv_validation_reports_missing_columns_broken_quotes_and_bad_cells_by_row_and_column()
    {
        const string header = "element_key,engine,primary,fallback,frame_chain,shadow_hosts,window,description\n";
        // A quoted fallback may span two lines and still counts as one cell.
        var good = await PostAsync("/api/csv/validate", new { kind = "element-locators", text = header + "login.user,selenium,css=#user,\"id=user\nname=user\",,,main,User\n" });
        Assert.True(good.GetProperty("valid").GetBoolean(), good.ToString());

        var bad = await PostAsync("/api/csv/validate", new { kind = "element-locators", text = header + "login.user,selenium,css=#user,,,,main,User\nlogin.go,cypress,#go,,,,main,Go\n" });
        // Errors are keyed by row, counting the header as row 1: the second data row is row 3,
        // with the unknown engine cypress and a primary without the strategy prefix that css=#user
        // has.
        Assert.Equal(["3 engine", "3 primary"], bad.GetProperty("errors").EnumerateArray().Select(e => $"{e.GetProperty("row")} {e.GetProperty("column").GetString()}"));

        var missing = await PostAsync("/api/csv/validate", new { kind = "test-data", text = "test_case_id,parameter,value\nTC001,user,ada\n" });
        // Each missing required column is reported in this order.
        Assert.Equal(["Missing required column 'test_case_name'.", "Missing required column 'data_type'.", "Missing required column 'secret_ref'.", "Missing required column 'required'."],
            missing.GetProperty("errors").EnumerateArray().Select(e => e.GetProperty("message").GetString()));

        var broken = await PostAsync("/api/csv/validate", new { kind = "test-data", text = "test_case_id,test_case_name\nTC001,\"Login\n" });
        Assert.False(broken.GetProperty("valid").GetBoolean());
        // An unterminated quote is reported with the row where it began.
        Assert.Equal("CSV ends inside a quoted field on row 2.", broken.GetProperty("errors")[0].GetProperty("message").GetString());

        var kind = await PostAsync("/api/csv/validate", new { kind = "pages", text = "a,b\n" }, HttpStatusCode.BadRequest);
        // The kind must be test-data or element-locators; anything else is a 400.
        Assert.Equal("Unknown CSV kind 'pages': use test-data or element-locators.", Error(kind));
    }

    [Fact]
    public async Task Cleanup_reports_without_changing_then_applies_saves_and_audits()
    {
        await PutShopAsync("clean");
        // apply false only reports: the first change names step 2, the click that only focuses the
        // field.
        var report = await PostAsync("/api/projects/clean/cleanup", new { apply = false });
        Assert.Equal(2, report.GetProperty("changes")[0].GetProperty("stepNumber").GetInt32());
        // The report left all five steps and wrote no audit entry for the workflow.
        Assert.Equal(5, (await _client.GetFromJsonAsync<Project>("/api/projects/clean", IrJson.Options))!.Workflows[0].Steps.Count);
        Assert.DoesNotContain((await GetAsync("/api/audit")).EnumerateArray(), e => e.GetProperty("target").GetString() == "clean/login");

        // Applying removes s2, saves the project and records a workflow.cleanup audit entry.
        await PostAsync("/api/projects/clean/cleanup?workflow=login", new { apply = true });
        var steps = (await _client.GetFromJsonAsync<Project>("/api/projects/clean", IrJson.Options))!.Workflows[0].Steps;
        Assert.Equal(["s1", "s3", "s4", "s5"], steps.Select(s => s.Id));
        Assert.Contains((await GetAsync("/api/audit")).EnumerateArray(), e => e.GetProperty("action").GetString() == "workflow.cleanup" && e.GetProperty("target").GetString() == "clean/login");
    }

    [Fact]
    public async Task Scan_is_refused_unless_authorized_and_an_authorized_scan_exports_its_libraries()
    {
        // Without authorized true the scan is refused with a 400.
        var refused = await PostAsync("/api/scans", new { url = server.SiteUrl, maxPages = 1 }, HttpStatusCode.BadRequest);
        Assert.StartsWith("Scan refused: set authorized to true", Error(refused));

        var id = (await PostAsync("/api/scans", new { url = server.SiteUrl, maxPages = 1, authorized = true })).GetProperty("id").GetString();
        var scan = await UntilAsync($"/api/scans/{id}", s => s.GetProperty("state").GetString() != "running", 90);
        Assert.True(scan.GetProperty("state").GetString() == "done", scan.ToString());
        // The first progress line names the URL being scanned.
        Assert.Equal($"Scanning {server.SiteUrl}", scan.GetProperty("progress")[0].GetString());
        using var zip = await ZipAsync($"/api/scans/{id}/export.zip");
        Assert.Contains(zip.Entries, e => e.FullName == "shared-data/element-catalog.json");
    }

    [Fact]
    public async Task Secret_write_is_refused_here_with_the_export_guidance_and_never_stored()
    {
        // Writing a secret is refused with 501 and the export command to set it instead.
        var refused = await PostAsync("/api/secrets", new { name = "env:SHOP_PASSWORD", value = "hunter2" }, HttpStatusCode.NotImplemented);
        Assert.Contains("export SHOP_PASSWORD='<value>'", Error(refused));
        // A name that is not a variable name is a 400.
        Assert.Contains("not a variable name", Error(await PostAsync("/api/secrets", new { name = "1x; rm", value = "v" }, HttpStatusCode.BadRequest)));
        // The refused value appears nowhere in the audit log.
        Assert.DoesNotContain("hunter2", File.ReadAllText(Path.Combine(server.Workspace, "audit.jsonl")));
    }

    [Fact]
    public async Task Locator_choice_applies_to_every_step_on_the_element_and_a_new_one_is_added_with_a_warning()
    {
        await PutShopAsync("loc");
        // #user is already a candidate of s3's target, so no warning is returned.
        var known = await PostAsync("/api/projects/loc/locator", new { stepId = "s3", engine = "playwright", strategy = "css", value = "#user" });
        Assert.False(known.TryGetProperty("warning", out _));
        // A new xpath candidate is added to the target and comes with a warning about depending on
        // position.
        var added = await PostAsync("/api/projects/loc/locator?workflow=login", new { stepId = "s2", engine = "selenium", strategy = "xpath", value = "//input[1]" });
        Assert.Contains("position-dependent", added.GetProperty("warning").GetString());

        // s2 and s3 share the login.user target, so the choice made through one step shows on
        // both.
        var targets = (await _client.GetFromJsonAsync<Project>("/api/projects/loc", IrJson.Options))!.Workflows[0].Steps.Where(s => s.Target?.Key == "login.user").Select(s => s.Target!).ToList();
        Assert.Equal(2, targets.Count);
        // A selected locator prints as strategy=value.
        Assert.All(targets, t => Assert.Equal("css=#user", t.SelectedPlaywright?.ToString()));
        Assert.All(targets, t => Assert.Equal("xpath=//input[1]", t.SelectedSelenium?.ToString()));
        Assert.All(targets, t => Assert.Contains(t.Candidates, c => c.Engine == "selenium" && c.Value == "//input[1]"));

        // s1 is a Navigate with no element, so the choice is refused with a 404.
        var missing = await PostAsync("/api/projects/loc/locator", new { stepId = "s1", engine = "selenium", strategy = "css", value = "#x" }, HttpStatusCode.NotFound);
        Assert.Equal("Workflow 'login' has no step 's1' with an element.", Error(missing));
    }

    [Fact]
    public async Task Audit_lists_changes_by_user_and_verify_names_the_first_broken_link()
    {
        await PutShopAsync("audited");
        // The last entry for this project is its save, logged under the current OS user.
        var entry = (await GetAsync("/api/audit")).EnumerateArray().Last(e => e.GetProperty("target").GetString() == "audited");
        Assert.Equal(("project.save", Environment.UserName), (entry.GetProperty("action").GetString(), entry.GetProperty("actor").GetString()));
        Assert.True((await GetAsync("/api/audit/verify")).GetProperty("intact").GetBoolean());

        var path = Path.Combine(server.Workspace, "audit.jsonl");
        var original = File.ReadAllText(path);
        try
        {
            // Editing one entry's target breaks the chain at that entry's seq; the finally
            // restores the file so later checks on the shared workspace still see it intact.
            File.WriteAllText(path, original.Replace("\"audited\"", "\"other\""));
            var verify = await GetAsync("/api/audit/verify");
            Assert.False(verify.GetProperty("intact").GetBoolean());
            Assert.Equal(entry.GetProperty("seq").GetInt64(), verify.GetProperty("brokenAt").GetInt64());
        }
        finally { File.WriteAllText(path, original); }
    }

    [Fact]
    public async Task Doctor_checks_this_workspace()
    {
        // The doctor report is plain text and names the workspace it checked as writable.
        var text = await _client.GetStringAsync("/api/doctor");
        Assert.Contains("== Product ==", text);
        Assert.Contains($"Writable {server.Workspace}", text);
    }
}
