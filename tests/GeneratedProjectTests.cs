/*
 * End-to-end tests that generate C# test projects from workflows and run them with the dotnet CLI.
 * OrderSite serves an order page in two variants. OrderWorkflow drives it through fill, select,
 * check, a confirm dialog and a text assertion for two test cases. WithGenerated generates into a
 * temporary folder, hands the framework's folder to a callback and always deletes it. Dotnet
 * builds or tests that folder in a child process. The web test first expects every case to pass
 * with one healed locator, then reruns against the changed page and expects a reported failure.
 * The Appium test only builds.
 */
using System.Diagnostics;
using AlriMex.Core.Model;
using AlriMex.Generators;

namespace AlriMex.Tests;

/// <summary>Serves the order page on 127.0.0.1: "/" as recorded, "/changed" with another confirmation text.</summary>
public sealed class OrderSite : IDisposable
{
    /// <summary>
    /// The result text combines the name, the size and the checkbox state. It is written only when
    /// the confirm dialog is accepted, so the AcceptDialog step is required.
    /// </summary>
    private const string Page = """
        <!DOCTYPE html><html><head><title>Order</title></head><body>
        <input id="name"><select id="size"><option>S</option><option>M</option><option>L</option></select>
        <label><input type="checkbox" id="agree">Agree</label>
        <button id="send" onclick="if (confirm('Send?')) document.getElementById('result').textContent =
          'THANKS ' + document.getElementById('name').value + ', size ' + document.getElementById('size').value +
          (document.getElementById('agree').checked ? '' : ' (not agreed)')">Send</button>
        <p id="result"></p></body></html>
        """;

    /// <summary>
    /// The THANKS marker is replaced per route. "/" yields text matching the test cases' expected
    /// values; "/changed" yields text that makes the final assertion fail.
    /// </summary>
    private readonly LocalSite _site = new(new() { ["/"] = Page.Replace("THANKS", "Thanks"), ["/changed"] = Page.Replace("THANKS", "Thank you") });

    public string Url => _site.Url + "/";

    public void Dispose() => _site.Dispose();
}

public sealed class GeneratedProjectTests(OrderSite site) : IClassFixture<OrderSite>
{
    /// <summary>
    /// Candidates built here carry no engine, unlike the engine-specific ones in the assertion
    /// step.
    /// </summary>
    private static ElementTarget Target(string key, params LocatorCandidate[] candidates) =>
        new() { Key = key, Description = key, Candidates = [.. candidates] };

    private static LocatorCandidate Css(string value) => new() { Strategy = "css", Value = value };

    /// <summary>Open, fill, select, check, a click that raises a confirm dialog, accept it, and a text assertion.</summary>
    private static Workflow OrderWorkflow() => new()
    {
        Name = "Order",
        Steps =
        [
            new() { Action = StepAction.Navigate, Description = "Open the shop", PageName = "Order" },
            new() { Action = StepAction.Fill, Target = Target("order.name", Css("#name")), Parameter = new() { Name = "name" }, Description = "Enter the name", PageName = "Order" },
            new() { Action = StepAction.Select, Target = Target("order.size", Css("#size")), Parameter = new() { Name = "size" }, Description = "Choose the size", PageName = "Order" },
            new() { Action = StepAction.Check, Target = Target("order.agree", Css("#agree")), Description = "Agree", PageName = "Order" },
            new() { Action = StepAction.Click, Target = Target("order.send", Css("#send")), Description = "Send", PageName = "Order" },
            new() { Action = StepAction.AcceptDialog, Description = "Confirm", PageName = "Order" },
            // The recorded primary locators no longer match, so the step heals with the CSS fallback.
            new()
            {
                Action = StepAction.Assert, Description = "Check the confirmation", PageName = "Order",
                Target = Target("order.result", new() { Engine = "selenium", Strategy = "id", Value = "old-result" },
                    new() { Engine = "playwright", Strategy = "testId", Value = "old-result" }, Css("#result")),
                Assertion = new() { Kind = AssertionKind.TextEquals, Expected = "${expectedResult}" },
            },
        ],
        TestCases =
        [
            new() { Id = "TC001", Name = "Ada", Values = [new() { Parameter = "name", Value = "Ada" }, new() { Parameter = "size", Value = "M" }, new() { Parameter = "expectedResult", Value = "Thanks Ada, size M" }] },
            new() { Id = "TC002", Name = "Bob", Values = [new() { Parameter = "name", Value = "Bob" }, new() { Parameter = "size", Value = "L" }, new() { Parameter = "expectedResult", Value = "Thanks Bob, size L" }] },
        ],
    };

    /// <summary>Generates the project into a temporary folder, hands over the framework's project folder, then deletes it all.</summary>
    private static void WithGenerated(Project project, string framework, Action<string> use)
    {
        // The finally block removes the folder even when an assertion inside use throws.
        var root = Directory.CreateTempSubdirectory("alrimex-gen-").FullName;
        try
        {
            new GenerationService(new GeneratorRegistry(), "1.0.0-test").Generate(project, root, DateTimeOffset.UtcNow);
            // Generated projects sit under generated/csharp/<framework> below the root.
            use(Path.Combine(root, "generated", "csharp", framework));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    internal static (int Exit, string Output) Dotnet(string directory, params (string Name, string Value)[] environment)
    {
        // Without environment pairs the project is only built; with any pairs it is tested. That
        // is why the Appium test passes none.
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        // No build server or MSBuild node outlives the run.
        foreach (var arg in new[] { environment.Length == 0 ? "build" : "test", "--nologo", "-nodeReuse:false", "-p:UseSharedCompilation=false" })
            info.ArgumentList.Add(arg);
        // The outer test run's MSBuild and VSTest variables would steer the nested build.
        foreach (var name in info.Environment.Keys.Where(k => k.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase) || k.StartsWith("VSTEST", StringComparison.OrdinalIgnoreCase)).ToList())
            info.Environment.Remove(name);
        // The caller's values are set after the inherited variables are filtered, so they override
        // any existing ones.
        foreach (var (name, value) in environment) info.Environment[name] = value;
        using var process = Process.Start(info)!;
        // Both pipes are drained asynchronously before waiting. Otherwise a child that fills one
        // pipe would block while this process waits for it to exit.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        // After eight minutes the whole process tree is killed. The second WaitForExit makes sure
        // the exit code is available afterwards.
        if (!process.WaitForExit(TimeSpan.FromMinutes(8))) process.Kill(entireProcessTree: true);
        process.WaitForExit();
        // Standard output and error are joined so a failed assertion shows the full build or test
        // log.
        return (process.ExitCode, stdout.Result + stderr.Result);
    }

    [Theory]
    [InlineData("selenium")]
    [InlineData("playwright")]
    public void Generated_web_project_runs_every_test_case_and_reports_a_changed_page(string framework)
    {
        var project = new Project
        {
            Id = "shop",
            Name = "Shop",
            Environments = [new() { Name = "qa", BaseUrl = site.Url, StartPath = "/" }],
            Generation = new() { Frameworks = [framework], Browsers = ["chrome"], Timeouts = new() { ActionMs = 2000, AssertionMs = 2000 } },
            Workflows = [OrderWorkflow()],
        };
        WithGenerated(project, framework, dir =>
        {
            (string, string)[] chrome = [("RP_BROWSERS", "chrome"), ("RP_HEADLESS", "true"), ("RP_IN_CONTAINER", "1")];

            // Passing environment pairs makes Dotnet run "test". The RP_ variables are read by the
            // generated project.
            var (exit, output) = Dotnet(dir, chrome);
            Assert.True(exit == 0, output);
            foreach (var id in new[] { "TC001", "TC002" })
            {
                // Each test case writes its own report under reports/<browser>/Order_<id>.
                var report = File.ReadAllText(Path.Combine(dir, "reports", "chrome", "Order_" + id, "report.html"));
                Assert.Contains("class=\"Passed\">Passed</span>", report);
                // The assertion's primary locators point at old-result, so the run only passes by
                // falling back to #result and marking the step healed.
                Assert.Contains("class=\"Healed\">Healed", report);
            }
            Assert.Contains("Order_TC002/report.html", File.ReadAllText(Path.Combine(dir, "reports", "index.html")));
            Assert.Contains("[OK]", File.ReadAllText(Path.Combine(dir, "reports", "prerequisites.txt")));

            (exit, output) = Dotnet(dir, [.. chrome, ("RP_START_PATH", "/changed")]);
            Assert.True(exit != 0, output);
            var failed = File.ReadAllText(Path.Combine(dir, "reports", "chrome", "Order_TC001", "report.html"));
            // Step 7 is the assertion. The failed report names it, embeds its screenshot and shows
            // the actual page text.
            Assert.Contains("Step 7 failed: An assertion did not hold", failed);
            Assert.Contains("<img src=\"step-007.png\"", failed);
            Assert.True(File.Exists(Path.Combine(dir, "reports", "chrome", "Order_TC001", "step-007.png")));
            Assert.Contains("Thank you Ada, size M", failed);
        });
    }

    [Fact]
    public void Generated_appium_project_builds()
    {
        var workflow = new Workflow
        {
            Name = "Login",
            Steps =
            [
                new() { Action = StepAction.Navigate, Literal = "app", Description = "Launch the app", PageName = "Login" },
                new() { Action = StepAction.Fill, Target = Target("login.user", new LocatorCandidate { Engine = "appium", Strategy = "accessibilityId", Value = "user" }), Parameter = new() { Name = "user" }, Description = "Enter the user", PageName = "Login" },
                new() { Action = StepAction.Swipe, Literal = "up", Description = "Swipe up", PageName = "Login" },
                new()
                {
                    Action = StepAction.Assert, Description = "Check the greeting", PageName = "Login",
                    Target = Target("login.greeting", new LocatorCandidate { Engine = "appium", Strategy = "id", Value = "greeting" }),
                    Assertion = new() { Kind = AssertionKind.TextEquals, Expected = "Hello" },
                },
            ],
            TestCases = [new() { Id = "TC001", Values = [new() { Parameter = "user", Value = "ada" }] }],
        };
        var project = new Project { Id = "app", Name = "App", Mobile = new(), Generation = new() { Frameworks = ["appium"] }, Workflows = [workflow] };
        WithGenerated(project, "appium", dir =>
        {
            // Called with no environment pairs, so this only builds and needs no device or Appium
            // server.
            var (exit, output) = Dotnet(dir);
            Assert.True(exit == 0, output);
        });
    }
}
