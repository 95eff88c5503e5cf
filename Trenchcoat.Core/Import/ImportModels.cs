using Trenchcoat.Contracts;

namespace Trenchcoat.Core.Import;

/// <summary>One person as read out of a dump, with anything the reader had to fall back on to
/// get there attached for the sheet to surface.</summary>
public sealed record ImportedContact(Contact Contact, IReadOnlyList<string> Warnings)
{
    /// <summary>Which record in the dump this came from, e.g. "vCard #3" or "CSV line 14" — lets
    /// the plan report blame a specific hook without re-parsing anything.</summary>
    public string Source { get; init; } = string.Empty;
}

public sealed record ImportParseResult(
    ImportFormat Format,
    IReadOnlyList<ImportedContact> Contacts,
    /// <summary>Records the reader skipped outright (a vCard with no name at all, say) — the
    /// sheet reports these rather than importing something blank with no clue why.</summary>
    IReadOnlyList<string> Skipped);

public sealed class ImportFormatException : Exception
{
    public ImportFormatException(string message) : base(message) { }
}

public static class ImportFormatExtensions
{
    /// <summary>
    /// Unlisted enum values fall back to their lower-cased name.
    /// </summary>
    public static string Label(this ImportFormat format) => format switch
    {
        ImportFormat.TrenchcoatJson => "trenchcoat json",
        ImportFormat.VCard => "vcard",
        ImportFormat.GoogleCsv => "google csv",
        ImportFormat.OutlookCsv => "outlook csv",
        _ => format.ToString().ToLowerInvariant(),
    };
}
