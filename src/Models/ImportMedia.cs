using System;

namespace MELLEBEX.Models;

/// <summary>
/// One import record of import_history.json: where a device file came from and its kept original.
/// </summary>
public class ImportMedia
{
    public string SourcePath { get; set; } = string.Empty;
    public string? SourceBookmark { get; set; }
    /// <summary>The file name on the device, with its extension.</summary>
    public string DestinationName { get; set; } = string.Empty;
    /// <summary>The device folder, e.g. "photo".</summary>
    public string Folder { get; set; } = string.Empty;
    /// <summary>UTC.</summary>
    public DateTime ImportedAt { get; set; }
    public string? LocalOriginalPath { get; set; }
}
