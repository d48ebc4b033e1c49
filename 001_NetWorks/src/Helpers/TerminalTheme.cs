/*
 * Holds the brushes the ANSI renderer maps colour codes to. Every property has a default, so a
 * theme with only BaseBrush set, as Parse's Brush overload builds, still colours every code.
 */
using System.Windows.Media;

namespace NetWorks.Helpers;

public class TerminalTheme
{
    public Brush BaseBrush { get; set; } = Brushes.White;
    public Brush SuccessBrush { get; set; } = (Brush)new BrushConverter().ConvertFrom("#00E28B")!;
    public Brush CriticalBrush { get; set; } = (Brush)new BrushConverter().ConvertFrom("#FF5F5F")!;
    public Brush AccentBrush { get; set; } = (Brush)new BrushConverter().ConvertFrom("#4D97FF")!;
    public Brush CyanBrush { get; set; } = (Brush)new BrushConverter().ConvertFrom("#00FFFF")!;
    public Brush SpecialBrush { get; set; } = Brushes.Magenta;
}
