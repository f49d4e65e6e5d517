using System;

namespace MELLEBEX.ViewModels;

/// <summary>One file of the device folder shown in the media browser.</summary>
public class MediaItemViewModel
{
    /// <summary>Full path on the device; the selection key.</summary>
    public string FilePath { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string? SourcePath { get; init; }
    public DateTime? ImportedAt { get; init; }
    public bool HasLocalOrigin { get; init; }
    public bool IsVideo { get; init; }

    /// <summary>
    /// Called for every item when the browser's selection changes. The tiles read the selection
    /// from the browser view model themselves (IsSelected), so there is nothing to raise here.
    /// </summary>
    public void RaiseSelectionChanged() { }
}
