namespace Trenchcoat.Contracts;

/// <summary>
/// A named account on an outside service, recorded inside one space.
/// </summary>
public sealed record Connection
{
    public required Guid Id { get; init; }

    public string Service { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public ConnectionStorage Storage { get; init; }
}

/// <summary>
/// The services a connection can be made to, in the order the new-connection picker offers them.
/// </summary>
public static class ConnectionServices
{
    public static IReadOnlyList<string> Known { get; } = ["Google", "Microsoft", "iCloud", "CardDAV"];

    /// <summary>
    /// The canonical spelling of a known service, so two spellings of one service are one
    /// service; empty means none.
    /// </summary>
    public static string Normalize(string? service)
        => Known.FirstOrDefault(k => k.Equals(service?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
}
