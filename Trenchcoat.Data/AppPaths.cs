using Trenchcoat.Core;

namespace Trenchcoat.Data;

/// <summary>
/// Where this installation keeps its files: one folder under the user's local application data.
/// </summary>
public static class AppPaths
{
    public const string FolderName = "trenchcoat";

    /// <summary>Read on every call, so it follows the environment the process has now.</summary>
    public static string DataDirectory => In(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify));

    public static string SettingsFile => SettingsFileIn(DataDirectory);

    public static string SpaceRegistryFile => SpaceRegistryFileIn(DataDirectory);

    public static string SettingsFileIn(string dataDirectory) => Path.Combine(dataDirectory, "settings.json");

    public static string SpaceRegistryFileIn(string dataDirectory) => Path.Combine(dataDirectory, "spaces.json");

    /// <summary>
    /// When the current data folder does not exist and one under an earlier name does, that one
    /// is moved to become the current folder, so nothing starts empty beside the old data.
    /// </summary>
    public static void AdoptDataDirectoryFromBeforeRename()
    {
        var current = DataDirectory;
        if (Directory.Exists(current)) return;

        var parent = Path.GetDirectoryName(current)!;
        var earlier = NamesBeforeRename.All
            .Select(n => Path.Combine(parent, n.DataFolder))
            .FirstOrDefault(Directory.Exists);
        if (earlier is not null) Directory.Move(earlier, current);
    }

    private static string In(string root) => Path.Combine(root, FolderName);
}
