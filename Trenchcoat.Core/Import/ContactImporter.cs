using Trenchcoat.Contracts;

namespace Trenchcoat.Core.Import;

/// <summary>
/// What an import changed: the number of contacts created and updated.
/// </summary>
public sealed record ImportResult(int Created, int Updated);

/// <summary>
/// Puts a selection of a plan into a store, and nothing outside it.
///
/// <para>Nothing is written until this is called, what is written is the plan's own contacts
/// and no other change, and cancelling simply means this method is never called.</para>
/// </summary>
public static class ContactImporter
{
    /// <summary>
    /// Create and Update entries are written; every other entry is not, and is counted as
    /// neither.
    /// </summary>
    public static async Task<ImportResult> ApplyAsync(
        ImportPlan plan, IContactStore store, CancellationToken ct = default)
    {
        int created = 0, updated = 0;

        // Entries are written one at a time; a failure or cancellation partway leaves earlier
        // entries saved and returns no count.
        foreach (var entry in plan.Entries)
        {
            switch (entry.Action)
            {
                // Create and Update are written the same way; only the tally differs, so the
                // store's save must handle both new and existing contacts.
                case ImportAction.Create:
                    await store.SaveContactAsync(entry.Contact, ct).ConfigureAwait(false);
                    created++;
                    break;
                case ImportAction.Update:
                    await store.SaveContactAsync(entry.Contact, ct).ConfigureAwait(false);
                    updated++;
                    break;
            }
        }

        return new ImportResult(created, updated);
    }
}
