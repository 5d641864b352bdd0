// Stands in for an Appium server (UiAutomator2 driver) with one Android device attached, where no
// device or Appium server can run. It answers the W3C and Appium routes the Appium .NET client
// sends. The device's screen is a UIAutomator hierarchy XML file (--screen, default the
// login-screen.xml beside the program), loaded afresh for each session as an app launch would:
// clicks toggle checkable nodes, typing and clearing change a field's text, and later page-source
// reads show those changes. Settings: --urls (default http://127.0.0.1:4723), --screen, --device
// (the serial of the attached device, default emulator-5554) and --activity (the activity reported
// when a session names no appActivity, default .MainActivity).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace AppiumStandIn;

public static partial class StandIn
{
    private const string ElementKey = "element-6066-11e4-a52e-4f735466cecf";

    // A 1x1 PNG: the screenshot only has to be a valid image.
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

    private sealed class Session(XDocument screen, string activity)
    {
        public XDocument Screen { get; } = screen;
        public string Activity { get; } = activity;
        public Dictionary<string, XElement> Elements { get; } = [];
        public bool Keyboard { get; set; }
    }

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        if (string.IsNullOrEmpty(config["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:4723");
        var screenFile = config["screen"] ?? Path.Combine(AppContext.BaseDirectory, "login-screen.xml");
        var device = config["device"] ?? "emulator-5554";
        var sessions = new ConcurrentDictionary<string, Session>();
        var app = builder.Build();
        // Appium 1 clients put /wd/hub before every route.
        app.UsePathBase("/wd/hub");
        app.UseRouting();

        IResult With(string sid, Func<Session, IResult> handle)
        {
            if (!sessions.TryGetValue(sid, out var s))
                return Error(404, "invalid session id", $"A session with id '{sid}' is either terminated or not started");
            lock (s) return handle(s);
        }

        IResult WithElement(string sid, string eid, Func<Session, XElement, IResult> handle) => With(sid, s =>
            s.Elements.TryGetValue(eid, out var e) ? handle(s, e) : Error(404, "no such element", $"The element '{eid}' is not known in this session"));

        app.MapGet("/status", () => Ok(new JsonObject
        {
            ["ready"] = true,
            ["message"] = "The server is ready to accept new connections",
            ["build"] = new JsonObject { ["version"] = "2.5.0-standin" },
        }));

        app.MapPost("/session", async (HttpRequest req) =>
        {
            // W3C capabilities: alwaysMatch merged with the first firstMatch entry.
            var requested = (await Body(req))["capabilities"];
            var caps = new JsonObject();
            var parts = new List<JsonNode?> { requested?["alwaysMatch"] };
            if (requested?["firstMatch"] is JsonArray { Count: > 0 } first) parts.Add(first[0]);
            foreach (var part in parts.OfType<JsonObject>())
                foreach (var (key, value) in part) caps[key] = value?.DeepClone();
            string? Cap(string name) => caps[name]?.ToString() ?? caps["appium:" + name]?.ToString();

            if (!string.Equals(Cap("platformName"), "Android", StringComparison.OrdinalIgnoreCase))
                return Error(500, "session not created", $"Could not find a driver for platformName '{Cap("platformName")}'");
            if (!string.Equals(Cap("automationName") ?? "UiAutomator2", "UiAutomator2", StringComparison.OrdinalIgnoreCase))
                return Error(500, "session not created", $"Could not find a driver for automationName '{Cap("automationName")}' and platformName 'Android'");
            var udid = Cap("udid") ?? device;
            if (udid != device)
                return Error(500, "session not created", $"Device {udid} was not in the list of connected devices");

            var sid = Guid.NewGuid().ToString();
            sessions[sid] = new Session(XDocument.Load(screenFile), Cap("appActivity") ?? config["activity"] ?? ".MainActivity");
            return Ok(new JsonObject { ["sessionId"] = sid, ["capabilities"] = caps });
        });

        app.MapDelete("/session/{sid}", (string sid) => With(sid, _ => { sessions.TryRemove(sid, out _); return Ok(null); }));

        // Finds answer at once, so the implicit wait has nothing to change.
        app.MapPost("/session/{sid}/timeouts", (string sid) => With(sid, _ => Ok(null)));

        app.MapGet("/session/{sid}/screenshot", (string sid) => With(sid, _ => Ok(Png)));

        app.MapGet("/session/{sid}/window/rect", (string sid) => With(sid, s =>
        {
            // UiAutomator2 dumps carry the screen size on the root; a plain uiautomator dump does
            // not, and then the outermost bounds give it.
            var root = s.Screen.Root!;
            var corners = root.Descendants().Select(e => BoundsCorner().Match(Attr(e, "bounds"))).Where(m => m.Success).ToList();
            int Far(int group) => corners.Select(m => int.Parse(m.Groups[group].Value)).DefaultIfEmpty(0).Max();
            return Ok(new JsonObject { ["x"] = 0, ["y"] = 0, ["width"] = (int?)root.Attribute("width") ?? Far(1), ["height"] = (int?)root.Attribute("height") ?? Far(2) });
        }));

        app.MapGet("/session/{sid}/source", (string sid) => With(sid, s =>
            Ok("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + s.Screen.Root!.ToString(SaveOptions.DisableFormatting))));

        // Appium.WebDriver 5 sends the legacy routes; newer clients send the execute/sync scripts.
        app.MapGet("/session/{sid}/appium/device/current_activity", (string sid) => With(sid, s => Ok(s.Activity)));
        app.MapPost("/session/{sid}/appium/device/hide_keyboard", (string sid) => With(sid, HideKeyboard));
        app.MapPost("/session/{sid}/execute/sync", async (string sid, HttpRequest req) =>
        {
            var script = (await Body(req))["script"]?.ToString().Replace(" ", "");
            return With(sid, s => script switch
            {
                "mobile:getCurrentActivity" => Ok(s.Activity),
                "mobile:hideKeyboard" => HideKeyboard(s),
                _ => Error(500, "unsupported operation", $"The script '{script}' is not supported"),
            });
        });

        // FindElement answers the first match or a 404; FindElements answers every match, maybe none.
        async Task<IResult> Locate(string sid, HttpRequest req, bool all)
        {
            var body = await Body(req);
            var how = body["using"]?.ToString() ?? "";
            var what = body["value"]?.ToString() ?? "";
            return With(sid, s =>
            {
                List<XElement> found;
                try { found = Find(s.Screen, how, what).ToList(); }
                catch (Exception ex) when (ex is FormatException or XPathException or InvalidOperationException)
                {
                    return Error(400, "invalid selector", ex.Message);
                }
                if (found.Count == 0 && !all)
                    return Error(404, "no such element", "An element could not be located on the page using the given search parameters.");
                var refs = found.Take(all ? found.Count : 1).Select(e =>
                {
                    // The same node keeps the same id, as the UiAutomator2 element cache does.
                    var eid = s.Elements.FirstOrDefault(kv => kv.Value == e).Key;
                    if (eid is null) s.Elements[eid = Guid.NewGuid().ToString()] = e;
                    return (JsonNode)new JsonObject { [ElementKey] = eid };
                }).ToArray();
                return Ok(all ? new JsonArray(refs) : refs[0]);
            });
        }

        app.MapPost("/session/{sid}/element", (string sid, HttpRequest req) => Locate(sid, req, all: false));
        app.MapPost("/session/{sid}/elements", (string sid, HttpRequest req) => Locate(sid, req, all: true));

        app.MapPost("/session/{sid}/element/{eid}/click", (string sid, string eid) => WithElement(sid, eid, (s, e) =>
        {
            if (Attr(e, "checkable") == "true") e.SetAttributeValue("checked", Attr(e, "checked") == "true" ? "false" : "true");
            if (Editable(e)) s.Keyboard = true;
            return Ok(null);
        }));

        app.MapPost("/session/{sid}/element/{eid}/clear", (string sid, string eid) => WithElement(sid, eid, (s, e) => SetText(e, "")));

        app.MapPost("/session/{sid}/element/{eid}/value", async (string sid, string eid, HttpRequest req) =>
        {
            var body = await Body(req);
            var text = body["text"]?.ToString() ?? string.Concat(body["value"]?.AsArray().Select(v => v?.ToString()) ?? []);
            return WithElement(sid, eid, (s, e) =>
            {
                s.Keyboard = true;
                // UiAutomator2 replaces the field's text rather than appending to it.
                return SetText(e, text);
            });
        });

        app.MapGet("/session/{sid}/element/{eid}/text", (string sid, string eid) => WithElement(sid, eid, (_, e) => Ok(Attr(e, "text"))));

        app.MapGet("/session/{sid}/element/{eid}/attribute/{name}", (string sid, string eid, string name) =>
            WithElement(sid, eid, (_, e) => Ok(e.Attribute(name)?.Value)));

        // Gestures are taken but change nothing: this screen neither scrolls nor handles long presses.
        app.MapPost("/session/{sid}/actions", async (string sid, HttpRequest req) =>
            (await Body(req))["actions"] is JsonArray
                ? With(sid, _ => Ok(null))
                : Error(400, "invalid argument", "'actions' must be an array"));

        // Back closes the keyboard when it is open; otherwise this one-screen app stays where it is.
        app.MapPost("/session/{sid}/back", (string sid) => With(sid, s =>
        {
            s.Keyboard = false;
            return Ok(null);
        }));

        app.MapFallback((HttpRequest req) => Error(404, "unknown command", $"The route {req.Method} {req.Path} is not served by this stand-in"));
        return app;
    }

    private static IResult HideKeyboard(Session s)
    {
        if (!s.Keyboard) return Error(500, "unknown error", "Soft keyboard not present, cannot hide keyboard");
        s.Keyboard = false;
        return Ok(null);
    }

    private static IResult SetText(XElement e, string text)
    {
        if (!Editable(e)) return Error(400, "invalid element state", "Only editable fields take text");
        // A password field shows one dot per character, as Android reports it.
        e.SetAttributeValue("text", Attr(e, "password") == "true" ? new string('•', text.Length) : text);
        return Ok(null);
    }

    private static IEnumerable<XElement> Find(XDocument screen, string how, string what)
    {
        var nodes = screen.Root!.Descendants();
        return how switch
        {
            "xpath" => screen.XPathSelectElements(what),
            "accessibility id" => nodes.Where(e => Attr(e, "content-desc") == what),
            "id" => nodes.Where(e => IdIs(e, what)),
            "class name" => nodes.Where(e => Attr(e, "class") == what),
            // Selenium's By.Id and By.ClassName arrive as "#id" and ".class" with CSS escapes.
            "css selector" when what.StartsWith('#') => nodes.Where(e => IdIs(e, CssUnescape(what[1..]))),
            "css selector" when what.StartsWith('.') => nodes.Where(e => Attr(e, "class") == CssUnescape(what[1..])),
            "-android uiautomator" => UiAutomator(nodes, what.Trim()),
            _ => throw new FormatException($"The locator strategy '{how}' with value '{what}' is not supported"),
        };
    }

    private static IEnumerable<XElement> UiAutomator(IEnumerable<XElement> nodes, string selector)
    {
        const string scrollable = "new UiScrollable(", into = ").scrollIntoView(";
        var at = selector.IndexOf(into, StringComparison.Ordinal);
        if (!selector.StartsWith(scrollable, StringComparison.Ordinal) || at < 0 || !selector.EndsWith(')'))
            return UiSelector(nodes, selector);
        // Scrolling needs a container matching the first selector; with none, the target is not
        // found, as on a device.
        var containers = UiSelector(nodes, selector[scrollable.Length..at]);
        var target = selector[(at + into.Length)..^1];
        return containers.SelectMany(c => UiSelector(c.Descendants(), target));
    }

    private static IEnumerable<XElement> UiSelector(IEnumerable<XElement> nodes, string selector)
    {
        const string start = "new UiSelector()";
        if (!selector.StartsWith(start, StringComparison.Ordinal)) throw new FormatException($"'{selector}' is not a UiSelector");
        var end = start.Length;
        foreach (Match call in UiSelectorCall().Matches(selector, start.Length))
        {
            var name = call.Groups[1].Value;
            var arg = call.Groups[2].Success ? JavaUnescape().Replace(call.Groups[2].Value, "$1") : call.Groups[3].Value;
            Func<XElement, bool> test = name switch
            {
                "text" => e => Attr(e, "text") == arg,
                "textContains" => e => Attr(e, "text").Contains(arg, StringComparison.Ordinal),
                "textStartsWith" => e => Attr(e, "text").StartsWith(arg, StringComparison.Ordinal),
                "resourceId" => e => Attr(e, "resource-id") == arg,
                "description" => e => Attr(e, "content-desc") == arg,
                "className" => e => Attr(e, "class") == arg,
                // Boolean properties name their attribute: longClickable(true) is long-clickable="true".
                _ when arg is "true" or "false" => e => Attr(e, Regex.Replace(name, "([a-z])([A-Z])", "$1-$2").ToLowerInvariant()) == arg,
                _ => throw new FormatException($"UiSelector.{name}({arg}) is not supported"),
            };
            nodes = nodes.Where(test);
            end = call.Index + call.Length;
        }
        if (end != selector.Length) throw new FormatException($"'{selector}' could not be parsed after position {end}");
        return nodes;
    }

    private static bool IdIs(XElement e, string id) =>
        Attr(e, "resource-id") is var rid && rid.Length > 0 && (rid == id || rid.EndsWith(":id/" + id, StringComparison.Ordinal));

    private static bool Editable(XElement e) =>
        Attr(e, "class").EndsWith("EditText", StringComparison.Ordinal) || Attr(e, "class").EndsWith("AutoCompleteTextView", StringComparison.Ordinal);

    private static string Attr(XElement e, string name) => e.Attribute(name)?.Value ?? "";

    // "\3N " is a hex escape (Selenium writes a leading digit so); any other "\x" stands for x.
    private static string CssUnescape(string s) => CssEscape().Replace(s, m =>
        m.Groups[1].Success ? char.ConvertFromUtf32(Convert.ToInt32(m.Groups[1].Value, 16)) : m.Groups[2].Value);

    private static async Task<JsonObject> Body(HttpRequest req)
    {
        var text = await new StreamReader(req.Body).ReadToEndAsync();
        return text.Length > 0 && JsonNode.Parse(text) is JsonObject o ? o : new JsonObject();
    }

    private static IResult Ok(JsonNode? value) => Results.Json(new JsonObject { ["value"] = value });

    private static IResult Error(int status, string code, string message) => Results.Json(
        new JsonObject { ["value"] = new JsonObject { ["error"] = code, ["message"] = message, ["stacktrace"] = "" } },
        statusCode: status);

    [GeneratedRegex(@"\G\.(\w+)\((?:""((?:[^""\\]|\\.)*)""|(true|false|\d+))\)")]
    private static partial Regex UiSelectorCall();

    [GeneratedRegex(@"\]\[(-?\d+),(-?\d+)\]$")]
    private static partial Regex BoundsCorner();

    [GeneratedRegex(@"\\(.)")]
    private static partial Regex JavaUnescape();

    [GeneratedRegex(@"\\([0-9a-fA-F]{1,6}) ?|\\(.)")]
    private static partial Regex CssEscape();
}
