/*
 * Turns scanned pages into C# Selenium locators. Write emits one static class per page with a By
 * field per element, built from its first Selenium candidate, plus optional fields for the
 * remaining candidates, the frame chain and the shadow hosts. By maps each strategy name to a By
 * factory and hands "relative" candidates to Relative, which calls By again for the anchor. CsProj
 * and Readme are shared templates that the Playwright and Java writers also call.
 */
using System.Text;
using AlriMex.Core.Model;

namespace AlriMex.Generators.Catalog;

/// <summary>C# + Selenium WebDriver (ADR-008 default pairing): `public static By Name` constants with `RelativeBy`/unsupported strategies noted.</summary>
public sealed class CSharpSeleniumLibrary : LibraryWriter
{
    public override string Language => "csharp";
    public override string Framework => "selenium";
    public override (string Program, string[] Args)? VerifyCommand => ("dotnet", new[] { "build", "--nologo", "-v", "q" });

    public static string By(LocatorCandidate c) => c.Strategy switch
    {
        "id" => $"By.Id({LanguageSupport.CSharp(c.Value)})",
        "name" => $"By.Name({LanguageSupport.CSharp(c.Value)})",
        "xpath" => $"By.XPath({LanguageSupport.CSharp(c.Value)})",
        "linkText" => $"By.LinkText({LanguageSupport.CSharp(c.Value)})",
        "partialLinkText" => $"By.PartialLinkText({LanguageSupport.CSharp(c.Value)})",
        "className" => $"By.ClassName({LanguageSupport.CSharp(c.Value)})",
        "tagName" => $"By.TagName({LanguageSupport.CSharp(c.Value)})",
        "relative" => Relative(c.Value),
        _ => $"By.CssSelector({LanguageSupport.CSharp(c.Value)})",
    };

    private static string Relative(string value)
    {
        var (tag, relation, anchorStrategy, anchor) = CatalogModel.SplitRelative(value);
        // Any relation not listed, including "below" itself, becomes Below; tag "input", relation
        // "toRightOf" and id anchor "name" give
        // RelativeBy.WithLocator(By.TagName("input")).RightOf(By.Id("name")).
        var method = relation switch { "above" => "Above", "near" => "Near", "toLeftOf" => "LeftOf", "toRightOf" => "RightOf", _ => "Below" };
        // The anchor goes back through By, so it can use any strategy, with unknown ones falling
        // back to a CSS selector.
        var anchorExpr = By(new LocatorCandidate { Strategy = anchorStrategy, Value = anchor });
        return $"RelativeBy.WithLocator(By.TagName({LanguageSupport.CSharp(tag)})).{method}({anchorExpr})";
    }

    public override IEnumerable<GeneratedFile> Write(IReadOnlyList<LibraryPage> pages, LibraryContext ctx)
    {
        foreach (var page in pages)
        {
            var sb = new StringBuilder(Header(ctx, "//"));
            sb.Append("using OpenQA.Selenium;\n\n").Append($"namespace {ctx.Namespace}.Locators;\n\n");
            sb.Append($"/// <summary>{LanguageSupport.Comment(page.PageName)} — {LanguageSupport.Comment(page.Url)} ({page.Elements.Count} elements).</summary>\n");
            sb.Append($"public static class {page.ClassBase}PageLocators\n{{\n");
            // Only elements with at least one Selenium candidate get fields, yet the class summary
            // above counts every element on the page.
            foreach (var e in page.Elements.Where(e => e.Selenium.Count > 0))
            {
                var name = LanguageSupport.Pascal(e.BaseName);
                sb.Append($"    /// <summary>{Summary(e, e.Selenium[0])}</summary>\n");
                sb.Append($"    public static readonly By {name} = {By(e.Selenium[0])};\n");
                if (e.Selenium.Count > 1)
                    sb.Append($"    public static readonly By[] {name}Alternatives = [{string.Join(", ", e.Selenium.Skip(1).Select(By))}];\n");
                // Frames and shadow hosts are emitted as plain strings; the README shows callers
                // wrapping each in By.CssSelector to switch into a frame or open a shadow root
                // before using the main locator.
                if (e.Frames.Count > 0)
                    sb.Append($"    public static readonly string[] {name}Frames = [{string.Join(", ", e.Frames.Select(LanguageSupport.CSharp))}];\n");
                if (e.ShadowHosts.Count > 0)
                    sb.Append($"    public static readonly string[] {name}ShadowHosts = [{string.Join(", ", e.ShadowHosts.Select(LanguageSupport.CSharp))}];\n");
                sb.Append('\n');
            }
            // Removes the trailing blank line only if an element was written, so an empty class
            // keeps the newline after its opening brace.
            sb.Length -= page.Elements.Any(e => e.Selenium.Count > 0) ? 1 : 0;
            sb.Append("}\n");
            yield return new GeneratedFile($"Locators/{page.ClassBase}PageLocators.cs", sb.ToString());
        }
        // These two files are yielded once after all pages, so they sit beside the Locators folder
        // rather than one per page.
        yield return new GeneratedFile($"{ctx.Namespace}.Locators.csproj", CsProj(ctx, "Selenium.WebDriver", "4.51.0"));
        yield return new GeneratedFile("README.md", Readme(ctx, "C# · Selenium WebDriver 4.51",
            "driver.FindElement(OrderPageLocators.FullName).SendKeys(\"Ada\");\n// frames: foreach (var f in OrderPageLocators.XFrames) driver.SwitchTo().Frame(driver.FindElement(By.CssSelector(f)));\n// shadow DOM: driver.FindElement(By.CssSelector(host)).GetShadowRoot().FindElement(OrderPageLocators.X)", "dotnet build"));
    }

    /// <summary>
    /// ReplaceLineEndings gives the project file LF line endings whatever this source file uses,
    /// and the blank line before the closing quotes gives it a final newline.
    /// </summary>
    internal static string CsProj(LibraryContext ctx, string package, string version) =>
        $"""
        <Project Sdk="Microsoft.NET.Sdk">
          <PropertyGroup>
            <TargetFramework>net10.0</TargetFramework>
            <Nullable>enable</Nullable>
            <ImplicitUsings>enable</ImplicitUsings>
            <RootNamespace>{ctx.Namespace}</RootNamespace>
            <IsPackable>false</IsPackable>
          </PropertyGroup>
          <ItemGroup>
            <PackageReference Include="{package}" Version="{version}" />
          </ItemGroup>
        </Project>

        """.ReplaceLineEndings("\n");

    /// <summary>
    /// Shared by all three writers: stack, usage and build fill the title, the code sample and the
    /// build command, and GeneratedAt is written to the minute.
    /// </summary>
    internal static string Readme(LibraryContext ctx, string stack, string usage, string build) =>
        $"""
        # Locator library — {ctx.ProjectName} ({stack})

        Generated by AlriMex {ctx.ProductVersion} on {ctx.GeneratedAt:yyyy-MM-dd HH:mm} UTC from a page scan of {ctx.StartUrl}.
        One file per scanned page; for every control the best verified locator, then alternatives (best first), plus the frame
        chain and shadow hosts needed to reach it. The full list of every candidate with scores and match counts is in
        `../../../shared-data/element-catalog.csv` and `element-catalog.html`.

        ```
        {usage}
        ```

        Build / check: `{build}`

        Locators were unique on the page at scan time. Re-scan after UI changes; AlriMex flags locators that stop being unique.

        """.ReplaceLineEndings("\n");
}
