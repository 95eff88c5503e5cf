/*
 * Builds and owns the page view models for the main window and switches between them.
 * NavigateCommand runs NavigateAsync, which sets CurrentNav, picks the matching page object and
 * refreshes it through RefreshCurrentPageAsync; the space directory's CurrentChanged event reuses
 * that same refresh. The theme is shared with the theme service: each toggle stores "dark" or
 * "light" in user settings, InitializeAsync reads that string back into the service, and
 * ThemeChanges feeds the Theme property. The constructor loads no data; InitializeAsync applies
 * the saved theme and does the first contacts refresh.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Trenchcoat.App.ViewModels.Services;
using Trenchcoat.Contracts;
using Trenchcoat.Core;
using Trenchcoat.Core.Spaces;
using ReactiveUI;

namespace Trenchcoat.App.ViewModels;

public sealed class MainViewModel : ReactiveObject
{
    private readonly UserSettingsService _settings;
    private readonly IThemeService _theme;
    private readonly ISpaceDirectory? _spaces;

    private NavPage _currentNav;
    private object _currentPage;
    private AppTheme _themeValue;

    /// <summary>
    /// filePicker and spaces are optional; without a space directory, Spaces, Settings.Spaces and
    /// Settings.Connections stay null and HasSpaces is false.
    /// </summary>
    public MainViewModel(
        IContactStore store,
        IThemeService theme,
        UserSettingsService settings,
        IAppEnvironment environment,
        IFilePicker? filePicker = null,
        ISpaceDirectory? spaces = null)
    {
        _theme = theme;
        _settings = settings;
        Environment = environment;
        Contacts = new ContactsViewModel(store, filePicker);
        Tags = new TagsViewModel(store);
        Threads = new ThreadsViewModel(store);
        Settings = new SettingsViewModel(theme, settings, environment)
        {
            Spaces = spaces is null ? null : new SpaceSettingsViewModel(spaces),
            Connections = spaces is null ? null : new ConnectionSettingsViewModel(spaces),
        };
        // Seeded from the service so Theme has a value before the first ThemeChanges notification
        // arrives.
        _themeValue = theme.Current;

        // Assigns through the private setter, so each theme change from the service raises
        // PropertyChanged for Theme.
        theme.ThemeChanges.Subscribe(t => Theme = t);

        // Contacts is the page on screen at startup, before any navigation has run.
        _currentPage = Contacts;
        NavigateCommand = ReactiveCommand.CreateFromTask<NavPage>(NavigateAsync);

        _spaces = spaces;
        if (spaces is not null)
        {
            // The selector's settings shortcut goes through NavigateCommand, and the Subscribe
            // call is what starts that execution.
            Spaces = new SpacesViewModel(spaces, openSpaceSettings: () =>
                NavigateCommand.Execute(NavPage.Settings).Subscribe());
            // Every page shows the current space, so switching spaces
            // reloads the page that is on screen.
            spaces.CurrentChanged += space => _ = RefreshCurrentPageAsync();
        }

        // Same toggle as SettingsViewModel.ToggleThemeCommand; it stores "dark" or "light", the
        // form InitializeAsync parses back.
        ToggleThemeCommand = ReactiveCommand.Create(() =>
        {
            _theme.Toggle();
            _settings.Current.Theme = _theme.Current == AppTheme.Dark ? "dark" : "light";
            _settings.Save();
        });
        // Awaits the navigation, including the contacts refresh, before the new contact is
        // started.
        NewContactCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            await NavigateAsync(NavPage.Contacts);
            Contacts.StartNewContact();
        });
        ImportContactsCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            await NavigateAsync(NavPage.Contacts);
            await Contacts.ImportCommand.Execute();
        });

        // The selection flags and PageTitle are computed from CurrentNav with no backing field, so
        // they are announced here whenever CurrentNav changes; WhenAnyValue also fires once on
        // subscribe with the current value.
        this.WhenAnyValue(x => x.CurrentNav).Subscribe(_ =>
        {
            this.RaisePropertyChanged(nameof(IsContactsSelected));
            this.RaisePropertyChanged(nameof(IsTagsSelected));
            this.RaisePropertyChanged(nameof(IsThreadsSelected));
            this.RaisePropertyChanged(nameof(IsSettingsSelected));
            this.RaisePropertyChanged(nameof(PageTitle));
        });
    }

    public IAppEnvironment Environment { get; }

    public SpacesViewModel? Spaces { get; }

    public bool HasSpaces => Spaces is not null;

    /// <summary>
    /// Joins "v", the app version, a " · " separator and the device name into one label.
    /// </summary>
    public string VersionChip => "v" + Environment.AppVersion + " · " + Environment.Device;

    public ContactsViewModel Contacts { get; }
    public TagsViewModel Tags { get; }
    public ThreadsViewModel Threads { get; }
    public SettingsViewModel Settings { get; }

    public ReactiveCommand<NavPage, Unit> NavigateCommand { get; }
    public ReactiveCommand<Unit, Unit> ToggleThemeCommand { get; }
    public ReactiveCommand<Unit, Unit> NewContactCommand { get; }
    public ReactiveCommand<Unit, Unit> ImportContactsCommand { get; }

    public NavPage CurrentNav
    {
        get => _currentNav;
        private set => this.RaiseAndSetIfChanged(ref _currentNav, value);
    }

    public object CurrentPage
    {
        get => _currentPage;
        private set => this.RaiseAndSetIfChanged(ref _currentPage, value);
    }

    public AppTheme Theme
    {
        get => _themeValue;
        private set => this.RaiseAndSetIfChanged(ref _themeValue, value);
    }

    public bool IsContactsSelected => CurrentNav == NavPage.Contacts;
    public bool IsTagsSelected => CurrentNav == NavPage.Tags;
    public bool IsThreadsSelected => CurrentNav == NavPage.Threads;
    public bool IsSettingsSelected => CurrentNav == NavPage.Settings;

    /// <summary>The current page's name, shown in the title bar.</summary>
    public string PageTitle => CurrentNav.ToString().ToLowerInvariant();

    public async Task InitializeAsync()
    {
        // Only "light", in any casing, selects Light; "dark" or any other stored value selects
        // Dark.
        _theme.Set(_settings.Current.Theme.Equals("light", StringComparison.OrdinalIgnoreCase)
            ? AppTheme.Light : AppTheme.Dark);
        await Contacts.RefreshAsync();
    }

    private async Task NavigateAsync(NavPage page)
    {
        CurrentNav = page;
        // Values with no arm of their own, NavPage.Contacts included, show the Contacts page.
        CurrentPage = page switch
        {
            NavPage.Tags => Tags,
            NavPage.Threads => Threads,
            NavPage.Settings => Settings,
            _ => Contacts,
        };
        await RefreshCurrentPageAsync();
    }

    /// <summary>
    /// Settings has no case here, so while it is the current page this does nothing.
    /// </summary>
    public async Task RefreshCurrentPageAsync()
    {
        switch (CurrentNav)
        {
            case NavPage.Contacts:
                await Contacts.RefreshAsync();
                break;
            case NavPage.Tags:
                await Tags.RefreshAsync();
                break;
            case NavPage.Threads:
                await Threads.RefreshAsync();
                break;
        }
    }
}
