using System.ComponentModel.DataAnnotations;

namespace VelmeNo;

/// <summary>
/// How the CVD accumulates: a rolling N-bar window, or cumulative per trading session.
/// </summary>
public enum CvdWindowMode
{
    /// <summary>
    /// Explicit values keep each mode's number fixed under reordering.
    /// </summary>
    [Display(Name = "Rolling window (bars)")]
    Rolling = 0,

    [Display(Name = "Session cumulative")]
    Session = 1,
}
