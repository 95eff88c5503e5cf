using System.Text.Json.Serialization;

namespace Trenchcoat.Contracts;

/// <summary>
/// A conversation a contact takes part in, on one chat service.
/// </summary>
public sealed record ChatThread
{
    public required Guid Id { get; init; }

    public string Service { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    /// <summary>What lists, chips and the search show for a thread, e.g. "Signal · family".</summary>
    [JsonIgnore]
    public string Label => $"{Service} · {Name}";
}

/// <summary>
/// The closed set of chat services a thread may live on.
/// </summary>
public static class ChatServices
{
    public static IReadOnlyList<string> Known { get; } =
        ["Signal", "WhatsApp", "Telegram", "iMessage", "SMS", "Slack", "Discord", "Matrix"];

    public static string Default => Known[0];

    /// <summary>
    /// The canonical spelling of a known service, matched ignoring case and surrounding blanks;
    /// empty for anything outside the set.
    /// </summary>
    public static string Normalize(string? service)
        => Known.FirstOrDefault(k => k.Equals(service?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
}
