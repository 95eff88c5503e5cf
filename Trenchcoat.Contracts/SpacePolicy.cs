using System.Text.RegularExpressions;

namespace Trenchcoat.Contracts;

/// <summary>
/// The rules a space was created under.
/// </summary>
public sealed record SpacePolicy
{
    public SpaceSharing Sharing { get; init; }

    /// <summary>The only hosts anything acting for this space may contact; empty keeps it offline.</summary>
    public IReadOnlyList<string> AllowedHosts { get; init; } = [];
}

/// <summary>
/// The allowed-hosts text a person types: comma-separated host names such as api.example.com or
/// *.example.com, with no scheme and no path.
/// </summary>
public static partial class AllowedHostList
{
    public static string Format(IEnumerable<string> hosts) => string.Join(", ", hosts);

    /// <summary>
    /// Empty text is no hosts. On failure <paramref name="bad"/> is the first entry that is not a
    /// host name and <paramref name="hosts"/> is empty.
    /// </summary>
    public static bool TryParse(string? text, out IReadOnlyList<string> hosts, out string bad)
    {
        var parsed = new List<string>();
        foreach (var entry in (text ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (!HostName().IsMatch(entry))
            {
                hosts = [];
                bad = entry;
                return false;
            }
            parsed.Add(entry);
        }
        hosts = parsed;
        bad = string.Empty;
        return true;
    }

    // Labels of letters, digits and inner hyphens, joined by dots; an optional leading "*." stands
    // for any subdomain.
    [GeneratedRegex(@"^(\*\.)?([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?)(\.[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?)*$", RegexOptions.IgnoreCase)]
    private static partial Regex HostName();
}
