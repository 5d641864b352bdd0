using System.Xml.Linq;

namespace AlriMex.Recorder.Mobile;

/// <summary>
/// One node of an Android UIAutomator page-source dump, with the attributes the
/// recorder keys off (bounds, class, resource-id, content-desc, text, hint) and the
/// small predicates those come with.
/// </summary>
public sealed record AndroidNode(
    XElement Element, string Class, int Left, int Top, int Right, int Bottom)
{
    /// <summary>
    /// A missing attribute gives an empty string, never null.
    /// </summary>
    public string Attr(string name) => Element.Attribute(name)?.Value ?? "";

    /// <summary>
    /// Only the exact lowercase string "true" counts; a missing attribute reads as empty and so as
    /// false.
    /// </summary>
    public bool Flag(string name) => Attr(name) == "true";

    public string ResourceId => Attr("resource-id");

    public string ContentDesc => Attr("content-desc");

    public string Text => Attr("text");

    public string Hint => Attr("hint");

    /// <summary>The simple class name ("android.widget.Button" → "Button").</summary>
    public string ShortClass =>
        Class.Contains('.') ? Class[(Class.LastIndexOf('.') + 1)..] : Class;

    /// <summary>The resource id minus its package ("com.app:id/login" → "login").</summary>
    public string ShortId =>
        ResourceId.Contains('/') ? ResourceId[(ResourceId.IndexOf('/') + 1)..] : ResourceId;

    /// <summary>
    /// Both edges are inclusive, so a point on the right or bottom border counts as inside.
    /// </summary>
    public bool Contains(int x, int y) => x >= Left && x <= Right && y >= Top && y <= Bottom;

    /// <summary>
    /// Computed as long so large bounds cannot overflow int; inverted bounds give zero or a
    /// negative area.
    /// </summary>
    public long Area => (long)(Right - Left) * (Bottom - Top);

    public bool IsEditable => ShortClass is "EditText" or "AutoCompleteTextView" or "MultiAutoCompleteTextView";

    /// <summary>Clickable, checkable, long-clickable, or an editable/spinner widget.</summary>
    public bool IsActionable =>
        Flag("clickable") || Flag("checkable") || Flag("long-clickable") || IsEditable || ShortClass == "Spinner";
}
