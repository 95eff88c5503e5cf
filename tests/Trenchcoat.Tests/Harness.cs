/*
 * Builds the app's view models as the program wires them, over a LocalRolodex and a settings file
 * in a temporary folder. It substitutes its own theme, environment and file picker so tests can
 * control them. Each test makes its own Harness, so data never carries between tests, and Dispose
 * disposes the folder.
 */
using System.Reactive.Subjects;
using System.Text;
using Trenchcoat.App.ViewModels;
using Trenchcoat.App.ViewModels.Services;
using Trenchcoat.Core;
using Trenchcoat.Data;

namespace Trenchcoat.Tests;

/// <summary>
/// The view models wired as the program wires them, over LocalRolodex in a temporary data folder;
/// the theme, environment and file picker are the test's own.
/// </summary>
public sealed class Harness : IDisposable
{
    /// <summary>
    /// Property initialisers run before the constructor body, so the folder exists before the
    /// rolodex and settings are opened in it.
    /// </summary>
    public TempFolder Folder { get; } = new();
    public LocalRolodex Rolodex { get; }
    public UserSettingsService Settings { get; }
    public TestPicker Picker { get; } = new();
    public MainViewModel Main { get; }

    public Harness(IThemeService? theme = null)
    {
        Rolodex = LocalRolodex.Open(Folder.Path);
        Settings = new UserSettingsService(AppPaths.SettingsFileIn(Folder.Path));
        // Settings are loaded before MainViewModel receives them.
        Settings.Load();
        Main = new MainViewModel(Rolodex.Store, theme ?? new TestTheme(), Settings, new TestEnvironment(), Picker, Rolodex.Spaces);
    }

    public ContactsViewModel Contacts => Main.Contacts;

    public void Dispose() => Folder.Dispose();
}

public sealed class TestPicker : IFilePicker
{
    public PickedFile? Next { get; set; }

    /// <summary>
    /// Next stays set after a pick, so every later pick returns the same file until Offer replaces
    /// it.
    /// </summary>
    public void Offer(string name, string text) => Next = new PickedFile(name, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Until Offer has been called, Next is null and the pick returns null.
    /// </summary>
    public Task<PickedFile?> PickContactsFileAsync(CancellationToken ct = default) => Task.FromResult(Next);
}

public sealed class TestTheme : IThemeService
{
    private readonly Subject<AppTheme> _changes = new();

    public AppTheme Current { get; private set; }

    public IObservable<AppTheme> ThemeChanges => _changes;

    /// <summary>
    /// Current is assigned before the change is published, so subscribers that read Current see the
    /// new theme.
    /// </summary>
    public void Set(AppTheme theme) => _changes.OnNext(Current = theme);

    /// <summary>
    /// Toggle turns Dark into Light and any other value into Dark.
    /// </summary>
    public void Toggle() => Set(Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark);
}

public sealed class TestEnvironment : IAppEnvironment
{
    public string Device => "linux";
    public string StorageDescription => "sqlite";
    public string AppVersion => "0.1";
}
