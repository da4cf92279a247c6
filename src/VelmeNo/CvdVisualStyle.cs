using System.ComponentModel.DataAnnotations;

namespace VelmeNo;

/// <summary>
/// How the CVD is drawn in the sub-panel: one connected line, or filled bars.
/// </summary>
public enum CvdVisualStyle
{
    /// <summary>
    /// Explicit values keep each style's number fixed if members are reordered.
    /// </summary>
    [Display(Name = "Line")]
    Line = 0,
    [Display(Name = "Histogram")]
    Histogram = 1,
}
