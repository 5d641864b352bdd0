/*
 * Supplies the Playwright-specific values that CSharpGeneratorBase reads: async output, project
 * and class names, the preflight check as source text, and pinned NuGet packages.
 */
namespace AlriMex.Generators.CSharp;

/// <summary>.NET + Microsoft.Playwright + NUnit 4. Browsers are managed by the bundled script
/// (<c>pwsh bin/Debug/{tfm}/playwright.ps1 install</c>), which is the Playwright-recommended way.</summary>
public sealed class PlaywrightCSharpGenerator : CSharpGeneratorBase
{
    public override string Framework => "playwright";
    /// <summary>
    /// True asks for async output, which suits Playwright's Task-based API.
    /// </summary>
    protected override bool IsAsync => true;
    protected override string ProjectSuffix => "PlaywrightTests";
    protected override string BaseClass => "PlaywrightTestBase";
    protected override string SessionType => "PlaywrightSession";
    protected override string EngineKey => "playwright";
    /// <summary>
    /// This is code text, not a call made here; unlike the Selenium variant, it also passes the
    /// output directory and the headless flag.
    /// </summary>
    protected override string PreflightCall => "Prerequisites.CheckPlaywrightBrowser(browser, AppContext.BaseDirectory, settings.Headless)";

    /// <summary>
    /// Each read builds a new array, and the versions are fixed pins.
    /// </summary>
    protected override IReadOnlyList<(string Name, string Version)> Packages => new (string, string)[]
    {
        ("Microsoft.NET.Test.Sdk", "18.11.0"),
        ("NUnit", "4.6.1"),
        ("NUnit3TestAdapter", "5.2.0"),
        ("NUnit.Analyzers", "4.15.0"),
        ("JunitXml.TestLogger", "8.1.0"),
        ("Microsoft.Playwright", "1.64.1"),
    };
}
