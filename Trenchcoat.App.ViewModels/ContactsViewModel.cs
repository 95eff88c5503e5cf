using System.Collections.ObjectModel;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using Trenchcoat.App.ViewModels.Services;
using Trenchcoat.Contracts;
using Trenchcoat.Core;
using Trenchcoat.Core.Import;

namespace Trenchcoat.App.ViewModels;

/// <summary>
/// Contacts browser + inline editor. A filter bar (search text that hits the
/// name, emails and tags, plus a personal/professional pill), a grouped list, and
/// a detail pane that shows the selected contact — or turns into the editor for a
/// new one.
///
/// One rule: the surface exposes nothing unreachable. There's a New entry point, so
/// contacts can be created from every platform.
///
/// Edit semantics are whole-record replace, no history — the person row of a
/// contact is shared identity (every surface resolves through it), so a realised
/// version chain on it would be the wrong granularity to version at.
/// </summary>
public sealed class ContactsViewModel : ReactiveObject
{
    private readonly IContactStore _store;
    private readonly IFilePicker? _filePicker;
    private IReadOnlyList<Contact> _all = Array.Empty<Contact>();
    private IReadOnlyList<Tag> _tags = Array.Empty<Tag>();
    private IReadOnlyList<ChatThread> _threads = Array.Empty<ChatThread>();
    private string _searchText = string.Empty;
    private ContactKindFilter _kindFilter;
    private ContactItem? _selectedItem;
    private ContactEditorViewModel? _editor;
    private ContactImportViewModel? _import;
    private bool _suppressSelectionLoad;
    private string _statusMessage = string.Empty;
    private bool _isStatusError;

    public ContactsViewModel(IContactStore store, IFilePicker? filePicker = null)
    {
        _store = store;
        _filePicker = filePicker;

        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshAsync);
        NewContactCommand = ReactiveCommand.Create(StartNewContact);
        SetKindFilterCommand = ReactiveCommand.Create<string>(s =>
            KindFilter = Enum.TryParse<ContactKindFilter>(s, ignoreCase: true, out var k) ? k : ContactKindFilter.All);
        SaveCommand = ReactiveCommand.CreateFromTask(SaveAsync);
        DeleteCommand = ReactiveCommand.CreateFromTask(DeleteAsync);
        RevertCommand = ReactiveCommand.Create(RevertEditor);
        ImportCommand = ReactiveCommand.CreateFromTask(ImportAsync);

        this.WhenAnyValue(x => x.SearchText, x => x.KindFilter)
            .Select(_ => Unit.Default)
            .Subscribe(_ => ApplyFilter());

        this.WhenAnyValue(x => x.SelectedItem)
            .Subscribe(item =>
            {
                // ApplyFilter sets this while it rebuilds Items, so that re-selecting the same
                // contact by Id keeps the current editor and its unsaved edits.
                if (_suppressSelectionLoad) return;
                // Picking a contact leaves the import preview, because both share the detail pane.
                // A null selection (cleared or filtered out) leaves an open import in place.
                if (item is not null) Import = null;
                Editor = item is null ? null : ContactEditorViewModel.ForExisting(item.Model, _tags, _threads);
            });
    }

    public ObservableCollection<ContactItem> Items { get; } = new();

    public ObservableCollection<TagFilterChip> FilterChips { get; } = new();

    public ObservableCollection<ThreadFilterChip> ThreadFilterChips { get; } = new();

    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
    public ReactiveCommand<Unit, Unit> NewContactCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteCommand { get; }
    public ReactiveCommand<Unit, Unit> RevertCommand { get; }

    /// <summary>
    /// Import button → open the platform's file picker (via <see cref="IFilePicker"/>)
    /// → parse + plan it → land on the preview. A host with no picker (null — a
    /// headless test) quietly does nothing; every wired platform picks.
    /// </summary>
    public ReactiveCommand<Unit, Unit> ImportCommand { get; }

    /// <summary>Trimmed; matched case-insensitively against name, organization, job title, notes, emails, tags and threads.</summary>
    public string SearchText { get => _searchText; set => this.RaiseAndSetIfChanged(ref _searchText, value); }

    public ContactKindFilter KindFilter
    {
        get => _kindFilter;
        set
        {
            this.RaiseAndSetIfChanged(ref _kindFilter, value);
            // These are raised after every set, even when the value hasn't changed, so the pill
            // bindings stay in step.
            this.RaisePropertyChanged(nameof(IsFilterAll));
            this.RaisePropertyChanged(nameof(IsFilterPersonal));
            this.RaisePropertyChanged(nameof(IsFilterProfessional));
        }
    }

    public bool IsFilterAll => KindFilter == ContactKindFilter.All;
    public bool IsFilterPersonal => KindFilter == ContactKindFilter.Personal;
    public bool IsFilterProfessional => KindFilter == ContactKindFilter.Professional;
    public ReactiveCommand<string, Unit> SetKindFilterCommand { get; }

    /// <summary>Null while filtering out the editor's target, or before a selection.</summary>
    public ContactItem? SelectedItem { get => _selectedItem; set => this.RaiseAndSetIfChanged(ref _selectedItem, value); }

    /// <summary>The inline editor / detail pane. Null = empty state, outside a new-contact session.</summary>
    public ContactEditorViewModel? Editor
    {
        get => _editor;
        private set
        {
            this.RaiseAndSetIfChanged(ref _editor, value);
            this.RaisePropertyChanged(nameof(HasEditor));
            this.RaisePropertyChanged(nameof(ShowEditor));
            this.RaisePropertyChanged(nameof(ShowEmptyState));
        }
    }

    public bool HasEditor => Editor is not null;

    /// <summary>
    /// The import preview/progress panel. Shown in the detail pane, instead of the
    /// selected contact's editor — both live in the same place, one at a time.
    /// Setting this back to null (cancel) returns to whatever the editor pane was
    /// showing.
    /// </summary>
    public ContactImportViewModel? Import
    {
        get => _import;
        private set
        {
            this.RaiseAndSetIfChanged(ref _import, value);
            this.RaisePropertyChanged(nameof(HasImport));
            this.RaisePropertyChanged(nameof(ShowEditor));
            this.RaisePropertyChanged(nameof(ShowEmptyState));
        }
    }

    public bool HasImport => Import is not null;
    /// <summary>
    /// The import panel takes precedence over the editor. The editor is kept underneath, so
    /// cancelling an import brings it back.
    /// </summary>
    public bool ShowEditor => HasEditor && !HasImport;
    public bool ShowEmptyState => !HasEditor && !HasImport;

    /// <summary>A banner line — a failed load or save, or the last import's summary.</summary>
    public string StatusMessage
    {
        get => _statusMessage;
        private set { this.RaiseAndSetIfChanged(ref _statusMessage, value); this.RaisePropertyChanged(nameof(HasStatusMessage)); }
    }

    public bool HasStatusMessage => StatusMessage.Length > 0;

    public bool IsStatusError { get => _isStatusError; private set => this.RaiseAndSetIfChanged(ref _isStatusError, value); }

    public int TotalCount => _all.Count;
    public int FilteredCount => Items.Count;

    public async Task RefreshAsync()
    {
        try
        {
            _all = await _store.GetContactsAsync();
            _tags = await _store.GetTagsAsync();
            _threads = await _store.GetThreadsAsync();
            // Only an error banner is cleared on success. An import summary set earlier stays,
            // which is why CompleteImportAsync refreshes first and writes its summary after.
            if (IsStatusError) { StatusMessage = string.Empty; IsStatusError = false; }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                  or InvalidOperationException or IOException)
        {
            IsStatusError = true;
            StatusMessage = $"could not reach the store — {e.Message}";
            // On failure the lists loaded earlier are kept as they were. A partial load can still
            // have replaced _all or _tags before the throwing call.
            return;
        }

        // Chips are rebuilt from the fresh tag list, but the selections are carried over by Id. A
        // tag that was deleted in the meantime just drops out of the filter.
        var keptTags = FilterChips.Where(c => c.IsSelected).Select(c => c.Tag.Id).ToHashSet();
        FilterChips.Clear();
        foreach (var tag in _tags.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            var chip = new TagFilterChip(tag, keptTags.Contains(tag.Id));
            // Each chip is new, so the handler is attached again. The old chips are cleared from
            // the collection with their handlers still attached.
            chip.Toggled += (_, _) => ApplyFilter();
            FilterChips.Add(chip);
        }

        var keptThreads = ThreadFilterChips.Where(c => c.IsSelected).Select(c => c.Thread.Id).ToHashSet();
        ThreadFilterChips.Clear();
        foreach (var thread in _threads.OrderBy(t => t.Service, StringComparer.OrdinalIgnoreCase)
                                       .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            var chip = new ThreadFilterChip(thread, keptThreads.Contains(thread.Id));
            chip.Toggled += (_, _) => ApplyFilter();
            ThreadFilterChips.Add(chip);
        }

        this.RaisePropertyChanged(nameof(TotalCount));
        ApplyFilter();
    }

    /// <summary>The detail-pane empty state's "new contact" button; also the New command's target.</summary>
    public void StartNewContact()
    {
        Import = null;
        SelectedItem = null;
        Editor = ContactEditorViewModel.ForNew(_tags, _threads);
    }

    /// <summary>
    /// Pick a contacts file through the host's <see cref="IFilePicker"/>,
    /// parse and plan it, and open the preview in the detail pane. Any failure —
    /// an unreadable file, a store that won't answer — lands on the status line
    /// instead of unwinding the page.
    /// </summary>
    private async Task ImportAsync(CancellationToken ct)
    {
        // With no file picker, the command completes without doing anything or writing a status
        // message.
        if (_filePicker is null) return;                       // headless tests only
        var file = await _filePicker.PickContactsFileAsync(ct);
        if (file is null) return;                              // cancelled — silently

        try
        {
            var parsed = ContactImportParser.Parse(file.Name, ImportText.Decode(file.Bytes));
            // The planner is fed a fresh read from the store, not the cached _all, so the plan
            // reflects what the store holds now.
            var existing = await _store.GetContactsAsync(ct);
            var tags = await _store.GetTagsAsync(ct);
            var threads = await _store.GetThreadsAsync(ct);
            // The planner gets the same store snapshot plus the current local time.
            var plan = ContactImportPlanner.Plan(parsed, existing, tags, threads, DateTimeOffset.Now);
            IsStatusError = false;
            StatusMessage = string.Empty;
            // Creating the preview clears the status line. Cancel only nulls Import, which shows
            // whatever editor was there before.
            Import = new ContactImportViewModel(
                file.Name, plan, _store,
                completed: CompleteImportAsync,
                cancelled: () => Import = null);
        }
        catch (ImportFormatException e)
        {
            IsStatusError = true;
            StatusMessage = $"{file.Name}: {e.Message}";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                  or InvalidOperationException or IOException)
        {
            IsStatusError = true;
            StatusMessage = $"could not read {file.Name} — {e.Message}";
        }
    }

    private async Task CompleteImportAsync(ImportResult result)
    {
        Import = null;
        // The refresh runs before the summary is written, so a successful refresh can't clear it.
        // A failed refresh sets an error, and that is then overwritten by the summary.
        await RefreshAsync();
        IsStatusError = false;
        // For example, Created = 1 and Updated = 3 gives "imported 1 new contact, updated 3
        // existing contacts."
        StatusMessage = $"imported {Plural(result.Created, "new contact")}, updated {Plural(result.Updated, "existing contact")}.";
    }

    /// <summary>
    /// Naive plural: it adds "s" to the noun for any count other than 1, including 0 ("0 new
    /// contacts").
    /// </summary>
    private static string Plural(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";

    /// <summary>
    /// Kind pill → tag filter → thread filter → search text, laid over the
    /// loaded set (loaded once per <see cref="RefreshAsync"/>).
    /// The open contact survives a re-filter that still matches it.
    /// </summary>
    private void ApplyFilter()
    {
        // ToDictionary throws on a duplicate Id, so tag and thread Ids must be unique within each
        // loaded list.
        var tagNames = _tags.ToDictionary(t => t.Id, t => t.Name);
        var threadLabels = _threads.ToDictionary(t => t.Id, t => t.Label);

        IEnumerable<Contact> filtered = _all;

        if (KindFilter != ContactKindFilter.All)
        {
            var kind = KindFilter == ContactKindFilter.Personal ? ContactKind.Personal : ContactKind.Professional;
            filtered = filtered.Where(c => c.Kind == kind);
        }

        var selectedTags = FilterChips.Where(c => c.IsSelected).Select(c => c.Tag.Id).ToList();
        if (selectedTags.Count > 0)
            filtered = filtered.Where(c => selectedTags.All(t => c.TagIds.Contains(t)));   // AND, not OR

        var selectedThreads = ThreadFilterChips.Where(c => c.IsSelected).Select(c => c.Thread.Id).ToList();
        if (selectedThreads.Count > 0)
            filtered = filtered.Where(c => selectedThreads.All(t => c.ThreadIds.Contains(t)));   // AND, not OR

        var needle = SearchText.Trim();
        if (needle.Length > 0)
        {
            filtered = filtered.Where(c =>
                Matches(c.DisplayName, needle) || Matches(c.Organization, needle)
                || Matches(c.JobTitle, needle) || Matches(c.Notes, needle)
                || c.Emails.Any(e => Matches(e.Address, needle))
                || c.TagIds.Any(id => tagNames.TryGetValue(id, out var n) && Matches(n, needle))
                || c.ThreadIds.Any(id => threadLabels.TryGetValue(id, out var l) && Matches(l, needle)));
        }

        var keepId = SelectedItem?.Id;
        var items = filtered
            .OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(c => new ContactItem(c, tagNames, threadLabels))
            .ToList();

        // Raised around the rebuild so that clearing Items and re-selecting doesn't make the
        // SelectedItem subscription drop the editor or replace it with a fresh one. Without it,
        // every filter pass would throw away unsaved edits in the open contact.
        _suppressSelectionLoad = true;
        try
        {
            Items.Clear();
            foreach (var i in items) Items.Add(i);
            // The selection is matched by Id, because the items are rebuilt objects and the old
            // reference is never in the new list. A contact that no longer passes the filter
            // leaves the selection null.
            SelectedItem = keepId is null ? null : Items.FirstOrDefault(i => i.Id == keepId.Value);
        }
        finally { _suppressSelectionLoad = false; }

        // Once the edited contact is filtered out, the editor for a saved contact is closed. A
        // new-contact editor has no list row, so it survives any filter change.
        if (SelectedItem is null && Editor is { IsNew: false }) Editor = null;
        this.RaisePropertyChanged(nameof(FilteredCount));
    }

    private async Task SaveAsync()
    {
        var editor = Editor;
        if (editor is null) return;

        // A validation problem is shown in the editor and nothing is sent to the store.
        var problem = editor.Validate();
        if (problem is not null)
        {
            editor.ValidationMessage = problem;
            return;
        }

        var contact = editor.BuildContact(DateTimeOffset.Now);
        try
        {
            await _store.SaveContactAsync(contact);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                  or InvalidOperationException or IOException)
        {
            editor.ValidationMessage = $"save failed — {e.Message}";
            return;
        }

        await RefreshAsync();
        // After saving, the selection is moved to the saved contact by Id. If the current filters
        // hide it, the editor closes instead of showing a contact that isn't in the list.
        SelectedItem = Items.FirstOrDefault(i => i.Id == contact.Id);
        // A fresh editor is built from the saved contact. This turns a new-contact session into an
        // existing one that can be deleted.
        Editor = SelectedItem is null ? null : ContactEditorViewModel.ForExisting(contact, _tags, _threads);
    }

    /// <summary>Two-press confirm: the first press arms, the second deletes.</summary>
    private async Task DeleteAsync()
    {
        var editor = Editor;
        if (editor is null || editor.IsNew) return;

        // The first press only arms the confirmation on this editor instance. Any new editor (a
        // selection change, save or revert) starts disarmed.
        if (!editor.ConfirmingDelete) { editor.ConfirmingDelete = true; return; }

        try
        {
            await _store.DeleteContactAsync(editor.Id);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                  or InvalidOperationException or IOException)
        {
            editor.ValidationMessage = $"delete failed — {e.Message}";
            return;
        }
        // The editor is cleared before the selection, so no stale editor is still open when the
        // refresh runs.
        Editor = null;
        SelectedItem = null;
        await RefreshAsync();
    }

    /// <summary>Discard edits: a new contact closes the editor, a saved one reloads from the store's last state.</summary>
    private void RevertEditor()
    {
        var editor = Editor;
        if (editor is null) return;
        if (editor.IsNew) { Editor = null; return; }
        // Reverting reloads from the last loaded snapshot, not from a fresh store read. If the
        // contact is gone from that snapshot, the editor closes.
        var saved = _all.FirstOrDefault(c => c.Id == editor.Id);
        Editor = saved is null ? null : ContactEditorViewModel.ForExisting(saved, _tags, _threads);
    }

    private static bool Matches(string haystack, string needle) =>
        haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}

public sealed class TagFilterChip : ReactiveObject
{
    private bool _isSelected;

    public TagFilterChip(Tag tag, bool isSelected)
    {
        Tag = tag;
        _isSelected = isSelected;
        ToggleCommand = ReactiveCommand.Create(() => { IsSelected = !IsSelected; });
    }

    public Tag Tag { get; }
    public string Name => Tag.Name;

    public bool IsSelected
    {
        get => _isSelected;
        // The event is raised on every set, even when the value hasn't changed, so assigning the
        // same value still re-runs the filter.
        set { this.RaiseAndSetIfChanged(ref _isSelected, value); Toggled?.Invoke(this, EventArgs.Empty); }
    }

    public ReactiveCommand<Unit, Unit> ToggleCommand { get; }
    public event EventHandler? Toggled;
}
