using Trenchcoat.Contracts;

namespace Trenchcoat.Core.Import;

/// <summary>Decides what to do with each parsed contact: a contact that lines up with an existing
/// one — same id, or a shared email address — is merged into it rather than duplicated; one with
/// no hook in the library becomes a creation. Tag and thread ids are kept only where this store
/// has a counterpart — references that don't lead anywhere are dropped rather than left
/// dangling. Pure planning: no I/O, and no time reads beyond the <c>now</c> handed in.</summary>
public static class ContactImportPlanner
{
    public static ImportPlan Plan(
        ImportParseResult parsed,
        IReadOnlyList<Contact> existing,
        IReadOnlyList<Tag> knownTags,
        IReadOnlyList<ChatThread> knownThreads,
        DateTimeOffset now)
    {
        // This store's view of the tag/thread identities the incoming replica references.
        var tagIds = knownTags.Select(t => t.Id).ToHashSet();
        var threadIds = knownThreads.Select(t => t.Id).ToHashSet();

        // Same-id or shared-address records in the file are collapsed first, so two rows for one
        // person become one entry instead of a create followed by an update against it.
        var folded = FoldDuplicates(parsed.Contacts);
        var entries = new List<ImportPlanEntry>(folded.Count);
        // Everything already planned — updates and creations alike — so a later contact matches
        // against the planned version rather than the stored one.
        var pending = new Dictionary<Guid, Contact>();

        foreach (var record in folded)
        {
            // Tag and thread ids with no counterpart in this store are filtered out before
            // matching, so a merge only ever unions ids that resolve here.
            var contact = record.Contact with
            {
                TagIds = record.Contact.TagIds.Where(tagIds.Contains).ToList(),
                ThreadIds = record.Contact.ThreadIds.Where(threadIds.Contains).ToList(),
            };

            if (FindMatch(contact, existing, pending) is { } match)
            {
                // Merge: the existing fields win, blanks take the import's values, and the merged
                // record is stamped with <c>now</c>. A merge that changes nothing is noted as a
                // skip, not rewritten.
                var (merged, fills) = Merge(match, contact, now);
                // A contact this plan already holds an entry for (a creation, an update or a skip)
                // keeps that one entry, which takes the merge; a skip that now fills something
                // becomes an update, its summary counted against the stored contact.
                var prior = entries.FindIndex(e => e.Contact.Id == match.Id);
                if (prior >= 0)
                {
                    var stored = entries[prior].Existing;
                    pending[merged.Id] = merged;
                    entries[prior] = entries[prior] with
                    {
                        Action = stored is null ? ImportAction.Create : fills.Count > 0 ? ImportAction.Update : entries[prior].Action,
                        Contact = merged,
                        Summary = stored is null || fills.Count == 0 ? entries[prior].Summary : "fills " + string.Join(", ", Merge(stored, merged, now).fills),
                        Warnings = entries[prior].Warnings.Concat(record.Warnings).Append($"folded with {record.Source} (same address).").Distinct().ToList(),
                    };
                }
                // No fills means the match is returned unchanged and UpdatedAt is not bumped; only
                // an update is recorded in pending.
                else if (fills.Count == 0)
                    entries.Add(new ImportPlanEntry(ImportAction.Skip, match, match, "already up to date", record.Warnings));
                else
                {
                    // Keyed by id, so a later record matching the same contact replaces this
                    // planned version rather than adding a second one.
                    pending[merged.Id] = merged;
                    entries.Add(new ImportPlanEntry(ImportAction.Update, merged, match, "fills " + string.Join(", ", fills), record.Warnings));
                }
            }
            else
            {
                // A genuinely new hook. If its id is already taken, mint a fresh one: the id is
                // this store's to assign.
                var assignedId = existing.Any(c => c.Id == contact.Id) ? Guid.NewGuid() : contact.Id;
                // Both timestamps are set to now for a creation, whatever the import carried.
                var created = contact with { Id = assignedId, CreatedAt = now, UpdatedAt = now };
                // Recorded so a later record sharing this id or an address merges into the
                // creation instead of creating a duplicate.
                pending[created.Id] = created;
                entries.Add(new ImportPlanEntry(ImportAction.Create, created, null, "new contact", record.Warnings));
            }
        }

        return new ImportPlan(parsed.Format, entries, parsed.Skipped);
    }

    /// <summary>Finds the contact an incoming one lines up with: by its own id, or by a shared
    /// email address.</summary>
    private static Contact? FindMatch(
        Contact incoming, IReadOnlyList<Contact> existing, Dictionary<Guid, Contact> pending)
    {
        // Matched against the pending version, not the stored one: a second record builds on the
        // change already planned for a hook.
        if (pending.TryGetValue(incoming.Id, out var samePlanned))
            return samePlanned;
        // A stored contact may already have a planned update; that planned version is returned so
        // earlier fills are not lost.
        if (existing.FirstOrDefault(c => c.Id == incoming.Id) is { } byId)
            return pending.TryGetValue(byId.Id, out var plannedById) ? plannedById : byId;

        var addresses = incoming.Emails.Select(e => e.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With no addresses there is nothing left to match on, so an id miss means a new contact.
        if (addresses.Count == 0)
            return null;

        // Planned contacts are searched before stored ones, so a creation earlier in this import
        // can absorb a later record.
        if (pending.Values.FirstOrDefault(c => c.Emails.Any(e => addresses.Contains(e.Address))) is { } plannedMatch)
            return plannedMatch;

        if (existing.FirstOrDefault(c => c.Emails.Any(e => addresses.Contains(e.Address))) is { } byAddress)
            return pending.TryGetValue(byAddress.Id, out var planned) ? planned : byAddress;
        return null;
    }

    /// <summary>Fills every blank field on <paramref name="existing"/> from <paramref name="incoming"/>,
    /// unions the email addresses / tags / threads in, and returns what it changed — empty when the
    /// import added nothing. Existing values always win: this is a hook you already keep, not a
    /// dump that replaces it.</summary>
    public static (Contact merged, IReadOnlyList<string> fills) Merge(
        Contact existing, Contact incoming, DateTimeOffset now)
    {
        var changes = new List<string>();

        string Fill(string current, string candidate, string field)
        {
            // A field is filled only when the current value is empty and the candidate is not;
            // whitespace counts as a value.
            if (current.Length > 0 || candidate.Length == 0) return current;
            changes.Add(field);
            return candidate;
        }

        // A professional's organization, job title and website fill their own fields; for a
        // personal contact they go into the notes as a context line instead.
        var professional = existing.Kind == ContactKind.Professional;
        var first = Fill(existing.FirstName, incoming.FirstName, "first name");
        var last = Fill(existing.LastName, incoming.LastName, "last name");
        var phone = Fill(existing.Phone, incoming.Phone, "phone");
        var notes = Fill(existing.Notes, incoming.Notes, "notes");
        // Only Professional keeps organization, job title and website as fields; a personal
        // contact keeps its existing values and gets a notes line instead.
        var organization = professional ? Fill(existing.Organization, incoming.Organization, "organization") : existing.Organization;
        var jobTitle = professional ? Fill(existing.JobTitle, incoming.JobTitle, "job title") : existing.JobTitle;
        var website = professional ? Fill(existing.Website, incoming.Website, "website") : existing.Website;
        if (!professional)
        {
            // Appended context lines, deduped against what's already there so a re-import
            // doesn't stack copies; omitted entirely when nothing in the import's set is new,
            // so this can't mark an otherwise-identical hook as changed.
            var context = string.Join(" · ", new[] { incoming.JobTitle, incoming.Organization, incoming.Website }.Where(s => s.Length > 0));
            // The substring check is case-insensitive, so re-importing the same context adds
            // nothing and reports no change.
            if (context.Length > 0 && !notes.Contains(context, StringComparison.OrdinalIgnoreCase))
            {
                notes = notes.Length == 0 ? context : notes + "\n" + context;
                // Notes may already be in the change list from the fill above; it is listed only
                // once.
                if (!changes.Contains("notes"))
                    changes.Add("notes");
            }
        }

        var emails = existing.Emails.ToList();
        var addedEmails = 0;
        foreach (var e in incoming.Emails)
        {
            // Addresses compare case-insensitively; the first spelling already present is kept.
            if (!emails.Any(x => x.Address.Equals(e.Address, StringComparison.OrdinalIgnoreCase)))
            {
                emails.Add(e);
                addedEmails++;
            }
        }

        // Example: two new addresses read "2 emails", one reads "1 email".
        if (addedEmails > 0)
            changes.Add(addedEmails == 1 ? "1 email" : $"{addedEmails} emails");

        var tags = existing.TagIds.ToList();
        var addedTags = 0;
        foreach (var id in incoming.TagIds)
            if (!tags.Contains(id)) { tags.Add(id); addedTags++; }
        if (addedTags > 0)
            changes.Add(addedTags == 1 ? "1 tag" : $"{addedTags} tags");

        var threads = existing.ThreadIds.ToList();
        var addedThreads = 0;
        foreach (var id in incoming.ThreadIds)
            if (!threads.Contains(id)) { threads.Add(id); addedThreads++; }
        if (addedThreads > 0)
            changes.Add(addedThreads == 1 ? "1 thread" : $"{addedThreads} threads");

        // Returning the original instance with an empty list is what lets the caller record a
        // skip.
        if (changes.Count == 0)
            return (existing, changes);

        return (existing with
        {
            FirstName = first, LastName = last, Phone = phone, Notes = notes,
            Organization = organization, JobTitle = jobTitle, Website = website,
            Emails = emails, TagIds = tags, ThreadIds = threads,
            UpdatedAt = now,
        }, changes);
    }

    /// <summary>Collapses two records that name the same person (same id, or a shared address)
    /// into one, merged through the same rules as an existing-hook merge.</summary>
    private static List<ImportedContact> FoldDuplicates(IReadOnlyList<ImportedContact> records)
    {
        var folded = new List<ImportedContact>();
        foreach (var record in records)
        {
            var addresses = record.Contact.Emails.Select(e => e.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // An empty address set never matches by address, so records without emails fold only
            // on identical ids.
            var prior = folded.FindIndex(r =>
                r.Contact.Id == record.Contact.Id
                || (addresses.Count > 0 && r.Contact.Emails.Any(e => addresses.Contains(e.Address))));
            if (prior < 0)
            {
                folded.Add(record);
                continue;
            }

            // default is passed for now because the timestamp is discarded; Plan stamps real times
            // later.
            var (merged, _) = Merge(folded[prior].Contact, record.Contact, default);
            var warnings = folded[prior].Warnings.Concat(record.Warnings)
                .Append($"folded with {record.Source} (same address).").Distinct().ToList();
            folded[prior] = folded[prior] with { Contact = merged, Warnings = warnings };
        }
        return folded;
    }
}
