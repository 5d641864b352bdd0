/*
 * Records a login on an Android screen through MobileRecorderSession, talking to the in-process
 * Appium server from StandIn.Create. It then checks the recorded actions, numbering, page names,
 * secret handling and assertion data. AndroidDoctorTests points ANDROID_HOME at stub SDK folders
 * and runs Prerequisites.CheckAndroid against that server, once for a connected device and once
 * for an absent one. StartAppiumStandIn is shared with the mobile service fixture.
 */
using AlriMex.Core;
using AlriMex.Core.Model;
using AlriMex.Diagnostics;
using AlriMex.Recorder.Mobile;
using AppiumStandIn;
using Microsoft.AspNetCore.Builder;

namespace AlriMex.Tests;

public sealed class MobileRecordingTests
{
    /// <summary>The Appium stand-in, in this process on a free loopback port, serving its login screen.</summary>
    internal static async Task<(WebApplication Server, string Url)> StartAppiumStandIn()
    {
        // Port 0 picks a free port. After StartAsync, Urls holds the single address actually
        // bound.
        var server = StandIn.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", "--Logging:LogLevel:Microsoft.AspNetCore.Hosting.Diagnostics=Information"]);
        await server.StartAsync();
        return (server, server.Urls.Single());
    }

    [Fact]
    public async Task Records_a_login_on_android_with_the_password_kept_as_a_secret_reference()
    {
        var (server, url) = await StartAppiumStandIn();
        await using var _ = server;
        var workflow = new Workflow();
        var app = new MobileAppConfig { AppiumUrl = url, AppPackage = "com.example.shop", AppActivity = ".login.LoginActivity" };
        List<string> notices;
        using (var recorder = MobileRecorderSession.Start(workflow, app))
        {
            (int X, int Y) At(string idOrText) => recorder.CenterOf(idOrText) ?? throw new InvalidOperationException(idOrText + " is not on screen");
            var user = At("user_name");
            // The tap and the fill on the same field are both kept, as the seven expected actions
            // show.
            recorder.Perform(user.X, user.Y, "tap");
            recorder.Perform(user.X, user.Y, "fill", "ada");
            var password = At("password");
            recorder.Perform(password.X, password.Y, "fill", "s3cret-Pw!");
            var remember = At("Remember me");
            Assert.False(recorder.Inspect(remember.X, remember.Y)?.Checked);
            recorder.Perform(remember.X, remember.Y, "check");
            // The device's own screen now shows the box ticked.
            Assert.True(recorder.Inspect(remember.X, remember.Y)?.Checked);
            var greeting = At("greeting");
            recorder.Perform(greeting.X, greeting.Y, "assertText");
            recorder.PerformDevice("back");
            // Notices are read while the session is still open.
            notices = recorder.Notices;
        }

        // Seven actions: a Navigate opened by the session, one step per Perform call, and GoBack
        // from the device back action.
        Assert.Equal(
            [StepAction.Navigate, StepAction.Click, StepAction.Fill, StepAction.Fill, StepAction.Check, StepAction.Assert, StepAction.GoBack],
            workflow.Steps.Select(s => s.Action));
        Assert.Equal(Enumerable.Range(1, 7), workflow.Steps.Select(s => s.Number));
        Assert.All(workflow.Steps, s => Assert.Equal("Login", s.PageName));
        // The launch step's context title is the activity name.
        Assert.Equal(".login.LoginActivity", workflow.Steps[0].Context.Title);

        var data = workflow.TestCases.Single().Values;
        var userName = workflow.Steps[2].Parameter!;
        Assert.Equal(Sensitivity.None, userName.Sensitivity);
        Assert.Equal("ada", data.Single(v => v.Parameter == userName.Name).Value);

        // The password fill is classified secret. Its test value holds only the env:PASSWORD
        // reference and no value, a notice mentions that reference, and the serialized workflow
        // never contains the typed password.
        var secret = workflow.Steps[3].Parameter!;
        Assert.Equal((Sensitivity.Secret, "secret"), (secret.Sensitivity, secret.DataType));
        var secretValue = data.Single(v => v.Parameter == secret.Name);
        Assert.Equal(("env:PASSWORD", null), (secretValue.SecretRef, secretValue.Value));
        Assert.Contains(notices, n => n.Contains("env:PASSWORD"));
        Assert.DoesNotContain("s3cret-Pw!", IrJson.Serialize(workflow));

        Assert.Equal("checkbox", workflow.Steps[4].Target!.ElementType);
        var assertion = workflow.Steps[5].Assertion!;
        Assert.Equal(AssertionKind.TextEquals, assertion.Kind);
        // assertText records the expected text as a ${parameter} placeholder. The test value
        // behind it is the text shown on screen.
        Assert.Equal("Welcome back", data.Single(v => "${" + v.Parameter + "}" == assertion.Expected).Value);
    }
}

// CheckAndroid reads ANDROID_HOME from the process environment, so the test that sets it runs alone.
[CollectionDefinition(nameof(AndroidSdkEnvironment), DisableParallelization = true)]
public sealed class AndroidSdkEnvironment;

[Collection(nameof(AndroidSdkEnvironment))]
public sealed class AndroidDoctorTests
{
    [Fact]
    public async Task Android_checks_pass_against_the_adb_and_appium_stand_ins_and_name_a_missing_device()
    {
        var (server, url) = await MobileRecordingTests.StartAppiumStandIn();
        await using var _ = server;
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "AlriMex.sln"))) root = Path.GetDirectoryName(root)!;
        // The original value is restored in the finally block so later tests see the unchanged
        // environment.
        var before = Environment.GetEnvironmentVariable("ANDROID_HOME");
        Environment.SetEnvironmentVariable("ANDROID_HOME", Path.Combine(root, "stubs", "android-sdk"));
        try
        {
            var results = Prerequisites.CheckAndroid(url, "emulator-5554", null);
            // Java is this machine's own, not a stand-in's: a JDK on PATH without JAVA_HOME only warns.
            Assert.Equal(["Android SDK", "Android device emulator-5554", "Appium server"],
                results.Where(r => r.Status == CheckStatus.Ok && !r.Name.StartsWith("Java")).Select(r => r.Name));
            // The last result is the Appium server check, whose Found text reports the server's
            // version.
            Assert.Contains("Appium 2.5.0-standin", results[^1].Found);

            var other = Prerequisites.CheckAndroid(url, "emulator-5556", null).Single(r => r.Name == "Android device emulator-5556");
            // An absent device is Missing, and Found lists the devices that are connected.
            Assert.Equal((CheckStatus.Missing, "not connected (connected: emulator-5554)"), (other.Status, other.Found));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ANDROID_HOME", before);
        }
    }
}
