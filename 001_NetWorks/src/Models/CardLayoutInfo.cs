/*
 * Holds the saved position, size, stacking and appearance of one dashboard card, kept in
 * AppSettings.DashboardLayouts.
 */
namespace NetWorks.Models;

public class CardLayoutInfo
{
    /// <summary>
    /// Position and size start as NaN. NaN compares unequal to every number, so code must test for
    /// it with double.IsNaN.
    /// </summary>
    public double Left { get; set; } = double.NaN;
    public double Top { get; set; } = double.NaN;
    public double Width { get; set; } = double.NaN;
    public double Height { get; set; } = double.NaN;
    public int Column { get; set; } = 0;
    public int Row { get; set; } = 0;
    public int ZIndex { get; set; } = 0;
    public bool IsLocked { get; set; } = false;
    public bool IsCustom { get; set; } = false;
    public double Opacity { get; set; } = 1.0;
    public string? FontFamilyOverride { get; set; }
    public double? FontSizeOverride { get; set; }
}
