using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Controls.Shapes;
using Trenchcoat.App.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace Trenchcoat.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; all title bar and rail state comes from bindings to
    /// MainViewModel, so behaviour changes belong there.
    /// </summary>
    public MainView()
    {
        InitializeComponent();
    }
}
