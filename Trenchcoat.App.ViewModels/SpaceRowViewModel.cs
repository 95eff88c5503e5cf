/*
 * Edits a copy of one Space's name, sharing choice and allowed hosts while keeping the loaded
 * record as the baseline. IsDirty compares the edited fields against that baseline and gates
 * SaveCommand, and each editable setter re-raises IsDirty so the gate updates. Save validates the
 * host text with AllowedHostList, passes ISpaceDirectory.Update a copy of the space made with
 * record with, and reports a bad host or a directory error through Error.
 */
using System;
using System.Linq;
using System.Reactive;
using Trenchcoat.Contracts;
using Trenchcoat.Core.Spaces;
using ReactiveUI;

namespace Trenchcoat.App.ViewModels;

// One space, editable in place. Save replaces the space's name and policy.
public sealed class SpaceRowViewModel : ReactiveObject
{
    private readonly ISpaceDirectory _directory;
    /// <summary>
    /// Readonly and kept as loaded; Save builds new records from it, so IsDirty keeps comparing
    /// against the values the row started with.
    /// </summary>
    private readonly Space _space;
    private string _name;
    private bool _isDeviceOnly;
    private string _allowedHosts;
    private string _error = string.Empty;

    public SpaceRowViewModel(ISpaceDirectory directory, Space space, bool isCurrent)
    {
        _directory = directory;
        _space = space;
        _name = space.Name;
        _isDeviceOnly = space.Policy.Sharing == SpaceSharing.DeviceOnly;
        // Hosts are held as the comma-separated text the user edits; Format turns the stored list
        // into that text.
        _allowedHosts = AllowedHostList.Format(space.Policy.AllowedHosts);
        IsCurrent = isCurrent;
        // Save can run only while IsDirty is true, seen through the notifications the setters
        // raise.
        SaveCommand = ReactiveCommand.Create(Save, this.WhenAnyValue(x => x.IsDirty));
        DeviceOnlyCommand = ReactiveCommand.Create(() => { IsDeviceOnly = true; });
        SharedCommand = ReactiveCommand.Create(() => { IsDeviceOnly = false; });
    }

    public Guid Id => _space.Id;

    public bool IsCurrent { get; }

    public string Name
    {
        get => _name;
        set
        {
            this.RaiseAndSetIfChanged(ref _name, value);
            // IsDirty is computed, so it has to be announced by hand after each edit.
            this.RaisePropertyChanged(nameof(IsDirty));
        }
    }

    public bool IsDeviceOnly
    {
        get => _isDeviceOnly;
        private set
        {
            this.RaiseAndSetIfChanged(ref _isDeviceOnly, value);
            this.RaisePropertyChanged(nameof(IsShared));
            this.RaisePropertyChanged(nameof(SharingNote));
            this.RaisePropertyChanged(nameof(IsDirty));
        }
    }

    public bool IsShared => !IsDeviceOnly;

    public string SharingNote => IsDeviceOnly
        ? "device only · never syncs. it stays on this machine, whatever is added later."
        : "can sync. nothing syncs yet: every device keeps its own data. this is the choice sync will follow when it exists.";

    // Comma-separated host names a connection on this space is allowed to
    // reach, validated by AllowedHostList when Save runs.
    public string AllowedHosts
    {
        get => _allowedHosts;
        set
        {
            this.RaiseAndSetIfChanged(ref _allowedHosts, value);
            this.RaisePropertyChanged(nameof(IsDirty));
        }
    }

    /// <summary>
    /// Names are trimmed before comparing, so "Home " against a saved "Home" is no change. Host
    /// text that fails to parse counts as dirty, which keeps Save enabled so it can report the bad
    /// entry; the || order means hosts is read only after a successful parse. SequenceEqual
    /// compares the lists in order.
    /// </summary>
    public bool IsDirty =>
        Name.Trim() != _space.Name ||
        IsDeviceOnly != (_space.Policy.Sharing == SpaceSharing.DeviceOnly) ||
        !AllowedHostList.TryParse(AllowedHosts, out var hosts, out _) ||
        !hosts.SequenceEqual(_space.Policy.AllowedHosts);

    public string Error
    {
        get => _error;
        private set
        {
            this.RaiseAndSetIfChanged(ref _error, value);
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    /// <summary>
    /// Any non-empty message counts as an error to show.
    /// </summary>
    public bool HasError => Error.Length > 0;

    public ReactiveCommand<Unit, Unit> SaveCommand { get; }

    public ReactiveCommand<Unit, Unit> DeviceOnlyCommand { get; }

    public ReactiveCommand<Unit, Unit> SharedCommand { get; }

    private void Save()
    {
        // Validation runs first; on a bad host nothing reaches the directory and bad names the
        // offending entry.
        if (!AllowedHostList.TryParse(AllowedHosts, out var hosts, out var bad))
        {
            Error = $"\"{bad}\" is not a host name. use names like api.example.com or *.example.com, without https:// or a path.";
            return;
        }

        try
        {
            // The sharing choice and parsed hosts replace the policy's values, while every other
            // Space and policy field is carried over from the original by with.
            _directory.Update(_space with
            {
                Name = Name,
                Policy = _space.Policy with
                {
                    Sharing = IsDeviceOnly ? SpaceSharing.DeviceOnly : SpaceSharing.Shared,
                    AllowedHosts = hosts,
                },
            });
        }
        catch (Exception exc) when (exc is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Only these three exception types become a message, lower-cased to match the screen's
            // text; any other exception is not caught here.
            Error = exc.Message.ToLowerInvariant();
        }
    }
}
