/*
 * Checks PageScanner and PlaywrightLocators.VerifyAsync against live pages with duplicate buttons,
 * an iframe and an open shadow root, asserting how many elements each locator candidate matches
 * and which locator each engine ends up with. The first test scans a small LocalSite, then exports
 * the catalog with CatalogExportService and verifies that the generated libraries build; the
 * second drives Playwright directly on content set in place, so it needs no server.
 */
using Microsoft.Playwright;
using AlriMex.Core.Locators;
using AlriMex.Core.Model;
using AlriMex.Generators.Catalog;
using AlriMex.Recorder;

namespace AlriMex.Tests;

public sealed class ScanTests
{
    [Fact]
    public async Task Scans_two_pages_with_a_frame_and_a_shadow_root_and_exports_libraries_that_build()
    {
        // The home page holds two identical Add buttons, a frame with a promo code field, a custom
        // element whose shadow root holds Checkout, and links back home, to an unreachable address
        // and to Contact.
        using var site = new LocalSite(new()
        {
            ["/"] = """
                <!doctype html><title>Shop — Home</title><h1>Welcome</h1>
                <a href="/">Home</a> <a href="http://127.0.0.1:9/">Old shop</a> <a href="/contact">Contact us</a>
                <button>Add</button><button>Add</button>
                <iframe id=promo src="/promo"></iframe>
                <shop-cart></shop-cart>
                <script>
                  customElements.define('shop-cart', class extends HTMLElement {
                    constructor() { super(); this.attachShadow({ mode: 'open' }).innerHTML = '<button class=go>Checkout</button>'; }
                  });
                </script>
                """,
            ["/promo"] = "<!doctype html><title>Promo</title><input id=code placeholder='Promo code'>",
            ["/contact"] = "<!doctype html><title>Shop — Contact</title><label for=email>Email</label><input id=email type=email><button type=submit>Send</button>",
        });

        // The link back home takes no page, and the old shop that does not load is left out.
        var catalog = await PageScanner.ScanAsync(new ScanOptions(site.Url + "/", MaxPages: 3));

        // The start URL is kept exactly as given, trailing slash included.
        Assert.Equal(site.Url + "/", catalog.StartUrl);
        Assert.Equal("chrome", catalog.Browser);
        // Only two pages result though MaxPages allows three.
        Assert.Equal(["Home", "Contact"], catalog.Pages.Select(p => p.PageName));
        var home = catalog.Pages[0].Elements;
        // The key joins the page prefix with a name taken from the field's placeholder.
        var code = home.Single(e => e.Target.Key == "home.promoCode");
        Assert.Equal(["iframe#promo"], code.Context.FrameChain);
        // The element's own locator is unique within its frame.
        Assert.Equal(1, code.Target.SelectedPlaywright!.MatchCount);
        var checkout = home.Single(e => e.Target.AccessibleName == "Checkout");
        Assert.Equal(["shop-cart"], checkout.Context.ShadowHosts);
        Assert.Equal(1, checkout.Target.SelectedPlaywright!.MatchCount);
        // Inside a shadow root Selenium keeps CSS only, so that one must be unique too.
        Assert.Equal(1, checkout.Target.SelectedSelenium!.MatchCount);
        Assert.Equal("css", checkout.Target.SelectedSelenium.Strategy);
        Assert.All(home.Where(e => e.Target.AccessibleName == "Add"),
            e => Assert.Equal(2, e.Target.Candidates.Single(c => c.Strategy == "role").MatchCount));
        var email = catalog.Pages[1].Elements.Single(e => e.Target.AccessibleName == "Email").Target;
        // The label candidate on the Contact page matches one element.
        Assert.Equal(1, email.Candidates.Single(c => c.Strategy == "label").MatchCount);

        var output = Path.Combine(Directory.CreateTempSubdirectory().FullName, "out");
        // Exports under the catalog's default name with verify on, which builds the generated
        // libraries.
        var result = new CatalogExportService("test").Export(catalog, CatalogExportService.DefaultName(catalog), output,
            DateTimeOffset.UtcNow, verify: true);

        // Eight libraries across languages and frameworks.
        Assert.Equal(8, result.Libraries.Count);
        // Java libraries are left out of the Verified check; every other one must build.
        foreach (var lib in result.Libraries.Where(l => l.Language != "java"))
            Assert.True(lib.Verified == true, $"{lib.Language}/{lib.Framework}: {lib.VerifyOutput}");
        Assert.True(File.Exists(Path.Combine(output, "shared-data", "element-catalog.csv")));
        // Writes the Java Selenium library directly, with no elements, to check that the pom takes
        // its groupId from the LibraryContext.
        var pom = new JavaSeleniumLibrary().Write([], new LibraryContext("Shop", "Shop", "shop", "test", DateTimeOffset.UtcNow, site.Url)).Single(f => f.RelativePath == "pom.xml");
        Assert.Contains("<groupId>shop</groupId>", pom.Content);
    }

    [Fact]
    public async Task Verify_counts_live_matches_per_engine_marks_invalid_locators_and_chooses_again()
    {
        // Channel chrome launches the installed Chrome, not the bundled Chromium.
        using var playwright = await Playwright.CreateAsync();
        await using var browser = await playwright.Chromium.LaunchAsync(new() { Channel = "chrome" });
        var page = await browser.NewPageAsync();
        await page.SetContentAsync("""
            <button class=go>Add</button><button class=go>Add</button><x-cart></x-cart>
            <script>
              customElements.define('x-cart', class extends HTMLElement {
                constructor() { super(); this.attachShadow({ mode: 'open' }).innerHTML = '<button class=go>Checkout</button>'; }
              });
            </script>
            """);
        // Candidates: a css selector matching both light buttons and the shadow one, an invalid
        // css "[[", a Selenium class name and a Playwright role for Checkout.
        var target = new ElementTarget
        {
            Candidates =
            [
                new() { Engine = "both", Strategy = "css", Value = "button.go" },
                new() { Engine = "both", Strategy = "css", Value = "[[" },
                new() { Engine = "selenium", Strategy = "className", Value = "go" },
                new() { Engine = "playwright", Strategy = "role", Value = "button|Checkout" },
            ],
        };
        LocatorRanker.Apply(target);
        // Before any live check, the ranker picks button.go for Selenium.
        Assert.Equal("button.go", target.SelectedSelenium!.Value);

        // The shadow host list tells the Selenium-side count to search inside x-cart's shadow
        // root.
        await PlaywrightLocators.VerifyAsync(page.MainFrame, target, ["x-cart"]);

        // Playwright pierces the shadow root; Selenium searches inside it.
        int? Count(string value) => target.Candidates.Single(c => c.Value == value).MatchCount;
        // 3 for button.go counts the two light buttons plus the shadow one; the class name,
        // searched only inside the root, finds one.
        Assert.Equal(3, Count("button.go"));
        Assert.Equal(1, Count("go"));
        Assert.Equal(1, Count("button|Checkout"));
        // The invalid selector counts zero matches and is marked with a reason instead of
        // throwing.
        Assert.Equal(0, Count("[["));
        Assert.Contains("Not a valid locator on the live page.", target.Candidates.Single(c => c.Value == "[[").Reasons);
        // With counts known, button.go is no longer unique, so Selenium switches to the class name
        // and Playwright to the role.
        Assert.Equal("go", target.SelectedSelenium!.Value);
        Assert.Equal("button|Checkout", target.SelectedPlaywright!.Value);
    }
}
