using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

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
    }
}
