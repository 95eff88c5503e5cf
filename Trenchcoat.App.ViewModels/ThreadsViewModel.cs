/*
 * Backs the chat-thread management page. Each thread belongs to one service taken from a fixed
 * list, and it appears as a row with an editable name and a count of the contacts that reference
 * it. Row commands call back into ThreadsViewModel's save and delete methods. Those methods check
 * the input, write to the store, and then rebuild every row through RefreshAsync, so row state
 * lasts only until the next successful reload. Names must be unique within a service, ignoring
 * case, so the same name can exist on two different services. ThreadFilterChip is a separate
 * toggleable control that reports each selection change through its Toggled event.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using ReactiveUI;
using Trenchcoat.Core;
using Trenchcoat.Contracts;

namespace Trenchcoat.App.ViewModels;

public sealed class ThreadsViewModel : ReactiveObject
{
    private readonly IContactStore _store;

    /// <summary>
    /// The picker starts on ChatServices.Default, so a new thread has a service even if the user
    /// never touches the picker.
    /// </summary>
    private string _newThreadService = ChatServices.Default;
    private string _newThreadName = string.Empty;
    private string _statusMessage = string.Empty;

    /// <summary>
    /// Building the view model does not load anything; RefreshCommand or RefreshAsync must run
    /// before Rows has content.
    /// </summary>
    public ThreadsViewModel(IContactStore store)
    {
        _store = store;

        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshAsync);
        AddThreadCommand = ReactiveCommand.CreateFromTask(AddThreadAsync);

    }

    public ObservableCollection<ThreadRowViewModel> Rows { get; } = [];

    /// <summary>The closed service set, offered as the new thread's picker.</summary>
    public IReadOnlyList<string> Services => ChatServices.Known;

    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
    public ReactiveCommand<Unit, Unit> AddThreadCommand { get; }

    public string NewThreadService
    {
        get => _newThreadService;
        set => this.RaiseAndSetIfChanged(ref _newThreadService, value);
    }

    public string NewThreadName
    {
        get => _newThreadName;
        set => this.RaiseAndSetIfChanged(ref _newThreadName, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            this.RaiseAndSetIfChanged(ref _statusMessage, value);
            // HasStatusMessage is computed from StatusMessage, so it needs its own change notice
            // for bindings to refresh.
            this.RaisePropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool HasStatusMessage => StatusMessage.Length > 0;
    public int ThreadCount => Rows.Count;

    public async Task RefreshAsync()
    {
        IReadOnlyList<ChatThread> threads;
        IReadOnlyList<Contact> contacts;
        try
        {
            threads = await _store.GetThreadsAsync();
            contacts = await _store.GetContactsAsync();
            // The message is cleared only after both reads succeed, so an earlier error stays on
            // screen until a reload works.
            StatusMessage = string.Empty;
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   || ex is TaskCanceledException
                                   || ex is InvalidOperationException
                                   || ex is IOException)
        {
            // Only these four exception types become a status message, and others escape.
            // Returning here leaves the previous rows in place.
            StatusMessage = "could not reach the store — " + ex.Message;
            return;
        }

        // Counts how often each thread id appears across all contacts. For example, contacts {a,
        // b} and {a} give a → 2 and b → 1. A thread with no contacts gets 0 through
        // GetValueOrDefault below.
        var usage = contacts
            .SelectMany(c => c.ThreadIds)
            .GroupBy(id => id)
            .ToDictionary(g => g.Key, g => g.Count());

        Rows.Clear();
        // Rows are grouped by service and then sorted by name within each service, both without
        // regard to case. So threads on the same service sit next to each other whatever their
        // names are.
        foreach (var thread in threads
            .OrderBy(t => t.Service, StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            Rows.Add(new ThreadRowViewModel(thread, usage.GetValueOrDefault(thread.Id), SaveRowAsync, DeleteRowAsync));
        }

        // ThreadCount is read from Rows and has no notification of its own, so it is raised after
        // the rebuild.
        this.RaisePropertyChanged(nameof(ThreadCount));
    }

    private async Task AddThreadAsync()
    {
        // The service is passed through ChatServices.Normalize before any check. If the result is
        // empty, the add is refused with a prompt to pick a service.
        var service = ChatServices.Normalize(NewThreadService);
        var name = NewThreadName.Trim();
        // An empty name returns quietly, with no message. This check runs before the service
        // check, so a blank name with no service shows nothing.
        if (name.Length == 0)
        {
            return;
        }
        if (service.Length == 0)
        {
            StatusMessage = "pick the service the thread lives on.";
            return;
        }
        // A duplicate means the same normalized service and a case-insensitive match on the
        // trimmed name. So "General" on one service does not block "general" on another.
        if (Rows.Any(r => r.Thread.Service == service &&
                          string.Equals(r.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
        {
            StatusMessage = $"a thread named \"{name}\" already exists on {service}.";
            return;
        }

        try
        {
            await _store.SaveThreadAsync(new ChatThread { Id = Guid.NewGuid(), Service = service, Name = name });
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   || ex is TaskCanceledException
                                   || ex is InvalidOperationException
                                   || ex is IOException)
        {
            StatusMessage = "could not save thread — " + ex.Message;
            return;
        }

        // Only the name box is cleared after a successful save. The chosen service stays selected,
        // so several threads can be added to the same service in a row.
        NewThreadName = string.Empty;
        await RefreshAsync();
    }

    private async Task SaveRowAsync(ThreadRowViewModel row)
    {
        var name = row.Name.Trim();
        if (name.Length == 0)
        {
            StatusMessage = "a thread needs a name.";
            return;
        }
        // The row being saved is skipped by reference, so keeping or re-casing its own name does
        // not count as a clash with itself. Another row on the same service with the same name,
        // ignoring case, blocks the save.
        if (Rows.Any(r => !ReferenceEquals(r, row)
                          && r.Thread.Service == row.Thread.Service
                          && string.Equals(r.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
        {
            StatusMessage = $"a thread named \"{name}\" already exists on {row.Thread.Service}.";
            return;
        }

        try
        {
            // The with-copy keeps the thread's Id and Service and changes only Name. A thread's
            // service cannot be changed through this path.
            await _store.SaveThreadAsync(row.Thread with { Name = name });
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   || ex is TaskCanceledException
                                   || ex is InvalidOperationException
                                   || ex is IOException)
        {
            StatusMessage = "could not save thread — " + ex.Message;
            return;
        }

        await RefreshAsync();
    }

    private async Task DeleteRowAsync(ThreadRowViewModel row)
    {
        try
        {
            await _store.DeleteThreadAsync(row.Thread.Id);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   || ex is TaskCanceledException
                                   || ex is InvalidOperationException
                                   || ex is IOException)
        {
            StatusMessage = "could not delete thread — " + ex.Message;
            return;
        }
        // The reload runs only after a successful delete, and it refreshes the usage counts of the
        // remaining threads.
        await RefreshAsync();
    }
}

/// <summary>
/// A thread as a row: its name is editable in place, and the service is shown but not
/// editable — a thread's service is part of what it is, so "moving" one is a delete and a
/// fresh add rather than a field edit.
/// </summary>
public sealed class ThreadRowViewModel : ReactiveObject
{
    private string _name;
    private bool _confirmingDelete;

    public ThreadRowViewModel(
        ChatThread thread,
        int usageCount,
        Func<ThreadRowViewModel, Task> save,
        Func<ThreadRowViewModel, Task> delete)
    {
        Thread = thread;
        _name = thread.Name;
        UsageCount = usageCount;

        // The save callback receives this row and does all store work and the reload in the owning
        // view model.
        SaveCommand = ReactiveCommand.CreateFromTask(() => save(this));
        // The first run only sets ConfirmingDelete and returns, and the second run calls delete.
        // Nothing here clears the flag, but a successful reload replaces the row with a fresh,
        // unconfirmed one.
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

    public ChatThread Thread { get; }
    public string Service => Thread.Service;
    public int UsageCount { get; }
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
    /// Trimming is ignored but case is not. Against a stored name of "Chat", the edit " Chat" is
    /// clean, while "chat" is dirty.
    /// </summary>
    public bool IsDirty => !string.Equals(Name.Trim(), Thread.Name, StringComparison.Ordinal);

    /// <summary>The first delete only asks for confirmation; the second one deletes.</summary>
    public bool ConfirmingDelete
    {
        get => _confirmingDelete;
        private set => this.RaiseAndSetIfChanged(ref _confirmingDelete, value);
    }

    public ReactiveCommand<Unit, Unit> SaveCommand { get; }
    public ReactiveCommand<Unit, Unit> DeleteCommand { get; }
}

/// <summary>The filter-chip strip's per-thread control: toggled, not edited.</summary>
public sealed class ThreadFilterChip : ReactiveObject
{
    private bool _isSelected;

    public ThreadFilterChip(ChatThread thread, bool isSelected)
    {
        Thread = thread;
        _isSelected = isSelected;
        // The command only flips IsSelected, and the setter then raises Toggled, so listeners see
        // clicks and direct property sets alike.
        ToggleCommand = ReactiveCommand.Create(() => { IsSelected = !IsSelected; });
    }

    public ChatThread Thread { get; }
    public string Label => Thread.Label;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            this.RaiseAndSetIfChanged(ref _isSelected, value);
            // Toggled fires after the value is stored, so a handler reading IsSelected sees the
            // new state. It fires even when the value did not change.
            Toggled?.Invoke(this, EventArgs.Empty);
        }
    }

    public ReactiveCommand<Unit, Unit> ToggleCommand { get; }

    /// <summary>Raised whenever <see cref="IsSelected"/> is set.</summary>
    public event EventHandler? Toggled;
}
