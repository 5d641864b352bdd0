/*
 * Builds generated source text line by line at four spaces per indent level, with Open and Close
 * bracketing blocks in matched pairs; the records carry per-project details and the overall
 * generation result.
 */
namespace AlriMex.Generators;

public sealed class CodeWriter
{
    private readonly System.Text.StringBuilder _sb = new();
    private int _indent;

    public CodeWriter Line(string text = "")
    {
        // Empty lines skip indentation, so blank lines carry no trailing spaces.
        if (text.Length > 0)
        {
            _sb.Append(' ', _indent * 4).Append(text);
        }
        _sb.Append('\n');
        return this;
    }

    public CodeWriter Open(string text)
    {
        Line(text).Line("{");
        _indent++;
        return this;
    }

    public CodeWriter Close(string suffix = "")
    {
        // Decrementing before writing aligns the brace with its Open line: both sit at four spaces
        // when opened at level one.
        _indent--;
        return Line("}" + suffix);
    }

    public override string ToString() => _sb.ToString();
}

public sealed record GeneratedProjectInfo(string Language, string Framework, string Generator, string RelativePath, int FileCount)
{
    public bool? BuildSucceeded { get; set; }
    public string? BuildOutput { get; set; }
}

public sealed record GenerationResult(string OutputRoot, List<GeneratedProjectInfo> Projects, List<string> Warnings, List<string> NotImplemented);
