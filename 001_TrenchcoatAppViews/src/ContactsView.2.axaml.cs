using Avalonia.Controls;

namespace Trenchcoat.App.Views;

public partial class ContactsView : UserControl
{
    public ContactsView()
    {
        // Loads the markup, whose compiled bindings expect a MainWindowViewModel data context.
        InitializeComponent();
    }
}
