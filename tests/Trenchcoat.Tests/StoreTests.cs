/*
 * Checks SqliteContactStore against a database file in a temp folder, UserSettingsService against
 * a settings file, and how AppPaths adopts the data folder under its old name. Reads through a
 * second instance on the same file show that changes reached disk.
 */
using Trenchcoat.Contracts;
using Trenchcoat.Core;
using Trenchcoat.Data;

namespace Trenchcoat.Tests;

public class StoreTests
{
    [Fact]
    public async Task Records_are_saved_whole_found_and_deleted()
    {
        using var folder = new TempFolder();
        var store = new SqliteContactStore(folder.File("t.db"));
        var ada = new Contact { Id = Guid.NewGuid(), FirstName = "Ada", Emails = [new("personal", "ada@x.example")] };

        await store.SaveContactAsync(ada, TestContext.Current.CancellationToken);
        // Saving again under the same id replaces the record, so a second store on the same file
        // sees the last name, with one contact in all.
        await store.SaveContactAsync(ada with { LastName = "Lovelace" }, TestContext.Current.CancellationToken);
        var found = await new SqliteContactStore(folder.File("t.db")).GetContactAsync(ada.Id, TestContext.Current.CancellationToken);
        Assert.Equal("Ada Lovelace", found!.DisplayName);
        Assert.Equal(ada.Emails, found.Emails);
        Assert.Single(await store.GetContactsAsync(TestContext.Current.CancellationToken));

        // After deletion the lookup returns null rather than throwing.
        await store.DeleteContactAsync(ada.Id, TestContext.Current.CancellationToken);
        Assert.Null(await store.GetContactAsync(ada.Id, TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task Deleting_a_tag_or_a_thread_takes_it_off_every_contact()
    {
        using var folder = new TempFolder();
        var store = new SqliteContactStore(folder.File("t.db"));
        var climbing = new Tag { Id = Guid.NewGuid(), Name = "climbing" };
        var denver = new Tag { Id = Guid.NewGuid(), Name = "denver" };
        var family = new ChatThread { Id = Guid.NewGuid(), Service = "Signal", Name = "family" };
        await store.SaveTagAsync(climbing, TestContext.Current.CancellationToken);
        await store.SaveTagAsync(denver, TestContext.Current.CancellationToken);
        await store.SaveThreadAsync(family, TestContext.Current.CancellationToken);
        var ada = new Contact { Id = Guid.NewGuid(), FirstName = "Ada", TagIds = [climbing.Id, denver.Id], ThreadIds = [family.Id] };
        await store.SaveContactAsync(ada, TestContext.Current.CancellationToken);

        // Deleting a tag or thread removes it from the contacts that referenced it and leaves the
        // other tag in place.
        await store.DeleteTagAsync(climbing.Id, TestContext.Current.CancellationToken);
        await store.DeleteThreadAsync(family.Id, TestContext.Current.CancellationToken);

        var after = (await store.GetContactAsync(ada.Id, TestContext.Current.CancellationToken))!;
        Assert.Equal([denver.Id], after.TagIds);
        Assert.Empty(after.ThreadIds);
        Assert.Equal([denver], await store.GetTagsAsync(TestContext.Current.CancellationToken));
        Assert.Empty(await store.GetThreadsAsync(TestContext.Current.CancellationToken));
    }

    [Fact]
    public void The_theme_setting_is_dark_until_saved_otherwise()
    {
        using var folder = new TempFolder();
        // Loading before any file exists yields the dark default. Save writes the change, so a new
        // service reads "light" back.
        var settings = new UserSettingsService(folder.File("settings.json"));
        settings.Load();
        Assert.Equal("dark", settings.Current.Theme);

        settings.Current.Theme = "light";
        settings.Save();
        var reread = new UserSettingsService(folder.File("settings.json"));
        reread.Load();
        Assert.Equal("light", reread.Current.Theme);
    }
}

/// <summary>AppPaths reads the process environment, so these tests run on their own.</summary>
[CollectionDefinition(nameof(ProcessEnvironment), DisableParallelization = true)]
public class ProcessEnvironment;

/// <summary>
/// Joining this collection keeps the test from running alongside others while it changes
/// XDG_DATA_HOME for the whole process.
/// </summary>
[Collection(nameof(ProcessEnvironment))]
public class AppPathsTests
{
    [Fact]
    public void The_data_folder_from_before_the_rename_becomes_the_current_one()
    {
        using var folder = new TempFolder();
        // The earlier value is restored in finally, so later tests see the environment unchanged
        // even if an assertion fails.
        var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder.Path);
        try
        {
            Directory.CreateDirectory(folder.File("rolodex"));
            File.WriteAllText(Path.Combine(folder.File("rolodex"), "rolodex.db"), "");

            // The old rolodex folder under the data home is moved to trenchcoat and no longer
            // exists. The database inside keeps its rolodex.db name and is the one LocalRolodex
            // opens.
            AppPaths.AdoptDataDirectoryFromBeforeRename();

            Assert.Equal(folder.File("trenchcoat"), AppPaths.DataDirectory);
            Assert.False(Directory.Exists(folder.File("rolodex")));
            var rolodex = LocalRolodex.Open();
            Assert.Equal(Path.Combine(folder.File("trenchcoat"), "rolodex.db"), rolodex.CurrentDatabasePath);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
        }
    }
}
