using System.Reflection;
using System.Text.RegularExpressions;
using AlriMex.Core.Security;

namespace AlriMex.Generators;

/// <summary>
/// Reads embedded generation templates (tpl/...) compiled into this assembly, renders {{Token}}
/// placeholders, and can emit the shared framework files rewritten to one target namespace.
/// Sharing one copy avoids schema drift and duplicate maintenance. Templates are plain text with
/// placeholders; the generators own schema knowledge and C# serialization. Deliberately tiny:
/// no external template engine.
/// 
/// Set RP_TEMPLATES_DIR (or OverrideDirectory) to point at the repo's generators/templates folder
/// to override the embedded copies at runtime (template authoring without a rebuild).
/// </summary>
public static partial class TemplateStore
{
    private static readonly Assembly Assembly = typeof(TemplateStore).Assembly;

    public static string? OverrideDirectory { get; set; } = Environment.GetEnvironmentVariable("RP_TEMPLATES_DIR");

    /// <summary>
    /// Strips the "tpl/" root and normalizes separators, so callers pass and get prefixes like
    /// "shared/".
    /// </summary>
    public static IEnumerable<string> List(string prefix) =>
        Assembly.GetManifestResourceNames()
            .Select(n => n.Replace('\\', '/'))
            .Where(n => n.StartsWith("tpl/"))
            .Select(n => n[4..])
            .Where(n => n.StartsWith(prefix, StringComparison.Ordinal))
            .Order(StringComparer.Ordinal);

    /// <summary>Renders a template (path relative to either the embedded tpl/ root or, when set,
    /// RP_TEMPLATES_DIR), substituting every {{Token}}. Unknown placeholders fail loudly so a
    /// renamed token can never silently ship.</summary>
    public static string Render(string path, IReadOnlyDictionary<string, string> tokens)
    {
        var content = Read(path);
        // A placeholder is letters only inside double braces; anything else is left untouched as
        // literal text.
        return TokenRegex().Replace(content, match =>
            tokens.TryGetValue(match.Groups[1].Value, out var value)
                ? value
                : throw new KeyNotFoundException($"Template '{path}' uses unknown token '{{{{{match.Groups[1].Value}}}}}'."))
            .ReplaceLineEndings("\n");
    }

    /// <summary>Emits a shared framework file with its canonical "namespace …;" rewritten to the
    /// target namespace and a per-project header comment prepended.</summary>
    public static string Shared(string fileName, string targetNamespace, string header)
    {
        var content = ReadResource("shared/" + fileName);
        // Only the first namespace declaration at a line start is rewritten; a file without one
        // keeps its content unchanged.
        content = SharedNamespaceRegex().Replace(content, "namespace " + targetNamespace + ";", count: 1);
        // Line endings are forced to LF so output is identical whatever the template file's
        // endings were.
        return (header + "\n" + content).ReplaceLineEndings("\n");
    }

    private static string Read(string path)
    {
        if (!string.IsNullOrEmpty(OverrideDirectory))
        {
            // Keeps the requested template path inside the override folder before touching the
            // file system.
            var external = Sanitizer.EnsureWithin(OverrideDirectory, path);
            // A template missing from the override folder falls back to the embedded copy, so
            // overrides can be partial.
            if (File.Exists(external))
            {
                return File.ReadAllText(external);
            }
        }
        return ReadResource("tpl/" + path);
    }

    private static string ReadResource(string logicalName)
    {
        // Separators are normalized before comparing (MSBuild manifest naming can vary).
        var name = Assembly.GetManifestResourceNames()
                       .FirstOrDefault(n => n.Replace('\\', '/') == logicalName)
                   ?? throw new FileNotFoundException($"Embedded template '{logicalName}' not found.");
        using var stream = Assembly.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    [GeneratedRegex(@"\{\{([A-Za-z]+)\}\}")]
    private static partial Regex TokenRegex();

    /// <summary>
    /// Matches only letters and dots, so a namespace containing digits or underscores is not
    /// rewritten.
    /// </summary>
    [GeneratedRegex(@"^namespace [A-Za-z.]+;", RegexOptions.Multiline)]
    private static partial Regex SharedNamespaceRegex();
}
