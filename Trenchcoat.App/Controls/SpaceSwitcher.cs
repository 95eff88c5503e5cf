/*
 * A title-bar control holding a combo box of spaces and a "+ space" button. SelectedId is bound
 * two-way to the combo box's selected value, which is each item's Id, and the button runs
 * CreateCommand. Whenever Spaces is replaced, the combo box gets the new items and the previously
 * selected id is put back.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Trenchcoat.App.ViewModels;

namespace Trenchcoat.App.Controls;

/// <summary>
/// Picks the current space in the title bar; its create button opens the space settings.
/// </summary>
public sealed class SpaceSwitcher : UserControl
{
    public static readonly StyledProperty<IEnumerable<SpaceItem>?> SpacesProperty =
        AvaloniaProperty.Register<SpaceSwitcher, IEnumerable<SpaceItem>?>(nameof(Spaces));

    public static readonly StyledProperty<string?> SelectedIdProperty =
        AvaloniaProperty.Register<SpaceSwitcher, string?>(nameof(SelectedId), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<ICommand?> CreateCommandProperty =
        AvaloniaProperty.Register<SpaceSwitcher, ICommand?>(nameof(CreateCommand));

    public SpaceSwitcher()
    {
        var picker = new ComboBox
        {
            MinWidth = 180,
            DisplayMemberBinding = new Binding(nameof(SpaceItem.Name)),
            SelectedValueBinding = new Binding(nameof(SpaceItem.Id)),
        };
        // A rebuilt list holds new items, so the picker drops its selection; the id it held is put back.
        PropertyChanged += (_, e) =>
        {
            if (e.Property != SpacesProperty) return;
            // The id is saved before the swap, since swapping the items may clear the selection
            // and push that through the two-way binding.
            var id = SelectedId;
            picker.ItemsSource = Spaces;
            // SetCurrentValue restores the id without replacing a binding set on SelectedId.
            SetCurrentValue(SelectedIdProperty, id);
        };
        // Two-way link between the combo box's selected value and SelectedId.
        picker[!!SelectingItemsControl.SelectedValueProperty] = this[!!SelectedIdProperty];

        var create = new Button { Content = "+ space", VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(create, "New space");
        // One-way: the button follows CreateCommand but never writes it back.
        create[!Button.CommandProperty] = this[!CreateCommandProperty];

        Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { picker, create } };
    }

    public IEnumerable<SpaceItem>? Spaces { get => GetValue(SpacesProperty); set => SetValue(SpacesProperty, value); }

    public string? SelectedId { get => GetValue(SelectedIdProperty); set => SetValue(SelectedIdProperty, value); }

    public ICommand? CreateCommand { get => GetValue(CreateCommandProperty); set => SetValue(CreateCommandProperty, value); }
}
