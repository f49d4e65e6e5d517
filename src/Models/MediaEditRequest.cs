namespace MELLEBEX.Models;

/// <summary>
/// One pending crop/trim edit, handed from the media browser to the edit page and back to
/// ConfirmMediaEditAsync.
/// </summary>
public sealed class MediaEditRequest
{
    /// <summary>The still the editor shows: the image itself, or a video's first frame.</summary>
    public string FrameImagePath { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public string? SourceBookmark { get; set; }
    /// <summary>The source is a temp copy that the import history takes over as the local original.</summary>
    public bool IsTempFile { get; set; }
    public MediaEditOutputKind OutputKind { get; set; }
    /// <summary>Full device folder path, e.g. E:\photo.</summary>
    public string DestFolder { get; set; } = string.Empty;
    /// <summary>Output file name without its extension.</summary>
    public string DestBaseName { get; set; } = string.Empty;
    public byte[]? OriginalData { get; set; }
    /// <summary>Extension of OriginalData, without the dot.</summary>
    public string? OriginalExtension { get; set; }
}
