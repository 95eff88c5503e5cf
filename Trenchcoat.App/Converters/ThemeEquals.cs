using Avalonia.Data.Converters;
using Trenchcoat.App.ViewModels.Services;

namespace Trenchcoat.App.Converters;

/// <summary>True when the bound theme is the one named.</summary>
public static class ThemeEquals
{
    public static IValueConverter Dark { get; } = new FuncValueConverter<AppTheme, bool>(t => t == AppTheme.Dark);

    public static IValueConverter Light { get; } = new FuncValueConverter<AppTheme, bool>(t => t == AppTheme.Light);
}
