/*
 * Parses an Android UIAutomator page-source XML into a flat list of nodes that carry screen
 * bounds, then answers two questions about that list: which node lies under a screen point, and
 * which locators could find that node again. ElementAt picks the smallest visible node containing
 * the point, then either walks up to an actionable ancestor or, in exact mode, down to a
 * text-bearing descendant. Describe turns a node into a CapturedElement whose candidate locators
 * are each counted against every parsed node, so a count of 1 marks a locator unique on this page.
 * Both methods read the same node list, built once in the constructor.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AlriMex.Core.Model;

namespace AlriMex.Recorder.Mobile;

/// Android UIAutomator page_source → самый вложенный узел под точкой и кандидаты локаторов для него.
public sealed partial class AndroidHierarchy
{
    private readonly List<AndroidNode> _nodes;

    public AndroidHierarchy(string pageSourceXml)
    {
        var doc = XDocument.Parse(pageSourceXml);
        // Only elements with a bounds attribute are kept. Parse returns null when the bounds text
        // does not match the pattern, and OfType drops those nulls, so such elements are left out
        // instead of failing the parse.
        _nodes = doc.Descendants()
            .Where(e => e.Attribute("bounds") != null)
            .Select(Parse)
            .OfType<AndroidNode>()
            .ToList();
    }

    public IReadOnlyList<AndroidNode> Nodes => _nodes;

    /// exact=false — поднимаемся вверх до ближайшего actionable-узла (кнопка с вложенным label): точка настоящей кнопки даёт кнопку,
    /// подпись внутри неё — тоже кнопку, а не label. exact=true — узел под пальцем, а если у него нет текста — самый мелкий потомок с текстом.
    public AndroidNode? ElementAt(int x, int y, bool exact = false)
    {
        // Smallest area wins, and among equal areas the deepest element wins. For example, a
        // 100×50 button wrapping a 100×50 text view yields the text view, because it has one more
        // ancestor. A missing displayed attribute counts as shown.
        var hit = _nodes.Where(n => n.Contains(x, y) && n.Attr("displayed") != "false")
            .OrderBy(n => n.Area).ThenByDescending(n => n.Element.Ancestors().Count()).FirstOrDefault();
        if (hit is null) return null;
        // In exact mode a hit with no text is swapped for its smallest descendant that has text,
        // or kept if no such descendant exists.
        if (exact)
            return hit.Text.Length > 0
                ? hit
                : _nodes.Where(n => n.Element.Ancestors().Contains(hit.Element) && n.Text.Length > 0)
                    .OrderBy(n => n.Area).FirstOrDefault() ?? hit;

        // Parents without bounds are not in _nodes, so they are stepped over. If no ancestor is
        // actionable, the smallest hit is returned.
        var e = hit.Element;
        while (e is not null)
        {
            var candidate = _nodes.FirstOrDefault(n => n.Element == e);
            if (candidate is not null && candidate.IsActionable) return candidate;
            e = e.Parent;
        }

        return hit;
    }

    /// node — узел, под которым стоял палец; стратегию подбираем по нему (поле ввода — по hint, не по наличию текста).
    public CapturedElement Describe(AndroidNode node)
    {
        var candidates = new List<CapturedCandidate>();

        // MatchCount uses the same predicate as the locator, run over the whole page, so 1 means
        // the locator picks only this node.
        void Add(string strategy, string value, Func<AndroidNode, bool> matches)
            => candidates.Add(new CapturedCandidate {
                Engine = "appium", Strategy = strategy, Value = value,
                MatchCount = _nodes.Count(matches)
            });

        if (node.ContentDesc.Length > 0) Add("accessibilityId", node.ContentDesc, n => n.ContentDesc == node.ContentDesc);
        if (node.ResourceId.Length > 0) Add("id", node.ResourceId, n => n.ResourceId == node.ResourceId);

        // Editable fields are located by hint rather than text, and texts of 60 characters or more
        // are not used as locators.
        if (node.Text.Length > 0 && node.Text.Length < 60 && !node.IsEditable)
            Add("uiautomator", $"new UiSelector().text({Quote(node.Text)})", n => n.Text == node.Text);

        if (node.IsEditable && node.Hint.Length > 0)
            Add("xpath", $"//{node.Class}[@hint={XQuote(node.Hint)}]", n => n.Class == node.Class && n.Hint == node.Hint);

        if (node.ResourceId.Length > 0)
            Add("xpath", $"//*[@resource-id={XQuote(node.ResourceId)}]", n => n.ResourceId == node.ResourceId);

        if (node.Text.Length is > 0 and < 60 && !node.IsEditable)
            Add("xpath", $"//{node.Class}[@text={XQuote(node.Text)}]", n => n.Class == node.Class && n.Text == node.Text);

        Add("className", node.Class, n => n.Class == node.Class);
        // The absolute path is matched by reference, so its count is always 1.
        Add("xpath", AbsoluteXPath(node.Element), n => ReferenceEquals(n.Element, node.Element));

        var type = node.ShortClass switch
        {
            "EditText" or "AutoCompleteTextView" or "MultiAutoCompleteTextView" => node.Flag("password") ? "password" : "textbox",
            "Button" or "ImageButton" => "button",
            "CheckBox" => "checkbox",
            "Switch" or "SwitchCompat" or "ToggleButton" => "switch",
            "RadioButton" => "radio",
            "Spinner" => "combobox",
            "SeekBar" => "slider",
            _ => node.Flag("clickable") ? "button" : "label"
        };

        // The first non-blank value wins: content description, then the hint for editable fields
        // or the text for others, then the hint, then the short id. The result is trimmed and then
        // humanized.
        var accessibleName = Humanize(FirstNonEmpty(node.ContentDesc, node.IsEditable ? node.Hint : node.Text, node.Hint, node.ShortId));

        return new CapturedElement
        {
            Tag = node.ShortClass,
            Type = type,
            Role = type == "label" ? "" : type,
            ElementType = type,
            AccessibleName = accessibleName,
            Label = node.IsEditable ? node.Hint : "",
            Placeholder = node.Hint,
            Text = node.IsEditable ? "" : node.Text,
            Id = node.ShortId,
            Name = node.ShortId,
            InputType = node.Flag("password") ? "password" : "",
            SensitiveHints = $"{node.ResourceId} {node.Hint} {node.ContentDesc}",
            Candidates = candidates
        };
    }

    private static AndroidNode? Parse(XElement e)
    {
        var m = BoundsRegex().Match(e.Attribute("bounds")!.Value);
        if (!m.Success) return null;
        // Parsing uses the invariant culture, and a number outside the int range throws.
        int I(int g) => int.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
        return new AndroidNode(e, e.Attribute("class")?.Value ?? e.Name.LocalName, I(1), I(2), I(3), I(4));
    }

    private static string AbsoluteXPath(XElement e)
    {
        var parts = new List<string>();
        // The loop stops at the element that has no parent, so the root never becomes a step; the
        // fixed "/hierarchy/" prefix takes its place.
        for (var cur = e; cur is not null && cur.Parent is not null; cur = cur.Parent)
        {
            var siblings = cur.Parent.Elements(cur.Name).ToList();
            // A 1-based index is added only when several siblings share a name. For example, the
            // third of three TextView siblings becomes "TextView[3]".
            parts.Insert(0, siblings.Count > 1 ? $"{cur.Name.LocalName}[{siblings.IndexOf(cur) + 1}]" : cur.Name.LocalName);
        }

        return "/hierarchy/" + string.Join('/', parts);
    }

    /// <summary>
    /// Backslashes are escaped before quotes so the added escapes are not doubled, producing a
    /// quoted string for UiSelector text.
    /// </summary>
    private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// XPath-литерал: одинарные кавычки по умолчанию, двойные при апострофе, concat() при смешанных.
    private static string XQuote(string s)
    {
        if (!s.Contains('\'')) return "'" + s + "'";
        if (!s.Contains('"')) return "\"" + s + "\"";
        // Example: it's "a" becomes concat('it', "'", 's "a"').
        return "concat('" + s.Replace("'", "', \"'\", '") + "')";
    }

    private static string Humanize(string s)
    {
        // Only strings whose letters are all upper case are recased. "LOG_IN" becomes "Log in",
        // while "login_button" becomes "login button" with its case unchanged.
        s = s.Replace('_', ' ').Trim();
        return s.Length <= 1 || !s.Any(char.IsLetter) || !s.Where(char.IsLetter).All(char.IsUpper)
            ? s
            : char.ToUpperInvariant(s[0]) + s[1..].ToLowerInvariant();
    }

    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";

    /// <summary>
    /// Bounds look like "[left,top][right,bottom]". Negative numbers are accepted, and groups 1 to
    /// 4 feed AndroidNode in that order.
    /// </summary>
    [GeneratedRegex(@"\[(-?\d+),(-?\d+)\]\[(-?\d+),(-?\d+)\]")]
    private static partial Regex BoundsRegex();
}
