using System.Text;
using System.Text.RegularExpressions;
using AlriMex.Core.Security;

namespace AlriMex.Generators.Catalog;

/// <summary>String literals, comments and identifier cases for the four library languages.</summary>
public static partial class LanguageSupport
{
    private static readonly HashSet<string> Reserved =
    [
        "abstract", "and", "as", "assert", "async", "await", "boolean", "break", "byte", "case", "catch", "char", "class", "const",
        "continue", "debugger", "def", "default", "del", "delete", "do", "double", "elif", "else", "enum", "except", "export",
        "extends", "false", "final", "finally", "float", "for", "from", "function", "global", "goto", "if", "implements",
        "import", "in", "instanceof", "int", "interface", "is", "lambda", "let", "long", "native", "new", "nonlocal", "not",
        "null", "or", "package", "pass", "private", "protected", "public", "raise", "return", "short", "static", "super",
        "switch", "synchronized", "this", "throw", "throws", "transient", "true", "try", "typeof", "var", "void", "volatile",
        "while", "with", "yield",
    ];

    public static string CSharp(string value) => Sanitizer.CSharpLiteral(value);

    public static string Java(string value) => Quoted(value, '"', c => $"\\u{(int)c:x4}");

    public static string Js(string value) => Quoted(value, '\'', c => $"\\u{(int)c:x4}");

    public static string Python(string value) => Quoted(value, '"', c => c <= 0xFF ? $"\\x{(int)c:x2}" : $"\\u{(int)c:x4}");

    private static string Quoted(string value, char quote, Func<char, string> control)
    {
        var sb = new StringBuilder().Append(quote);
        foreach (var c in value)
            sb.Append(c switch
            {
                '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t",
                _ when c == quote => "\\" + c,
                _ when char.IsControl(c) || c is '\u2028' or '\u2029' => control(c),
                _ => c.ToString(),
            });
        return sb.Append(quote).ToString();
    }

    /// <summary>One line, safe inside //, #, /** */ and XML doc comments.</summary>
    public static string Comment(string text) => Sanitizer.CommentText(text).Replace("*/", "*\\/");

    /// <summary>One line, safe inside a Python docstring and a # comment.</summary>
    public static string PlainComment(string text) =>
        string.Join(' ', text.Split((char[])['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)).Replace("\\", "\\\\").Replace("\"", "\\\"");

    public static string Pascal(string name) => Sanitizer.ToPascalIdentifier(name, "Element");

    public static string Camel(string name) => NotReserved(Sanitizer.ToCamelIdentifier(name, "element"));

    /// <summary>"OrderPage" → "order_page".</summary>
    public static string Snake(string name) => NotReserved(string.Join('_', Parts(name)).ToLowerInvariant() is { Length: > 0 } s ? s : "element");

    /// <summary>"FullName" → "FULL_NAME".</summary>
    public static string UpperSnake(string name) => string.Join('_', Parts(name)).ToUpperInvariant() is { Length: > 0 } s ? s : "ELEMENT";

    /// <summary>Lower-case letters and digits, valid as a Java package segment and in an npm name: "My Shop" → "myshop".</summary>
    public static string PackageSegment(string name)
    {
        var segment = new string(name.ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        return segment.Length == 0 ? "site" : char.IsDigit(segment[0]) ? "s" + segment : NotReserved(segment);
    }

    // Camel humps and digit runs split into words; a leading digit is escaped with '_'.
    private static IEnumerable<string> Parts(string name)
    {
        var parts = WordRegex().Matches(Sanitizer.ToPascalIdentifier(name, "")).Select(m => m.Value).ToList();
        if (parts.Count > 0 && char.IsDigit(parts[0][0])) parts[0] = "_" + parts[0];
        return parts;
    }

    private static string NotReserved(string id) => Reserved.Contains(id) ? id + "_" : id;

    [GeneratedRegex(@"[A-Z]+(?![a-z])|[A-Z]?[a-z]+|\d+|[^\x00-\x7F]+")]
    private static partial Regex WordRegex();
}
