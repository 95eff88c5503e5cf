using Trenchcoat.Contracts;

namespace Trenchcoat.Core.Spaces;

/// <summary>The registry file: which space is current, and every space with its database.</summary>
internal sealed class SpaceRegistryFile
{
    public Guid CurrentId { get; set; }

    public List<SpaceEntry> Spaces { get; set; } = [];
}

/// <summary>A space and the file, relative to the data directory, that holds its contacts.</summary>
internal sealed class SpaceEntry
{
    public Space Space { get; set; } = null!;

    public string DatabaseFile { get; set; } = string.Empty;

    public List<ConnectionEntry> Connections { get; set; } = [];
}

/// <summary>A connection and the file, relative to the data directory, that holds its cache.</summary>
internal sealed class ConnectionEntry
{
    public Connection Connection { get; set; } = null!;

    public string DatabaseFile { get; set; } = string.Empty;
}
