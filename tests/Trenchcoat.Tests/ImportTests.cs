/*
 * Checks the contact importer from raw text to saved rows. A theory runs the same two people
 * through each file format, parsing, planning against an SqliteContactStore, applying, then
 * planning again. The facts pin down single rules: refused files, unusable records, kind
 * inference, email cleanup, phone choice, vCard and CSV syntax, and text decoding. Only builds one
 * record and asserts it is the sole contact parsed.
 */
using System.Text;
using Trenchcoat.Contracts;
using Trenchcoat.Core.Import;
using Trenchcoat.Data;

namespace Trenchcoat.Tests;

public class ImportTests
{
    /// <summary>
    /// There are two cards: Ada is named only by N, with a home email and a cell number, and Grace
    /// by FN, with an organization, a title and a work email.
    /// </summary>
    public const string VCardFile = """
        BEGIN:VCARD
        VERSION:3.0
        N:Lovelace;Ada;;;
        EMAIL;TYPE=INTERNET;TYPE=HOME:ada@example.com
        TEL;TYPE=CELL:+1 555 0100
        END:VCARD
        BEGIN:VCARD
        VERSION:3.0
        FN:Grace Hopper
        ORG:Navy
        TITLE:Rear Admiral
        EMAIL;TYPE=WORK:grace@navy.example
        END:VCARD
        """;

    public const string GoogleCsvFile = """
        Name,Given Name,Family Name,Organization 1 - Name,E-mail 1 - Type,E-mail 1 - Value,Phone 1 - Type,Phone 1 - Value
        Ada Lovelace,Ada,Lovelace,,* Home,ada@example.com,Mobile,+1 555 0100
        Grace Hopper,Grace,Hopper,Navy,* Work,grace@navy.example,,
        """;

    public const string OutlookCsvFile = """
        First Name,Last Name,Company,E-mail Address,Mobile Phone
        Ada,Lovelace,,ada@example.com,+1 555 0100
        Grace,Hopper,Navy,grace@navy.example,
        """;

    public const string JsonFile = """
        [{"firstName":"Ada","lastName":"Lovelace","emails":[{"label":"home","address":"ada@example.com"}]},
         {"kind":"Professional","firstName":"Grace","lastName":"Hopper","organization":"Navy","emails":[{"label":"work","address":"grace@navy.example"}]}]
        """;

    /// <summary>
    /// Every fixture describes the same Ada and Grace, so one set of assertions serves all four
    /// formats.
    /// </summary>
    [Theory]
    [InlineData("contacts.vcf", VCardFile, ImportFormat.VCard)]
    [InlineData("google.csv", GoogleCsvFile, ImportFormat.GoogleCsv)]
    [InlineData("outlook.csv", OutlookCsvFile, ImportFormat.OutlookCsv)]
    [InlineData("export.json", JsonFile, ImportFormat.TrenchcoatJson)]
    public async Task Each_format_imports_into_the_store_and_a_second_import_writes_no_duplicates(string name, string text, ImportFormat format)
    {
        using var folder = new TempFolder();
        // Each case gets a fresh database, so the first import always creates both contacts.
        var store = new SqliteContactStore(folder.File("t.db"));

        var first = await PlanAsync(store, name, text);
        Assert.Equal(format, first.Format);
        Assert.Equal(2, first.CreateCount);
        // ApplyAsync reports two created and none updated.
        Assert.Equal(new ImportResult(2, 0), await ContactImporter.ApplyAsync(first, store, TestContext.Current.CancellationToken));

        var saved = await store.GetContactsAsync(TestContext.Current.CancellationToken);
        // The names are sorted so the check does not depend on the order the store returns them
        // in.
        Assert.Equal(["Ada Lovelace", "Grace Hopper"], saved.Select(c => c.DisplayName).Order());
        var grace = saved.Single(c => c.FirstName == "Grace");
        Assert.Equal(ContactKind.Professional, grace.Kind);
        Assert.Equal("Navy", grace.Organization);

        var second = await PlanAsync(store, name, text);
        // Planned against the now-filled store, the same file yields no Create entries, and
        // applying it leaves the count at two.
        Assert.All(second.Entries, e => Assert.NotEqual(ImportAction.Create, e.Action));
        await ContactImporter.ApplyAsync(second, store, TestContext.Current.CancellationToken);
        Assert.Equal(2, (await store.GetContactsAsync(TestContext.Current.CancellationToken)).Count);
    }

    private static async Task<ImportPlan> PlanAsync(SqliteContactStore store, string name, string text)
    {
        // The text goes through bytes and ImportText.Decode, as picked file contents do, before
        // parsing.
        var parsed = ContactImportParser.Parse(name, ImportText.Decode(Encoding.UTF8.GetBytes(text)));
        // The plan compares the parsed records with the store's existing contacts, tags and
        // threads.
        return ContactImportPlanner.Plan(parsed, await store.GetContactsAsync(), await store.GetTagsAsync(),
                                         await store.GetThreadsAsync(), DateTimeOffset.Now);
    }

    private static ImportedContact Only(string name, string text) => Assert.Single(ContactImportParser.Parse(name, text).Contacts);

    [Fact]
    public void A_file_of_no_known_kind_or_a_vcard_file_without_cards_is_refused()
    {
        // The three refusals are unknown text, a .vcf with no cards, and JSON whose top level is
        // an object rather than an array.
        Assert.Throws<ImportFormatException>(() => ContactImportParser.Parse("notes.txt", "just some words\nmore"));
        Assert.Throws<ImportFormatException>(() => ContactImportParser.Parse("empty.vcf", "nothing here"));
        Assert.Throws<ImportFormatException>(() => ContactImportParser.Parse("x.json", """{"people":[]}"""));
    }

    [Fact]
    public void Records_without_name_organization_or_email_are_unusable_and_count_as_skipped()
    {
        var parsed = ContactImportParser.Parse("o.csv", "First Name,Last Name,E-mail Address,Mobile Phone\n,,,+1 555\nAda,,,\n");
        var plan = ContactImportPlanner.Plan(parsed, [], [], [], DateTimeOffset.Now);

        Assert.Equal("line 2: no name, organization, or email address.", Assert.Single(plan.Unusable));
        Assert.Equal(1, plan.CreateCount);
        Assert.Equal(1, plan.SkipCount);
    }

    [Fact]
    public void Kind_is_professional_only_with_an_organization_and_an_email()
    {
        // A company without an email leaves the contact personal and empty of organization, with
        // job title and company kept in the notes.
        var withoutEmail = Only("o.csv", "First Name,Company,Job Title,E-mail Address\nAda,Acme,CTO,\n").Contact;
        Assert.Equal(ContactKind.Personal, withoutEmail.Kind);
        Assert.Equal(string.Empty, withoutEmail.Organization);
        Assert.Equal("CTO · Acme", withoutEmail.Notes);

        var professional = Only("o.csv", "First Name,Company,E-mail Address\nAda,Acme,ada@acme.example\n").Contact;
        Assert.Equal(ContactKind.Professional, professional.Kind);
        Assert.Equal("work", professional.Emails[0].Label);

        // A file's explicit Professional kind is downgraded with a warning when organization and
        // email are missing.
        var forced = Only("x.json", """[{"kind":"Professional","firstName":"Ada"}]""");
        Assert.Equal(ContactKind.Personal, forced.Contact.Kind);
        Assert.Contains(forced.Warnings, w => w.StartsWith("marked professional"));

        // An explicit Personal kind is kept even with an organization and an email, and its
        // unlabelled email becomes "personal".
        var demoted = Only("x.json", """[{"kind":"Personal","firstName":"Ada","organization":"Acme","emails":[{"address":"a@acme.example"}]}]""").Contact;
        Assert.Equal(ContactKind.Personal, demoted.Kind);
        Assert.Equal("personal", demoted.Emails[0].Label);
    }

    [Fact]
    public void Emails_without_at_are_dropped_and_repeats_kept_once()
    {
        var imported = Only("o.csv", "First Name,E-mail Address,E-mail 2 Address,E-mail 3 Address\nAda,nope,a@x.example,A@X.example\n");
        Assert.Equal(["a@x.example"], imported.Contact.Emails.Select(e => e.Address));
        Assert.Contains(imported.Warnings, w => w.Contains("\"nope\" doesn't look like an email address"));
    }

    [Fact]
    public void The_mobile_number_is_primary_and_the_others_go_to_notes()
    {
        // The mobile number becomes the phone, and the business and home numbers go to the notes
        // as "work" and "personal".
        var contact = Only("o.csv", "First Name,E-mail Address,Business Phone,Mobile Phone,Home Phone\nAda,,111,222,333\n").Contact;
        Assert.Equal("222", contact.Phone);
        Assert.Equal("also: 111 (work), 333 (personal)", contact.Notes);

        // Without a mobile number, the business number becomes the phone.
        var noMobile = Only("o.csv", "First Name,E-mail Address,Business Phone,Home Phone\nAda,,111,333\n").Contact;
        Assert.Equal("111", noMobile.Phone);
    }

    [Fact]
    public void VCard_reads_folded_lines_quoted_printable_escapes_and_grouped_labels()
    {
        // An "=" at the end of a quoted-printable line joins it to the next, a leading space folds
        // a line onto the one before, the second N is ignored, escaped commas and \n are
        // unescaped, and item1's Home label makes its email "personal".
        var contact = Only("c.vcf", "BEGIN:VCARD\r\nN;ENCODING=QUOTED-PRINTABLE:Ren=C3=\r\n=A9e;Mary=\r\n Ann\r\nN:ignored\r\nNOTE:one\\, two\\nthree\r\n  continued\r\nitem1.EMAIL:j@x.example\r\nitem1.X-ABLabel:_$!<Home>!$_\r\nEND:VCARD\r\n").Contact;
        Assert.Equal("Renée", contact.LastName);
        Assert.Equal("Mary Ann", contact.FirstName);
        Assert.Equal("one, two\nthree continued", contact.Notes);
        Assert.Equal(new ContactEmail("personal", "j@x.example"), contact.Emails[0]);

        // With only FN, the last word becomes the last name and the rest the first name.
        var fromFullName = Only("c.vcf", "BEGIN:VCARD\nFN:Mary Ann Smith\nEND:VCARD\n").Contact;
        Assert.Equal(("Mary Ann", "Smith"), (fromFullName.FirstName, fromFullName.LastName));
    }

    [Fact]
    public void Csv_honours_quotes_doubled_quotes_newlines_and_a_byte_order_mark()
    {
        // The byte order mark is dropped, and the blank line yields no row.
        var rows = CsvReader.Parse("\uFEFFa,\"b,c\",\"say \"\"hi\"\"\"\r\n\r\n\"multi\nline\",x\n");
        Assert.Equal(2, rows.Count);
        Assert.Equal(["a", "b,c", "say \"hi\""], rows[0]);
        Assert.Equal(["multi\nline", "x"], rows[1]);
    }

    [Fact]
    public void Text_is_decoded_from_utf16_utf8_or_latin1()
    {
        // The three inputs are a UTF-16 byte order mark, a UTF-8 byte order mark, and no mark with
        // a byte that is not valid UTF-8, which is read as Latin-1.
        Assert.Equal("Zoë", ImportText.Decode([0xFF, 0xFE, .. Encoding.Unicode.GetBytes("Zoë")]));
        Assert.Equal("Zoë", ImportText.Decode([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("Zoë")]));
        Assert.Equal("Zoë", ImportText.Decode([(byte)'Z', (byte)'o', 0xEB]));
    }
}
