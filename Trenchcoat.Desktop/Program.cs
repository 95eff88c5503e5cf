using System;
using Avalonia;
using ReactiveUI.Avalonia;
using Trenchcoat.App.ViewModels.Services;
using Trenchcoat.Core;
using Trenchcoat.Data;

namespace Trenchcoat.Desktop;

/// <summary>
/// Entry point. Constructs the local-first service graph and hands it to the
/// Avalonia app. The service factory is set before the builder runs so the
/// app's ViewModels resolve from it.
/// </summary>
static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before any path is read, so settings and the store below open in the current data
        // folder rather than starting empty beside the old one.
        AppPaths.AdoptDataDirectoryFromBeforeRename();

        var settings = new UserSettingsService(AppPaths.SettingsFile);
        settings.Load();

        var rolodex = LocalRolodex.Open();

        // Only a factory is stored here; the services are built when the app invokes it, after the
        // builder starts.
        Trenchcoat.App.App.CreateServices = () => new Trenchcoat.App.TrenchcoatAppServices
        {
            Store       = rolodex.Store,
            Spaces      = rolodex.Spaces,
            Settings    = settings,
            Environment = new DesktopEnvironment(() => "sqlite · " + rolodex.CurrentDatabasePath),
        };

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Avalonia's design-time previewer discovers the app through this method;
    /// it must not construct services (the previewer has none to give it), so
    /// the bootstrap above is kept out of this path.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<Trenchcoat.App.App>()
            .UsePlatformDetect()
            .LogToTrace()
            .UseReactiveUI(_ => { });
}

/// <summary>The desktop's window into the host: OS identity, data location, app version.</summary>
sealed class DesktopEnvironment : IAppEnvironment
{
    private readonly Func<string> _storageDescription;

    public DesktopEnvironment(Func<string> storageDescription)
    {
        _storageDescription = storageDescription;
        // Any OS other than macOS or Windows reports "linux".
        Device = OperatingSystem.IsMacOS() ? "mac" : OperatingSystem.IsWindows() ? "windows" : "linux";
        AppVersion = typeof(Program).Assembly.GetName().Version?.ToString(2) ?? "0.1";
    }

    public string Device { get; }
    /// <summary>
    /// Evaluated on every read, not cached, so it reflects the database path at that moment; the
    /// lambda passed in reads rolodex.CurrentDatabasePath each time.
    /// </summary>
    public string StorageDescription => _storageDescription();
    public string AppVersion { get; }
}
