using System.ComponentModel.DataAnnotations;

namespace VelmeNo;

/// <summary>
/// How a confirmed divergence between price and the buy/sell imbalance is marked on the price chart.
/// </summary>
public enum DivergenceMarker
{
    /// <summary>
    /// Explicit values keep each marker's number fixed if members are reordered.
    /// </summary>
    [Display(Name = "Dot")]
    Dot = 0,
    [Display(Name = "Arrow")]
    Arrow = 1,
    [Display(Name = "Cross")]
    Cross = 2,
    [Display(Name = "Block")]
    Block = 3,
}
