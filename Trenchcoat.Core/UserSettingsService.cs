using System.Text.Json;
using System.Text.Json.Serialization;

namespace Trenchcoat.Core;

public sealed class UserSettings
{
    /// <summary>"dark" or "light".</summary>
    public string Theme { get; set; } = "dark";
}

/// <summary>
/// The user's preferences, kept in a small JSON file of their own beside the data.
/// </summary>
public sealed class UserSettingsService
{
    private readonly string _path;

    public UserSettingsService(string path)
    {
        _path = path;
    }

    public UserSettings Current { get; private set; } = new();

    /// <summary>With no file yet, the defaults stand.</summary>
    public void Load()
    {
        if (!File.Exists(_path)) return;
        Current = JsonSerializer.Deserialize(File.ReadAllText(_path), UserSettingsJsonContext.Default.UserSettings) ?? new();
    }

    public void Save()
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(_path, JsonSerializer.Serialize(Current, UserSettingsJsonContext.Default.UserSettings));
    }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
[JsonSerializable(typeof(UserSettings))]
internal sealed partial class UserSettingsJsonContext : JsonSerializerContext
{
}
