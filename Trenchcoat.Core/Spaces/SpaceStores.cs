using Trenchcoat.Contracts;

namespace Trenchcoat.Core.Spaces;

/// <summary>
/// One <see cref="IContactStore"/> per space, each over its own database.
///
/// <para>Stores are created the first time a space is asked for, and kept: switching back to a
/// space must not re-open it. Every store lives as long as this object does.</para>
///
/// <para>The factory decides what a store is, so this core class never has to know how one is
/// built.</para>
/// </summary>
public sealed class SpaceStores
{
    private readonly SpaceRegistry _registry;
    private readonly Func<string, IContactStore> _open;
    /// <summary>
    /// One table serves both spaces and connection caches; the keys never clash because both are
    /// fresh Guids.
    /// </summary>
    private readonly Dictionary<Guid, IContactStore> _stores = [];
    private readonly object _gate = new();

    public SpaceStores(SpaceRegistry registry, Func<string, IContactStore> open)
    {
        _registry = registry;
        _open = open;
    }

    /// <summary>The store for a space, created on first use.</summary>
    public IContactStore For(Guid spaceId)
    {
        // Held across the open so two threads asking for the same unopened space never open its
        // database twice.
        lock (_gate)
        {
            if (!_stores.TryGetValue(spaceId, out var store))
            {
                // Throws for an unknown space before anything is cached, so no entry exists for a
                // failed lookup.
                store = _open(_registry.DatabasePath(spaceId));
                _stores[spaceId] = store;
            }
            return store;
        }
    }

    /// <summary>The store for whatever space is current, resolved at the time of the call.</summary>
    public IContactStore Current => For(_registry.Current.Id);

    /// <summary>
    /// The store for a connection's local cache: a space database like any other, keyed by
    /// the connection's own id rather than the space's, and kept in the same memo so that a
    /// connection holds one open handle on its cache rather than opening it afresh every
    /// time — connection ids are unique across spaces, so the two may safely share the table.
    /// </summary>
    public IContactStore ForConnection(Guid spaceId, Guid connectionId)
    {
        lock (_gate)
        {
            // Resolved before the cache check, so an id no longer recorded in this space throws
            // even when its store is already open.
            var path = _registry.ConnectionDatabasePath(spaceId, connectionId);
            if (!_stores.TryGetValue(connectionId, out var store))
            {
                store = _open(path);
                _stores[connectionId] = store;
            }
            return store;
        }
    }
}

/// <summary>
/// A contact store whose database is whichever the current space names <i>now</i>, asked at
/// the time of each call rather than fixed when something is wired up.
///
/// <para>Services that take an <see cref="IContactStore"/> once, in their constructor, and hold
/// it would quietly read the wrong database the moment the user switched if they were handed
/// the space in force at start-up. Handing them this instead means "current" is decided in
/// one place.</para>
/// </summary>
public sealed class SwitchingContactStore(Func<IContactStore> current) : IContactStore
{
    public Task<IReadOnlyList<Contact>> GetContactsAsync(CancellationToken ct = default)
        => current().GetContactsAsync(ct);

    public Task<Contact?> GetContactAsync(Guid id, CancellationToken ct = default)
        => current().GetContactAsync(id, ct);

    public Task SaveContactAsync(Contact contact, CancellationToken ct = default)
        => current().SaveContactAsync(contact, ct);

    public Task DeleteContactAsync(Guid id, CancellationToken ct = default)
        => current().DeleteContactAsync(id, ct);

    public Task<IReadOnlyList<Tag>> GetTagsAsync(CancellationToken ct = default)
        => current().GetTagsAsync(ct);

    public Task SaveTagAsync(Tag tag, CancellationToken ct = default)
        => current().SaveTagAsync(tag, ct);

    public Task DeleteTagAsync(Guid id, CancellationToken ct = default)
        => current().DeleteTagAsync(id, ct);

    public Task<IReadOnlyList<ChatThread>> GetThreadsAsync(CancellationToken ct = default)
        => current().GetThreadsAsync(ct);

    public Task SaveThreadAsync(ChatThread thread, CancellationToken ct = default)
        => current().SaveThreadAsync(thread, ct);

    public Task DeleteThreadAsync(Guid id, CancellationToken ct = default)
        => current().DeleteThreadAsync(id, ct);
}
