/*
 * Turns one JSON message from the page script into an event with its action, an optional element,
 * a page context, a timestamp and input details. The element carries its attributes, the shadow
 * hosts around it and a list of locator candidates. Parse returns null when the text is longer
 * than MaxPayloadBytes or is not valid JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AlriMex.Core;

namespace AlriMex.Recorder;

/// <summary>One event sent by the injected page script.</summary>
public sealed class CaptureEvent
{
    public const int MaxPayloadBytes = 65536;

    public string Action { get; set; } = "";
    public CapturedElement? Element { get; set; }
    public CapturedContext Context { get; set; } = new();
    public long Ts { get; set; }
    public string? Value { get; set; }
    public bool Redacted { get; set; }
    public string? Keys { get; set; }
    public string? Text { get; set; }
    public bool? Checked { get; set; }

    public static CaptureEvent? Parse(string json)
    {
        // The length check runs before deserializing, so oversized text is never parsed.
        if (json.Length > MaxPayloadBytes) return null;
        // Malformed JSON returns null like oversized text, so callers check only for null.
        try { return JsonSerializer.Deserialize<CaptureEvent>(json, IrJson.Options); }
        catch (JsonException) { return null; }
    }
}

public sealed class CapturedElement
{
    public string Tag { get; set; } = "";
    public string Type { get; set; } = "";
    public string Role { get; set; } = "";
    public string AccessibleName { get; set; } = "";
    public string Label { get; set; } = "";
    public string Placeholder { get; set; } = "";
    public string Text { get; set; } = "";
    public string TestId { get; set; } = "";
    public string ElementType { get; set; } = "";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string InputType { get; set; } = "";
    public string SensitiveHints { get; set; } = "";
    public List<string> ShadowHosts { get; set; } = new();
    public List<CapturedCandidate> Candidates { get; set; } = new();
}

public sealed class CapturedCandidate
{
    /// <summary>
    /// A candidate that names no engine keeps the default "both".
    /// </summary>
    public string Engine { get; set; } = "both";
    public string Strategy { get; set; } = "";
    public string Value { get; set; } = "";
    public int? MatchCount { get; set; }
}

public sealed class CapturedContext
{
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public string? H1 { get; set; }
}
