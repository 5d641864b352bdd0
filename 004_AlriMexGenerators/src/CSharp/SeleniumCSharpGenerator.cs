namespace AlriMex.Generators.CSharp;

/// <summary>
/// .NET + Selenium WebDriver + NUnit 4. The driver is supplied by Selenium Manager
/// (Selenium.WebDriver 4.6+) at run time, so matching browser/driver versions are
/// downloaded or resolved automatically and cached.
/// </summary>
public sealed class SeleniumCSharpGenerator : CSharpGeneratorBase
{
    public override string Framework => "selenium";
    protected override bool IsAsync => false;
    protected override string ProjectSuffix => "SeleniumTests";
    protected override string BaseClass => "SeleniumTestBase";
    protected override string SessionType => "WebSession";
    protected override string EngineKey => "selenium";
    /// <summary>
    /// The preflight string is emitted as code into the generated tests, so the names browser and
    /// settings must exist at the place it is inserted.
    /// </summary>
    protected override string PreflightCall => "Prerequisites.CheckSeleniumBrowser(browser, settings.GridUrl)";

    /// <summary>
    /// Selenium.WebDriver and Selenium.Support share one version; the docker-compose comment quotes
    /// 4.51.x, so change all three together.
    /// </summary>
    protected override IReadOnlyList<(string Name, string Version)> Packages => new (string, string)[]
    {
        ("Microsoft.NET.Test.Sdk", "18.11.0"),
        ("NUnit", "4.6.1"),
        ("NUnit3TestAdapter", "5.2.0"),
        ("NUnit.Analyzers", "4.15.0"),
        ("JunitXml.TestLogger", "8.1.0"),
        ("Selenium.WebDriver", "4.51.0"),
        ("Selenium.Support", "4.51.0"),
    };
}
