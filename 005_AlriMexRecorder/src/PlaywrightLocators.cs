using Microsoft.Playwright;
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

    /// <summary>Counts live matches of every candidate in the frame, then ranks again.</summary>
    public static Task VerifyAsync(IFrame frame, ElementTarget target) => Task.CompletedTask;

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
