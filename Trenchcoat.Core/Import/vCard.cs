/*
 * Turns vCard text into cards made of raw property records. Parse first unfolds continuation
 * lines, then splits each line at its first colon into head and value, separates the head on
 * unquoted semicolons into an optional group, an upper-cased name and parameters, and decodes
 * quoted-printable values; lines outside BEGIN:VCARD and END:VCARD are dropped. VCard offers
 * case-insensitive lookup by name and resolves X-ABLABEL labels through a shared group prefix,
 * while VCardProperty exposes its TYPE parameters and an unescaped, trimmed text computed on each
 * read.
 */
using System.Text;

namespace Trenchcoat.Core.Import;

/// <summary>One property line from a vCard: NAME;params:value.</summary>
public sealed record VCardProperty(
    string Name,
    string? Group,
    IReadOnlyDictionary<string, List<string>> Parameters,
    string Value)
{
    /// <summary>
    /// Falls back to an empty list when no TYPE parameter was parsed, so HasType needs no null
    /// check; bare vCard 2.1 parameters also land under TYPE.
    /// </summary>
    public IReadOnlyList<string> Types =>
        Parameters.TryGetValue("TYPE", out var types) ? types : [];

    public bool HasType(string type) =>
        Types.Any(t => t.Equals(type, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Value keeps backslash escapes; unescaping and trimming happen on every read of Text.
    /// </summary>
    public string Text => VCardParser.Unescape(Value).Trim();
}

public sealed class VCard
{
    public List<VCardProperty> Properties { get; } = [];

    /// <summary>
    /// Returns the first match in file order, or null when there is none.
    /// </summary>
    public VCardProperty? First(string name) =>
        Properties.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public IEnumerable<VCardProperty> All(string name) =>
        Properties.Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>X-ABLABEL grouped with a property, e.g. item1.X-ABLABEL:Home Email.</summary>
    public string? GroupLabel(VCardProperty property)
    {
        if (property.Group is null)
        {
            return null;
        }
        // A label belongs to a property through the shared group prefix, e.g. item1.X-ABLABEL
        // labels item1.EMAIL; the group comparison is case-sensitive and the first label found
        // wins.
        VCardProperty? label = Properties.FirstOrDefault(p =>
            p.Group == property.Group &&
            p.Name.Equals("X-ABLABEL", StringComparison.OrdinalIgnoreCase));
        // The label is unescaped but, unlike Text, not trimmed.
        return label is null ? null : VCardParser.Unescape(label.Value);
    }
}

/// <summary>
/// Parses vCard 2.1/3.0/4.0 text into property lists — the syntactic layer.
/// </summary>
public static class VCardParser
{
    public static IReadOnlyList<VCard> Parse(string text)
    {
        var cards = new List<VCard>();
        VCard? current = null;

        foreach (string line in Unfold(text))
        {
            if (line.Length == 0)
            {
                continue;
            }
            // Splitting at the first colon keeps later colons inside the value; a line with no
            // colon is skipped.
            int colon = line.IndexOf(':');
            if (colon < 0)
            {
                continue;
            }
            string head = line[..colon];
            string value = line[(colon + 1)..];

            string[] segments = SplitUnquoted(head, ';');
            string nameSegment = segments[0].Trim();
            string? group = null;
            // Requiring dot > 0 means a leading dot is not taken as an empty group; "item1.TEL"
            // gives group item1 and name TEL.
            int dot = nameSegment.IndexOf('.');
            if (dot > 0)
            {
                group = nameSegment[..dot];
                nameSegment = nameSegment[(dot + 1)..];
            }
            string name = nameSegment.ToUpperInvariant();

            // A BEGIN while a card is still open starts a fresh card and the unfinished one is
            // never added.
            if (name == "BEGIN" && value.Trim().Equals("VCARD", StringComparison.OrdinalIgnoreCase))
            {
                current = new VCard();
                continue;
            }
            if (name == "END" && value.Trim().Equals("VCARD", StringComparison.OrdinalIgnoreCase))
            {
                // An END with no open card is ignored.
                if (current is not null)
                {
                    cards.Add(current);
                }
                current = null;
                continue;
            }
            if (current is null)
            {
                continue;
            }

            // Parameter names match regardless of case, and a repeated parameter merges its values
            // into one list.
            var parameters = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < segments.Length; i++)
            {
                string seg = segments[i];
                int eq = seg.IndexOf('=');
                string pName;
                string pValue;
                // For example "TEL;HOME;CELL" yields TYPE = [HOME, CELL].
                if (eq < 0)
                {
                    pName = "TYPE"; // vCard 2.1 bare parameters (HOME, CELL, INTERNET)
                    pValue = seg;
                }
                else
                {
                    pName = seg[..eq].Trim();
                    pValue = seg[(eq + 1)..];
                }
                if (!parameters.TryGetValue(pName, out var list))
                {
                    list = [];
                    parameters[pName] = list;
                }
                // Comma-separated values become separate entries with quotes stripped and empties
                // dropped, so TYPE="work,voice" yields [work, voice].
                foreach (string part in pValue.Split(','))
                {
                    string val = part.Trim().Trim('"');
                    if (val.Length > 0)
                    {
                        list.Add(val);
                    }
                }
            }

            string raw = value;
            // Quoted-printable decoding runs here, before any unescaping, which is left to Text.
            if (parameters.TryGetValue("ENCODING", out var enc) &&
                enc.Any(e => e.Equals("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase)))
            {
                raw = DecodeQuotedPrintable(raw);
            }

            current.Properties.Add(new VCardProperty(name, group, parameters, raw));
        }
        return cards;
    }

    /// <summary>RFC 6350 line unfolding: a line starting with space/tab continues the previous one,
    /// and so does any line after a quoted-printable line ending in a vCard 2.1 soft break '='.</summary>
    private static IEnumerable<string> Unfold(string text)
    {
        // Strips a byte order mark so the first BEGIN line still matches.
        if (text.Length > 0 && text[0] == '\uFEFF')
        {
            text = text[1..];
        }
        // Splitting on '\n' and trimming '\r' below handles both CRLF and LF input.
        string[] lines = text.Split('\n');
        var sb = new StringBuilder();
        bool havePending = false;
        foreach (string raw in lines)
        {
            string line = raw.TrimEnd('\r');
            // The soft break '=' is dropped and the next line is taken as it stands, leading
            // blanks included, so a character whose bytes straddle the break still decodes.
            if (havePending && sb.Length > 0 && sb[^1] == '=' &&
                sb.ToString().Split(':', 2)[0].Contains("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase))
            {
                // Only the head before the first colon is checked for QUOTED-PRINTABLE, so an '='
                // ending a plain value falls through to the normal folding rules.
                sb.Length--;
                sb.Append(line);
                continue;
            }
            if (havePending && line.Length > 0 && (line[0] == ' ' || line[0] == '\t'))
            {
                // Exactly one leading blank is dropped, so "NOTE:ab" followed by " cd" becomes
                // "NOTE:abcd".
                sb.Append(line[1..]);
                continue;
            }
            // A line that is not a continuation completes the previous logical line; an empty line
            // yields an empty logical line, which Parse skips.
            if (havePending)
            {
                yield return sb.ToString();
            }
            sb.Clear();
            sb.Append(line);
            havePending = true;
        }
        // Flushes the last logical line, which has no following line to trigger it.
        if (havePending)
        {
            yield return sb.ToString();
        }
    }

    /// <summary>
    /// Splits on an unquoted separator, keeping backslash-escapes intact
    /// (so an escaped separator stays within its segment).
    /// </summary>
    internal static string[] SplitUnquoted(string s, char sep)
    {
        var parts = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        bool escaped = false;
        foreach (char c in s)
        {
            // An escaped character is kept with its backslash and can neither toggle quoting nor
            // split.
            if (escaped)
            {
                sb.Append('\\').Append(c);
                escaped = false;
                continue;
            }
            if (c == '\\')
            {
                escaped = true;
                continue;
            }
            // The quote character is still appended, so segments keep their quotes for the caller
            // to strip.
            if (c == '"')
            {
                quoted = !quoted;
            }
            if (c == sep && !quoted)
            {
                parts.Add(sb.ToString());
                sb.Clear();
                continue;
            }
            sb.Append(c);
        }
        // A trailing lone backslash is preserved.
        if (escaped)
        {
            sb.Append('\\');
        }
        // At least one segment is always returned, so Parse can always read segments[0].
        parts.Add(sb.ToString());
        return parts.ToArray();
    }

    public static string Unescape(string value)
    {
        if (!value.Contains('\\'))
        {
            return value;
        }
        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // Only \n, \N, \, \; and \\ are recognised; any other backslash is copied as is, so
            // "a\:b" stays unchanged.
            if (c == '\\' && i + 1 < value.Length)
            {
                char n = value[i + 1];
                switch (n)
                {
                    case 'n' or 'N':
                        sb.Append('\n');
                        i++;
                        continue;
                    case ',' or ';' or '\\':
                        sb.Append(n);
                        i++;
                        continue;
                }
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static string DecodeQuotedPrintable(string value)
    {
        // Bytes are gathered first and decoded once, so a multibyte character split across escapes
        // reassembles: =C3=A9 becomes é.
        var bytes = new List<byte>(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // An '=' counts as an escape only when two hex digits follow it; otherwise it is taken
            // literally, unless it ends the value.
            if (c == '=' && i + 2 < value.Length &&
                Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
            {
                bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                i += 2;
            }
            else if (c == '=' && i + 1 == value.Length)
            {
                continue; // soft break at end of value
            }
            else
            {
                // Literal characters are re-encoded as UTF-8 so they join the escaped bytes in one
                // buffer.
                foreach (byte b in Encoding.UTF8.GetBytes(new[] { c }))
                {
                    bytes.Add(b);
                }
            }
        }
        return Encoding.UTF8.GetString(bytes.ToArray());
    }
}
