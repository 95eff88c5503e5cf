/*
 * Checks how ContactImportPlanner turns parsed records into create and update entries. Merge fills
 * only empty fields of a contact. Plan folds records that share an email address, matches them to
 * stored contacts by id or address, and drops tag and thread ids that are not known. The fixed Now
 * lets the tests compare timestamps exactly.
 */
using Trenchcoat.Contracts;
using Trenchcoat.Core.Import;

namespace Trenchcoat.Tests;

public class PlannerTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each record gets a source label of "record 1", "record 2" and so on, which is how fold
    /// warnings name the other record.
    /// </summary>
    private static ImportParseResult Parsed(params Contact[] contacts)
        => new(ImportFormat.TrenchcoatJson, [.. contacts.Select((c, i) => new ImportedContact(c, []) { Source = $"record {i + 1}" })], []);

    /// <summary>
    /// Every call makes a new id, so records built here can match a stored contact only by address,
    /// never by id.
    /// </summary>
    private static Contact Ada(params string[] emails)
        => new() { Id = Guid.NewGuid(), FirstName = "Ada", Emails = [.. emails.Select(e => new ContactEmail("personal", e))] };

    [Fact]
    public void A_professional_contact_fills_its_own_fields_and_a_personal_one_gets_a_notes_line()
    {
        // Merge keeps filled fields and fills blanks: the professional contact takes the job title
        // but keeps Acme over Other. A personal contact gets no organization, so title and
        // organization become the notes line "CTO · Acme". Merging the same data again fills
        // nothing, so the line is not added twice.
        var professional = Ada("ada@acme.example") with { Kind = ContactKind.Professional, Organization = "Acme" };
        var (merged, fills) = ContactImportPlanner.Merge(professional, professional with { JobTitle = "CTO", Organization = "Other" }, Now);
        Assert.Equal(["job title"], fills);
        Assert.Equal(("CTO", "Acme", ""), (merged.JobTitle, merged.Organization, merged.Notes));
        Assert.Equal(Now, merged.UpdatedAt);

        var personal = Ada("ada@x.example");
        (merged, fills) = ContactImportPlanner.Merge(personal, personal with { JobTitle = "CTO", Organization = "Acme" }, Now);
        Assert.Equal(["notes"], fills);
        Assert.Equal(("", "CTO · Acme"), (merged.Organization, merged.Notes));
        Assert.Empty(ContactImportPlanner.Merge(merged, personal with { JobTitle = "CTO", Organization = "Acme" }, Now).fills);
    }

    [Fact]
    public void Records_sharing_an_address_fold_into_one_and_match_an_existing_contact_by_address()
    {
        var existing = Ada("ada@x.example");
        var plan = ContactImportPlanner.Plan(
            Parsed(Ada("ADA@x.example") with { Phone = "555" }, Ada("ada@x.example", "lovelace@x.example"), Ada("new@x.example")),
            [existing], [], [], Now);

        Assert.Equal([ImportAction.Update, ImportAction.Create], plan.Entries.Select(e => e.Action));
        var update = plan.Entries[0];
        Assert.Equal(existing.Id, update.Contact.Id);
        Assert.Equal("fills phone, 1 email", update.Summary);
        Assert.Contains("folded with record 2 (same address).", update.Warnings);
        Assert.Equal((Now, Now), (plan.Entries[1].Contact.CreatedAt, plan.Entries[1].Contact.UpdatedAt));

        // Records with no address in common that match one contact still give it a single entry.
        var both = Ada("ada@x.example", "lovelace@x.example");
        var stored = Assert.Single(ContactImportPlanner.Plan(
            Parsed(Ada("ada@x.example"), Ada("lovelace@x.example") with { Phone = "555" }), [both], [], [], Now).Entries);
        Assert.Equal((ImportAction.Update, both.Id, "fills phone"), (stored.Action, stored.Contact.Id, stored.Summary));
        // With no stored contacts, the third record links the other two through its two addresses.
        // All three fold into one new contact with both emails and the phone.
        var created = Assert.Single(ContactImportPlanner.Plan(
            Parsed(Ada("ada@x.example"), Ada("lovelace@x.example") with { Phone = "555" }, Ada("ada@x.example", "lovelace@x.example")), [], [], [], Now).Entries);
        Assert.Equal((ImportAction.Create, "555", 2), (created.Action, created.Contact.Phone, created.Contact.Emails.Count));
    }

    [Fact]
    public void Unknown_tag_and_thread_ids_are_dropped_and_a_taken_id_is_not_reused()
    {
        var tag = new Tag { Id = Guid.NewGuid(), Name = "climbing" };
        var stored = Ada("ada@x.example");
        // Only the one tag passed in is known, so the random tag id and the thread id are dropped.
        // The incoming record has the stored contact's id but neither its name nor its email, yet
        // the id alone makes it an update of that contact.
        var incoming = new Contact { Id = stored.Id, FirstName = "Other", TagIds = [tag.Id, Guid.NewGuid()], ThreadIds = [Guid.NewGuid()] };

        var entry = Assert.Single(ContactImportPlanner.Plan(Parsed(incoming), [], [tag], [], Now).Entries);
        Assert.Equal([tag.Id], entry.Contact.TagIds);
        Assert.Empty(entry.Contact.ThreadIds);

        var sameId = Assert.Single(ContactImportPlanner.Plan(Parsed(incoming), [stored], [tag], [], Now).Entries);
        Assert.Equal(ImportAction.Update, sameId.Action);
        Assert.Equal(stored.Id, sameId.Contact.Id);
    }
}
