/*
 * Generates a CommonJS Playwright locator library: one module per page, plus package.json and a
 * README. Each module exports arrow functions that take a Page and rebuild an element's locator.
 * Write drives it, using Root for the frame path and Chain and Role for the steps.
 */
using System.Text;
using AlriMex.Core.Model;

namespace AlriMex.Generators.Catalog;

public sealed class JsPlaywrightLibrary : LibraryWriter
{
    public override string Language => "javascript";
    public override string Framework => "playwright";
    public override (string Program, string[] Args)? VerifyCommand => ("node", ["--check"]);

    /// <summary>
    /// Uses the same frame walk as the Java writer but with JavaScript quoting; with no frames the
    /// result is page.locator(':root').
    /// </summary>
    private static string Root(LibraryElement e) => e.Frames.Count == 0
        ? "page.locator(':root')"
        : "page" + string.Concat(e.Frames.Select(f => ".frameLocator(" + LanguageSupport.Js(f) + ")")) + ".locator(':root')";

    /// <summary>
    /// Exact matching is passed as an options object { exact: true }. hasText becomes a filter
    /// call, and unknown kinds fall back to a raw locator selector.
    /// </summary>
    private static string Chain(LocatorCandidate c) => string.Concat(CatalogModel.Steps(c).Select(s => s.Kind switch
    {
        "role" => Role(s.Value),
        "label" => ".getByLabel(" + LanguageSupport.Js(s.Value) + ", { exact: true })",
        "placeholder" => ".getByPlaceholder(" + LanguageSupport.Js(s.Value) + ", { exact: true })",
        "text" => ".getByText(" + LanguageSupport.Js(s.Value) + ", { exact: true })",
        "altText" => ".getByAltText(" + LanguageSupport.Js(s.Value) + ", { exact: true })",
        "title" => ".getByTitle(" + LanguageSupport.Js(s.Value) + ", { exact: true })",
        "testId" => ".getByTestId(" + LanguageSupport.Js(s.Value) + ")",
        "xpath" => ".locator(" + LanguageSupport.Js("xpath=" + CatalogModel.RelativeXPath(s.Value)) + ")",
        "hasText" => ".filter({ hasText: " + LanguageSupport.Js(s.Value) + " })",
        _ => ".locator(" + LanguageSupport.Js(s.Value) + ")",
    }));

    private static string Role(string value)
    {
        var (role, name) = CatalogModel.SplitRole(value);
        // Unlike the Java enum, JavaScript takes the role as a quoted string, so it is not
        // upper-cased. A name adds name and exact options.
        return name is null
            ? ".getByRole(" + LanguageSupport.Js(role) + ")"
            : $".getByRole({LanguageSupport.Js(role)}, {{ name: {LanguageSupport.Js(name)}, exact: true }})";
    }
    public override IEnumerable<GeneratedFile> Write(IReadOnlyList<LibraryPage> pages, LibraryContext ctx)
    {
        foreach (var p in pages)
        {
            var b = new StringBuilder(Header(ctx, "//"));
            b.Append("'use strict';\n\n");
            b.Append($"/** {LanguageSupport.Comment(p.PageName)} — {LanguageSupport.Comment(p.Url)} ({p.Elements.Count} elements). Each entry takes a Playwright Page. */\nmodule.exports = {{\n");
            // Elements with no candidates are skipped. The first candidate becomes name(page), and
            // the rest become the array returned by nameAlternatives(page).
            foreach (var e in p.Elements.Where(e => e.Playwright.Count > 0))
            {
                var name = LanguageSupport.Camel(e.BaseName);
                b.Append($"  /** {Summary(e, e.Playwright[0])} */\n  {name}: (page) => {Root(e)}{Chain(e.Playwright[0])},\n");
                if (e.Playwright.Count > 1)
                {
                    b.Append($"  {name}Alternatives: (page) => [{string.Join(", ", e.Playwright.Skip(1).Select(c => Root(e) + Chain(c)))}],\n");
                }
            }
            // Every entry ends with a comma. JavaScript object literals accept a trailing comma
            // before the closing brace, so nothing is trimmed here.
            b.Append("};\n");
            // File names are camel-cased, matching the require path in the README example, e.g.
            // orderPageLocators.js.
            yield return new("locators/" + LanguageSupport.Camel(p.ClassBase) + "PageLocators.js", b.ToString());
        }
        // package.json and the README are yielded once, after all page modules.
        yield return new("package.json", JsSeleniumLibrary.Package(ctx, "playwright", "playwright", "1.64.1"));
        yield return new("README.md", CSharpSeleniumLibrary.Readme(ctx, "JavaScript (Node.js) · Playwright 1.64",
            "const order = require('./locators/orderPageLocators');\nawait order.fullName(page).fill('Ada');   // frames and shadow DOM are already handled",
            "node --check locators/*.js"));
    }
}
