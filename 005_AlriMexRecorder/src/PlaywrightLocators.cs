using Microsoft.Playwright;
using AlriMex.Core.Locators;
using AlriMex.Core.Model;

namespace AlriMex.Recorder;

/// <summary>Turns locator candidates into Playwright locators, with the semantics of the C# Playwright library writer.</summary>
public static class PlaywrightLocators
{
    public static ILocator Build(ILocator root, LocatorCandidate c)
    {
        var steps = c.Strategy switch
        {
            "chained" => c.Value.Split(" >> ").Select(Split).ToList(),
            "filtered" => c.Value.Split(" || ").Select(Split).ToList(),
            _ => [(c.Strategy, c.Value)],
        };
        var locator = root;
        foreach (var (kind, value) in steps)
            locator = kind switch
            {
                "role" => Role(locator, value),
                "label" => locator.GetByLabel(value, new() { Exact = true }),
                "placeholder" => locator.GetByPlaceholder(value, new() { Exact = true }),
                "text" => locator.GetByText(value, new() { Exact = true }),
                "altText" => locator.GetByAltText(value, new() { Exact = true }),
                "title" => locator.GetByTitle(value, new() { Exact = true }),
                "testId" => locator.GetByTestId(value),
                "xpath" => locator.Locator("xpath=" + RelativeXPath(value)),
                "hasText" => locator.Filter(new() { HasText = value }),
                _ => locator.Locator(value),
            };
        return locator;
    }

    // Selenium's view of a locator: searched in the frame's document, or in the innermost shadow root when the
    // element sits in one (Selenium reaches it through GetShadowRoot()).
    private const string SeleniumCountScript = """
        ([s, v, hosts]) => {
          let r = document;
          for (const h of hosts) { r = r.querySelector(h)?.shadowRoot; if (!r) return 0; }
          const n = t => (t || '').replace(/\s+/g, ' ').trim(), links = () => [...r.querySelectorAll('a')].map(a => n(a.innerText));
          switch (s) {
            case 'id': return r.querySelectorAll('#' + CSS.escape(v)).length;
            case 'name': return r.querySelectorAll('[name="' + v.replace(/["\\]/g, '\\$&') + '"]').length;
            case 'className': return r.querySelectorAll('.' + CSS.escape(v)).length;
            case 'linkText': return links().filter(t => t === v).length;
            case 'partialLinkText': return links().filter(t => t.includes(v)).length;
            case 'xpath': return document.evaluate(v, r, null, 7, null).snapshotLength;
            default: return r.querySelectorAll(v).length;
          }
        }
        """;

    /// <summary>Counts live matches of every candidate in the frame, then ranks again.</summary>
    public static async Task VerifyAsync(IFrame frame, ElementTarget target, IReadOnlyList<string>? shadowHosts = null)
    {
        foreach (var c in target.Candidates.Where(c => c.Engine != "appium" && c.Strategy != "relative"))
        {
            try
            {
                c.MatchCount = c.Engine == "selenium"
                    ? await frame.EvaluateAsync<int>(SeleniumCountScript, new object[] { c.Strategy, c.Value, shadowHosts ?? [] })
                    : await Build(frame.Locator(":root"), c).CountAsync();
            }
            catch (Exception ex) when (ex is PlaywrightException or ArgumentException)
            {
                c.MatchCount = 0;
                c.Reasons.Add("Not a valid locator on the live page.");
            }
        }
        // The choices were made before the live counts existed.
        target.SelectedSelenium = target.SelectedPlaywright = null;
        LocatorRanker.Apply(target);
    }

    private static (string, string) Split(string part) => (part[..part.IndexOf(':')], part[(part.IndexOf(':') + 1)..]);

    private static ILocator Role(ILocator locator, string value)
    {
        var parts = value.Split('|', 2);
        var role = Enum.Parse<AriaRole>(parts[0], ignoreCase: true);
        return parts.Length > 1 && parts[1].Length > 0
            ? locator.GetByRole(role, new() { Name = parts[1], Exact = true })
            : locator.GetByRole(role);
    }

    // An absolute document XPath is made relative to the :root locator it is applied under.
    private static string RelativeXPath(string xpath) =>
        xpath.StartsWith("/html/", StringComparison.Ordinal) ? "./" + xpath["/html/".Length..] : xpath == "/html" ? "." : xpath;
}
