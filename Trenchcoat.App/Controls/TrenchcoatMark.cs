// Placeholder for the brand mark, whose art is not part of these files: it draws nothing.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Trenchcoat.App.Controls;

/// <summary>
/// Takes the size and the properties the views set on the mark, and draws nothing.
/// </summary>
public sealed class TrenchcoatMark : Control
{
    public static readonly StyledProperty<IBrush?> ForegroundProperty =
        AvaloniaProperty.Register<TrenchcoatMark, IBrush?>(nameof(Foreground));

    public static readonly StyledProperty<double> LineWidthProperty =
        AvaloniaProperty.Register<TrenchcoatMark, double>(nameof(LineWidth));

    public static readonly StyledProperty<double> LineOpacityProperty =
        AvaloniaProperty.Register<TrenchcoatMark, double>(nameof(LineOpacity), 1d);

    public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    public double LineWidth { get => GetValue(LineWidthProperty); set => SetValue(LineWidthProperty, value); }

    public double LineOpacity { get => GetValue(LineOpacityProperty); set => SetValue(LineOpacityProperty, value); }
}
