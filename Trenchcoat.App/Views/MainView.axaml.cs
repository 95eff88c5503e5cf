/*
 * Avalonia user control whose constructor only loads the layout defined in its paired markup.
 */
using Avalonia.Controls;

namespace Trenchcoat.App.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
    }
}
