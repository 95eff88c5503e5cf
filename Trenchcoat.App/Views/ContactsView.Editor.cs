/*
 * Builds the contact editor form in code as one vertical stack. The form holds a kind picker, name
 * and phone inputs, a professional block, email rows, tag and thread chips, notes, a validation
 * banner and action buttons. Small static helpers make the labels, captions, bound text boxes and
 * two-column rows. Field inputs bind to the view's own DataContext. The save, revert and delete
 * commands go through RootCommand, which binds them against the DataContext of the control named
 * "Root".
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
    /// Builds the record editor in code. Every plain binding resolves against this view's
    /// DataContext, so that context must expose IsNew, KindIndex, the name, phone and note fields,
    /// Emails, Tags, Threads, HasValidationMessage, ValidationMessage and ConfirmingDelete.
    /// </summary>
    private Control BuildContactEditor()
    {
        var root = new StackPanel
        {
            Margin = new Thickness(40, 28, 48, 64),
            MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Left,
            Spacing = 0
        };

        // The "new record" and "contact record" headers bind to IsNew and its negation, so exactly
        // one of them shows at a time.
        var newHeader = Upper("new record");
        newHeader.Bind(Visual.IsVisibleProperty, new Binding("IsNew"));
        root.Children.Add(newHeader);

        var existingHeader = Upper("contact record");
        existingHeader.Bind(Visual.IsVisibleProperty, new Binding("!IsNew"));
        root.Children.Add(existingHeader);

        root.Children.Add(Upper("kind", new Thickness(0, 28, 0, 8)));
        var kind = new ComboBox { MinWidth = 200 };
        // SelectedIndex 0 is "personal" and 1 is "professional", in the order the items are added
        // below, so KindIndex must use those values.
        kind.Bind(ComboBox.SelectedIndexProperty, new Binding("KindIndex"));
        kind.Items.Add(new ComboBoxItem { Content = "personal" });
        kind.Items.Add(new ComboBoxItem { Content = "professional" });
        root.Children.Add(kind);

        root.Children.Add(Columns(
            Field("first name", "FirstName", "ada"),
            Field("last name", "LastName", "lovelace"),
            new Thickness(0, 20, 0, 0)));

        // Input returns a bare TextBox, so the width cap and left alignment are set here and the
        // label is added by hand instead of through Field.
        var phoneInput = Input("Phone", "+1 …");
        phoneInput.MaxWidth = 320;
        phoneInput.HorizontalAlignment = HorizontalAlignment.Left;
        var phone = new StackPanel { Spacing = 8, Margin = new Thickness(0, 20, 0, 0) };
        phone.Children.Add(Upper("phone"));
        phone.Children.Add(phoneInput);
        root.Children.Add(phone);

        var professional = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(20, 16, 20, 16),
            Margin = new Thickness(0, 24, 0, 0)
        };
        professional.Bind(Visual.IsVisibleProperty, new Binding("IsProfessional"));
        // Both values come from resource lookups as observables, so the border follows the
        // "BdBrush" and "RadiusMedium" resources if they change at runtime.
        professional.Bind(Border.BorderBrushProperty, professional.GetResourceObservable("BdBrush"));
        professional.Bind(Border.CornerRadiusProperty, professional.GetResourceObservable("RadiusMedium"));
        var professionalBody = new StackPanel { Spacing = 0 };
        professionalBody.Children.Add(Upper("professional · required"));
        professionalBody.Children.Add(Columns(
            Field("organization", "Organization", "acme corp"),
            Field("job title", "JobTitle", "staff engineer"),
            new Thickness(0, 14, 0, 0)));
        var website = Field("website", "Website", "https://…");
        website.Margin = new Thickness(0, 16, 0, 0);
        professionalBody.Children.Add(website);
        professional.Child = professionalBody;
        root.Children.Add(professional);

        root.Children.Add(Upper("emails", new Thickness(0, 24, 0, 8)));
        var emails = new ItemsControl
        {
            ItemTemplate = EmailRowTemplate
        };
        emails.Bind(ItemsControl.ItemsSourceProperty, new Binding("Emails"));
        root.Children.Add(emails);

        var addEmail = new Button { Content = "+ add email", HorizontalAlignment = HorizontalAlignment.Left };
        addEmail.Bind(Button.CommandProperty, new Binding("AddEmailCommand"));
        root.Children.Add(addEmail);

        root.Children.Add(Upper("tags", new Thickness(0, 24, 0, 8)));
        var tags = new ItemsControl
        {
            ItemsPanel = ChipPanelTemplate,
            ItemTemplate = new FuncDataTemplate<TagFilterChip>((_, _) => ContactTemplates.BuildTagChip())
        };
        tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
        // The list is shown while Tags has items, and the "!" caption below takes its place when
        // Tags.Count is zero.
        tags.Bind(Visual.IsVisibleProperty, new Binding("Tags.Count"));
        root.Children.Add(tags);

        var noTags = Caption("no tags yet — create some on the tags page.");
        noTags.Bind(Visual.IsVisibleProperty, new Binding("!Tags.Count"));
        root.Children.Add(noTags);

        root.Children.Add(Upper("threads", new Thickness(0, 24, 0, 8)));
        var threads = new ItemsControl
        {
            ItemsPanel = ChipPanelTemplate,
            ItemTemplate = ChipTemplate
        };
        threads.Bind(ItemsControl.ItemsSourceProperty, new Binding("Threads"));
        // Threads uses the same pairing as tags: the chip list is shown when there are items, and
        // the caption when the count is zero.
        threads.Bind(Visual.IsVisibleProperty, new Binding("Threads.Count"));
        root.Children.Add(threads);

        var noThreads = Caption("no threads yet — create some on the threads page.");
        noThreads.Bind(Visual.IsVisibleProperty, new Binding("!Threads.Count"));
        root.Children.Add(noThreads);

        root.Children.Add(Upper("notes", new Thickness(0, 24, 0, 8)));
        var notes = Input("Notes", "context, history, where you met…");
        // AcceptsReturn lets Enter insert new lines. Together with wrapping and the 90 minimum
        // height, this makes notes a multi-line box.
        notes.AcceptsReturn = true;
        notes.TextWrapping = TextWrapping.Wrap;
        notes.MinHeight = 90;
        root.Children.Add(notes);

        // The banner is hidden unless HasValidationMessage is true. Its wrapped caption shows
        // ValidationMessage.
        var error = new Border { Classes = { "banner", "error" }, Margin = new Thickness(0, 20, 0, 0) };
        error.Bind(Visual.IsVisibleProperty, new Binding("HasValidationMessage"));
        var errorText = new TextBlock { Classes = { "caption" }, TextWrapping = TextWrapping.Wrap };
        errorText.Bind(TextBlock.TextProperty, new Binding("ValidationMessage"));
        error.Child = errorText;
        root.Children.Add(error);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 28, 0, 0)
        };

        var save = new Button { Classes = { "accent" }, Content = "save", Padding = new Thickness(24, 8, 24, 8) };
        // Save, revert and delete bind through RootCommand, so their commands come from the "Root"
        // control's DataContext and not from the editor fields' context.
        save.Bind(Button.CommandProperty, RootCommand("SaveCommand"));
        actions.Children.Add(save);

        var revert = new Button { Content = "revert" };
        revert.Bind(Button.CommandProperty, RootCommand("RevertCommand"));
        actions.Children.Add(revert);

        var delete = new Button { Classes = { "danger" } };
        // Delete is hidden for new records, so the two-step confirmation only applies to an
        // existing contact.
        delete.Bind(Visual.IsVisibleProperty, new Binding("!IsNew"));
        delete.Bind(Button.CommandProperty, RootCommand("DeleteCommand"));
        // Both labels share one Panel and bind to opposite values of ConfirmingDelete, so the
        // button shows one label at a time for the two-step delete.
        var deleteContent = new Panel();
        var deleteText = new TextBlock { Text = "delete" };
        deleteText.Bind(Visual.IsVisibleProperty, new Binding("!ConfirmingDelete"));
        deleteContent.Children.Add(deleteText);
        var confirmText = new TextBlock { Text = "confirm delete?" };
        confirmText.Bind(Visual.IsVisibleProperty, new Binding("ConfirmingDelete"));
        deleteContent.Children.Add(confirmText);
        delete.Content = deleteContent;
        actions.Children.Add(delete);

        root.Children.Add(actions);
        return root;
    }

    /// <summary>
    /// With no margin given, default(Thickness) applies, which is zero on all sides.
    /// </summary>
    private static TextBlock Upper(string text, Thickness margin = default) =>
        new TextBlock { Classes = { "upper" }, Text = text, Margin = margin };

    private static TextBlock Caption(string text) =>
        new TextBlock { Classes = { "caption" }, Text = text };

    /// <summary>
    /// TextBox.Text binds two-way by default in Avalonia, so typing writes back to the property at
    /// path.
    /// </summary>
    private static TextBox Input(string path, string placeholder)
    {
        var box = new TextBox { PlaceholderText = placeholder };
        box.Bind(TextBox.TextProperty, new Binding(path));
        return box;
    }

    /// <summary>
    /// Stacks an upper-case label 8 units above a bound input, for use as one cell in Columns.
    /// </summary>
    private static StackPanel Field(string label, string path, string placeholder)
    {
        var field = new StackPanel { Spacing = 8 };
        field.Children.Add(Upper(label));
        field.Children.Add(Input(path, placeholder));
        return field;
    }

    private static Grid Columns(Control left, Control right, Thickness margin)
    {
        // There are two equal star columns with a fixed 16-unit gutter at index 1. For example, at
        // the root's 720 MaxWidth each side gets (720 − 16) / 2 = 352.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*"), Margin = margin };
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// FindControl looks up "Root" in this view's name scope. The binding path then reads the named
    /// command from that control's DataContext.
    /// </summary>
    private Binding RootCommand(string command) =>
        new Binding($"DataContext.{command}") { Source = this.FindControl<ContactsView>("Root") };
}
