/*
 * Exercises SpaceRegistry and the per-space storage around it: the registry file it loads and
 * saves, the database path it gives each space, its rules on names and connections, its change
 * events, and the parsing of allowed-host lists. A registry is built on a temp folder and loaded.
 * Loading a second registry on the same folder acts as a later launch that reads back what the
 * first one saved.
 */
using Trenchcoat.Contracts;
using Trenchcoat.Core.Spaces;
using Trenchcoat.Data;

namespace Trenchcoat.Tests;

public class SpaceTests
{
    private static SpaceRegistry Loaded(TempFolder folder)
    {
        // The registry file lives inside the folder, which is also the base for database paths.
        // Load is called here before any space is read.
        var registry = new SpaceRegistry(AppPaths.SpaceRegistryFileIn(folder.Path), folder.Path);
        registry.Load();
        return registry;
    }

    [Fact]
    public void First_launch_makes_one_personal_space_that_later_launches_read_back()
    {
        using var folder = new TempFolder();
        var registry = Loaded(folder);

        var first = Assert.Single(registry.Spaces);
        Assert.Equal("Personal", first.Name);
        Assert.Equal(SpaceSharing.DeviceOnly, first.Policy.Sharing);
        // The first space's database sits directly in the data folder as trenchcoat.db, while
        // spaces added later get paths of their own.
        Assert.Equal(folder.File("trenchcoat.db"), registry.DatabasePath(first.Id));

        var work = registry.Add("Work", new SpacePolicy { Sharing = SpaceSharing.Shared, AllowedHosts = ["api.example.com"] });
        registry.SetCurrent(work.Id);

        var reloaded = Loaded(folder);
        Assert.Equal(["Personal", "Work"], reloaded.Spaces.Select(s => s.Name));
        Assert.Equal(work.Id, reloaded.Current.Id);
        Assert.Equal(["api.example.com"], reloaded.Current.Policy.AllowedHosts);
        Assert.Equal(registry.DatabasePath(work.Id), reloaded.DatabasePath(work.Id));
    }

    [Fact]
    public void First_launch_keeps_a_database_under_its_name_from_before_the_rename()
    {
        using var folder = new TempFolder();
        // An empty rolodex.db present before the first load is kept as the personal space's
        // database instead of a new trenchcoat.db.
        File.WriteAllText(folder.File("rolodex.db"), "");
        var registry = Loaded(folder);
        Assert.Equal(folder.File("rolodex.db"), registry.DatabasePath(registry.Current.Id));
    }

    /// <summary>
    /// Each of these inputs makes Load throw InvalidDataException: text that is not JSON, a
    /// registry listing no spaces, and a space whose database file climbs out of the data folder
    /// with "../".
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("""{"currentId":"00000000-0000-0000-0000-000000000000","spaces":[]}""")]
    [InlineData("""{"spaces":[{"space":{"id":"8c7a4f0e-0000-0000-0000-000000000001","name":"x","policy":{}},"databaseFile":"../elsewhere.db"}]}""")]
    public void A_registry_that_cannot_be_read_stops_loading(string text)
    {
        using var folder = new TempFolder();
        File.WriteAllText(AppPaths.SpaceRegistryFileIn(folder.Path), text);
        var registry = new SpaceRegistry(AppPaths.SpaceRegistryFileIn(folder.Path), folder.Path);
        Assert.Throws<InvalidDataException>(registry.Load);
    }

    [Fact]
    public void Spaces_are_named_once_renamed_and_switched_with_events()
    {
        using var folder = new TempFolder();
        var registry = Loaded(folder);
        var personal = registry.Current;
        var events = new List<string>();
        registry.ListChanged += () => events.Add("list");
        registry.CurrentChanged += s => events.Add("current " + s.Name);

        // Names are trimmed and compared ignoring case, both when adding and when renaming, and
        // blank names are refused. Failed calls raise no events. The log holds one list event for
        // the add, one for the rename, and a single current event because selecting the
        // already-current space again raises nothing, nor does the unknown id that throws.
        var work = registry.Add("  Work ", new SpacePolicy());
        Assert.Equal("Work", work.Name);
        Assert.Throws<InvalidOperationException>(() => registry.Add("personal", new SpacePolicy()));
        Assert.Throws<InvalidOperationException>(() => registry.Add(" ", new SpacePolicy()));
        Assert.Throws<InvalidOperationException>(() => registry.Update(work with { Name = "PERSONAL" }));

        registry.Update(work with { Name = "Clients" });
        registry.SetCurrent(work.Id);
        registry.SetCurrent(work.Id);
        Assert.Throws<InvalidOperationException>(() => registry.SetCurrent(Guid.NewGuid()));

        Assert.Equal(["list", "list", "current Clients"], events);
        // The rename is saved to the file, and the personal space keeps first place and its id.
        Assert.Equal(["Personal", "Clients"], Loaded(folder).Spaces.Select(s => s.Name));
        Assert.Equal(personal.Id, registry.Spaces[0].Id);
    }

    [Fact]
    public void Connections_belong_to_their_space_and_one_service_and_name_is_recorded_once()
    {
        using var folder = new TempFolder();
        var registry = Loaded(folder);
        var space = registry.Current.Id;
        var other = registry.Add("Work", new SpacePolicy()).Id;

        // The service name is matched to a known spelling, the name is trimmed, and a new
        // connection defaults to local-only. The same service and name are refused again in one
        // space regardless of case, but allowed in another space.
        var google = registry.AddConnection(space, " google ", " me@example.com ");
        Assert.Equal(("Google", "me@example.com", ConnectionStorage.LocalOnly), (google.Service, google.Name, google.Storage));
        Assert.Throws<InvalidOperationException>(() => registry.AddConnection(space, "GOOGLE", "ME@example.com"));
        Assert.Throws<InvalidOperationException>(() => registry.AddConnection(space, "fax", "x"));
        Assert.Throws<InvalidOperationException>(() => registry.AddConnection(space, "Google", ""));
        registry.AddConnection(other, "Google", "me@example.com");

        // The storage change survives a reload, and each space sees only its own connection. A
        // connection also gets a database path apart from its space's.
        registry.UpdateConnection(space, google with { Storage = ConnectionStorage.WithSpace });
        var reloaded = Loaded(folder);
        Assert.Equal(ConnectionStorage.WithSpace, Assert.Single(reloaded.Connections(space)).Storage);
        Assert.Single(reloaded.Connections(other));
        Assert.NotEqual(registry.ConnectionDatabasePath(space, google.Id), registry.DatabasePath(space));
    }

    [Fact]
    public async Task Each_space_has_its_own_database()
    {
        using var folder = new TempFolder();
        // Store follows the current space. After switching to Work, it reads an empty database
        // under spaces/<id without dashes>/trenchcoat.db, and switching back finds Ada again.
        var rolodex = LocalRolodex.Open(folder.Path);
        var personal = rolodex.Spaces.Current;
        await rolodex.Store.SaveContactAsync(new Contact { Id = Guid.NewGuid(), FirstName = "Ada" }, TestContext.Current.CancellationToken);

        var work = rolodex.Spaces.Add("Work", new SpacePolicy());
        rolodex.Spaces.SetCurrent(work.Id);
        Assert.Empty(await rolodex.Store.GetContactsAsync(TestContext.Current.CancellationToken));
        await rolodex.Store.SaveContactAsync(new Contact { Id = Guid.NewGuid(), FirstName = "Grace" }, TestContext.Current.CancellationToken);
        Assert.EndsWith(Path.Combine("spaces", work.Id.ToString("N"), "trenchcoat.db"), rolodex.CurrentDatabasePath);

        rolodex.Spaces.SetCurrent(personal.Id);
        Assert.Equal("Ada", Assert.Single(await rolodex.Store.GetContactsAsync(TestContext.Current.CancellationToken)).FirstName);
    }

    [Fact]
    public void Allowed_hosts_are_host_names_separated_by_commas()
    {
        // Entries are trimmed, empty ones from doubled or trailing commas are dropped, and a
        // leading "*." wildcard is accepted. Format joins the entries back with a comma and a
        // space. An empty string parses to an empty list.
        Assert.True(AllowedHostList.TryParse(" api.example.com, *.example.org ,,", out var hosts, out _));
        Assert.Equal(["api.example.com", "*.example.org"], hosts);
        Assert.Equal("api.example.com, *.example.org", AllowedHostList.Format(hosts));
        Assert.True(AllowedHostList.TryParse("", out hosts, out _));
        Assert.Empty(hosts);

        // The first entry that is not a bare host name is reported and the out list is left empty,
        // even though ok.example.com was valid. A label that starts or ends with a hyphen is also
        // refused.
        Assert.False(AllowedHostList.TryParse("ok.example.com, https://bad.example.com/x", out hosts, out var bad));
        Assert.Equal("https://bad.example.com/x", bad);
        Assert.Empty(hosts);
        Assert.False(AllowedHostList.TryParse("-bad-.example.com", out _, out _));
    }
}
