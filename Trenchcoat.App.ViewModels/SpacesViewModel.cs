/*
 * Feeds the space selector. Reload turns the directory's spaces into SpaceItem rows and mirrors
 * the current space's id, and it runs at construction and on each ListChanged or CurrentChanged
 * event. Picking a row writes SelectedId, which only asks the directory to switch; the field
 * itself changes when Reload runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using Trenchcoat.Contracts;
using Trenchcoat.Core.Spaces;
using ReactiveUI;

namespace Trenchcoat.App.ViewModels;

/// <summary>
/// Id is the space's Guid as text, the same form SelectedId takes; Reload leaves Detail null.
/// </summary>
public sealed record SpaceItem(string Id, string Name, bool IsDeviceOnly, string? Detail = null);

public sealed class SpacesViewModel : ReactiveObject
{
    private readonly ISpaceDirectory _directory;

    private string? _selectedId;
    private IReadOnlyList<SpaceItem> _items = Array.Empty<SpaceItem>();

    public SpacesViewModel(ISpaceDirectory directory, Action? openSpaceSettings = null)
    {
        _directory = directory;
        // Without a callback CreateCommand stays null.
        if (openSpaceSettings is not null)
            CreateCommand = ReactiveCommand.Create(openSpaceSettings);
        directory.ListChanged += Reload;
        // a space is chosen from Settings as well as from this selector, so
        // the selector follows the directory's current space rather than only
        // what it was last told about directly.
        directory.CurrentChanged += _ => Reload();
        Reload();
    }

    public IReadOnlyList<SpaceItem> Items
    {
        get => _items;
        private set => this.RaiseAndSetIfChanged(ref _items, value);
    }

    public string? SelectedId
    {
        get => _selectedId;
        set
        {
            // Ignores the value already selected and any text, null included, that is not a Guid.
            if (value == _selectedId || !Guid.TryParse(value, out var id)) return;
            // Ids that no space in the directory has are ignored as well.
            if (_directory.Spaces.All(s => s.Id != id)) return;
            _directory.SetCurrent(id);
        }
    }

    /// <summary>
    /// The selector is shown only when the directory holds at least one space.
    /// </summary>
    public bool IsVisible => Items.Count > 0;

    public ReactiveCommand<Unit, Unit>? CreateCommand { get; }

    private void Reload()
    {
        Items = _directory.Spaces
            .Select(s => new SpaceItem(s.Id.ToString(), s.Name, s.Policy.Sharing == SpaceSharing.DeviceOnly))
            .ToList();
        // Written to the field, not the property, so refreshing the selection does not call
        // SetCurrent again; a null Current gives a null selection.
        _selectedId = _directory.Current?.Id.ToString();
        this.RaisePropertyChanged(nameof(SelectedId));
        this.RaisePropertyChanged(nameof(IsVisible));
    }
}
