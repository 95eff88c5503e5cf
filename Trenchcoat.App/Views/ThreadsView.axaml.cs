using Avalonia.Controls;

namespace Trenchcoat.App.Views;

public partial class ThreadsView : UserControl
{
    /// <summary>
    /// Loads the markup layout; the DataContext must be a ThreadsViewModel for its compiled bindings.
    /// </summary>
    public ThreadsView() { InitializeComponent(); }
}
