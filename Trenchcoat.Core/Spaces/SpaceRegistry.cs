using System.Text.Json;
using Trenchcoat.Contracts;

namespace Trenchcoat.Core.Spaces;

/// <summary>
/// The set of spaces and which one is current, read from and written to a small file in the
/// app's private directory.
///
/// The file is the irreplaceable part of this: which databases are this installation's spaces,
/// and what policy each of them was created under. It lives beside them rather than inside any
/// one of them, so a fresh install can be told about spaces that already exist — which is what
/// "all existing data is sacred" requires once there are more than one.
///
/// <para><b>If it cannot be read, the caller must not be allowed to proceed.</b> Treating a
/// corrupt file as "one plain space" would open the original database under default rules,
/// and an encrypted space would be readable with no key at all. So <see cref="Load"/> throws,
/// and the app shows that instead of running.</para>
///
/// <para>"No file" is not that case: on first launch there is no registry, and one space named
/// <c>Personal</c> over the original database is exactly right. The distinction matters — one
/// is a normal first run, the other a fault that would silently bypass the whole model.</para>
/// </summary>
public sealed class SpaceRegistry : ISpaceDirectory
{
    /// <summary>
    /// Existing spaces never move: a first space created by Load may keep this name, and every
    /// added space or connection reuses it under its own folder.
    /// </summary>
    public const string OriginalDatabaseFile = "trenchcoat.db";
    public const string FirstSpaceName = "Personal";

    private readonly string _registryFilePath;
    private readonly string _dataDirectory;
    private readonly object _gate = new();
    /// <summary>
    /// Empty until Load runs; Entry uses that emptiness to tell "not loaded" apart from an unknown
    /// id.
    /// </summary>
    private List<SpaceEntry> _entries = [];
    private Guid _currentId;

    public SpaceRegistry(string registryFilePath, string dataDirectory)
    {
        _registryFilePath = registryFilePath;
        _dataDirectory = dataDirectory;
    }

    // -- ISpaceDirectory -----------------------------------------------------

    public event Action<Space>? CurrentChanged;
    public event Action? ListChanged;

    Space ISpaceDirectory.Current => Current;

    /// <summary>
    /// A copy taken under the lock, so callers can enumerate it while another thread adds a space.
    /// </summary>
    public IReadOnlyList<Space> Spaces { get { lock (_gate) { return [.. _entries.Select(e => e.Space)]; } } }
    /// <summary>
    /// Throws before Load, since no entry exists yet for the empty id.
    /// </summary>
    public Space Current { get { lock (_gate) { return Entry(_currentId).Space; } } }

    public Space? Find(Guid id)
    {
        lock (_gate) { return _entries.FirstOrDefault(e => e.Space.Id == id)?.Space; }
    }

    /// <summary>
    /// Read the registry. Must be called once at start-up, before anything opens a store.
    /// </summary>
    public void Load()
    {
        lock (_gate)
        {
            if (!File.Exists(_registryFilePath))
            {
                // First launch: there is nothing to contradict a single plain space over the
                // original single database, which is this application's existing data.
                //
                // An installation from before the rename may still hold that database under one
                // of the earlier names; when the original name is not there, those are looked
                // for before settling on it, so that existing data does not look empty.
                var first = new Space { Id = Guid.NewGuid(), Name = FirstSpaceName };
                var databaseFile = OriginalDatabaseFile;
                // Only checked when the original name is absent, so an installation holding both
                // keeps the original; with none found, the original name is still recorded for the
                // store to create.
                if (!File.Exists(Path.Combine(_dataDirectory, OriginalDatabaseFile)))
                    databaseFile = NamesBeforeRename.All.Select(a => a.DatabaseFile)
                                                .FirstOrDefault(c => File.Exists(Path.Combine(_dataDirectory, c)))
                            ?? OriginalDatabaseFile;

                _entries = [new SpaceEntry { Space = first, DatabaseFile = databaseFile }];
                _currentId = first.Id;
                // Written at once, so the next launch reads this file and never repeats the search
                // above.
                Save();
                return;
            }

            SpaceRegistryFile? file;
            try
            {
                file = JsonSerializer.Deserialize<SpaceRegistryFile>(
                    File.ReadAllText(_registryFilePath), SpaceRegistryJsonContext.Default.SpaceRegistryFile);
            }
            catch (JsonException ex)
            {
                // Only JSON errors are wrapped; an I/O failure while reading propagates as it is,
                // which still stops start-up.
                throw Unreadable(ex);
            }

            // One bad entry rejects the whole file rather than dropping that space, so no space
            // silently disappears from the list.
            if (file is null || file.Spaces.Count == 0 || file.Spaces.Any(e => !IsUsable(e)))
                throw Unreadable(null);

            _entries = file.Spaces;
            // A current id that names no space falls back to the first entry instead of failing,
            // since every space in the list has already passed its checks.
            _currentId = _entries.Any(e => e.Space.Id == file.CurrentId) ? file.CurrentId : _entries[0].Space.Id;
        }
    }

    /// <summary>
    /// Add a space with a name and policy of its own. The caller creates its store afterwards.
    /// </summary>
    public Space Add(string name, SpacePolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);

        var added = AddEntry(name, policy);
        // Raised outside the lock so handlers may call back into this registry without
        // deadlocking.
        ListChanged?.Invoke();
        return added;
    }

    private Space AddEntry(string name, SpacePolicy policy)
    {
        lock (_gate)
        {
            // The name check and the add happen under one lock, so two callers cannot both add the
            // same name.
            var space = new Space { Id = Guid.NewGuid(), Name = ValidName(name, except: null), Policy = policy };
            _entries.Add(new SpaceEntry
            {
                Space = space,
                DatabaseFile = Path.Combine("spaces", space.Id.ToString("N"), OriginalDatabaseFile),
            });
            Save();
            return space;
        }
    }

    public void Update(Space space)
    {
        ArgumentNullException.ThrowIfNull(space);

        lock (_gate)
        {
            var entry = Entry(space.Id);

            // The database file is the identity of what is stored and stays as it was; the
            // space itself is replaced, with its name checked like a new one.
            entry.Space = space with
            {
                Name = ValidName(space.Name, except: space.Id),
            };
            Save();
        }
        ListChanged?.Invoke();
    }

    public void SetCurrent(Guid id)
    {
        Space changed;
        lock (_gate)
        {
            // Looked up before the equality check, so an unknown id throws even when it matches
            // nothing current.
            changed = Entry(id).Space;
            // Setting the space already current neither saves nor raises CurrentChanged.
            if (_currentId == id) return;
            _currentId = id;
            Save();
        }
        // Passes the space as it was read under the lock, raised after the lock is released.
        CurrentChanged?.Invoke(changed);
    }

    /// <summary>
    /// The path of the given space's database. Exposed so the app can open a store without
    /// also knowing where the data directory is, and so this arrangement lives in exactly one
    /// place.
    /// </summary>
    public string DatabasePath(Guid id)
    {
        lock (_gate) { return Path.Combine(_dataDirectory, Entry(id).DatabaseFile); }
    }

    // -- network connections -------------------------------------------------

    /// <summary>
    /// The connections recorded for a space. A space with none is an ordinary, wholly local
    /// space, and that is what every space is until the owner adds one.
    /// </summary>
    public IReadOnlyList<Connection> Connections(Guid spaceId)
    {
        lock (_gate) { return [.. Entry(spaceId).Connections.Select(c => c.Connection)]; }
    }

    public Connection? FindConnection(Guid spaceId, Guid connectionId)
    {
        lock (_gate)
        {
            var entry = _entries.FirstOrDefault(e => e.Space.Id == spaceId);
            return entry?.Connections.FirstOrDefault(c => c.Connection.Id == connectionId)?.Connection;
        }
    }

    /// <summary>
    /// Record a connection to a service inside a space, named by the owner.
    ///
    /// <para>The storage default is <see cref="ConnectionStorage.LocalOnly"/>; this method
    /// records whatever storage it is given.</para>
    /// </summary>
    public Connection AddConnection(Guid spaceId, string service, string name,
                                    ConnectionStorage storage = ConnectionStorage.LocalOnly)
    {
        Connection added;
        lock (_gate)
        {
            var entry = Entry(spaceId);
            var connection = Valid(entry, new Connection
            {
                Id = Guid.NewGuid(),
                Service = service,
                Name = name,
                Storage = storage,
            });
            entry.Connections.Add(new ConnectionEntry
            {
                Connection = connection,
                DatabaseFile = Path.Combine("connections", connection.Id.ToString("N"), OriginalDatabaseFile),
            });
            Save();
            added = connection;
        }
        ListChanged?.Invoke();
        return added;
    }

    public void UpdateConnection(Guid spaceId, Connection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        lock (_gate)
        {
            var space = Entry(spaceId);
            var entry = ConnectionEntry(space, connection.Id);

            // Replaces the whole connection record but keeps the entry, so its cache file path
            // stays fixed like a space's database file.
            entry.Connection = Valid(space, connection);
            Save();
        }
        ListChanged?.Invoke();
    }

    /// <summary>
    /// The path of the database that holds a connection's cache.
    /// </summary>
    public string ConnectionDatabasePath(Guid spaceId, Guid connectionId)
    {
        lock (_gate) { return Path.Combine(_dataDirectory, ConnectionEntry(Entry(spaceId), connectionId).DatabaseFile); }
    }

    private static ConnectionEntry ConnectionEntry(SpaceEntry entry, Guid connectionId)
        => entry.Connections.FirstOrDefault(c => c.Connection.Id == connectionId)
           ?? throw new InvalidOperationException($"The space \"{entry.Space.Name}\" has no connection with id {connectionId}.");

    /// <summary>
    /// The checks a connection must pass before it is written down, applied wherever one is
    /// added or changed.
    /// </summary>
    private static Connection Valid(SpaceEntry entry, Connection connection)
    {
        // Duplicates are compared on the normalized service, so two spellings of one service count
        // as the same.
        var service = ConnectionServices.Normalize(connection.Service);
        var name = (connection.Name ?? string.Empty).Trim();
        if (service.Length == 0) throw new InvalidOperationException("A connection needs a service.");
        if (name.Length == 0) throw new InvalidOperationException("A connection needs a name.");

        // Within one space a connection has to be findable by what it is as well as how it is
        // called: a picker that offered "my Google account" twice would not be a fact about
        // the owner, it would be a mistake. Two spaces may each have one, though — they are
        // separate basements.
        if (entry.Connections.Any(c => c.Connection.Id != connection.Id
                                       && c.Connection.Service == service
                                       && c.Connection.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"This space already has a {service} connection named \"{name}\".");

        return connection with { Service = service, Name = name };
    }

    private SpaceEntry Entry(Guid id)
    {
        var entry = _entries.FirstOrDefault(e => e.Space.Id == id);
        if (entry is null) throw new InvalidOperationException(_entries.Count == 0
            ? "The space registry has not been loaded."
            : $"There is no space with id {id}.");
        return entry;
    }

    private string ValidName(string name, Guid? except)
    {
        var trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0) throw new InvalidOperationException("A space needs a name.");

        // Case-insensitive: "Personal" and "personal" are one name. Passing the space's own id as
        // except lets a rename keep the same name or change only its case.
        if (_entries.Any(e => e.Space.Id != except && e.Space.Name.Equals(trimmed, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"A space named \"{trimmed}\" already exists.");
        return trimmed;
    }

    /// <summary>
    /// A space must carry a policy — that is the whole point of recording it here — and its
    /// database file must name a file *inside* this device's data directory: a space that
    /// could point the app at some other file would reach outside the boundary the data
    /// directory represents.
    /// </summary>
    private static bool IsUsable(SpaceEntry entry)
    {
        // Guid.Empty is refused because every lookup goes by id, and an empty one would collide
        // with the unloaded state.
        if (entry?.Space is null || entry.Space.Policy is null || entry.Space.Id == Guid.Empty) return false;
        if (!StaysInside(entry.DatabaseFile)) return false;

        // A space may carry an empty list of connections, and that is every space until one is
        // made. What must hold of each one that is present is the same: a real id, and a cache
        // that lives under the device's directory like any other database.
        return entry.Connections is not null
            && entry.Connections.All(c => c?.Connection is not null && c.Connection.Id != Guid.Empty && StaysInside(c.DatabaseFile));
    }

    private static bool StaysInside(string? file)
    {
        if (string.IsNullOrWhiteSpace(file)) return false;
        if (Path.IsPathRooted(file)) return false;
        // Splitting on both separators catches "../x" and "..\x" alike on any platform; a rooted
        // path is refused above.
        return !file.Split('/', '\\').Contains("..");
    }

    private InvalidDataException Unreadable(Exception? inner)
        => new($"The space registry at {_registryFilePath} cannot be read. Trenchcoat will not start with guessed rules, because that file says which spaces must stay on this device. Restore it from a backup, or move it aside to start again with a single space over the original database.", inner);

    private void Save()
    {
        var directory = Path.GetDirectoryName(_registryFilePath);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        var file = new SpaceRegistryFile { CurrentId = _currentId, Spaces = _entries };
        // Writes a temporary file and then moves it over the real one, so a crash mid-write leaves
        // the previous registry intact rather than a truncated one that Load would refuse.
        var tmp = _registryFilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(file, SpaceRegistryJsonContext.Default.SpaceRegistryFile));
        File.Move(tmp, _registryFilePath, overwrite: true);
    }
}
