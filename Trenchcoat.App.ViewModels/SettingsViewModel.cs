/*
 * Backs the settings page with a theme toggle, storage and version text read from IAppEnvironment,
 * and optional space and connection sections that MainViewModel sets through init only when it has
 * a space directory.
 */
using System;
using System.Reactive;
using Trenchcoat.App.ViewModels.Services;
using Trenchcoat.Core;
using ReactiveUI;

namespace Trenchcoat.App.ViewModels;

public sealed class SettingsViewModel : ReactiveObject
{
    private readonly IThemeService _theme;
    private readonly UserSettingsService _settings;

    public SpaceSettingsViewModel? Spaces { get; init; }

    public bool HasSpaces => Spaces is not null;

    public ConnectionSettingsViewModel? Connections { get; init; }

    public bool HasConnections => Connections is not null;

    public SettingsViewModel(IThemeService theme, UserSettingsService settings, IAppEnvironment environment)
    {
        _theme = theme;
        _settings = settings;
        Environment = environment;
        // ThemeLabel is read from the service on each access, so it is re-announced on every theme
        // change, including ones made by MainViewModel's toggle.
        theme.ThemeChanges.Subscribe(_ => this.RaisePropertyChanged(nameof(ThemeLabel)));
        // Stores the same "dark" or "light" strings that MainViewModel writes and InitializeAsync
        // reads.
        ToggleThemeCommand = ReactiveCommand.Create(() =>
        {
            _theme.Toggle();
            _settings.Current.Theme = _theme.Current == AppTheme.Dark ? "dark" : "light";
            _settings.Save();
        });
    }

    public IAppEnvironment Environment { get; }

    public string ThemeLabel => _theme.Current == AppTheme.Dark ? "dark" : "light";
    public string StorageDescription => Environment.StorageDescription;
    public string StorageNote => $"everything is kept on this {Environment.Device}. there is no account and no server, and nothing leaves it.";
    public string Version => Environment.AppVersion;

    public ReactiveCommand<Unit, Unit> ToggleThemeCommand { get; }
}
