using Trenchcoat.Contracts;

namespace Trenchcoat.Core.Import;

/// <summary>The dump shape a file was read as. Trenchcoat's own JSON is the round trip for
/// anything the format already carries; the others cover another app's export — vCard, or a
/// CSV dump from Google / Outlook, which name and order their columns differently.</summary>
public enum ImportFormat
{
    /// <summary>Trenchcoat's own JSON shape.</summary>
    TrenchcoatJson,
    VCard,
    GoogleCsv,
    OutlookCsv,
}

/// <summary>What an incoming hook means for one contact before anything is written — the
/// pre-apply summary the import sheet shows.</summary>
public enum ImportAction
{
    /// <summary>Stored as a new hook.</summary>
    Create,
    /// <summary>An existing hook, widened: its own values win everywhere, blanks take the
    /// import's, and email/tag/thread sets union up.</summary>
    Update,
    /// <summary>An existing hook the import adds nothing to.</summary>
    Skip,
}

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

public sealed record ImportPlanEntry(
    ImportAction Action,
    /// <summary>The hook as it would exist after this entry is applied: the new hook for a
    /// create, the merged hook for an update, the unchanged hook for a skip.</summary>
    Contact Contact,
    /// <summary>The existing hook an update would widen or a skip left alone; null for a
    /// create.</summary>
    Contact? Match,
    /// <summary>Human-readable reason for the pre-apply summary: "new contact", or "fills notes,
    /// 1 email" for an update.</summary>
    string Detail,
    IReadOnlyList<string> Warnings);

public sealed record ImportPlan(
    ImportFormat Format,
    IReadOnlyList<ImportPlanEntry> Entries,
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
