/*
 * Supplies two code-built data templates for the contacts import list: one lays out a row per
 * imported item, the other shows a wrapped caption. Each template ignores its arguments and builds
 * new controls on every call, so no control is shared between items. Text, visibility and styling
 * come from bindings resolved against the item set as the control's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Trenchcoat.App.ViewModels;

namespace Trenchcoat.App.Views;

public partial class ContactsView : UserControl
{
    /// <summary>
    /// Paths such as DisplayName, SubLine and IsCreate are resolved on the item at runtime; the
    /// template accepts any object and checks none of them.
    /// </summary>
    public static IDataTemplate ImportRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildImportRow());

    public static IDataTemplate CaptionTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildCaption());

    private static Control BuildImportRow()
    {
        var row = new Border();
        row.Classes.Add("row");

        // Column 0 takes the remaining width so the details can trim or wrap, while column 1 sizes
        // to the pill.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Child = grid;

        var details = new StackPanel { Spacing = 2 };
        Grid.SetColumn(details, 0);
        grid.Children.Add(details);

        var name = new TextBlock { FontSize = 13 };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        details.Children.Add(name);

        var detail = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        detail.Classes.Add("caption");
        detail.Bind(TextBlock.TextProperty, new Binding("SubLine"));
        details.Children.Add(detail);

        var note = new TextBlock();
        note.Classes.Add("caption");
        // A resource observable keeps the brush updated if the resource it points to changes.
        note.Bind(TextBlock.ForegroundProperty, note.GetResourceObservable("GutBrush"));
        note.Bind(TextBlock.TextProperty, new Binding("Detail"));
        note.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
        details.Children.Add(note);

        var warning = new TextBlock();
        warning.Classes.Add("caption");
        warning.Bind(TextBlock.ForegroundProperty, warning.GetResourceObservable("WarnBrush"));
        warning.Bind(TextBlock.TextProperty, new Binding("WarningLine"));
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarnings"));
        warning.TextWrapping = TextWrapping.Wrap;
        details.Children.Add(warning);

        var pill = new Border();
        Grid.SetColumn(pill, 1);
        pill.Classes.Add("pill");
        // When both IsCreate and IsUpdate are false, the pill keeps only its "pill" class.
        pill.BindClass("success", new Binding("IsCreate"), null);
        pill.BindClass("accent", new Binding("IsUpdate"), null);
        pill.VerticalAlignment = VerticalAlignment.Top;
        pill.Margin = new Thickness(8, 1, 0, 0);
        grid.Children.Add(pill);

        var action = new TextBlock();
        action.Classes.Add("muted");
        action.Bind(TextBlock.TextProperty, new Binding("ActionLabel"));
        pill.Child = action;

        return row;
    }

    private static Control BuildCaption()
    {
        var caption = new TextBlock();
        caption.Classes.Add("caption");
        // An empty Binding targets the DataContext itself, so the item is shown as its text.
        caption.Bind(TextBlock.TextProperty, new Binding());
        caption.TextWrapping = TextWrapping.Wrap;
        return caption;
    }
}
