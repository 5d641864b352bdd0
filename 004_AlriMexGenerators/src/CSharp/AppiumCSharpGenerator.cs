using System.Text.Json;
using System.Text.Json.Nodes;
using AlriMex.Core.Model;

namespace AlriMex.Generators.CSharp;

/// <summary>
/// C# NUnit + Appium projects: mobile page objects over the same FindersShared.cs element
/// locators, the generated automation steps, shared framework utilities (Prerequisites,
/// WaitHelper, ConfigManager, EnvironmentCheck, LogManager) plus mobile-only
/// MobileSettings/AppiumTestBase, a mobile.json device config, and data-driven NUnit tests.
/// </summary>
public sealed class AppiumCSharpGenerator : CSharpGeneratorBase
{
    public override string Framework => "appium";
    protected override bool IsAsync => false;
    protected override string ProjectSuffix => "MobileTests";
    protected override string BaseClass => "AppiumTestBase";
    protected override string SessionType => "MobileSession";
    protected override string EngineKey => "appium";
    protected override string StartMethod => "LaunchApp";
    /// <summary>
    /// Tests share one device, so they must run one after another.
    /// </summary>
    protected override string ParallelismAttribute => "[NonParallelizable] // one device runs one test at a time";
    /// <summary>
    /// iOS only checks that the Appium server is reachable; every other platform runs the Android
    /// checks on device and app path.
    /// </summary>
    protected override string PreflightCall => "MobileSettings.Current.Platform == \"ios\" ? new List<PrerequisiteResult> { Prerequisites.CheckAppium(MobileSettings.Current.AppiumUrl) } :Prerequisites.CheckAndroid(MobileSettings.Current.AppiumUrl, MobileSettings.Current.DeviceName, MobileSettings.Current.AppPath)";

    protected override IReadOnlyList<(string Name, string Version)> Packages =>
    [
        ("Microsoft.NET.Test.Sdk", "18.11.0"),
        ("NUnit", "4.6.1"),
        ("NUnit3TestAdapter", "5.2.0"),
        ("NUnit.Analyzers", "4.15.0"),
        ("JunitXml.TestLogger", "8.1.0"),
        ("Appium.WebDriver", "5.0.0"),
    ];

    protected override IEnumerable<GeneratedFile> ExtraFiles(GenerationRequest request)
    {
        // Fails early because every mobile file below depends on the app configuration.
        var app = request.Project.Mobile
                  ?? throw new InvalidOperationException("The Appium generator needs a mobile app configuration (project.mobile).");

        // A bundled app lives under TestData/app/ on every machine; a path that does not exist
        // here survives as-is (it may exist on the machine running the suite).
        var appPath = !string.IsNullOrEmpty(app.AppPath) && File.Exists(app.AppPath)
            ? "TestData/app/" + Path.GetFileName(app.AppPath)
            : app.AppPath;

        // Every device field is written even when null, so the generated config always lists the
        // full key set for per-machine editing.
        var mobileJson = new JsonObject
        {
            ["$comment"] = "Override per machine with RP_APPIUM_URL, RP_DEVICE, RP_APP_PATH, RP_PLATFORM_VERSION.",
            ["platform"] = app.Platform,
            ["appiumUrl"] = app.AppiumUrl,
            ["deviceName"] = app.DeviceName,
            ["platformVersion"] = app.PlatformVersion,
            ["appPath"] = appPath,
            ["appPackage"] = app.AppPackage,
            ["appActivity"] = app.AppActivity,
            ["bundleId"] = app.BundleId,
            ["fullReset"] = app.FullReset,
        };
        // The trailing newline keeps the file ending consistent with the other generated text
        // files.
        yield return new GeneratedFile("TestData/mobile.json", mobileJson.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");

        // Yielded after mobile.json, so the device config is the first extra file in the output.
        foreach (var file in MobileProjectFiles.Create(request, app))
        {
            yield return file;
        }
    }
}
