using System.Text;

namespace Trenchcoat.Core.Import;

/// <summary>Reads CSV per RFC 4180: commas separate fields unless the field is wrapped in double
/// quotes; within quotes, "" is a literal quote, and commas, CR, and LF are ordinary content. Both
/// LF and CRLF terminate rows, outside quotes — a quoted value with embedded newlines is one
/// field, not several rows. A leading byte order mark is stripped so a header row reads as a
/// name, not "\uFEFFfirst name".</summary>
public static class CsvReader
{
    public static IReadOnlyList<IReadOnlyList<string>> Parse(string text)
    {
        var rows = new List<IReadOnlyList<string>>();
        var row = new List<string>();
        var field = new StringBuilder();

        void EndRow()
        {
            row.Add(field.ToString());
            field.Clear();
            // A blank line yields a single empty field — consume it silently rather than
            // producing a row the caller has to skip.
            if (row.Count == 1 && row[0].Length == 0)
            {
                row = [];
                return;
            }

            rows.Add(row);
            row = [];
        }

        var inQuotes = false;
        // A leading byte order mark (U+FEFF) is stripped: otherwise the first header-row cell
        // carries it ("\uFEFFfirst name") and exact-match column lookups against "first name"
        // fail. Only the first char is checked.
        var start = text.Length > 0 && text[0] == '\uFEFF' ? 1 : 0;
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote is a literal quote; a lone quote closes
                    // quoting and later characters are appended to the same field.
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');   // escaped quote
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }

                    continue;
                }

                field.Append(c);
                continue;
            }

            switch (c)
            {
                // A quote opens quoting anywhere in a field, not only at its start.
                case '"':
                    inQuotes = true;
                    break;
                case ',':
                    row.Add(field.ToString());
                    field.Clear();
                    break;
                case '\r':
                    // CRLF is consumed as one terminator; a bare CR also ends a row.
                    if (i + 1 < text.Length && text[i + 1] == '\n') i++;
                    EndRow();
                    break;
                case '\n':
                    EndRow();
                    break;
                default:
                    field.Append(c);
                    break;
            }
        }

        // Text without a final newline still emits its last row; a final newline has already
        // closed it.
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>Parses and treats the first row as the header. Each later row carries a
    /// column-name → value map (trimmed) so callers look fields up by name, not position —
    /// exports name columns differently and order them differently.</summary>
    public static (IReadOnlyList<string> header, IReadOnlyList<CsvRow> rows) ParseWithHeader(string text)
    {
        var all = Parse(text);
        if (all.Count == 0)
            return ([], []);

        // Header names are trimmed so padded column names still match lookups.
        var header = all[0].Select(h => h.Trim()).ToList();
        var rows = new List<CsvRow>(all.Count - 1);
        for (var i = 1; i < all.Count; i++)
            rows.Add(new CsvRow(header, all[i], lineNumber: i + 1));

        return (header, rows);
    }
}

/// <summary>One data row of a CSV, indexed by the column names from the header row.</summary>
public sealed class CsvRow
{
    private readonly Dictionary<string, string> _cells;

    internal CsvRow(IReadOnlyList<string> header, IReadOnlyList<string> cells, int lineNumber)
    {
        LineNumber = lineNumber;
        // Column lookups ignore case.
        _cells = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < header.Count; i++)
            _cells.TryAdd(header[i], i < cells.Count ? cells[i].Trim() : string.Empty);
    }

    public int LineNumber { get; }

    /// <summary>The first of <paramref name="columnNames"/> that exists and has a non-empty value
    /// in this row — exports spell the same field several ways, so a name and its fallbacks can
    /// be tried in order. Empty string when none qualify.</summary>
    public string Get(params string[] columnNames)
    {
        foreach (var name in columnNames)
            if (_cells.TryGetValue(name, out var v) && v.Length > 0)
                return v;

        return string.Empty;
    }

    /// <summary>
    /// True for a header column even when this row's cell is empty.
    /// </summary>
    public bool Has(string columnName) => _cells.ContainsKey(columnName);
}
