/*
 * Export writes a scanned element catalog into one output folder. The folder gets eight locator
 * libraries, shared CSV, JSON and HTML data, a README and, last, manifest.json. Every file except
 * the manifest goes through Write, which saves UTF-8 without a BOM and records a SHA-256 hash
 * under its relative path in an ordinal-sorted manifest. The folder is wiped first, but only when
 * it is empty or already holds a manifest.json. When verification is requested, each writer's
 * toolchain command sets the LibraryInfo Verified state that the README and manifest then report.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlriMex.Core;
using AlriMex.Core.Data;
using AlriMex.Core.Model;
using AlriMex.Core.Security;

namespace AlriMex.Generators.Catalog;

// Exports a scanned element catalog as ready-to-use locator libraries.
public sealed class CatalogExportService
{
    /// <summary>
    /// The version string is stamped into each library's context and into manifest.json.
    /// </summary>
    public CatalogExportService(string productVersion) => _productVersion = productVersion;
    private readonly string _productVersion;

    /// <summary>
    /// The array order fixes the order of libraries in the README and manifest; each writer's
    /// output lands under generated/&lt;Language&gt;/&lt;Framework&gt;.
    /// </summary>
    public static readonly LibraryWriter[] Writers =
    {
        new CSharpSeleniumLibrary(), new CSharpPlaywrightLibrary(), new JavaSeleniumLibrary(), new JavaPlaywrightLibrary(),
        new PythonSeleniumLibrary(), new PythonPlaywrightLibrary(), new JsSeleniumLibrary(), new JsPlaywrightLibrary()
    };

    public CatalogExportResult Export(ElementCatalog catalog, string projectName,
        string outputRoot, DateTimeOffset generatedAt, bool verify = false)
    {
        var root = Path.GetFullPath(outputRoot);
        // An existing folder is deleted only if it holds manifest.json or has no entries at all,
        // so a non-empty folder without one raises IOException before anything is removed.
        if (Directory.Exists(root))
        {
            var oldManifest = Path.Combine(root, "manifest.json");
            if (!File.Exists(oldManifest) && Directory.EnumerateFileSystemEntries(root).Any())
                throw new IOException($"Output folder '{root}' is not empty and is not a previous AlriMex export. Choose an empty folder.");
            Directory.Delete(root, recursive: true);
        }
        Directory.CreateDirectory(root);

        // The page model and context are built once and shared by all eight writers, so every
        // library describes the same pages.
        var pages = CatalogModel.Build(catalog);
        var ns = Sanitizer.ToNamespace(projectName);
        var ctx = new LibraryContext(projectName, ns,
            "generated." + LanguageSupport.PackageSegment(projectName) + ".locators", _productVersion,
            generatedAt, catalog.StartUrl);

        // Ordinal sorting keeps the manifest's file list stable whatever order files are written
        // in; writing the same relative path twice keeps only the last hash.
        var manifest = new SortedDictionary<string, string>(StringComparer.Ordinal);
        var libraries = new List<LibraryInfo>();

        foreach (var writer in Writers)
        {
            var relative = "generated/" + writer.Language + "/" + writer.Framework;
            // The writer output is materialized once, so the written files, the file count and the
            // list handed to Verify are the same set.
            var files = writer.Write(pages, ctx).ToList();
            foreach (var file in files)
                Write(root, relative + "/" + file.RelativePath, file.Content, manifest);

            var info = new LibraryInfo(writer.Language, writer.Framework, relative, files.Count);
            // Verification runs after the files are on disk because the tools run inside that
            // library folder; it fills in fields on info.
            if (verify) Verify(writer, Path.Combine(root, relative), files, info);
            libraries.Add(info);
        }

        // Plain data next to the libraries, readable by any language.
        Write(root, "shared-data/element-catalog.csv", CatalogCsv(catalog), manifest);
        Write(root, "shared-data/element-catalog.json", IrJson.Serialize(catalog) + "\n", manifest);
        Write(root, "shared-data/element-catalog.html", CatalogHtml(catalog, generatedAt), manifest);
        Write(root, "shared-data/element-locators.csv", SharedDataFiles.BuildLocatorCsv(AsWorkflow(catalog)), manifest);
        Write(root, "README.md", Readme(catalog, libraries, generatedAt), manifest);

        // The manifest is written directly rather than through Write, so it carries no hash of
        // itself; its presence is what lets the next export delete this folder.
        File.WriteAllText(Path.Combine(root, "manifest.json"),
            JsonSerializer.Serialize(new
            {
                tool = "AlriMex", version = _productVersion, generatedAt = generatedAt.ToString("O"),
                kind = "locator-libraries", sourceUrl = catalog.StartUrl, pages = catalog.Pages.Count,
                elements = catalog.ElementCount, problems = catalog.Problems,
                libraries = libraries.Select(l => new { l.Language, l.Framework, l.RelativePath, l.Verified }),
                files = manifest
            }, IrJson.Options) + "\n");

        // Total number of locator candidates over every element on every page.
        var candidates = catalog.Pages.SelectMany(p => p.Elements).Sum(e => e.Target.Candidates.Count);
        return new CatalogExportResult(root, libraries, catalog.Pages.Count, catalog.ElementCount, candidates);
    }

    public static string DefaultName(ElementCatalog catalog)
    {
        // Keeps the part of the first page title before a spaced separator (dash, en or em dash,
        // pipe or colon), e.g. "Checkout — Shop" gives "Checkout".
        var title = System.Text.RegularExpressions.Regex.Split(
            catalog.Pages.FirstOrDefault()?.Title ?? "", @"\s+[—–|:-]\s+").FirstOrDefault()?.Trim() ?? "";
        if (title.Any(char.IsLetter)) return title;
        return Uri.TryCreate(catalog.StartUrl, UriKind.Absolute, out var u)
               && u.Host.Any(char.IsLetter) && u.Host != "localhost"
            ? u.Host
            : "Scanned site";
    }

    // The catalog expressed as a workflow so the shared locator data can be built from it.
    public static Workflow AsWorkflow(ElementCatalog catalog)
    {
        // Each element becomes one Observe step carrying its target, page name and context, in
        // page then element order.
        var w = new Workflow { Name = "Scanned elements" };
        foreach (var page in catalog.Pages)
            foreach (var element in page.Elements)
                w.Steps.Add(new TestStep
                {
                    Action = StepAction.Observe, Target = element.Target,
                    PageName = page.PageName, Context = element.Context,
                    Description = element.Target.Description
                });
        // Renumber runs once after all steps are added.
        w.Renumber();
        return w;
    }

    // ---------- Reports ----------

    public static string CatalogCsv(ElementCatalog catalog)
    {
        // After this header each row describes one candidate, so an element repeats once per
        // candidate and an element with no candidates gets no row.
        var rows = new List<IReadOnlyList<string>>
        {
            new[] { "page_name", "page_url", "element_key", "description", "category", "visible", "engine",
                    "strategy", "value", "score", "match_count", "stable", "selected_for", "frame_chain",
                    "shadow_hosts", "reasons" }
        };
        foreach (var page in catalog.Pages)
            foreach (var element in page.Elements)
            {
                var t = element.Target;
                // Candidates are grouped by engine, highest score first within each engine.
                foreach (var c in t.Candidates.OrderBy(x => x.Engine).ThenByDescending(x => x.Score))
                {
                    // Matches the selected locators by strategy and value, giving "selenium",
                    // "playwright", "selenium+playwright" or an empty cell.
                    var selectedFor = string.Join("+", new[]
                    {
                        (t.SelectedSelenium != null && t.SelectedSelenium.Strategy == c.Strategy && t.SelectedSelenium.Value == c.Value) ? "selenium" : "",
                        (t.SelectedPlaywright != null && t.SelectedPlaywright.Strategy == c.Strategy && t.SelectedPlaywright.Value == c.Value) ? "playwright" : ""
                    }.Where(x => x != ""));
                    // A null match count leaves its cell empty; frame and shadow chains are joined
                    // with " >> ".
                    rows.Add(new[]
                    {
                        page.PageName, page.Url, t.Key, t.Description, element.Category,
                        element.Visible ? "true" : "false", c.Engine, c.Strategy, c.Value,
                        c.Score.ToString(CultureInfo.InvariantCulture),
                        c.MatchCount?.ToString(CultureInfo.InvariantCulture) ?? "",
                        c.Stable ? "true" : "false", selectedFor,
                        string.Join(" >> ", element.Context.FrameChain),
                        string.Join(" >> ", element.Context.ShadowHosts),
                        string.Join(" ", c.Reasons)
                    });
                }
            }
        return CsvCodec.Write(rows);
    }

    private static string CatalogHtml(ElementCatalog catalog, DateTimeOffset at)
    {
        // Every catalog-derived string in the page passes through E before it is appended.
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>Element catalog</title><style>")
          .Append("body{font-family:Segoe UI,system-ui,sans-serif;margin:24px;color:#1b1f24}")
          .Append("table{border-collapse:collapse;width:100%;margin-bottom:24px}td,th{border:1px solid #d0d7de;padding:4px 6px;text-align:left;vertical-align:top;font-size:13px}")
          .Append("code{font-size:12px;word-break:break-all}.bad{color:#cf222e}.ok{color:#1a7f37}")
          .Append("</style></head><body>");
        sb.Append($"<h1>Element catalog</h1><p>Scan of {E(catalog.StartUrl)} in {E(catalog.Browser)} at ")
          .Append($"{catalog.ScannedAt:yyyy-MM-dd HH:mm} UTC · {catalog.Pages.Count} page(s) · {catalog.ElementCount} elements · ")
          .Append($"generated {at:yyyy-MM-dd HH:mm} UTC</p>");
        foreach (var p in catalog.Problems) sb.Append($"<p class=\"bad\">{E(p)}</p>");

        foreach (var page in catalog.Pages)
        {
            sb.Append($"<h2>{E(page.PageName)}</h2><p><code>{E(page.Url)}</code></p>");
            sb.Append("<table><tr><th>Element</th><th>Type</th><th>Where</th>")
              .Append("<th>Best Selenium</th><th>Best Playwright</th><th>Other verified candidates</th></tr>");
            foreach (var element in page.Elements)
            {
                var t = element.Target;
                // Builds the Where cell from the frame chain, the shadow host chain and "hidden",
                // skipping empty parts, so a visible top-level element gets an empty cell.
                var where = string.Join(" ", new[]
                {
                    element.Context.FrameChain.Count > 0 ? "frame " + string.Join(" > ", element.Context.FrameChain) : "",
                    element.Context.ShadowHosts.Count > 0 ? "shadow " + string.Join(" > ", element.Context.ShadowHosts) : "",
                    element.Visible ? "" : "hidden"
                }.Where(x => x.Length > 0));
                // Lists at most eight further candidates that matched exactly one element and are
                // stable, excluding the two selected candidate objects, in stored order.
                var others = t.Candidates.Where(c => c.MatchCount == 1 && c.Stable && c != t.SelectedSelenium && c != t.SelectedPlaywright)
                    .Take(8).Select(c => $"<code>{E(c.Engine)}:{E(c.Strategy)}={E(c.Value)}</code> ({c.Score})");
                sb.Append($"<tr><td>{E(t.Description)}<br><code>{E(t.Key)}</code></td>")
                  .Append($"<td>{E(element.Category)}</td><td>{E(where)}</td>")
                  .Append($"<td>{Locator(t.SelectedSelenium)}</td><td>{Locator(t.SelectedPlaywright)}</td>")
                  .Append($"<td>{string.Join("<br>", others)}</td></tr>");
            }
            sb.Append("</table>");
        }
        return sb.Append("</body></html>").ToString();
    }

    /// <summary>
    /// The raw string's indentation is stripped by the closing delimiter, and ReplaceLineEndings
    /// makes the file use \n on every platform.
    /// </summary>
    private static string Readme(ElementCatalog catalog, List<LibraryInfo> libs, DateTimeOffset at) =>
$"""
        # Locator libraries — scan of {catalog.StartUrl}

        Generated {at:yyyy-MM-dd HH:mm} UTC · {catalog.Pages.Count} page(s) · {catalog.ElementCount} elements. No recording was needed.

        | Folder | Language | Framework | Check |
        |---|---|---|---|
        {string.Join("\n", libs.Select(l => $"| `{l.RelativePath}` | {l.Language} | {l.Framework} | " +
            (l.Verified == true ? "compiled / parsed OK" : l.Verified == false ? "**FAILED**" : "not run (toolchain not installed)") + " |"))}

        `shared-data/element-catalog.csv` lists **every** candidate (Selenium: id, name, class name, CSS, XPath, link text,
        partial link text, tag name, data/test attributes, parent-child, relative; Playwright: getByRole, getByLabel, getByText,
        getByPlaceholder, getByAltText, getByTitle, getByTestId, CSS, XPath, frame, chained and filtered locators) with its
        score, live match count and stability. `element-catalog.html` is the same as a readable report.
        `element-locators.csv` has the same format as recorded projects, so the elements can be used by generated tests.

        {(catalog.Problems.Count == 0 ? "" : "## Problems\n\n" + string.Join("\n", catalog.Problems.Select(p => "- " + p)) + "\n")}
        """.ReplaceLineEndings("\n");

    // ---------- verification and io ----------

    private static void Verify(LibraryWriter writer, string dir, List<GeneratedFile> files, LibraryInfo info)
    {
        // A writer without a verify command leaves info untouched, so its Verified state stays as
        // created.
        if (writer.VerifyCommand is not (var tool, var args)) return;

        // JavaScript is checked file by file: each .js path is appended to the arguments with a
        // one-minute limit, and the library passes only if every file succeeds.
        if (writer.Language == "javascript")
        {
            var output = new StringBuilder();
            var ok = true;
            foreach (var file in files.Where(f => f.RelativePath.EndsWith(".js")))
            {
                var (success, text) = GenerationService.RunProcess(tool, [.. args, file.RelativePath], dir, TimeSpan.FromMinutes(1));
                // If any run reports that the tool could not be started, Verified becomes null
                // with that message alone, and the output of earlier files is dropped.
                if (text.Contains("could not be started")) { info.Verified = null; info.VerifyOutput = text; return; }
                ok &= success;
                output.Append(text);
            }
            info.Verified = ok;
            info.VerifyOutput = output.ToString();
            return;
        }

        // Other languages run the command once in the library folder with a five-minute limit; a
        // start failure again maps to null instead of false.
        var (success2, text2) = GenerationService.RunProcess(tool, args, dir, TimeSpan.FromMinutes(5));
        info.Verified = text2.Contains("could not be started") ? null : success2;
        // Only the last 4000 characters are kept, e.g. 10000 characters of compiler output keep
        // characters 6000 onward.
        info.VerifyOutput = text2.Length > 4000 ? text2[^4000..] : text2;
    }

    private static void Write(string root, string relative, string content, SortedDictionary<string, string> manifest)
    {
        // The relative path goes through Sanitizer.EnsureWithin for the export root before any
        // directory or file is created.
        var path = Sanitizer.EnsureWithin(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Hashing the exact bytes written (no BOM) lets the manifest hash be checked against the
        // file on disk.
        var bytes = new UTF8Encoding(false).GetBytes(content);
        File.WriteAllBytes(path, bytes);
        manifest[relative] = Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    // ---------- shared html ----------

    internal static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// A missing locator shows a red "none"; otherwise the match line is green only for exactly one
    /// match, and a null count shows as red "unverified".
    /// </summary>
    internal static string Locator(LocatorCandidate? c) =>
        c == null ? "<span class=\"bad\">none</span>"
                  : $"<code>{E(c.Strategy)}={E(c.Value)}</code><br><span class=\"{(c.MatchCount == 1 ? "ok" : "bad")}\">score {c.Score} · matches {c.MatchCount?.ToString() ?? "unverified"}</span>";
}
