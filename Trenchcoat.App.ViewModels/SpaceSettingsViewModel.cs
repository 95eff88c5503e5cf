using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using Trenchcoat.Contracts;
using Trenchcoat.Core.Spaces;
using ReactiveUI;

namespace Trenchcoat.App.ViewModels;

// One row per space, each editable in place. A space's name and its rules
// are what this screen is for, so there is no separate "edit" step: you
// change the name or the policy and you save that row.
public sealed class SpaceSettingsViewModel : ReactiveObject
{
    private readonly ISpaceDirectory _directory;
    private string _newName = string.Empty;
    /// <summary>
    /// New spaces default to device-only, so sharing is only turned on by choosing it.
    /// </summary>
    private bool _newIsDeviceOnly = true;
    private string _statusMessage = string.Empty;

    public ObservableCollection<SpaceRowViewModel> Rows { get; } = new();

    public SpaceSettingsViewModel(ISpaceDirectory directory)
    {
        _directory = directory;
        AddCommand = ReactiveCommand.Create(Add);
        NewDeviceOnlyCommand = ReactiveCommand.Create(() => { NewIsDeviceOnly = true; });
        NewSharedCommand = ReactiveCommand.Create(() => { NewIsDeviceOnly = false; });
        // Rows are rebuilt on every list or current-space change, which discards unsaved edits in
        // any row.
        directory.ListChanged += Reload;
        directory.CurrentChanged += _ => Reload();
        Reload();
    }

    public string Hint =>
        "each space is its own set of contacts with its own rules. nothing crosses from one space to another.";

    public string NewName
    {
        get => _newName;
        set => this.RaiseAndSetIfChanged(ref _newName, value);
    }

    public bool NewIsDeviceOnly
    {
        get => _newIsDeviceOnly;
        private set => this.RaiseAndSetIfChanged(ref _newIsDeviceOnly, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            this.RaiseAndSetIfChanged(ref _statusMessage, value);
            // HasStatusMessage derives from StatusMessage, so both are raised together.
            this.RaisePropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool HasStatusMessage => StatusMessage.Length > 0;

    public ReactiveCommand<Unit, Unit> AddCommand { get; }

    public ReactiveCommand<Unit, Unit> NewDeviceOnlyCommand { get; }

    public ReactiveCommand<Unit, Unit> NewSharedCommand { get; }

    private void Add()
    {
        try
        {
            // Validation of the name is left to the directory; its rejection arrives as one of the
            // caught exceptions and is shown as the status message.
            _directory.Add(NewName, new SpacePolicy
            {
                Sharing = NewIsDeviceOnly ? SpaceSharing.DeviceOnly : SpaceSharing.Shared,
            });
            // The form is cleared only after Add succeeds; on failure the typed name and sharing
            // choice stay for correction.
            NewName = string.Empty;
            // back to the safe default for the next space, nothing carried
            // over from this one for what to share with
            NewIsDeviceOnly = true;
            StatusMessage = string.Empty;
        }
        catch (Exception exc) when (exc is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            StatusMessage = exc.Message.ToLowerInvariant();
        }
    }

    private void Reload()
    {
        // The current id is read once before the rows are rebuilt, and each row is marked as
        // current by comparing against it; with no current space, no row is marked.
        var currentId = _directory.Current?.Id;
        Rows.Clear();
        foreach (var space in _directory.Spaces)
        {
            Rows.Add(new SpaceRowViewModel(_directory, space, isCurrent: space.Id == currentId));
        }
    }
}
