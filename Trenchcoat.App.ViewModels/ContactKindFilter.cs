namespace Trenchcoat.App.ViewModels;

/// <summary>Which kind of contact the list narrows to.</summary>
public enum ContactKindFilter
{
    /// <summary>
    /// The default value, so an uninitialised filter narrows nothing.
    /// </summary>
    All,
    Personal,
    Professional,
}
