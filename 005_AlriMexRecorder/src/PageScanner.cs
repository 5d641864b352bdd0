/*
 * Crawls a site breadth-first with Playwright from a start URL and scans each page into an
 * ElementCatalog. Each page opens in a new tab of one shared context, and the init script is added
 * to that context. Every frame is asked to run window.__rpScan. Each reported element becomes a
 * target through StepBuilder, is checked with PlaywrightLocators in its frame, and is stored with
 * its frame chain and shadow hosts. Same-host links that do not look like downloads are queued
 * until seen plus queued pages reach MaxPages.
 */
using System.Text.Json;
using Microsoft.Playwright;
using AlriMex.Core;
using AlriMex.Core.Model;

namespace AlriMex.Recorder;

public sealed record ScanOptions(
    string Url,
    string Browser = "chrome",
    bool Headless = true,
    int MaxPages = 1,
    bool IncludeHidden = false,
    bool IgnoreHttpsErrors = false,
    string? Proxy = null,
    int MaxElementsPerPage = 1500);

/// <summary>Scan-only mode (no JS events): walks HTML/iframes/shadow DOM, builds a
/// shared element catalog via StepBuilder + PlaywrightLocators; downloads are
/// not followed, dialogs auto-dismissed — NAV-06.</summary>
public static class PageScanner
{
    public static async Task<ElementCatalog> ScanAsync(ScanOptions options,
        Action<string>? progress = null, CancellationToken cancel = default)
    {
        // Any browser value other than "msedge" is recorded as "chrome", matching the channel
        // chosen at launch.
        var catalog = new ElementCatalog
        {
            StartUrl = options.Url, Browser = options.Browser == "msedge" ? "msedge" : "chrome", ScannedAt = DateTimeOffset.UtcNow
        };
        var start = new Uri(options.Url);
        using var pw = await Microsoft.Playwright.Playwright.CreateAsync();
        await using var browser = await pw.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
        {
            Headless = options.Headless,
            Channel = options.Browser == "msedge" ? "msedge" : "chrome",
            Proxy = options.Proxy is null ? null : new Proxy { Server = options.Proxy }
        });
        await using var ctx = await browser.NewContextAsync(new BrowserNewContextOptions
        {
            IgnoreHTTPSErrors = options.IgnoreHttpsErrors
        });
        // The script is added before any page opens, so every page and frame loads it. Frames
        // where window.__rpScan is missing return null and are skipped.
        await ctx.AddInitScriptAsync(RecorderSession.PageScript);

        var queue = new Queue<string>();
        queue.Enqueue(options.Url);
        var seen = new HashSet<string>();
        // Cancellation is checked only between pages and returns the pages scanned so far without
        // throwing.
        while (queue.Count > 0 && seen.Count < options.MaxPages && !cancel.IsCancellationRequested)
        {
            string target = queue.Dequeue();
            // URLs compare as exact strings, so a link that differs only by fragment counts as a
            // new page.
            if (!seen.Add(target)) continue;

            var page = await ctx.NewPageAsync();
            try
            {
                // auto-dismiss dialogs (alert/confirm) (NAV-06)
                page.Dialog += async (_, d) => { try { await d.DismissAsync(); } catch (PlaywrightException) { } };

                progress?.Invoke($"Scanning {target}");
                var response = await page.GotoAsync(target, new PageGotoOptions
                {
                    WaitUntil = WaitUntilState.Load, Timeout = 60000
                });
                // Waits a fixed 800 ms after the load event before the DOM is scanned.
                await Task.Delay(800);

                var cp = await ScanPageAsync(page, options);
                catalog.Pages.Add(cp);

                // discovery: same-host HTML links not yet scanned (NAV-01)
                string[] hrefs = await page.EvaluateAsync<string[]>(
                    "() => Array.from(document.querySelectorAll('a[href]')).map("
                    + "a => a.href).filter(h => h && /^https?:/.test(h))");
                foreach (var href in hrefs)
                {
                    // The filter keeps only http and https links, so this parse gets absolute
                    // URLs.
                    var u = new Uri(href);
                    // Host names must match exactly, so subdomains of the start host count as
                    // other hosts.
                    if (u.Host != start.Host) continue;        // leave-page (NAV-03)
                    if (IsDownload(u)) continue;               // NAV-06: don't follow
                    // A link already scanned or queued takes no slot.
                    if (seen.Contains(href) || queue.Contains(href)) continue;
                    // Queued entries count against the cap. With MaxPages 5, one seen and two
                    // queued, at most two more links are queued.
                    if (seen.Count + queue.Count >= options.MaxPages) break;
                    queue.Enqueue(href);
                }
            }
            // A discovered page that fails to load is left out; only the start page fails the scan.
            catch (PlaywrightException e) when (target != options.Url) { progress?.Invoke($"Skipped {target}: {e.Message}"); }
            finally
            {
                // Close errors are swallowed so one broken tab does not end the crawl.
                try { await page.CloseAsync(); }
                catch (PlaywrightException) { }
            }
        }
        return catalog;
    }

    /// <summary>
    /// Builds one catalog page from every frame that returns a scan object. Each target is also
    /// added as a step to a local workflow the builder was created with; that workflow is not
    /// returned.
    /// </summary>
    static async Task<CatalogPage> ScanPageAsync(IPage page, ScanOptions options)
    {
        var title = await page.TitleAsync();
        var cp = new CatalogPage { Url = page.Url, Title = title };
        var wf = new Workflow();
        var builder = new StepBuilder(wf);

        foreach (var frame in page.Frames)
        {
            JsonElement scan;
            try
            {
                var result = await frame.EvaluateAsync<JsonElement>(
                    "o => window.__rpScan ? window.__rpScan(o) : null",
                    new { maxElements = options.MaxElementsPerPage, includeHidden = options.IncludeHidden });
                scan = result;
            }
            catch (PlaywrightException) { continue; }
            if (scan.ValueKind != JsonValueKind.Object) continue;

            // Only the main frame names the page. Frames scanned before it build their targets
            // under "Page".
            if (frame == page.MainFrame)
                cp.PageName = StepBuilder.PageNameFrom(title, scan.TryGetProperty("h1", out var h1) ? h1.GetString() : null, page.Url);
            // The frame chain is computed once per frame and shared by all of that frame's
            // elements.
            var chain = await RecorderSession.FrameChainAsync(frame);

            foreach (var item in scan.GetProperty("elements").EnumerateArray())
            {
                var ce = JsonSerializer.Deserialize<CapturedElement>(item.GetProperty("element"), IrJson.Options);
                if (ce is null) continue;
                var target = builder.BuildTarget(ce, cp.PageName.Length > 0 ? cp.PageName : "Page");
                await PlaywrightLocators.VerifyAsync(frame, target, ce.ShadowHosts);
                wf.Steps.Add(new TestStep { Target = target });
                cp.Elements.Add(new CatalogElement
                {
                    Category = item.GetProperty("category").GetString() ?? "",
                    Visible = item.GetProperty("visible").GetBoolean(),
                    Target = target,
                    Context = new StepContext
                    {
                        FrameChain = chain, ShadowHosts = ce.ShadowHosts, Url = frame.Url, Title = title
                    }
                });
            }
        }
        // If the main frame gave no scan, the name falls back to title and URL without an h1.
        if (cp.PageName.Length == 0)
            cp.PageName = StepBuilder.PageNameFrom(title, null, page.Url);
        return cp;
    }

    static bool IsDownload(Uri u)
    {
        // AbsolutePath leaves out the query, and the extension is lowercased, so
        // "/files/Report.PDF?x=1" gives ".pdf" and counts as a download.
        string ext = Path.GetExtension(u.AbsolutePath).ToLowerInvariant();
        return ext is ".pdf" or ".zip" or ".csv" or ".xlsx" or ".docx" or ".png" or ".jpg" or ".exe" or ".msi";
    }
}
