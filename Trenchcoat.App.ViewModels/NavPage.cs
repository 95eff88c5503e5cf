namespace Trenchcoat.App.ViewModels;

/// <summary>Which top-level page the shell is showing.</summary>
public enum NavPage
{
    /// <summary>
    /// Contacts is the default value of NavPage.
    /// </summary>
    Contacts,
    Tags,
    Threads,
    Settings,
}
