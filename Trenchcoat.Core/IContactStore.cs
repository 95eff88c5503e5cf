/*
 * Declares the asynchronous storage contract for contacts, tags and chat threads, each with list,
 * save and delete-by-id operations, plus a single-contact lookup by id.
 */
using Trenchcoat.Contracts;

namespace Trenchcoat.Core;

public interface IContactStore
{
    Task<IReadOnlyList<Contact>> GetContactsAsync(CancellationToken ct = default);
    /// <summary>
    /// The nullable result leaves room for an id with no stored contact, so callers should check
    /// for null.
    /// </summary>
    Task<Contact?> GetContactAsync(Guid id, CancellationToken ct = default);
    Task SaveContactAsync(Contact contact, CancellationToken ct = default);
    Task DeleteContactAsync(Guid id, CancellationToken ct = default);

    Task<IReadOnlyList<Tag>> GetTagsAsync(CancellationToken ct = default);
    Task SaveTagAsync(Tag tag, CancellationToken ct = default);
    Task DeleteTagAsync(Guid id, CancellationToken ct = default);

    Task<IReadOnlyList<ChatThread>> GetThreadsAsync(CancellationToken ct = default);
    Task SaveThreadAsync(ChatThread thread, CancellationToken ct = default);
    Task DeleteThreadAsync(Guid id, CancellationToken ct = default);
}
