namespace Trenchcoat.App.ViewModels.Services;

/// <summary>The app's two selectable themes.</summary>
public enum AppTheme
{
    /// <summary>
    /// Dark is the default value of AppTheme.
    /// </summary>
    Dark,
    Light,
}

/// <summary>
/// Swaps the running app's theme palette.
/// </summary>
public interface IThemeService
{
    AppTheme Current { get; }

    /// <summary>Switches to <paramref name="theme"/>.</summary>
    void Set(AppTheme theme);

    /// <summary>Flips between Dark and Light.</summary>
    void Toggle();

    /// <summary>Fires with the theme that just became current.</summary>
    IObservable<AppTheme> ThemeChanges { get; }
}
