using Trenchcoat.Contracts;

namespace Trenchcoat.App.ViewModels;

/// <summary>
/// one contact row as the grouped list renders it. rows are immutable
/// snapshots computed from the underlying model.
///
/// tags carry no colors: the personal <see cref="TagNames"/>→<see cref="TagLine"/>
/// line plus the inline <see cref="ThreadLabels"/>→<see cref="ThreadLine"/> text.
/// </summary>
public sealed class ContactItem
{
    public ContactItem(
        Contact model,
        IReadOnlyDictionary<Guid, string> tagNames,
        IReadOnlyDictionary<Guid, string>? threadLabels = null)
    {
        Model = model;
        SubLine = BuildSubLine(model);
        // tag ids with no entry in tagNames are dropped rather than shown blank; names are sorted
        // case-insensitively so order does not follow the stored id order.
        TagNames = model.TagIds
            .Select(id => tagNames.TryGetValue(id, out var name) ? name : null)
            .Where(n => n is not null)
            .Select(n => n!)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // thread ids without a known label are never shown.
        ThreadLabels = model.ThreadIds
            .Select(id => threadLabels is not null && threadLabels.TryGetValue(id, out var l) ? l : null)
            .Where(l => l is not null)
            .Select(l => l!)
            .OrderBy(l => l, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public Contact Model { get; }

    public Guid Id => Model.Id;
    public string DisplayName => Model.DisplayName;
    public bool IsProfessional => Model.Kind == ContactKind.Professional;

    public string KindLabel => Model.Kind == ContactKind.Professional ? "professional" : "personal";

    /// <summary>
    /// professional: job title · organization, falling back to the primary email.
    /// personal: primary email, falling back to phone.
    /// </summary>
    public string SubLine { get; }

    public IReadOnlyList<string> TagNames { get; }
    public bool HasTags => TagNames.Count > 0;

    /// <summary>personal-contact tags as one neutral secondary-text line.</summary>
    public string TagLine => string.Join(" · ", TagNames);

    public IReadOnlyList<string> ThreadLabels { get; }
    public bool HasThreads => ThreadLabels.Count > 0;

    /// <summary>
    /// communication threads of this contact, as one inline text line.
    /// </summary>
    public string ThreadLine => string.Join(", ", ThreadLabels);

    /// <summary>
    /// computed once in the constructor; the row is a snapshot and does not follow later model
    /// changes.
    /// </summary>
    private static string BuildSubLine(Contact c)
    {
        if (c.Kind == ContactKind.Professional)
        {
            // empty parts are dropped so a lone title or organization shows without a dangling
            // separator, e.g. "Engineer · Acme" or just "Acme".
            var role = string.Join(" · ", new[] { c.JobTitle, c.Organization }.Where(p => p.Length > 0));
            if (role.Length > 0)
            {
                return role;
            }
        }

        // professionals with no title or organization fall through here too; the placeholder only
        // appears when no non-empty email and no phone exist, and differs by kind.
        return c.Emails.FirstOrDefault(e => e.Address.Length > 0)?.Address
            ?? (c.Phone.Length > 0 ? c.Phone : (c.Kind == ContactKind.Professional ? "no organization" : "personal contact"));
    }
}
