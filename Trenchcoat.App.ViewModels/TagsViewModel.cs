/*
 * Backs the tag management page: it loads tags and contacts from the store, turns each tag into an
 * editable row with a count of the contacts that use it, and handles adding, renaming and deleting
 * tags. Each row gets this view model's save and delete methods as callbacks, so a row's command
 * calls back here, writes to the store, and then reloads everything through RefreshAsync. That
 * reload replaces every row object, so a row's edits and delete-confirm state last only until the
 * next successful reload. Store failures of four known kinds show up as StatusMessage text instead
 * of being thrown.
 */
using System.Collections.ObjectModel;
using System.Reactive;

using ReactiveUI;
using Trenchcoat.Core;
using Trenchcoat.Contracts;

namespace Trenchcoat.App.ViewModels;

public sealed class TagsViewModel : ReactiveObject
{
    private readonly IContactStore _store;

    private string _newTagName = string.Empty;
    private string _statusMessage = string.Empty;

    /// <summary>
    /// Building the view model does not load anything; Rows stays empty until RefreshCommand runs
    /// or RefreshAsync is called.
    /// </summary>
    public TagsViewModel(IContactStore store)
    {
        _store = store;

        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshAsync);
        AddTagCommand = ReactiveCommand.CreateFromTask(AddTagAsync);

    }

    public ObservableCollection<TagRowViewModel> Rows { get; } = [];

    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
    public ReactiveCommand<Unit, Unit> AddTagCommand { get; }

    public string NewTagName
    {
        get => _newTagName;
        set => this.RaiseAndSetIfChanged(ref _newTagName, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            this.RaiseAndSetIfChanged(ref _statusMessage, value);
            // HasStatusMessage is computed from StatusMessage, so bindings only update if it gets
            // its own change notice here.
            this.RaisePropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool HasStatusMessage => StatusMessage.Length > 0;
    public int TagCount => Rows.Count;

    public async Task RefreshAsync()
    {
        IReadOnlyList<Tag> tags;
        IReadOnlyList<Contact> contacts;
        try
        {
            tags = await _store.GetTagsAsync();
            contacts = await _store.GetContactsAsync();
            // The message is cleared only after both reads succeed, so an earlier error stays
            // visible until the store answers again.
            StatusMessage = string.Empty;
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   || ex is TaskCanceledException
                                   || ex is InvalidOperationException
                                   || ex is IOException)
        {
            // Only the four listed exception types are caught, and any other exception escapes. On
            // failure the method returns before Rows is touched, so the old rows stay on screen.
            StatusMessage = "could not reach the store — " + ex.Message;
            return;
        }

        // Counts how many times each tag id appears across all contacts. For example, contacts
        // {t1, t2} and {t1} give t1 → 2 and t2 → 1. A tag no contact uses is missing from the
        // dictionary, and GetValueOrDefault turns that into 0.
        var usage = contacts
            .SelectMany(c => c.TagIds)
            .GroupBy(id => id)
            .ToDictionary(g => g.Key, g => g.Count());

        // Rows are rebuilt from scratch in case-insensitive name order, so "apple" sorts before
        // "Banana".
        Rows.Clear();
        foreach (var tag in tags.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            Rows.Add(new TagRowViewModel(tag, usage.GetValueOrDefault(tag.Id), SaveRowAsync, DeleteRowAsync));
        }

        // TagCount is read from Rows but has no notification of its own, so it is raised once
        // after the rebuild.
        this.RaisePropertyChanged(nameof(TagCount));
    }

    private async Task AddTagAsync()
    {
        var name = NewTagName.Trim();
        if (name.Length == 0)
        {
            return;
        }
        // The duplicate check is case-insensitive and trims both sides, so " Work" collides with a
        // row named "work". It compares against the names currently shown in the rows.
        if (Rows.Any(r => string.Equals(r.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
        {
            StatusMessage = $"a tag named \"{name}\" already exists.";
            return;
        }

        try
        {
            // A new tag gets a fresh Guid here. The page never reuses an existing id for an add.
            await _store.SaveTagAsync(new Tag { Id = Guid.NewGuid(), Name = name });
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   || ex is TaskCanceledException
                                   || ex is InvalidOperationException
                                   || ex is IOException)
        {
            StatusMessage = "could not save tag — " + ex.Message;
            return;
        }

        // The input box is cleared only after the save succeeds, so a failed save keeps the typed
        // name for another try.
        NewTagName = string.Empty;
        await RefreshAsync();
    }

    private async Task SaveRowAsync(TagRowViewModel row)
    {
        var name = row.Name.Trim();
        if (name.Length == 0)
        {
            StatusMessage = "a tag needs a name.";
            return;
        }

        try
        {
            // The with-copy keeps the tag's Id and other fields and replaces only Name with the
            // trimmed text. A blank name is turned away above, so it is never saved.
            await _store.SaveTagAsync(row.Tag with { Name = name });
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   || ex is TaskCanceledException
                                   || ex is InvalidOperationException
                                   || ex is IOException)
        {
            StatusMessage = "could not save tag — " + ex.Message;
            return;
        }

        await RefreshAsync();
    }

    private async Task DeleteRowAsync(TagRowViewModel row)
    {
        try
        {
            await _store.DeleteTagAsync(row.Tag.Id);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   || ex is TaskCanceledException
                                   || ex is InvalidOperationException
                                   || ex is IOException)
        {
            StatusMessage = "could not delete tag — " + ex.Message;
            return;
        }
        // The reload runs only when the delete succeeded, and it also refreshes the usage counts
        // of the remaining tags.
        await RefreshAsync();
    }
}

/// <summary>A tag as a row: its name is editable in place, plus a count of how many
/// contacts wear it — so you can see what a tidy-up pass would disturb before deleting.</summary>
public sealed class TagRowViewModel : ReactiveObject
{
    private string _name;
    private bool _confirmingDelete;

    public TagRowViewModel(
        Tag tag,
        int usageCount,
        Func<TagRowViewModel, Task> save,
        Func<TagRowViewModel, Task> delete)
    {
        Tag = tag;
        _name = tag.Name;
        UsageCount = usageCount;

        // The command hands this row back to the owning view model's callback, so the store write
        // and the reload happen there, not in the row.
        SaveCommand = ReactiveCommand.CreateFromTask(() => save(this));
        // The first run only sets ConfirmingDelete and returns, and the second run calls delete.
        // Nothing here resets the flag, but a successful reload builds new rows, which start
        // unconfirmed.
        DeleteCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            if (!ConfirmingDelete)
            {
                ConfirmingDelete = true;
                return;
            }
            await delete(this);
        });
    }

    public Tag Tag { get; }
    public int UsageCount { get; }
    /// <summary>
    /// Only exactly 1 gets the singular form; 0 gives "0 contacts".
    /// </summary>
    public string UsageLabel => UsageCount == 1 ? "1 contact" : $"{UsageCount} contacts";

    public string Name
    {
        get => _name;
        set
        {
            this.RaiseAndSetIfChanged(ref _name, value);
            this.RaisePropertyChanged(nameof(IsDirty));
        }
    }

    /// <summary>
    /// Leading and trailing spaces are ignored, but case counts. With a stored name of "Work", the
    /// edit "Work " is not dirty, while "work" is.
    /// </summary>
    public bool IsDirty => !string.Equals(Name.Trim(), Tag.Name, StringComparison.Ordinal);

    /// <summary>The first delete only asks for confirmation; the second one deletes.</summary>
    public bool ConfirmingDelete
    {
        get => _confirmingDelete;
        private set => this.RaiseAndSetIfChanged(ref _confirmingDelete, value);
    }

    public ReactiveCommand<Unit, Unit> SaveCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteCommand { get; }
}
