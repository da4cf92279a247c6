using System.ComponentModel.DataAnnotations;

namespace VelmeNo;

/// <summary>
/// How the two CVD-Bar segments are drawn: stacked on top of each other from the same baseline, or
/// placed next to each other as two bars.
/// </summary>
public enum CvdHistogramLayout
{
    /// <summary>
    /// Explicit values keep each layout's number fixed if the members are reordered.
    /// </summary>
    [Display(Name = "Overlaid (on top of each other)")]
    Overlaid = 0,
    [Display(Name = "Side by side")]
    SideBySide = 1,
}
