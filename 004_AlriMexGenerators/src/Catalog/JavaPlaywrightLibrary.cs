/*
 * Generates a Java Playwright locator library: one final utility class per page, plus a Maven pom
 * and a README. Each class has static methods that rebuild an element's locator starting from the
 * page root. Write drives the flow, using Root for the frame path and Chain, with Role for role
 * steps, for the candidate's steps.
 */
using System.Text;
using AlriMex.Core.Model;

namespace AlriMex.Generators.Catalog;

public sealed class JavaPlaywrightLibrary : LibraryWriter
{
    public override string Language => "java";
    public override string Framework => "playwright";
    public override (string Program, string[] Args)? VerifyCommand =>
        (OperatingSystem.IsWindows() ? "mvn.cmd" : "mvn", ["-q", "-B", "compile"]);

    /// <summary>
    /// Each frame adds one frameLocator, in order, before :root, so the chained steps search inside
    /// the innermost frame; e.g. frames [f1, f2] give
    /// page.frameLocator(f1).frameLocator(f2).locator(":root").
    /// </summary>
    private static string Root(LibraryElement e) => e.Frames.Count == 0
        ? "page.locator(\":root\")"
        : "page" + string.Concat(e.Frames.Select(f => ".frameLocator(" + LanguageSupport.Java(f) + ")")) + ".locator(\":root\")";

    /// <summary>
    /// Text-like matchers get setExact(true), so partial matches don't count. testId takes no
    /// options, xpath steps get the xpath= prefix on a relative path, and unknown kinds fall back
    /// to a raw locator selector.
    /// </summary>
    private static string Chain(LocatorCandidate c) => string.Concat(CatalogModel.Steps(c).Select(s => s.Kind switch
    {
        "role" => Role(s.Value),
        "label" => ".getByLabel(" + LanguageSupport.Java(s.Value) + ", new Locator.GetByLabelOptions().setExact(true))",
        "placeholder" => ".getByPlaceholder(" + LanguageSupport.Java(s.Value) + ", new Locator.GetByPlaceholderOptions().setExact(true))",
        "text" => ".getByText(" + LanguageSupport.Java(s.Value) + ", new Locator.GetByTextOptions().setExact(true))",
        "altText" => ".getByAltText(" + LanguageSupport.Java(s.Value) + ", new Locator.GetByAltTextOptions().setExact(true))",
        "title" => ".getByTitle(" + LanguageSupport.Java(s.Value) + ", new Locator.GetByTitleOptions().setExact(true))",
        "testId" => ".getByTestId(" + LanguageSupport.Java(s.Value) + ")",
        "xpath" => ".locator(" + LanguageSupport.Java("xpath=" + CatalogModel.RelativeXPath(s.Value)) + ")",
        "hasText" => ".filter(new Locator.FilterOptions().setHasText(" + LanguageSupport.Java(s.Value) + "))",
        _ => ".locator(" + LanguageSupport.Java(s.Value) + ")",
    }));

    private static string Role(string value)
    {
        // SplitRole yields the role and an optional name. The role is upper-cased to name an
        // AriaRole constant, e.g. button gives AriaRole.BUTTON.
        var (role, name) = CatalogModel.SplitRole(value);
        return name is null
            ? ".getByRole(AriaRole." + role.ToUpperInvariant() + ")"
            : $".getByRole(AriaRole.{role.ToUpperInvariant()}, new Locator.GetByRoleOptions().setName({LanguageSupport.Java(name)}).setExact(true))";
    }
    public override IEnumerable<GeneratedFile> Write(IReadOnlyList<LibraryPage> pages, LibraryContext ctx)
    {
        // Package dots become folders under the Maven source root, e.g. com.acme.ui gives
        // src/main/java/com/acme/ui.
        var dir = "src/main/java/" + ctx.Package.Replace('.', '/');
        foreach (var p in pages)
        {
            var b = new StringBuilder(Header(ctx, "//"));
            b.Append($"package {ctx.Package};\n\nimport com.microsoft.playwright.Locator;\nimport com.microsoft.playwright.Page;\nimport com.microsoft.playwright.options.AriaRole;\nimport java.util.List;\n\n");
            b.Append($"/** {LanguageSupport.Comment(p.PageName)} — {LanguageSupport.Comment(p.Url)} ({p.Elements.Count} elements). */\n");
            b.Append($"public final class {p.ClassBase}PageLocators {{\n    private {p.ClassBase}PageLocators() {{\n    }}\n\n");
            // Elements with no Playwright candidates get no method, though the Javadoc count above
            // still includes them. The first candidate is the primary locator, and extra
            // candidates go to an Alternatives list.
            foreach (var e in p.Elements.Where(e => e.Playwright.Count > 0))
            {
                var m = LanguageSupport.Camel(e.BaseName);
                b.Append($"    /** {Summary(e, e.Playwright[0])} */\n");
                b.Append($"    public static Locator {m}(Page page) {{\n        return {Root(e)}{Chain(e.Playwright[0])};\n    }}\n");
                if (e.Playwright.Count > 1)
                {
                    b.Append($"\n    public static List<Locator> {m}Alternatives(Page page) {{\n        return List.of({string.Join(", ", e.Playwright.Skip(1).Select(c => Root(e) + Chain(c)))});\n    }}\n");
                }
                b.Append('\n');
            }
            // Drops the last newline so no blank line precedes the closing brace; with no members,
            // this removes the blank line after the constructor.
            b.Length -= 1;
            b.Append("}\n");
            yield return new(dir + "/" + p.ClassBase + "PageLocators.java", b.ToString());
        }
        // The pom and README are yielded once, after all page classes, even when pages is empty.
        yield return new("pom.xml", JavaSeleniumLibrary.Pom(ctx, "playwright", "com.microsoft.playwright", "playwright", "1.64.0"));
        yield return new("README.md", CSharpSeleniumLibrary.Readme(ctx, "Java 17 · Playwright 1.64",
            "OrderPageLocators.fullName(page).fill(\"Ada\");   // frames and shadow DOM are already handled", "mvn -q compile"));
    }
}
