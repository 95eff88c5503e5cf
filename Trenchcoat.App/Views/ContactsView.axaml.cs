using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Trenchcoat.App.ViewModels;

namespace Trenchcoat.App.Views;

public partial class ContactsView : UserControl
{
    /// <summary>
    /// Layout comes from the paired markup file, not from code.
    /// </summary>
    public ContactsView()
    {
        // Must run before any named control or markup content is accessed.
        InitializeComponent();
        // The list rows and the editor are built in code by the builders in the other partial files.
        ContactList.ItemTemplate = new FuncDataTemplate<ContactItem>((_, _) => ContactTemplates.BuildContactRow());
        EditorHost.Content = BuildContactEditor();
    }
}
