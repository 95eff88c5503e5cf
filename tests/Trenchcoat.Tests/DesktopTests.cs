/*
 * Runs the real app views in a headless Avalonia window over a Harness, driving them with
 * synthetic mouse clicks and typed text rather than by calling view-model commands. After each
 * input, Settle pumps the UI dispatcher so bindings and commands finish before anything is
 * asserted. Lookups walk the window's visual tree for visible controls and match them by
 * placeholder, text or class. Results are checked both on screen and in the rolodex store.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ReactiveUI.Avalonia;
using Trenchcoat.App;
using Trenchcoat.App.Controls;
using Trenchcoat.App.ViewModels;
using Trenchcoat.App.Views;

[assembly: AvaloniaTestApplication(typeof(Trenchcoat.Tests.HeadlessApp))]

namespace Trenchcoat.Tests;

/// <summary>The app as the program configures it, on Avalonia's headless platform.</summary>
public static class HeadlessApp
{
    /// <summary>
    /// The AvaloniaTestApplication attribute above uses this builder, so the tests run with the
    /// program's own App class.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI(_ => { });
}

/// <summary>MainView over the real services in a temporary data folder, used with the mouse and keyboard.</summary>
public sealed class DesktopTests : IDisposable
{
    /// <summary>
    /// The real ThemeService is built over the running application, in place of the TestTheme a
    /// plain Harness would use.
    /// </summary>
    private readonly Harness _app = new(new ThemeService(Application.Current!));
    private readonly Window _window;

    public DesktopTests()
    {
        _window = new Window { Width = 1200, Height = 780, Content = new MainView { DataContext = _app.Main } };
        _window.Show();
        // The main view model is initialised after the window is shown and before the first
        // settle, so the contacts page is populated when a test begins.
        _app.Main.InitializeAsync().GetAwaiter().GetResult();
        Settle();
    }

    public void Dispose()
    {
        _window.Close();
        _app.Dispose();
    }

    private void Settle()
    {
        // Five rounds of running queued UI jobs with short sleeps give work queued by earlier jobs
        // a chance to run, about 50 ms per settle.
        for (var i = 0; i < 5; i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// First throws when no visible control matches, so a missing control fails the test at the
    /// lookup itself.
    /// </summary>
    private T Find<T>(Func<T, bool>? match = null) where T : Control
        => _window.GetVisualDescendants().OfType<T>().First(c => c.IsEffectivelyVisible && (match?.Invoke(c) ?? true));

    /// <summary>
    /// A button matches either by plain string content or by a visible TextBlock inside templated
    /// content.
    /// </summary>
    private Button ButtonSaying(string text)
        => Find<Button>(b => b.Content as string == text || (b.Content as Control)?.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text && t.IsVisible) == true);

    private void Click(Control control)
    {
        // The centre is converted to window coordinates because the synthetic mouse events are
        // raised on the window.
        var centre = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), _window)!.Value;
        _window.MouseDown(centre, MouseButton.Left);
        _window.MouseUp(centre, MouseButton.Left);
        Settle();
    }

    private void Type(TextBox box, string text)
    {
        // Clicking first gives the box focus, so the typed text goes into it.
        Click(box);
        _window.KeyTextInput(text);
        Settle();
    }

    /// <summary>
    /// Page is the view the ContentControl's presenter built for the current page view model.
    /// </summary>
    private object? Page() => Find<ContentControl>(c => c.Content == _app.Main.CurrentPage).Presenter?.Child;

    [AvaloniaFact]
    public void The_window_opens_on_contacts_and_each_rail_button_opens_its_page()
    {
        Assert.IsType<ContactsView>(Page());
        Assert.Equal("contacts", Find<TextBlock>(t => t.Text == "contacts").Text);

        // The rail buttons carry the "nav" class. Their order is contacts, tags, threads and
        // settings, as the asserted page types show.
        var rail = _window.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("nav")).ToList();
        Click(rail[1]);
        Assert.IsType<TagsView>(Page());
        Click(rail[2]);
        Assert.IsType<ThreadsView>(Page());
        Click(rail[3]);
        Assert.IsType<SettingsView>(Page());
        Assert.Contains("selected", rail[3].Classes);
        Click(rail[0]);
        Assert.IsType<ContactsView>(Page());
    }

    [AvaloniaFact]
    public async Task A_contact_typed_into_the_editor_is_saved_and_listed()
    {
        Click(ButtonSaying("new contact"));
        Type(Find<TextBox>(t => t.PlaceholderText == "ada"), "Ada");
        Click(ButtonSaying("+ add email"));
        Type(Find<TextBox>(t => t.PlaceholderText == "name@example.com"), "ada@example.com");
        Click(ButtonSaying("save"));

        var row = Find<ListBox>().GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Ada", row);
        Assert.Contains("ada@example.com", row);
        // The list row also shows the email's label, which defaulted to "personal".
        Assert.Contains("personal", row);
        Assert.Equal("Ada", Assert.Single(await _app.Rolodex.Store.GetContactsAsync(TestContext.Current.CancellationToken)).DisplayName);

        // Delete takes two clicks: the first changes the button to the confirm prompt, and the
        // second deletes.
        Click(ButtonSaying("delete"));
        Click(ButtonSaying("confirm delete?"));
        Assert.Empty(await _app.Rolodex.Store.GetContactsAsync(TestContext.Current.CancellationToken));
    }

    [AvaloniaFact]
    public async Task The_import_panel_shows_the_picked_file_and_confirm_writes_it()
    {
        _app.Picker.Offer("contacts.vcf", ImportTests.VCardFile);
        Click(ButtonSaying("import contacts…"));

        var panel = Find<ContactImportPanel>();
        var texts = panel.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("contacts.vcf", texts);
        Assert.Contains("Grace Hopper", texts);
        Assert.Contains("grace@navy.example", texts);
        Assert.Contains("new", texts);

        Click(ButtonSaying("import 2 contacts"));
        Assert.Equal(2, (await _app.Rolodex.Store.GetContactsAsync(TestContext.Current.CancellationToken)).Count);
        Assert.Equal(2, Find<ListBox>().ItemCount);
    }

    [AvaloniaFact]
    public async Task The_threads_page_adds_a_thread()
    {
        // The third rail button opens the threads page.
        Click(_window.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("nav")).ElementAt(2));
        Type(Find<TextBox>(t => t.PlaceholderText == "new thread name…"), "family");
        Click(ButtonSaying("add thread"));

        var thread = Assert.Single(await _app.Rolodex.Store.GetThreadsAsync(TestContext.Current.CancellationToken));
        // The store holds the thread as Signal, although only its name was typed.
        Assert.Equal("Signal · family", thread.Label);
        Assert.Equal("family", Find<ThreadsView>().GetVisualDescendants().OfType<TextBox>().Last().Text);
    }

    [AvaloniaFact]
    public void Renaming_the_current_space_keeps_it_shown_in_the_title_bar_picker()
    {
        Click(_window.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("nav")).ElementAt(3));
        var name = Find<TextBox>(t => t.PlaceholderText == "space name");
        Click(name);
        // Selecting all first makes the typed text replace the current name instead of adding to
        // it.
        name.SelectAll();
        _window.KeyTextInput("Home");
        Click(ButtonSaying("save"));

        var picker = Find<SpaceSwitcher>().GetVisualDescendants().OfType<ComboBox>().Single();
        // After the rename, the title bar picker still has the current space selected, now under
        // the new name.
        Assert.Equal("Home", Assert.IsType<SpaceItem>(picker.SelectedItem).Name);
        Assert.Contains("Home", picker.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
    }
}
