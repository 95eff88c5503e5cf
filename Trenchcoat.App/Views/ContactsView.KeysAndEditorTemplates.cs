/*
 * Builds the contacts screen's keyboard shortcuts and the code-built templates for email rows and
 * label chips. A tunnelling key handler is attached when the view loads and detached when it
 * unloads, and it maps keys to commands on the ContactsViewModel found in DataContext. The
 * templates create plain controls whose bindings resolve against each control's DataContext, so
 * one static template serves every row or chip.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Trenchcoat.App.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace Trenchcoat.App.Views;

public partial class ContactsView : UserControl
{
    /// <summary>
    /// Both delegate arguments are ignored; each row gets its values only through path bindings to
    /// its item.
    /// </summary>
    private static readonly FuncDataTemplate<object> EmailRowTemplate = new((_, _) => BuildEmailRow());

    /// <summary>
    /// Chips flow onto a new line when the width runs out.
    /// </summary>
    private static readonly FuncTemplate<Panel?> ChipPanelTemplate = new(() => new WrapPanel());

    private static readonly FuncDataTemplate<object> ChipTemplate = new((_, _) => BuildChip());

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Tunnel routing lets the view see keys before the focused child handles them.
        AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        // Without this removal, each reload would add another handler and fire every command
        // twice.
        RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not ContactsViewModel vm)
            return;

        var inTextBox = e.Source is TextBox;

        // Ctrl or Cmd+S is tested before the text-box check, so saving still works while typing.
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0 && e.Key == Key.S)
        {
            // Subscribing to the observable from Execute is what starts the command.
            vm.SaveCommand.Execute().Subscribe();
            e.Handled = true;
        }
        else if (inTextBox)
        {
            // Plain letters typed in a text box stay text and never trigger shortcuts.
            return;
        }
        else if (e.Key == Key.S && (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) == 0)
        {
            vm.NewContactCommand.Execute().Subscribe();
            e.Handled = true;
        }
        else if (e.Key == Key.I)
        {
            vm.ImportCommand.Execute().Subscribe();
            e.Handled = true;
        }
        else if (e.Key == Key.R)
        {
            vm.RefreshCommand.Execute().Subscribe();
            e.Handled = true;
        }
    }

    private static Control BuildEmailRow()
    {
        // Label 130 px, 8 px gap, address takes the rest, 8 px gap, remove button sized to its
        // content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("130,8,*,8,Auto"),
            Margin = new Thickness(0, 0, 0, 8),
        };

        var label = new TextBox { PlaceholderText = "label" };
        Grid.SetColumn(label, 0);
        label.Bind(TextBox.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var address = new TextBox { PlaceholderText = "name@example.com" };
        Grid.SetColumn(address, 2);
        address.Bind(TextBox.TextProperty, new Binding("Address"));
        grid.Children.Add(address);

        var remove = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(remove, 4);
        remove.Classes.Add("icon");
        ToolTip.SetTip(remove, "Remove email");
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));

        var icon = new Path
        {
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform,
            StrokeThickness = 2,
            Data = Geometry.Parse("M6 6l12 12M6 18L18 6"),
        };
        // Taking the brush as a resource observable keeps the stroke in step when theme resources
        // change.
        icon.Bind(Shape.StrokeProperty, icon.GetResourceObservable("Tx3Brush"));
        remove.Content = icon;
        grid.Children.Add(remove);

        return grid;
    }

    private static Control BuildChip()
    {
        var chip = new Button { Margin = new Thickness(0, 0, 6, 6) };
        chip.Classes.Add("chip");
        // Adds the "selected" style class while IsSelected is true and removes it when false.
        chip.BindClass("selected", new Binding("IsSelected"), null);
        chip.Bind(ContentControl.ContentProperty, new Binding("Label"));
        chip.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
        return chip;
    }
}
