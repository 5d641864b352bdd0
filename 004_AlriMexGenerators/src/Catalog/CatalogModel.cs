using System.Linq;
using AlriMex.Core.Model;
using AlriMex.Core.Security;

namespace AlriMex.Generators.Catalog;

/// <summary>One named element usable in generated code, with chosen fallback locators.</summary>
public sealed record LibraryElement(string Key, string BaseName, string Description, string Category,
                                    bool Visible, IReadOnlyList<LocatorCandidate> Selenium,
                                    IReadOnlyList<LocatorCandidate> Playwright,
                                    IReadOnlyList<string> Frames, IReadOnlyList<string> ShadowHosts,
                                    string? Warning);

/// <summary>A catalogued page turned into a generated C# class.</summary>
public sealed record LibraryPage(string ClassBase, string PageName, string Url, IReadOnlyList<LibraryElement> Elements);

/// <summary>
/// Shapes the captured catalog into code artifacts. Pure: no file IO, no UI.
/// </summary>
public static class CatalogModel
{
    const int CandidateCap = 7;

    /// <summary>Builds pages of named elements.</summary>
    public static List<LibraryPage> Build(ElementCatalog catalog)
    {
        var pages = new List<LibraryPage>();
        foreach (var cp in catalog.Pages)
        {
            var classBase = Sanitizer.ToPascalIdentifier(cp.PageName, "Page");
            var pageSuffix = 2;
            // Page class names must be unique; repeated page names get suffixes 2, 3 and so on.
            while (pages.Any(p => p.ClassBase == classBase))
                classBase = Sanitizer.ToPascalIdentifier(cp.PageName, "Page") + pageSuffix++;

            var elements = new List<LibraryElement>();
            foreach (var ce in cp.Elements)
            {
                var t = ce.Target;
                var inShadow = ce.Context.ShadowHosts.Count > 0;
                // Shadow-DOM rule: inside open shadow roots only CSS survives for Selenium (XPath doesn't).
                var sel = t.ForEngine("selenium").Where(c => !inShadow || c.Strategy == "css").Where(Usable).Take(CandidateCap).ToList();
                var pw = t.ForEngine("playwright").Where(Usable).Take(CandidateCap).ToList();

                string? warning = null;
                // With no stable, unique candidate, the engine's first candidate (for Selenium in a
                // shadow root, its first CSS one) is kept anyway and a warning records how many
                // elements it matches.
                if (sel.Count == 0)
                {
                    var best = t.ForEngine("selenium").FirstOrDefault(c => !inShadow || c.Strategy == "css");
                    if (best is not null)
                    {
                        sel.Add(best);
                        warning = $"No unique Selenium locator; best candidate matches {(best.MatchCount is { } n ? n.ToString() : "an unknown number of")} elements.";
                    }
                }
                if (pw.Count == 0)
                {
                    var best = t.ForEngine("playwright").FirstOrDefault();
                    if (best is not null)
                    {
                        pw.Add(best);
                        // A Playwright warning is appended to any Selenium warning so both reach
                        // the generated code.
                        warning = (warning is null ? "" : warning + " ") + $"No unique Playwright locator; best candidate matches {(best.MatchCount is { } n ? n.ToString() : "an unknown number of")} elements.";
                    }
                }
                // The element is dropped only when neither engine offers even a fallback
                // candidate.
                if (sel.Count == 0 && pw.Count == 0) continue; // nothing capturable at all

                // Only the text after the first dot of the key names the element, e.g.
                // "login.submitButton" yields a name built from "submitButton".
                var baseName = Sanitizer.ToPascalIdentifier(t.Key.Contains('.') ? t.Key[(t.Key.IndexOf('.') + 1)..] : t.Key, "Element").TrimStart('_');
                // C# identifiers cannot start with a digit, and an empty result still needs a
                // name, so "Element" is prefixed.
                if (baseName.Length == 0 || char.IsDigit(baseName[0])) baseName = "Element" + baseName;
                var nameSuffix = 2;
                // Trailing digits are stripped before the new suffix is appended, so "Submit2"
                // clashing becomes "Submit3", not "Submit22".
                while (elements.Any(x => x.BaseName == baseName))
                    baseName = baseName.TrimEnd('0','1','2','3','4','5','6','7','8','9') + nameSuffix++;

                elements.Add(new LibraryElement(t.Key, baseName, t.Description, ce.Category, ce.Visible, sel, pw, ce.Context.FrameChain, ce.Context.ShadowHosts, warning));
            }
            pages.Add(new LibraryPage(classBase, cp.PageName, cp.Url, elements));
        }
        return pages;

        // A candidate counts only when marked stable and matching exactly one element; an unknown
        // match count never qualifies.
        static bool Usable(LocatorCandidate c) => c.Stable && c.MatchCount == 1;
    }

    /// <summary>Turns an absolute document XPath into one relative to &lt;html&gt;.</summary>
    public static string RelativeXPath(string xpath)
    {
        // Only the exact "/html/" prefix is rewritten; an XPath such as "/htmlx/a" or a relative
        // one passes through unchanged. Example: "/html/body/div[2]" becomes "./body/div[2]".
        if (xpath.StartsWith("/html/", StringComparison.Ordinal)) return "./" + xpath["/html/".Length..];
        if (xpath == "/html") return ".";
        return xpath;
    }

    /// <summary>Splits a value packed as <c>role|name</c>; an empty name becomes null.</summary>
    public static (string Role, string? Name) SplitRole(string value)
    {
        var parts = value.Split('|', 2);
        // A missing or empty name after "|" becomes null; only the first "|" splits, so later ones
        // stay in the name.
        return (parts[0], parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null);
    }

    /// <summary>Relative locator packed as <c>tag=label;near=css=body</c>, split for codegen.</summary>
    public static (string Tag, string Near, string NearStrategy, string NearValue) SplitRelative(string value)
    {
        var parts = value.Split(';', 2);
        // Without a "tag=" prefix the tag defaults to "*", meaning any element.
        var tag = parts[0].StartsWith("tag=", StringComparison.Ordinal) ? parts[0][4..] : "*";
        // With no ";" part the anchor defaults to the page body.
        var nearPart = parts.Length > 1 ? parts[1] : "near=css=body";
        // Both "=" lookups assume the near part looks like "near=strategy=value"; without a second
        // "=" the inner index is -1 and the slice throws.
        var eq = nearPart.IndexOf('=');
        var ns = nearPart[(eq + 1)..];
        var inner = ns.IndexOf('=');
        return (tag, nearPart[..eq], ns[..inner], ns[(inner + 1)..]);
    }

    /// <summary>A candidate as ordered (strategy, value) anchor steps; chained/filtered carry >1.</summary>
    public static List<(string Kind, string Value)> Steps(LocatorCandidate c) => c.Strategy switch
    {
        "chained" => c.Value.Split(" >> ").Select(p => (p[..p.IndexOf(':')], p[(p.IndexOf(':') + 1)..])).ToList(),
        "filtered" => c.Value.Split(" || ").Select(p => (p[..p.IndexOf(':')], p[(p.IndexOf(':') + 1)..])).ToList(),
        _ => [(c.Strategy, c.Value)],
    };
}
