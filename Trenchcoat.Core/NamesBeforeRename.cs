namespace Trenchcoat.Core;

/// <summary>A name the data had before the rename: its data folder and its database file.</summary>
public sealed record NameBeforeRename(string DataFolder, string DatabaseFile);

public static class NamesBeforeRename
{
    /// <summary>Newest first; the store was the rolodex before it was Trenchcoat.</summary>
    public static IReadOnlyList<NameBeforeRename> All { get; } = [new("rolodex", "rolodex.db")];
}
