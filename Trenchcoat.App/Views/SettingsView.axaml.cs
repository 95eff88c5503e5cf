/*
 * Avalonia user control whose constructor loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace Trenchcoat.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // Without this call the control shows none of its markup.
        InitializeComponent();
    }
}
