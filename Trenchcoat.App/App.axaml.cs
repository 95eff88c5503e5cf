/*
 * Defines the services a host must hand the app, and the application class that, once Avalonia is
 * up, builds the main window around a MainViewModel made from them. A window is created only when
 * the app runs under a classic desktop lifetime and the host has set CreateServices first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Trenchcoat.App.ViewModels;
using Trenchcoat.App.ViewModels.Services;
using Trenchcoat.App.Views;
using Trenchcoat.Core;
using Trenchcoat.Core.Spaces;

namespace Trenchcoat.App;

/// <summary>What the host hands the app: the store, the spaces, the settings and the platform.</summary>
public sealed class TrenchcoatAppServices
{
    public required IContactStore Store { get; init; }
    public required ISpaceDirectory Spaces { get; init; }
    public required UserSettingsService Settings { get; init; }
    public required IAppEnvironment Environment { get; init; }
}

public partial class App : Application
{
    /// <summary>Set by the host before the app starts; called once the framework is up.</summary>
    public static Func<TrenchcoatAppServices>? CreateServices { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && CreateServices is not null)
        {
            var services = CreateServices();
            var view = new MainView();
            var window = new Window { Title = "trenchcoat", Width = 1200, Height = 780, Content = view };
            // The file picker is built over this window, so its dialog opens from it.
            var main = new MainViewModel(services.Store, new ThemeService(this), services.Settings, services.Environment,
                                         new StorageFilePicker(window), services.Spaces);
            view.DataContext = main;
            desktop.MainWindow = window;
            // Initialization is started but not awaited, so framework start-up can finish; its
            // task is discarded.
            _ = main.InitializeAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
