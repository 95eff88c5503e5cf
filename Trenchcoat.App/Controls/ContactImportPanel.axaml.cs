using Avalonia.Controls;

namespace Trenchcoat.App.Controls;

/// <summary>The import preview over a ContactImportViewModel: the plan, then confirm or cancel.</summary>
public partial class ContactImportPanel : UserControl
{
    public ContactImportPanel() { InitializeComponent(); }
}
