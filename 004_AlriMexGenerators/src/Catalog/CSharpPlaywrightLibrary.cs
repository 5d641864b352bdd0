/*
 * Turns scanned pages into a C# Playwright locator library. For each page, Write emits one static
 * class whose methods take an IPage and join two parts: Root, which enters the element's frame
 * chain, and Chain, which appends the getter calls for one candidate. Chain passes Exact = true to
 * the text-like getters, so only a full match counts. It prefixes XPath steps with "xpath=" so
 * Locator does not read them as CSS. After the page files it yields one csproj and one README,
 * built from CSharpSeleniumLibrary's templates.
 */
using System.Text;
using AlriMex.Core.Model;

namespace AlriMex.Generators.Catalog;

/// <summary>C# + Playwright: `static ILocator Name(IPage page) => page.Locator(...)` (Playwright re-reads the FrameLocator/ShadowRoot chain per call, so no static fields), plus `role=`/`text=`/… via `GetByRole`/`GetByText`/… .</summary>
public sealed class CSharpPlaywrightLibrary : LibraryWriter
{
    public override string Language => "csharp";
    public override string Framework => "playwright";
    public override (string Program, string[] Args)? VerifyCommand => ("dotnet", new[] { "build", "--nologo", "-v", "q" });

    /// <summary>
    /// With no frames the locator starts at the page's own :root; otherwise each frame selector
    /// becomes one FrameLocator hop, in order, so frames ["#a", "#b"] give
    /// page.FrameLocator("#a").FrameLocator("#b").Locator(":root").
    /// </summary>
    private static string Root(LibraryElement e) => e.Frames.Count == 0
        ? "page.Locator(\":root\")"
        : $"page{string.Concat(e.Frames.Select(f => $".FrameLocator({LanguageSupport.CSharp(f)})"))}.Locator(\":root\")";

    /// <summary>The continuation of a locator after Root(e): chained getters/locator calls.</summary>
    public static string Chain(LocatorCandidate c) => string.Concat(CatalogModel.Steps(c).Select(s => s.Kind switch
    {
        "role" => Role(s.Value),
        "label" => $".GetByLabel({LanguageSupport.CSharp(s.Value)}, new() {{ Exact = true }})",
        "placeholder" => $".GetByPlaceholder({LanguageSupport.CSharp(s.Value)}, new() {{ Exact = true }})",
        "text" => $".GetByText({LanguageSupport.CSharp(s.Value)}, new() {{ Exact = true }})",
        "altText" => $".GetByAltText({LanguageSupport.CSharp(s.Value)}, new() {{ Exact = true }})",
        "title" => $".GetByTitle({LanguageSupport.CSharp(s.Value)}, new() {{ Exact = true }})",
        "testId" => $".GetByTestId({LanguageSupport.CSharp(s.Value)})",
        "xpath" => $".Locator({LanguageSupport.CSharp("xpath=" + CatalogModel.RelativeXPath(s.Value))})",
        "hasText" => $".Filter(new() {{ HasText = {LanguageSupport.CSharp(s.Value)} }})",
        _ => $".Locator({LanguageSupport.CSharp(s.Value)})",
    }));

    private static string Role(string value)
    {
        var (role, name) = CatalogModel.SplitRole(value);
        // Builds the AriaRole member name by upper-casing the first letter and lower-casing the
        // rest, so "button" gives AriaRole.Button and "menuitem" gives AriaRole.Menuitem; the role
        // must be non-empty.
        var constant = char.ToUpperInvariant(role[0]) + role[1..].ToLowerInvariant();
        // A role with a name also requires an exact accessible-name match; without one, any
        // element of that role matches.
        return name is null ? $".GetByRole(AriaRole.{constant})" : $".GetByRole(AriaRole.{constant}, new() {{ Name = {LanguageSupport.CSharp(name)}, Exact = true }})";
    }

    public override IEnumerable<GeneratedFile> Write(IReadOnlyList<LibraryPage> pages, LibraryContext ctx)
    {
        foreach (var page in pages)
        {
            var sb = new StringBuilder(Header(ctx, "//"));
            sb.Append("using Microsoft.Playwright;\n\n").Append($"namespace {ctx.Namespace}.Locators;\n\n");
            // The count covers every element on the page, including those skipped below for having
            // no Playwright candidate.
            sb.Append($"/// <summary>{LanguageSupport.Comment(page.PageName)} — {LanguageSupport.Comment(page.Url)} ({page.Elements.Count} elements).</summary>\n");
            sb.Append($"public static class {page.ClassBase}PageLocators\n{{\n");
            foreach (var e in page.Elements.Where(e => e.Playwright.Count > 0))
            {
                var name = LanguageSupport.Pascal(e.BaseName);
                sb.Append($"    /// <summary>{Summary(e, e.Playwright[0])}</summary>\n");
                sb.Append($"    public static ILocator {name}(IPage page) => {Root(e)}{Chain(e.Playwright[0])};\n");
                // Each alternative repeats Root(e), so every entry in the array is a full locator
                // that can be tried on its own.
                if (e.Playwright.Count > 1)
                    sb.Append($"    public static ILocator[] {name}Alternatives(IPage page) => [{string.Join(", ", e.Playwright.Skip(1).Select(c => Root(e) + Chain(c)))}];\n");
                sb.Append('\n');
            }
            // Removes the blank line left after the last member only when one was written;
            // otherwise the buffer ends in the class's opening line and keeps its newline.
            sb.Length -= page.Elements.Any(e => e.Playwright.Count > 0) ? 1 : 0;
            sb.Append("}\n");
            yield return new GeneratedFile($"Locators/{page.ClassBase}PageLocators.cs", sb.ToString());
        }
        yield return new GeneratedFile($"{ctx.Namespace}.Locators.csproj", CSharpSeleniumLibrary.CsProj(ctx, "Microsoft.Playwright", "1.64.1"));
        yield return new GeneratedFile("README.md", CSharpSeleniumLibrary.Readme(ctx, "C# · Playwright 1.64",
            "await OrderPageLocators.FullName(page).FillAsync(\"Ada\");   // frames and shadow DOM are already handled", "dotnet build"));
    }
}
