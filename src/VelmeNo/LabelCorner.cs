using System.ComponentModel.DataAnnotations;

namespace VelmeNo;

/// <summary>
/// Corner of the sub-panel that the labels sit in. The top-left corner is reserved by the platform
/// (it draws the indicator caption there), so labels anchored there are pushed below it.
/// </summary>
public enum LabelCorner
{
    /// <summary>
    /// Explicit numbers keep each corner's value the same if the members are listed in another
    /// order.
    /// </summary>
    [Display(Name = "Top left (below the platform caption)")]
    TopLeft = 0,
    [Display(Name = "Top right")]
    TopRight = 1,
    [Display(Name = "Bottom left")]
    BottomLeft = 2,
    [Display(Name = "Bottom right")]
    BottomRight = 3,
}
