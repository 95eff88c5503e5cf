/*
 * Models a planned import: its format, a create, update or skip decision per parsed contact with
 * any existing match and warnings, and unusable inputs, with counts recomputed on each access.
 */
using Trenchcoat.Contracts;

namespace Trenchcoat.Core.Import;

public enum ImportAction { Create, Update, Skip }

public enum ImportFormat { TrenchcoatJson, VCard, GoogleCsv, OutlookCsv }

public sealed record ImportPlanEntry(
    ImportAction Action,
    Contact Contact,
    Contact? Existing,
    string Summary,
    IReadOnlyList<string> Warnings);

public sealed record ImportPlan(
    ImportFormat Format,
    IReadOnlyList<ImportPlanEntry> Entries,
    IReadOnlyList<string> Unusable)
{
    public int CreateCount => Entries.Count(e => e.Action == ImportAction.Create);
    public int UpdateCount => Entries.Count(e => e.Action == ImportAction.Update);
    /// <summary>
    /// Unusable inputs also count as skips, e.g. 3 Skip entries plus 2 unusable give 5.
    /// </summary>
    public int SkipCount => Entries.Count(e => e.Action == ImportAction.Skip) + Unusable.Count;
    public int WriteCount => CreateCount + UpdateCount;
}
