using System.Text;

namespace AlriMex.Core.Data;

/// <summary>
/// RFC 4180 CSV. Also shipped into generated projects, so it uses the base library only.
/// Cells a spreadsheet would run as a formula (=, +, -, @, tab, CR) are written behind a single
/// quote, and reading removes that quote again, so every value survives a round trip.
/// </summary>
public static class CsvCodec
{
    private const string FormulaStarts = "=+-@\t\r'";

    public static string Write(IEnumerable<IReadOnlyList<string>> rows)
    {
        var sb = new StringBuilder();
        foreach (var row in rows)
        {
            sb.AppendJoin(',', row.Select(Cell)).Append('\n');
        }
        return sb.ToString();
    }

    private static string Cell(string value)
    {
        if (value.Length > 0 && FormulaStarts.Contains(value[0])) value = "'" + value;
        return value.IndexOfAny([',', '"', '\n', '\r']) >= 0 || value != value.Trim()
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }

    /// <summary>All records, header included. Blank lines are skipped; row numbers in errors count records.</summary>
    /// <exception cref="FormatException">The text ends inside a quoted field, or a quote stands inside an unquoted one.</exception>
    public static List<string[]> Read(string text)
    {
        var rows = new List<string[]>();
        var cells = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false, wasQuoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cell.Append(c);
                continue;
            }
            switch (c)
            {
                case '"' when cell.Length == 0 && !wasQuoted:
                    quoted = wasQuoted = true;
                    break;
                case '"':
                    throw new FormatException($"Quote inside an unquoted field on row {rows.Count + 1}, column {cells.Count + 1}.");
                case ',':
                    cells.Add(Unescape(cell, wasQuoted));
                    wasQuoted = false;
                    break;
                case '\r':
                    break;
                case '\n':
                    EndRow();
                    break;
                default:
                    cell.Append(c);
                    break;
            }
        }
        if (quoted) throw new FormatException($"CSV ends inside a quoted field on row {rows.Count + 1}.");
        EndRow();
        return rows;

        void EndRow()
        {
            cells.Add(Unescape(cell, wasQuoted));
            wasQuoted = false;
            if (cells.Count > 1 || cells[0].Length > 0) rows.Add(cells.ToArray());
            cells.Clear();
        }
    }

    private static string Unescape(StringBuilder cell, bool quoted)
    {
        var value = quoted ? cell.ToString() : cell.ToString().Trim();
        cell.Clear();
        return value.Length > 1 && value[0] == '\'' && FormulaStarts.Contains(value[1]) ? value[1..] : value;
    }

    /// <summary>Records keyed by header name, each with its 1-based row number (the header is row 1).</summary>
    /// <exception cref="FormatException">A required column is missing, or the text is not valid CSV.</exception>
    public static List<(int Row, Dictionary<string, string> Cells)> Records(string text, string source, params string[] required)
    {
        var rows = Read(text);
        var header = rows.Count > 0 ? rows[0] : [];
        foreach (var column in required.Where(c => !header.Contains(c)))
            throw new FormatException($"Missing required column '{column}' in {source}.");
        return rows.Skip(1).Select((r, i) => (i + 2, header.Select((h, j) => (h, v: j < r.Length ? r[j] : ""))
            .GroupBy(x => x.h).ToDictionary(g => g.Key, g => g.First().v))).ToList();
    }
}
