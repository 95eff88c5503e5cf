/*
 * Turns the text of an imported contacts file into Contact records, plus per-record warnings and
 * reasons for skipped records. Detect picks one of four formats from the file extension and the
 * leading text, and falls back to CSV header names. Parse sends the text to a reader for that
 * format. Each reader fills one mutable Draft per record with raw names, organization fields and
 * labeled emails and phones, then passes it to Finish. Finish normalizes the draft, picks the
 * contact kind, moves leftover data into notes, and adds the result to either the contacts list or
 * the skipped list. Both lists are created fresh on each Parse call.
 */
using System.Text.Json;
using Trenchcoat.Contracts;

namespace Trenchcoat.Core.Import;

public static class ContactImportParser
{
    public static ImportFormat Detect(string fileName, string text)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        // Strips a leading byte-order mark and blank lines so they can't hide the vCard marker or
        // the opening JSON bracket from the checks below.
        var trimmed = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');

        // The vCard test runs first, so text starting with BEGIN:VCARD counts as vCard even in a
        // file named .json.
        if (trimmed.StartsWith("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase) || ext is ".vcf" or ".vcard") return ImportFormat.VCard;
        // Any text that starts with [ or { counts as JSON whatever the extension, and a .json
        // extension forces JSON even when the content is CSV.
        if (ext == ".json" || trimmed.StartsWith('[') || trimmed.StartsWith('{')) return ImportFormat.TrenchcoatJson;

        // Only the header row matters here, though the whole text is parsed to get it.
        var (headers, _) = CsvReader.ParseWithHeader(text);

        // Outlook is tested before Google, so a header set holding both "E-mail Address" and
        // "Given Name" is read as Outlook.
        if (headers.Any(h => h.Equals("E-mail Address", StringComparison.OrdinalIgnoreCase))) return ImportFormat.OutlookCsv;
        if (headers.Any(h => h.StartsWith("E-mail 1 - ", StringComparison.OrdinalIgnoreCase) || h.Equals("Given Name", StringComparison.OrdinalIgnoreCase))) return ImportFormat.GoogleCsv;

        // Detect either returns a recognized format or throws; it never guesses.
        throw new ImportFormatException("couldn't tell what kind of file this is. expected a trenchcoat json export, a vcard (.vcf) from google or ios contacts, a google contacts csv, or an outlook csv.");
    }

    /// <summary>
    /// Detect can throw ImportFormatException from here, before any parsing starts.
    /// </summary>
    public static ImportParseResult Parse(string fileName, string text) => Parse(Detect(fileName, text), text);

    public static ImportParseResult Parse(ImportFormat format, string text)
    {
        var contacts = new List<ImportedContact>();
        var skipped = new List<string>();

        switch (format)
        {
            case ImportFormat.TrenchcoatJson: ParseJson(text, contacts, skipped); break;
            case ImportFormat.VCard: ParseVCards(text, contacts, skipped); break;
            case ImportFormat.GoogleCsv: ParseGoogleCsv(text, contacts, skipped); break;
            case ImportFormat.OutlookCsv: ParseOutlookCsv(text, contacts, skipped); break;
            // Reached only by ImportFormat values outside the four handled cases, such as a cast
            // integer.
            default: throw new ArgumentOutOfRangeException(nameof(format));
        }

        return new ImportParseResult(format, contacts, skipped);
    }

    // ---------------------------------------------------------------------
    // trenchcoat json
    // ---------------------------------------------------------------------

    private static void ParseJson(string text, List<ImportedContact> contacts, List<string> skipped)
    {
        List<Contact>? list;

        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;

            // An object root is accepted only as a wrapper, and root is replaced by its "contacts"
            // property: {"contacts":[...]} works, while {"items":[...]} throws here.
            if (root.ValueKind == JsonValueKind.Object && !root.TryGetProperty("contacts", out root)) throw new ImportFormatException("the json object has no \"contacts\" array.");
            if (root.ValueKind != JsonValueKind.Array) throw new ImportFormatException("expected a json array of contacts.");

            // Deserialization stays inside the try so that type mismatches inside records also
            // come out as ImportFormatException rather than JsonException.
            list = root.Deserialize<List<Contact>>(TrenchcoatJsonContext.Default.ListContact);
        }
        catch (JsonException exception) { throw new ImportFormatException("the json could not be read: " + exception.Message); }

        // A 1-based counter, so the first record is reported as "record 1" in warnings and skip
        // messages.
        var index = 0;

        foreach (var record in list ?? [])
        {
            index++;
            var draft = new Draft { Source = $"record {index}" };

            draft.FirstName = record.FirstName ?? string.Empty;
            draft.LastName = record.LastName ?? string.Empty;
            draft.Organization = record.Organization ?? string.Empty;
            draft.JobTitle = record.JobTitle ?? string.Empty;
            draft.Website = record.Website ?? string.Empty;
            draft.Notes = record.Notes ?? string.Empty;
            // An all-zero Guid counts as missing, so Finish gives the contact a fresh id.
            draft.ExplicitId = record.Id == Guid.Empty ? null : record.Id;

            draft.TagIds.AddRange(record.TagIds ?? []);
            draft.ThreadIds.AddRange(record.ThreadIds ?? []);

            // The JSON format carries one phone with no label, so it becomes primary only when no
            // phone is labeled mobile or cell.
            if (!string.IsNullOrEmpty(record.Phone)) draft.Phones.Add(("", record.Phone));

            foreach (var email in record.Emails ?? []) draft.Emails.Add((email.Label ?? string.Empty, email.Address ?? string.Empty));

            // Finish can lower an explicit kind but never raise it: Personal always wins, while
            // Professional holds only if the data supports it.
            draft.ExplicitKind = record.Kind;

            Finish(draft, contacts, skipped);
        }
    }

    // ---------------------------------------------------------------------
    // vcard
    // ---------------------------------------------------------------------

    private static void ParseVCards(string text, List<ImportedContact> contacts, List<string> skipped)
    {
        var cards = VCardParser.Parse(text);

        // No cards at all is an error here, whereas a CSV with a header and no rows simply
        // produces an empty result.
        if (cards.Count == 0) throw new ImportFormatException("no vcard records found in the file.");

        var index = 0;

        foreach (var card in cards)
        {
            index++;
            var draft = new Draft { Source = $"card {index}" };

            var name = card.First("N");

            if (name is not null)
            {
                var parts = VCardParser.SplitUnquoted(name.Value, ';')
                    .Select(VCardParser.Unescape)
                    .Select(s => s.Trim())
                    .ToList();

                // n is family;given;additional;prefix;suffix.
                draft.LastName = parts.ElementAtOrDefault(0) ?? string.Empty;
                // Example: N of "Doe;Jane;;Dr.;" gives LastName "Doe" and FirstName "Jane"; a
                // missing component comes back as null from ElementAtOrDefault and becomes empty.
                draft.FirstName = parts.ElementAtOrDefault(1) ?? string.Empty;
            }

            // FN is used only when N gave neither a given name nor a family name.
            if (draft.FirstName.Length == 0 && draft.LastName.Length == 0)
            {
                var full = card.First("FN");

                if (full is not null) (draft.FirstName, draft.LastName) = SplitFullName(full.Text);
            }

            var org = card.First("ORG");
            // Only the first ORG component is kept as the organization; any later components are
            // dropped.
            if (org is not null) draft.Organization = VCardParser.Unescape(VCardParser.SplitUnquoted(org.Value, ';')[0]).Trim();

            draft.JobTitle = card.First("TITLE")?.Text ?? string.Empty;
            draft.Website = card.First("URL")?.Text ?? string.Empty;
            // Several NOTE properties are joined with newlines, and empty ones are skipped.
            draft.Notes = string.Join("\n", card.All("NOTE").Select(p => p.Text).Where(s => s.Length > 0));

            foreach (var prop in card.All("EMAIL"))
            {
                var address = prop.Text;
                if (address.Length == 0) continue;
                // A grouped Apple-style label takes precedence over the TYPE parameters.
                var label = card.GroupLabel(prop) is { } group ? NormalizeAppleLabel(group) : LabelFromTypes(prop.Types);
                draft.Emails.Add((label, address));
            }

            foreach (var prop in card.All("TEL"))
            {
                var number = prop.Text;
                // Removes the tel: URI prefix so only the number itself is stored.
                if (number.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) number = number[4..];
                if (number.Length == 0) continue;

                // Any number that is preferred, cell or mobile gets the label "mobile", which
                // makes it the first choice for the primary phone in Finish, even a preferred work
                // line.
                var pref = prop.HasType("pref") || prop.HasType("CELL") || prop.HasType("MOBILE") || prop.Parameters.TryGetValue("PREF", out _);
                var label = pref ? "mobile" : LabelFromTypes(prop.Types);
                draft.Phones.Add((label, number));
            }

            Finish(draft, contacts, skipped);
        }
    }

    // ---------------------------------------------------------------------
    // google contacts csv
    // ---------------------------------------------------------------------

    private static void ParseGoogleCsv(string text, List<ImportedContact> contacts, List<string> skipped)
    {
        var (_, rows) = CsvReader.ParseWithHeader(text);

        foreach (var row in rows)
        {
            // Uses the CSV line number as the source, so skip messages point back to a line in the
            // file.
            var draft = new Draft { Source = $"line {row.LineNumber}" };

            // Get is given alternate header names to cover both of Google's header spellings.
            draft.FirstName = row.Get("Given Name", "First Name");
            draft.LastName = row.Get("Family Name", "Last Name");

            if (draft.FirstName.Length == 0 && draft.LastName.Length == 0)
            {
                var full = row.Get("Name", "File As");
                (draft.FirstName, draft.LastName) = SplitFullName(full);
            }

            draft.Organization = row.Get("Organization 1 - Name", "Organization Name");
            draft.JobTitle = row.Get("Organization 1 - Title", "Organization Title");
            draft.Website = row.Get("Website 1 - Value");
            draft.Notes = row.Get("Notes");

            // Only slots 1 through 10 are read; any higher-numbered email or phone columns are
            // ignored.
            for (var slot = 1; slot <= 10; slot++)
                foreach (var (label, value) in GoogleSlot(row, $"E-mail {slot}"))
                    draft.Emails.Add((label, value));

            for (var slot = 1; slot <= 10; slot++)
                foreach (var (label, value) in GoogleSlot(row, $"Phone {slot}"))
                    draft.Phones.Add((label, value));

            Finish(draft, contacts, skipped);
        }
    }

    /// <summary>
    /// A Google cell can hold several values separated by ":::". Value i is paired with label i, or
    /// with the first label once the labels run out. Empty values are dropped but empty labels are
    /// kept, so an empty Type cell still yields one empty label.
    /// </summary>
    private static IEnumerable<(string Label, string Value)> GoogleSlot(CsvRow row, string slot)
    {
        var values = row.Get($"{slot} - Value").Split(":::", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var labels = row.Get($"{slot} - Type", $"{slot} - Label").Split(":::", StringSplitOptions.TrimEntries);

        for (var i = 0; i < values.Length; i++)
        {
            // Example: values ["a","b","c"] with labels ["Home","Work"] give personal, work and
            // personal, because "c" falls back to labels[0].
            var label = i < labels.Length ? labels[i] : labels.Length > 0 ? labels[0] : string.Empty;
            yield return (CleanGoogleLabel(label), values[i]);
        }
    }

    // Google wraps custom labels in *, e.g. "*Almuerzo 2015".
    private static string CleanGoogleLabel(string label)
    {
        var cleaned = label.TrimStart('*', ' ').Trim();
        // The switch works on the lowercased text, so every returned label is lowercase and "Home"
        // becomes "personal".
        return cleaned.ToLowerInvariant() switch { "home" => "personal", "" => string.Empty, var other => other };
    }

    // ---------------------------------------------------------------------
    // outlook csv
    // ---------------------------------------------------------------------

    private static void ParseOutlookCsv(string text, List<ImportedContact> contacts, List<string> skipped)
    {
        var (_, rows) = CsvReader.ParseWithHeader(text);

        foreach (var row in rows)
        {
            var draft = new Draft { Source = $"line {row.LineNumber}" };

            draft.FirstName = row.Get("First Name");
            draft.LastName = row.Get("Last Name");
            draft.Organization = row.Get("Company");
            draft.JobTitle = row.Get("Job Title");
            draft.Website = row.Get("Web Page", "Business Web Page", "Personal Web Page");
            draft.Notes = row.Get("Notes");

            // Outlook emails have no label here; Finish later fills in work or personal to match
            // the contact kind.
            foreach (var column in new[] { "E-mail Address", "E-mail 2 Address", "E-mail 3 Address" })
            {
                var value = row.Get(column);
                if (value.Length > 0) draft.Emails.Add(("", value));
            }

            // The order matters: Mobile Phone comes first with the label "mobile", so it becomes
            // the primary phone whenever it is present, and the rest go to notes.
            var numbers = new[]
            {
                ("Mobile Phone", "mobile"),
                ("Business Phone", "work"),
                ("Primary Phone", ""),
                ("Home Phone", "personal"),
                ("Business Phone 2", "work"),
                ("Home Phone 2", "personal"),
                ("Other Phone", "other"),
                ("Company Main Phone", "work"),
                ("Car Phone", "car"),
            };

            foreach (var (column, label) in numbers)
            {
                var value = row.Get(column);
                if (value.Length > 0) draft.Phones.Add((label, value));
            }

            Finish(draft, contacts, skipped);
        }
    }

    // ---------------------------------------------------------------------
    // build a contact
    // ---------------------------------------------------------------------

    private static void Finish(Draft d, List<ImportedContact> contacts, List<string> skipped)
    {
        var warnings = new List<string>();

        var emails = new List<ContactEmail>();

        foreach (var (label, address) in d.Emails)
        {
            // Emails are trimmed, blank ones are dropped, and those without '@' are dropped with a
            // warning. Duplicates are found without regard to case, and the first occurrence keeps
            // its label.
            var trimmed = address.Trim();
            if (trimmed.Length == 0) continue;

            if (!trimmed.Contains('@')) { warnings.Add($"\"{trimmed}\" doesn't look like an email address; left out."); continue; }
            if (emails.Any(e => e.Address.Equals(trimmed, StringComparison.OrdinalIgnoreCase))) continue;

            emails.Add(new ContactEmail(label.Trim(), trimmed));
        }

        var firstName = d.FirstName.Trim();
        var lastName = d.LastName.Trim();
        var organization = d.Organization.Trim();

        // A record with only phones or notes is skipped, because it has no name, organization or
        // email.
        if (firstName.Length == 0 && lastName.Length == 0 && organization.Length == 0 && emails.Count == 0)
        {
            skipped.Add($"{d.Source}: no name, organization, or email address.");
            return;
        }

        // a professional contact has to make sense as one: an organization and an email address.
        var kind = organization.Length > 0 && emails.Count > 0 ? ContactKind.Professional : ContactKind.Personal;

        // An explicit Professional never forces the kind; when the data doesn't support it, it
        // only adds a warning.
        if (d.ExplicitKind == ContactKind.Personal) kind = ContactKind.Personal;
        if (d.ExplicitKind == ContactKind.Professional && kind != ContactKind.Professional) warnings.Add("marked professional but has no organization and email; imported as personal.");

        var notes = d.Notes.Trim();

        if (kind == ContactKind.Personal)
        {
            // Personal contacts lose their organization fields, so title, organization and website
            // are saved in notes, for example "Engineer · Acme · acme.com".
            var orgLine = string.Join(" · ", new[] { d.JobTitle.Trim(), organization, d.Website.Trim() }.Where(s => s.Length > 0));

            if (organization.Length > 0 || d.JobTitle.Trim().Length > 0 || d.Website.Trim().Length > 0)
            {
                notes = AppendLine(notes, orgLine);
                if (organization.Length > 0 && emails.Count == 0) warnings.Add("no email address, so imported as personal; organization kept in notes.");
            }
        }

        var defaultLabel = kind == ContactKind.Professional ? "work" : "personal";

        // Labels still empty are filled only now, because the default depends on the kind chosen
        // above.
        emails = emails.Select(e => e.Label.Length == 0 ? e with { Label = defaultLabel } : e).ToList();

        // Phones are deduplicated by exact trimmed text: "555 1234" and "5551234" both stay, and a
        // later duplicate's label is lost.
        var phones = d.Phones
            .Select(p => (Label: p.Label, Value: p.Value.Trim()))
            .Where(p => p.Value.Length > 0)
            .DistinctBy(p => p.Value)
            .ToList();

        var primary = phones.FirstOrDefault(p => p.Label is "mobile" or "cell");
        if (primary.Value is null && phones.Count > 0) primary = phones[0];

        var others = phones.Where(p => p.Value != primary.Value).ToList();
        // Example: a primary mobile plus a work line and an unlabeled line add "also: 555-2
        // (work), 555-3" to notes.
        if (others.Count > 0) notes = AppendLine(notes, "also: " + string.Join(", ", others.Select(p => (p.Label.Length > 0) ? $"{p.Value} ({p.Label})" : p.Value)));

        // Organization, title and website are kept only on professional contacts; tag and thread
        // ids are deduplicated.
        var contact = new Contact
        {
            Id = d.ExplicitId ?? Guid.NewGuid(),
            Kind = kind,

            FirstName = firstName,
            LastName = lastName,

            Phone = primary.Value ?? string.Empty,

            Notes = notes,

            Organization = kind == ContactKind.Professional ? organization : string.Empty,
            JobTitle = kind == ContactKind.Professional ? d.JobTitle.Trim() : string.Empty,
            Website = kind == ContactKind.Professional ? d.Website.Trim() : string.Empty,

            Emails = emails,
            TagIds = [.. d.TagIds.Distinct()],
            ThreadIds = [.. d.ThreadIds.Distinct()],
        };

        contacts.Add(new ImportedContact(contact, warnings) { Source = d.Source });
    }

    /// <summary>
    /// The containment test is a case-insensitive substring search, so a line is also dropped when
    /// it only appears inside a longer line.
    /// </summary>
    private static string AppendLine(string notes, string line)
    {
        if (line.Length == 0) return notes;

        // Imported csv columns repeat across providers; don't duplicate a line that is already there.
        if (notes.Contains(line, StringComparison.OrdinalIgnoreCase)) return notes;

        return notes.Length == 0 ? line : notes + "\n" + line;
    }

    // A single full name carries no family/given split we can trust; the last word is the most
    // likely family name, which is how occidental names are actually written.
    private static (string FirstName, string LastName) SplitFullName(string full)
    {
        full = full.Trim();
        if (full.Length == 0) return (string.Empty, string.Empty);

        var space = full.LastIndexOf(' ');

        // Example: "Mary Ann Smith" gives ("Mary Ann", "Smith"), and "Cher" gives ("Cher", "").
        return space < 0 ? (full, string.Empty) : (full[..space].Trim(), full[(space + 1)..].Trim());
    }

    // Apple labels are _$!<Home>!$_; strip the wrapper and fold the names the app knows to its vocabulary.
    private static string NormalizeAppleLabel(string label)
    {
        // Example: "_$!<Mobile>!$_" becomes "mobile"; a custom name such as "Gym" comes back
        // lowercased as "gym".
        var cleaned = label.Replace("_$!<", "").Replace(">!$_", "").Trim();

        return cleaned.ToLowerInvariant() switch
        {
            "home" => "personal",
            "work" => "work",
            "mobile" or "iphone" => "mobile",
            "other" => "other",
            "" => string.Empty,
            var other => other,
        };
    }

    /// <summary>
    /// The first recognized type wins, so the order of types matters. If none is recognized the
    /// label is empty and Finish supplies the default.
    /// </summary>
    private static string LabelFromTypes(IReadOnlyList<string> types)
    {
        foreach (var type in types)
        {
            var value = type.Replace("_$!<", "").Replace(">!$_", "").Trim().ToLowerInvariant();

            switch (value)
            {
                case "work": return "work";
                case "home": return "personal";
                case "cell" or "mobile": return "mobile";
                case "main": return "main";
                case "other": return "other";
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A mutable holder for one record, filled by a reader and consumed once by Finish; the lists
    /// are readonly references that are only ever appended to.
    /// </summary>
    private sealed class Draft
    {
        public string Source = string.Empty;

        public Guid? ExplicitId;
        public ContactKind? ExplicitKind;

        public string FirstName = string.Empty;
        public string LastName = string.Empty;
        public string Organization = string.Empty;
        public string JobTitle = string.Empty;
        public string Website = string.Empty;
        public string Notes = string.Empty;

        public readonly List<(string Label, string Value)> Emails = [];
        public readonly List<(string Label, string Value)> Phones = [];

        public readonly List<Guid> TagIds = [];
        public readonly List<Guid> ThreadIds = [];
    }
}
