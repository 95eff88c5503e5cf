/*
 * Declares a directory of Spaces with exactly one current Space, events for switching and list
 * changes, and per-Space connections addressed by the Space's id.
 */
using Trenchcoat.Contracts;

namespace Trenchcoat.Core.Spaces;

/// <summary>
/// The shell's source of truth for Spaces and their connections.
/// </summary>
public interface ISpaceDirectory
{
    IReadOnlyList<Space> Spaces { get; }
    Space Current { get; }

    event Action<Space>? CurrentChanged;
    event Action? ListChanged;

    void SetCurrent(Guid id);
    Space Add(string name, SpacePolicy policy);
    void Update(Space space);

    IReadOnlyList<Connection> Connections(Guid spaceId);
    Connection AddConnection(Guid spaceId, string service, string name, ConnectionStorage storage);
    void UpdateConnection(Guid spaceId, Connection connection);
}
