using System.Threading.Tasks;

namespace MELLEBEX.Helpers;

public static class VideoHelpers
{
    /// <summary>
    /// The video's first frame as a temp PNG for the editor, at the full decoded resolution: the
    /// editor's crop rectangle is measured in its pixels and handed to ffmpeg's crop filter.
    /// Null when no frame could be read.
    /// </summary>
    public static Task<string?> FirstFrameAsync(string videoPath)
        => FfmpegHelper.ExtractFrameAsync(videoPath, null, ".png");
}
