/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace Trenchcoat.App.Views;

public partial class TagsView : UserControl
{
    public TagsView() { InitializeComponent(); }
}
