using Trenchcoat.Core;
using Trenchcoat.Core.Spaces;

namespace Trenchcoat.Data;

/// <summary>
/// Your rolodex on this device: the space registry over the data folder, one SQLite database per
/// space, and a store that always reads the current space's database.
/// </summary>
public sealed class LocalRolodex
{
    private readonly SpaceRegistry _registry;

    private LocalRolodex(SpaceRegistry registry)
    {
        _registry = registry;
        var stores = new SpaceStores(registry, path => new SqliteContactStore(path));
        Store = new SwitchingContactStore(() => stores.Current);
    }

    /// <summary>
    /// Opens the rolodex in <paramref name="dataDirectory"/>, by default the app's data folder. A
    /// registry that cannot be read throws its own message, which stops start-up.
    /// </summary>
    public static LocalRolodex Open(string? dataDirectory = null)
    {
        dataDirectory ??= AppPaths.DataDirectory;
        var registry = new SpaceRegistry(AppPaths.SpaceRegistryFileIn(dataDirectory), dataDirectory);
        registry.Load();
        return new LocalRolodex(registry);
    }

    public IContactStore Store { get; }

    public ISpaceDirectory Spaces => _registry;

    public string CurrentDatabasePath => _registry.DatabasePath(_registry.Current.Id);
}
