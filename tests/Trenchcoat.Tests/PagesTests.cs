/*
 * Drives the app's view models through a test harness and checks the tags, threads, spaces,
 * connections and theme pages against what the store, the space registry and the settings file
 * hold afterwards. Each test builds its own Harness and disposes it. It sets view-model properties
 * as a user would, then awaits the reactive commands; awaiting a command's Execute() relies on the
 * System.Reactive.Linq awaiter for observables. When a test writes to the store directly, it then
 * refreshes the page so the page sees the change.
 */
using System.Reactive.Linq;
using Trenchcoat.App.ViewModels;
using Trenchcoat.App.ViewModels.Services;
using Trenchcoat.Contracts;
using Trenchcoat.Core;

namespace Trenchcoat.Tests;

public class PagesTests
{
    [Fact]
    public async Task Tags_are_added_once_renamed_counted_and_deleted_with_two_presses()
    {
        using var app = new Harness();
        var tags = app.Main.Tags;
        await app.Main.NavigateCommand.Execute(NavPage.Tags);
        Assert.Equal("tags", app.Main.PageTitle);

        // The add trims the leading and trailing spaces. The second add differs only in case, so
        // the duplicate check must ignore case for the list to stay at a single row.
        tags.NewTagName = " climbing ";
        await tags.AddTagCommand.Execute();
        tags.NewTagName = "CLIMBING";
        await tags.AddTagCommand.Execute();
        Assert.Equal("a tag named \"CLIMBING\" already exists.", tags.StatusMessage);
        var row = Assert.Single(tags.Rows);
        // Saving the contact straight through the store bypasses the page, so RefreshAsync is what
        // moves the usage label to "1 contact".
        await app.Rolodex.Store.SaveContactAsync(new Contact { Id = Guid.NewGuid(), FirstName = "Ada", TagIds = [row.Tag.Id] }, TestContext.Current.CancellationToken);
        await tags.RefreshAsync();
        Assert.Equal("1 contact", tags.Rows[0].UsageLabel);

        tags.Rows[0].Name = "bouldering";
        await tags.Rows[0].SaveCommand.Execute();
        Assert.Equal("bouldering", Assert.Single(await app.Rolodex.Store.GetTagsAsync(TestContext.Current.CancellationToken)).Name);

        // Deletion takes two presses. The first only sets ConfirmingDelete and keeps the row; the
        // second removes the tag and also strips its id from Ada's TagIds.
        await tags.Rows[0].DeleteCommand.Execute();
        Assert.True(tags.Rows[0].ConfirmingDelete);
        await tags.Rows[0].DeleteCommand.Execute();
        Assert.Empty(tags.Rows);
        Assert.Empty(Assert.Single(await app.Rolodex.Store.GetContactsAsync(TestContext.Current.CancellationToken)).TagIds);
    }

    [Fact]
    public async Task Threads_live_on_a_known_service_and_are_named_once_per_service()
    {
        using var app = new Harness();
        var threads = app.Main.Threads;

        // Lower-case "signal" is stored under the spelling "Signal", as the status message and
        // labels show. The name check ignores case within a service, yet "Family" is accepted once
        // the service becomes WhatsApp, and the unknown service "fax" is refused.
        threads.NewThreadService = "signal";
        threads.NewThreadName = "family";
        await threads.AddThreadCommand.Execute();
        threads.NewThreadName = "Family";
        await threads.AddThreadCommand.Execute();
        Assert.Equal("a thread named \"Family\" already exists on Signal.", threads.StatusMessage);
        threads.NewThreadService = "WhatsApp";
        await threads.AddThreadCommand.Execute();
        threads.NewThreadService = "fax";
        threads.NewThreadName = "office";
        await threads.AddThreadCommand.Execute();
        Assert.Equal("pick the service the thread lives on.", threads.StatusMessage);

        Assert.Equal(["Signal · family", "WhatsApp · Family"], threads.Rows.Select(r => r.Thread.Label));
        // Renaming the WhatsApp row to "family" succeeds because that name is taken only on
        // Signal, and the store's second thread then carries it.
        threads.Rows[1].Name = "family";
        await threads.Rows[1].SaveCommand.Execute();
        Assert.Equal("family", (await app.Rolodex.Store.GetThreadsAsync(TestContext.Current.CancellationToken))[1].Name);
    }

    [Fact]
    public async Task Choosing_another_space_reloads_the_contacts_page_from_its_own_database()
    {
        using var app = new Harness();
        await app.Rolodex.Store.SaveContactAsync(new Contact { Id = Guid.NewGuid(), FirstName = "Ada" }, TestContext.Current.CancellationToken);
        await app.Main.InitializeAsync();
        Assert.Single(app.Contacts.Items);

        var spaces = app.Main.Settings.Spaces!;
        spaces.NewName = "Work";
        // NewSharedCommand marks the new space as shared before it is added, which is why the Work
        // item is not device-only. The later add of "work" collides with "Work" regardless of
        // case.
        await spaces.NewSharedCommand.Execute();
        await spaces.AddCommand.Execute();
        spaces.NewName = "work";
        await spaces.AddCommand.Execute();
        Assert.Equal("a space named \"work\" already exists.", spaces.StatusMessage);
        Assert.Equal(["Personal", "Work"], app.Main.Spaces!.Items.Select(i => i.Name));
        var work = app.Main.Spaces.Items[1];
        Assert.False(work.IsDeviceOnly);

        app.Main.Spaces.SelectedId = work.Id;
        // Setting SelectedId starts the switch without anything to await, so the short delay lets
        // the contacts page reload from Work's empty database before it is checked.
        await Task.Delay(100, TestContext.Current.CancellationToken);
        Assert.Equal(work.Id, app.Main.Spaces.SelectedId);
        Assert.Empty(app.Contacts.Items);
        Assert.True(spaces.Rows[1].IsCurrent);
    }

    [Fact]
    public async Task A_space_row_saves_its_rules_and_refuses_a_host_that_is_not_a_host_name()
    {
        using var app = new Harness();
        var row = Assert.Single(app.Main.Settings.Spaces!.Rows);

        // One bad entry fails the whole save. api.example.com is valid, but nothing reaches the
        // policy, and the error opens with the first entry that is not a bare host name.
        row.AllowedHosts = "api.example.com, https://example.com/path";
        await row.SaveCommand.Execute();
        Assert.StartsWith("\"https://example.com/path\" is not a host name.", row.Error);
        Assert.Empty(app.Rolodex.Spaces.Current.Policy.AllowedHosts);

        row.AllowedHosts = "api.example.com";
        // SharedCommand sets the row to shared, and after the save the registry's current policy
        // holds both the host and the sharing mode.
        await row.SharedCommand.Execute();
        await row.SaveCommand.Execute();
        Assert.Equal(["api.example.com"], app.Rolodex.Spaces.Current.Policy.AllowedHosts);
        Assert.Equal(SpaceSharing.Shared, app.Rolodex.Spaces.Current.Policy.Sharing);
    }

    [Fact]
    public async Task Connections_are_added_once_per_service_and_name_and_keep_their_storage()
    {
        using var app = new Harness();
        var connections = app.Main.Settings.Connections!;
        Assert.Equal(ConnectionServices.Known, connections.Brokers);

        // Choosing with-space before adding makes the new row store with the space. After the add,
        // the form falls back to local-only for the next connection.
        connections.Broker = "Google";
        connections.Account = "me@example.com";
        await connections.ChooseWithSpaceCommand.Execute();
        await connections.AddCommand.Execute();
        var row = Assert.Single(connections.ConnectionRows);
        Assert.Equal(("Google", "me@example.com", true), (row.Broker, row.Name, row.IsWithSpace));
        Assert.True(connections.NewLocalOnly);

        // The duplicate check ignores case in the account name, and its message shows the service
        // in lower case. A blank name is refused with its own message.
        connections.Account = "ME@example.com";
        await connections.AddCommand.Execute();
        Assert.Equal("this space already has a google connection named \"me@example.com\".", connections.Error);
        connections.Account = " ";
        await connections.AddCommand.Execute();
        Assert.Equal("a connection needs a name.", connections.Error);

        // Switching the row to local-only and saving writes the storage mode into the registry for
        // the current space, and the rebuilt row reflects it.
        await row.SetLocalOnlyCommand.Execute();
        await row.SaveCommand.Execute();
        Assert.Equal(ConnectionStorage.LocalOnly, Assert.Single(app.Rolodex.Spaces.Connections(app.Rolodex.Spaces.Current.Id)).Storage);
        Assert.True(Assert.Single(connections.ConnectionRows).IsLocalOnly);
    }

    [Fact]
    public async Task The_theme_toggle_switches_and_saves_the_setting()
    {
        using var app = new Harness();
        await app.Main.InitializeAsync();
        Assert.Equal(AppTheme.Dark, app.Main.Theme);

        // Toggling flips dark to light and writes it to the settings file. A fresh
        // UserSettingsService reading the same file proves the choice was saved, not only held in
        // memory.
        await app.Main.ToggleThemeCommand.Execute();
        Assert.Equal((AppTheme.Light, "light"), (app.Main.Theme, app.Main.Settings.ThemeLabel));
        var reread = new UserSettingsService(Trenchcoat.Data.AppPaths.SettingsFileIn(app.Folder.Path));
        reread.Load();
        Assert.Equal("light", reread.Current.Theme);
    }
}
