/*
 * Turns captured elements and events into workflow steps, and writes their data into the
 * workflow's first test case. BuildTarget makes an ElementTarget whose key has the form
 * "pageSlug.name". It reuses the key of an equal element already on that page, or else adds a
 * numeric suffix until the key is unique. BindParameter and BuildAssertion take the part of that
 * key after the first dot to name data parameters. Both write values into DataCase, replacing any
 * earlier entry of the same name. Keys are checked only against targets already held in
 * Workflow.Steps, so a target that has not yet been added as a step is not seen.
 */
using System.Text.RegularExpressions;
using AlriMex.Core.Locators;
using AlriMex.Core.Model;
using AlriMex.Core.Security;

namespace AlriMex.Recorder;

/// <summary>
/// Builds test steps for recorded actions: the element target with its ranked
/// candidates, its parameter binding (bound to a data value, or a redacted secret
/// reference), and the page it was recorded on.
/// </summary>
public sealed partial class StepBuilder
{
    public StepBuilder(Workflow workflow)
    {
        Workflow = workflow;
    }

    public Workflow Workflow { get; }

    /// <summary>The workflow's recorded data case; created on first use.</summary>
    public TestCase DataCase =>
        Workflow.TestCases.FirstOrDefault() ?? AddDefaultCase();

    /// <summary>
    /// Only reached when the workflow has no test case; afterwards DataCase returns this one.
    /// </summary>
    private TestCase AddDefaultCase()
    {
        var tc = new TestCase { Id = "TC001", Name = "Recorded data" };
        Workflow.TestCases.Add(tc);
        return tc;
    }

    /// <summary>
    /// Names a page from its last title segment ("Demo Shop — Cart" → "Cart"), falling back
    /// to the first heading, then the URL path.
    /// </summary>
    public static string PageNameFrom(string title, string? heading, string url)
    {
        if (!string.IsNullOrWhiteSpace(title))
        {
            // The regex needs whitespace on both sides, so "Demo Shop — Cart" splits into "Demo
            // Shop" and "Cart", while a hyphenated word such as "Log-in" stays whole.
            var parts = TitleSeparatorRegex().Split(title)
                .Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            if (parts.Count > 0) return parts[^1];
        }
        if (!string.IsNullOrWhiteSpace(heading)) return heading.Trim();

        // For a URL whose path is /shop/cart.html, the last non-empty segment is "cart.html",
        // which gives "cart".
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            var last = uri.Segments.LastOrDefault(s => s.Trim('/').Length > 0)?.Trim('/');
            if (last is { Length: > 0 }) return Path.GetFileNameWithoutExtension(last);
        }
        // Reached for a root path, an unparsable URL, or when the title and heading are both
        // blank.
        return "Home";
    }

    /// <summary>
    /// Builds an element target from a captured element, reusing the key of an equal
    /// element already recorded on the same page when one exists.
    /// </summary>
    public ElementTarget BuildTarget(CapturedElement e, string pageName)
    {
        // Candidate values that are empty or 500 characters or longer are dropped.
        var target = new ElementTarget
        {
            Tag = e.Tag,
            ElementType = e.ElementType,
            Role = NullIfEmpty(e.Role),
            AccessibleName = NullIfEmpty(e.AccessibleName),
            TestId = NullIfEmpty(e.TestId),
            Description = Describe(e),
            Candidates = e.Candidates
                .Where(c => c.Value.Length > 0 && c.Value.Length < 500)
                .Select(c => new LocatorCandidate
                {
                    Engine = c.Engine,
                    Strategy = c.Strategy,
                    Value = c.Value,
                    MatchCount = c.MatchCount,
                })
                .ToList(),
        };

        // The value is not known yet, so only the input type and hints count here; BindParameter
        // can still set Sensitive later from the value.
        target.Sensitive = SensitiveDataClassifier.Classify(
            e.InputType, e.SensitiveHints, value: null) != Sensitivity.None;

        LocatorRanker.Apply(target);

        // The slug is followed by "." in the prefix, so a page "cart" does not match keys under
        // "cartItems". Targets that are null or not ElementTarget are filtered out by OfType.
        var existing = Workflow.Steps
            .Select(s => s.Target!)
            .OfType<ElementTarget>()
            .FirstOrDefault(t => t.Key.StartsWith(Slug(pageName) + ".") && ElementIdentity.Same(t, target));
        if (existing != null)
        {
            // The freshly built target is returned with the older key, so both steps share one
            // name.
            target.Key = existing.Key;
            return target;
        }

        // Naming prefers accessible name, then label, placeholder, test id, name, a stable id,
        // text, element type and tag. Sanitizer falls back to "element".
        var baseName = Slug(pageName) + "." + Sanitizer.ToCamelIdentifier(
            FirstNonEmpty(e.AccessibleName, e.Label, e.Placeholder, e.TestId, e.Name,
                StableId(e.Id), e.Text, e.ElementType, e.Tag), "element");
        var key = baseName;
        var n = 2;
        while (Workflow.Steps.Any(s => s.Target?.Key == key)) key = baseName + n++;
        target.Key = key;
        return target;
    }

    /// <summary>
    /// Binds a value to an element as a data parameter: non-sensitive inputs take the
    /// value as data; sensitive inputs are stored as a redacted secret reference.
    /// </summary>
    public ParameterBinding BindParameter(
        ElementTarget target, CapturedElement e, string? value, bool redacted)
    {
        // A redacted capture is always treated as a secret; otherwise the value itself is
        // classified too.
        var sensitivity = redacted
            ? Sensitivity.Secret
            : SensitiveDataClassifier.Classify(e.InputType, e.SensitiveHints, value);

        // For the key "cart.email" the base name is "email". A key without a dot is used whole,
        // because IndexOf gives -1.
        var pname = Sanitizer.ToCamelIdentifier(
            target.Key[(target.Key.IndexOf('.') + 1)..], "value");
        var name = pname;
        var n = 2;
        // A name already holding the same value is reused. If "email" holds a different value, the
        // name becomes "email2", and so on.
        while (DataCase.Values.Any(v => v.Parameter == name)
               && DataCase.Values.First(v => v.Parameter == name).Value != value)
            name = pname + n++;

        var binding = new ParameterBinding
        {
            Name = name,
            DataType = e.InputType switch
            {
                "number" or "range" => "number",
                "file" => "file",
                "date" => "date",
                _ => "string",
            },
            Sensitivity = sensitivity,
            Mask = sensitivity != Sensitivity.None,
        };

        // A secret stores only a reference from SecretRefFor, so the typed value is never written
        // into the data case.
        DataCase.Values.RemoveAll(v => v.Parameter == name);
        DataCase.Values.Add(sensitivity != Sensitivity.Secret
            ? new DataValue { Parameter = name, Value = value ?? "" }
            : new DataValue { Parameter = name, SecretRef = SensitiveDataClassifier.SecretRefFor(name) });

        // Overrides the type from the switch, so a secret date or number is still typed "secret".
        if (sensitivity == Sensitivity.Secret) binding.DataType = "secret";

        // Sensitive is only ever raised here, never cleared.
        target.Sensitive = target.Sensitive || sensitivity != Sensitivity.None;
        return binding;
    }

    /// <summary>
    /// Builds the assertion step for a recorded observation: checked/text/value when
    /// present, otherwise a bare visibility check.
    /// </summary>
    public TestStep BuildAssertion(CaptureEvent evt, ElementTarget target, string pageName)
    {
        var p = Sanitizer.ToPascalIdentifier(
            target.Key[(target.Key.IndexOf('.') + 1)..], "Element");
        TestStep step = new() { Action = StepAction.Assert, Target = target, PageName = pageName };

        // Checked only applies when the event says checked; an unchecked checkbox falls through to
        // the later checks.
        if (evt.Checked == true && target.ElementType is "checkbox" or "radio")
        {
            step.Assertion = new Assertion { Kind = AssertionKind.Checked };
            step.Description = $"Verify {target.Description} is checked";
            return step;
        }

        // Sensitive inputs never get a value assertion, so their value is not copied into data;
        // they fall through to the text or visibility check.
        if (evt.Value != null && target.Tag is "input" or "textarea" or "select" && !target.Sensitive)
        {
            var pname = "expected" + p;
            // The value and text branches share the name "expected"+p, so a later assertion on the
            // same element replaces the earlier expected data.
            SetData(pname, evt.Value);
            step.Assertion = new Assertion { Kind = AssertionKind.ValueEquals, Expected = "${" + pname + "}" };
            step.Description = $"Verify {target.Description} has the expected value";
            return step;
        }

        if (!string.IsNullOrWhiteSpace(evt.Text))
        {
            var pname = "expected" + p;
            SetData(pname, evt.Text);
            step.Assertion = new Assertion { Kind = AssertionKind.TextEquals, Expected = "${" + pname + "}" };
            step.Description = $"Verify {target.Description} shows the expected text";
            return step;
        }

        // Fallback when there is no checked state, no usable value and no non-blank text.
        step.Assertion = new Assertion { Kind = AssertionKind.Visible };
        step.Description = $"Verify {target.Description} is visible";
        return step;
    }

    public void SetData(string parameter, string value)
    {
        // Replaces any existing entry, so each parameter holds at most one value.
        DataCase.Values.RemoveAll(v => v.Parameter == parameter);
        DataCase.Values.Add(new DataValue { Parameter = parameter, Value = value });
    }

    /// <summary>Human-readable description of a recorded action.</summary>
    public static string DescribeAction(StepAction action, ElementTarget? target, string? keys = null) =>
        action switch
        {
            StepAction.Click => "Click " + target?.Description,
            StepAction.DoubleClick => "Double-click " + target?.Description,
            StepAction.RightClick => "Right-click " + target?.Description,
            StepAction.Fill => "Enter " + target?.Description,
            StepAction.Select => "Choose " + target?.Description,
            StepAction.Check => "Tick " + target?.Description,
            StepAction.Uncheck => "Untick " + target?.Description,
            StepAction.Upload => "Upload a file to " + target?.Description,
            StepAction.Press => target is null ? "Press " + keys : "Press " + keys + " in " + target.Description,
            _ => action.ToString(),
        };

    /// <summary>Short human phrase for an element (used in reports).</summary>
    private static string Describe(CapturedElement e)
    {
        // Long, undifferentiated text (a card, a banner) is a poor name.
        bool noisy = e.Role.Length == 0 && e.Text.Length > 30;
        // A card with no role, 80 characters of text and test id "promo" is named "promo". Without
        // the noise rule its text would come before the test id.
        string quoted = noisy
            ? FirstNonEmpty(e.AccessibleName, e.TestId, StableId(e.Id), e.Name, e.Text, e.Tag)
            : FirstNonEmpty(e.AccessibleName, e.Label, e.Placeholder, e.Text, e.Name,
                StableId(e.Id), e.TestId, e.Tag);

        string noun = e.ElementType switch
        {
            "button" or "submit" => "button",
            "link" => "link",
            "checkbox" => "checkbox",
            "radio" => "option",
            "select" or "combobox" or "listbox" => "list",
            "text" or "search" or "number" or "password" or "email" or "date"
                or "file" or "range" or "textarea" or "tel" or "url" or "textbox" or "searchbox" => "field",
            _ => "",
        };
        // Gives, for example, "\"Email\" field", or just the quoted name for types not listed.
        return noun.Length > 0 ? $"\"{quoted}\" {noun}" : $"\"{quoted}\"";
    }

    private static string Slug(string pageName) => Sanitizer.ToCamelIdentifier(pageName, "page");

    /// <summary>
    /// Ids that the ranker's stability check rejects become null, so FirstNonEmpty skips them.
    /// </summary>
    private static string? StableId(string id) =>
        id.Length > 0 && LocatorRanker.AssessStability(id).Item1 ? id : null;

    /// <summary>The first non-empty value, trimmed (empty when none).</summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";

    private static string? NullIfEmpty(string s) => s.Length > 0 ? s : null;

    [GeneratedRegex(@"\s+[—–|:-]\s+")]
    private static partial Regex TitleSeparatorRegex();
}
