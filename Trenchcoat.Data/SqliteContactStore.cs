/*
 * Each public method opens its own connection through Open, runs its commands and disposes the
 * connection, so nothing is held between calls. The constructor creates the folder and the three
 * tables before any read or write. Saves are upserts, so one call both creates and updates.
 * Deleting a tag or thread also rewrites every contact that lists it, inside the same transaction.
 * Lists come back in rowid order, so rows appear in the order they were first inserted.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Data.Sqlite;
using Trenchcoat.Contracts;
using Trenchcoat.Core;

namespace Trenchcoat.Data;

/// <summary>
/// A contact store over one SQLite database file. Each contact, tag and thread is one row, keyed
/// by its id and saved whole as JSON, so a save both creates and updates.
/// </summary>
public sealed class SqliteContactStore : IContactStore
{
    /// <summary>
    /// Built once here. Every call hands it to a new SqliteConnection instead of sharing one open
    /// connection.
    /// </summary>
    private readonly string _connectionString;

    public SqliteContactStore(string databasePath)
    {
        // For a bare file name such as "t.db" this is empty, so no folder is created and the file
        // is resolved against the working directory.
        var directory = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();

        using var connection = Open();
        using var command = connection.CreateCommand();
        // IF NOT EXISTS lets the constructor run against an existing file without touching its
        // rows. Each table holds only the id as text and the whole record as JSON.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS contacts (id TEXT PRIMARY KEY, json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS tags (id TEXT PRIMARY KEY, json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS threads (id TEXT PRIMARY KEY, json TEXT NOT NULL);
            """;
        // This runs synchronously in the constructor, so a path that cannot be opened fails at
        // construction rather than on the first call.
        command.ExecuteNonQuery();
    }

    public Task<IReadOnlyList<Contact>> GetContactsAsync(CancellationToken ct = default)
        => ListAsync("contacts", TrenchcoatJsonContext.Default.Contact, ct);

    /// <summary>
    /// Ids are written and looked up with Guid.ToString(), so both sides use the same text form of
    /// the key.
    /// </summary>
    public async Task<Contact?> GetContactAsync(Guid id, CancellationToken ct = default)
    {
        await using var connection = Open();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT json FROM contacts WHERE id = $id";
        command.Parameters.AddWithValue("$id", id.ToString());
        // With no matching row the scalar is not a string, so a missing id gives null instead of
        // throwing.
        return await command.ExecuteScalarAsync(ct) is string json
            ? JsonSerializer.Deserialize(json, TrenchcoatJsonContext.Default.Contact)
            : null;
    }

    public Task SaveContactAsync(Contact contact, CancellationToken ct = default)
        => SaveAsync("contacts", contact.Id, contact, TrenchcoatJsonContext.Default.Contact, ct);

    /// <summary>
    /// No detach function is passed, so only the contact's own row is removed.
    /// </summary>
    public Task DeleteContactAsync(Guid id, CancellationToken ct = default)
        => DeleteAsync("contacts", id, null, ct);

    public Task<IReadOnlyList<Tag>> GetTagsAsync(CancellationToken ct = default)
        => ListAsync("tags", TrenchcoatJsonContext.Default.Tag, ct);

    public Task SaveTagAsync(Tag tag, CancellationToken ct = default)
        => SaveAsync("tags", tag.Id, tag, TrenchcoatJsonContext.Default.Tag, ct);

    /// <summary>The tag also comes off every contact that carried it.</summary>
    public Task DeleteTagAsync(Guid id, CancellationToken ct = default)
        => DeleteAsync("tags", id, c => c.TagIds.Contains(id) ? c with { TagIds = [.. c.TagIds.Where(t => t != id)] } : null, ct);

    public Task<IReadOnlyList<ChatThread>> GetThreadsAsync(CancellationToken ct = default)
        => ListAsync("threads", TrenchcoatJsonContext.Default.ChatThread, ct);

    public Task SaveThreadAsync(ChatThread thread, CancellationToken ct = default)
        => SaveAsync("threads", thread.Id, thread, TrenchcoatJsonContext.Default.ChatThread, ct);

    /// <summary>The thread also comes off every contact that carried it.</summary>
    public Task DeleteThreadAsync(Guid id, CancellationToken ct = default)
        => DeleteAsync("threads", id, c => c.ThreadIds.Contains(id) ? c with { ThreadIds = [.. c.ThreadIds.Where(t => t != id)] } : null, ct);

    /// <summary>
    /// The connection is returned already open. The caller owns it and disposes it with await
    /// using.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    // The table names below are this class's own constants, never user input.
    private async Task<IReadOnlyList<T>> ListAsync<T>(string table, JsonTypeInfo<T> type, CancellationToken ct)
    {
        // This is a fresh connection for one read. The reader, command and connection are all
        // disposed when the list is returned.
        await using var connection = Open();
        await using var command = connection.CreateCommand();
        // An upsert keeps a row's rowid, so re-saving a record does not move it. For example,
        // saving Ada, then Bo, then Ada again still lists Ada before Bo.
        command.CommandText = $"SELECT json FROM {table} ORDER BY rowid";
        await using var reader = await command.ExecuteReaderAsync(ct);
        var items = new List<T>();
        while (await reader.ReadAsync(ct)) items.Add(JsonSerializer.Deserialize(reader.GetString(0), type)!);
        return items;
    }

    private async Task SaveAsync<T>(string table, Guid id, T item, JsonTypeInfo<T> type, CancellationToken ct)
    {
        await using var connection = Open();
        await using var command = connection.CreateCommand();
        // When the id already exists, excluded.json, the value just offered, replaces the stored
        // JSON. Otherwise a new row is inserted.
        command.CommandText = $"INSERT INTO {table} (id, json) VALUES ($id, $json) ON CONFLICT(id) DO UPDATE SET json = excluded.json";
        command.Parameters.AddWithValue("$id", id.ToString());
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(item, type));
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Deletes one row; <paramref name="detach"/>, when given, rewrites each contact that still
    /// refers to it (null leaves a contact as it is), all in one transaction.
    /// </summary>
    private async Task DeleteAsync(string table, Guid id, Func<Contact, Contact?>? detach, CancellationToken ct)
    {
        await using var connection = Open();
        // The delete and the contact rewrites commit together. If anything throws or is cancelled
        // before the commit, disposing the uncommitted transaction rolls all of it back.
        await using var transaction = connection.BeginTransaction();
        await using (var delete = connection.CreateCommand())
        {
            delete.CommandText = $"DELETE FROM {table} WHERE id = $id";
            delete.Parameters.AddWithValue("$id", id.ToString());
            await delete.ExecuteNonQueryAsync(ct);
        }

        // Only tag and thread deletes pass a detach function. A contact delete skips straight to
        // the commit.
        if (detach is not null)
        {
            // Changed contacts are collected while reading and written only after the reader is
            // disposed, so no UPDATE runs while the SELECT is still stepping through the table.
            var changed = new List<Contact>();
            await using (var select = connection.CreateCommand())
            {
                select.CommandText = "SELECT json FROM contacts";
                await using var reader = await select.ExecuteReaderAsync(ct);
                // A null result means the contact did not carry the id. For example, deleting tag
                // T rewrites a contact with TagIds [T, U] to [U] and leaves one with [U]
                // unwritten.
                while (await reader.ReadAsync(ct))
                    if (detach(JsonSerializer.Deserialize(reader.GetString(0), TrenchcoatJsonContext.Default.Contact)!) is { } contact)
                        changed.Add(contact);
            }
            foreach (var contact in changed)
            {
                await using var update = connection.CreateCommand();
                // This is a plain UPDATE rather than the upsert, because each row was just read
                // and already exists.
                update.CommandText = "UPDATE contacts SET json = $json WHERE id = $id";
                update.Parameters.AddWithValue("$id", contact.Id.ToString());
                update.Parameters.AddWithValue("$json", JsonSerializer.Serialize(contact, TrenchcoatJsonContext.Default.Contact));
                await update.ExecuteNonQueryAsync(ct);
            }
        }

        // Until this commit succeeds, none of the delete or rewrites is kept.
        await transaction.CommitAsync(ct);
    }
}
