/*
 * Drives ContactsViewModel through a Harness over a temporary rolodex, pressing commands and
 * setting properties as the view would. Each test then checks both the page state and what the
 * store actually holds. The tests cover the editor's create, save, revert and two-step delete
 * cycle, its validation, the keeping of fields the editor does not show, list filtering, and the
 * import preview path from picked file to written contacts.
 */
using System.Reactive.Linq;
using Trenchcoat.App.ViewModels;
using Trenchcoat.Contracts;

namespace Trenchcoat.Tests;

public class ContactsPageTests
{
    [Fact]
    public async Task A_contact_is_created_edited_reverted_and_deleted_with_two_presses()
    {
        using var app = new Harness();
        await app.Main.InitializeAsync();
        var page = app.Contacts;

        await page.NewContactCommand.Execute();
        page.Editor!.FirstName = "Ada";
        // A ReactiveCommand's Execute observable does nothing until it is subscribed or awaited,
        // so Subscribe is what actually adds the email row.
        page.Editor.AddEmailCommand.Execute().Subscribe();
        page.Editor.Emails[0].Address = "ada@example.com";
        await page.SaveCommand.Execute();
        var ada = Assert.Single(page.Items);
        // SubLine shows the first email address under the name.
        Assert.Equal(("Ada", "ada@example.com"), (ada.DisplayName, ada.SubLine));
        Assert.False(page.Editor!.IsNew);
        // The label was never set here. It is saved as "personal" for the default kind, while a
        // professional contact gets "work" in the next test.
        Assert.Equal("personal", ada.Model.Emails[0].Label);

        page.Editor.LastName = "Lovelace";
        await page.SaveCommand.Execute();
        Assert.Equal("Ada Lovelace", Assert.Single(page.Items).DisplayName);
        // This checks the store, not only the list, to prove the edit reached the database under
        // the same id.
        Assert.Equal("Ada Lovelace", (await app.Rolodex.Store.GetContactAsync(ada.Id, TestContext.Current.CancellationToken))!.DisplayName);

        page.Editor!.FirstName = "Augusta";
        // Revert returns the editor to the last saved contact, which is "Ada Lovelace", so the
        // unsaved "Augusta" is discarded.
        await page.RevertCommand.Execute();
        Assert.Equal("Ada", page.Editor!.FirstName);

        // The first press only arms ConfirmingDelete and leaves the list alone. The second press
        // deletes the contact and closes the editor.
        await page.DeleteCommand.Execute();
        Assert.True(page.Editor.ConfirmingDelete);
        Assert.Single(page.Items);
        await page.DeleteCommand.Execute();
        Assert.Empty(page.Items);
        Assert.Null(page.Editor);
        Assert.Empty(await app.Rolodex.Store.GetContactsAsync(TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task The_editor_refuses_what_an_import_would_not_keep()
    {
        using var app = new Harness();
        var page = app.Contacts;
        await page.NewContactCommand.Execute();
        var editor = page.Editor!;

        // An empty new contact fails validation, so nothing is saved.
        await page.SaveCommand.Execute();
        Assert.Equal("a contact needs a name, an organization or an email address.", editor.ValidationMessage);

        editor.FirstName = "Grace";
        // KindIndex 1 selects the professional kind, as the message and the saved Kind below show.
        editor.KindIndex = 1;
        editor.Organization = "Navy";
        await page.SaveCommand.Execute();
        Assert.Equal("a professional contact needs an organization and an email address.", editor.ValidationMessage);

        editor.AddEmailCommand.Execute().Subscribe();
        // An address without "@" keeps a validation message and the store stays empty, the same
        // rule the importer applies.
        editor.Emails[0].Address = "grace.navy.example";
        await page.SaveCommand.Execute();
        Assert.True(editor.HasValidationMessage);
        Assert.Empty(await app.Rolodex.Store.GetContactsAsync(TestContext.Current.CancellationToken));

        editor.Emails[0].Address = "grace@navy.example";
        await page.SaveCommand.Execute();
        var saved = Assert.Single(await app.Rolodex.Store.GetContactsAsync(TestContext.Current.CancellationToken));
        // The email label was never set, yet it is saved as "work" for a professional contact.
        Assert.Equal((ContactKind.Professional, "Navy", "work"), (saved.Kind, saved.Organization, saved.Emails[0].Label));
    }

    [Fact]
    public void An_existing_contact_keeps_what_the_editor_does_not_show()
    {
        // A fixed creation time lets the built timestamps be compared exactly.
        var created = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // This tag id is not in the tag list given to the editor, so the editor has no chip for
        // it, yet it must survive the save.
        var unknownTag = Guid.NewGuid();
        var tag = new Tag { Id = Guid.NewGuid(), Name = "climbing" };
        var contact = new Contact { Id = Guid.NewGuid(), FirstName = "Ada", Organization = "Acme", JobTitle = "CTO", TagIds = [unknownTag], CreatedAt = created };

        var editor = ContactEditorViewModel.ForExisting(contact, [tag], []);
        // Toggling the one known chip adds its id after the unknown one rather than replacing the
        // list.
        editor.Tags[0].ToggleCommand.Execute().Subscribe();
        var built = editor.BuildContact(created.AddDays(1));

        Assert.Equal([unknownTag, tag.Id], built.TagIds);
        // CreatedAt comes from the existing contact, and UpdatedAt is the time passed to
        // BuildContact.
        Assert.Equal((created, created.AddDays(1)), (built.CreatedAt, built.UpdatedAt));
        // As a personal contact the build leaves organization and job title empty, but the editor
        // still holds them, and switching kind brings them back.
        Assert.Equal(("", ""), (built.Organization, built.JobTitle));

        editor.KindIndex = 1;
        Assert.Equal(("Acme", "CTO"), (editor.BuildContact(created).Organization, editor.BuildContact(created).JobTitle));
    }

    [Fact]
    public async Task The_list_narrows_by_kind_tags_threads_and_search_text()
    {
        using var app = new Harness();
        var store = app.Rolodex.Store;
        var climbing = new Tag { Id = Guid.NewGuid(), Name = "climbing" };
        var denver = new Tag { Id = Guid.NewGuid(), Name = "denver" };
        var family = new ChatThread { Id = Guid.NewGuid(), Service = "Signal", Name = "family" };
        await store.SaveTagAsync(climbing, TestContext.Current.CancellationToken);
        await store.SaveTagAsync(denver, TestContext.Current.CancellationToken);
        await store.SaveThreadAsync(family, TestContext.Current.CancellationToken);
        // There are three contacts: Ada carries both tags and the family thread, Bo only climbing,
        // and Cy is the professional one at Acme.
        await store.SaveContactAsync(new Contact { Id = Guid.NewGuid(), FirstName = "Ada", TagIds = [climbing.Id, denver.Id], ThreadIds = [family.Id] }, TestContext.Current.CancellationToken);
        await store.SaveContactAsync(new Contact { Id = Guid.NewGuid(), FirstName = "Bo", TagIds = [climbing.Id] }, TestContext.Current.CancellationToken);
        await store.SaveContactAsync(new Contact { Id = Guid.NewGuid(), Kind = ContactKind.Professional, FirstName = "Cy", Organization = "Acme", Emails = [new("work", "cy@acme.example")] }, TestContext.Current.CancellationToken);
        var page = app.Contacts;
        // The contacts were written straight to the store after the page was built, so the page
        // has to be refreshed to see them.
        await page.RefreshAsync();
        string[] Shown() => [.. page.Items.Select(i => i.DisplayName)];

        Assert.Equal(["Ada", "Bo", "Cy"], Shown());
        await page.SetKindFilterCommand.Execute("Professional");
        Assert.Equal(["Cy"], Shown());
        Assert.True(page.IsFilterProfessional);
        await page.SetKindFilterCommand.Execute("All");

        await page.FilterChips.Single(c => c.Name == "climbing").ToggleCommand.Execute();
        Assert.Equal(["Ada", "Bo"], Shown());
        // Tag chips narrow together: climbing alone shows Ada and Bo, and adding denver leaves
        // only Ada, who carries both.
        await page.FilterChips.Single(c => c.Name == "denver").ToggleCommand.Execute();
        Assert.Equal(["Ada"], Shown());
        await page.FilterChips.Single(c => c.Name == "denver").ToggleCommand.Execute();
        await page.FilterChips.Single(c => c.Name == "climbing").ToggleCommand.Execute();

        await page.ThreadFilterChips.Single().ToggleCommand.Execute();
        Assert.Equal(["Ada"], Shown());
        await page.ThreadFilterChips.Single().ToggleCommand.Execute();

        // Search ignores surrounding spaces and case. " ACME " finds Cy by organization, and
        // "famil" finds Ada through her thread's name.
        page.SearchText = " ACME ";
        Assert.Equal(["Cy"], Shown());
        page.SearchText = "famil";
        Assert.Equal(["Ada"], Shown());
        // TotalCount stays at 3 whatever filters and search are active.
        Assert.Equal(3, page.TotalCount);
    }

    [Fact]
    public async Task A_picked_file_is_previewed_then_written_on_confirm_and_not_on_cancel()
    {
        using var app = new Harness();
        var page = app.Contacts;

        // The picker keeps returning this file until another is offered, so each later
        // ImportCommand picks the same vCard again.
        app.Picker.Offer("contacts.vcf", ImportTests.VCardFile);
        await app.Main.ImportContactsCommand.Execute();
        var preview = page.Import!;
        Assert.Equal(("vcard", "2 new · 0 updated · 0 skipped", "import 2 contacts"), (preview.FormatLabel, preview.Summary, preview.ConfirmLabel));
        Assert.Equal(["Ada Lovelace", "Grace Hopper"], preview.Entries.Select(e => e.DisplayName));

        // Cancel closes the preview without writing anything.
        await preview.CancelCommand.Execute();
        Assert.False(page.HasImport);
        Assert.Empty(await app.Rolodex.Store.GetContactsAsync(TestContext.Current.CancellationToken));

        await page.ImportCommand.Execute();
        await page.Import!.ConfirmCommand.Execute();
        Assert.False(page.HasImport);
        Assert.Equal(2, page.Items.Count);
        Assert.Equal("imported 2 new contacts, updated 0 existing contacts.", page.StatusMessage);

        // Both contacts now exist, so the third pick shows both as skipped and Confirm cannot run.
        await page.ImportCommand.Execute();
        Assert.Equal("0 new · 0 updated · 2 skipped", page.Import!.Summary);
        Assert.False(await page.Import.ConfirmCommand.CanExecute.FirstAsync());

        // Unrecognised text gives an error status instead of a preview.
        app.Picker.Offer("notes.txt", "nothing to see");
        await page.ImportCommand.Execute();
        Assert.True(page.IsStatusError);
        Assert.StartsWith("notes.txt: couldn't tell what kind of file this is.", page.StatusMessage);
    }
}
