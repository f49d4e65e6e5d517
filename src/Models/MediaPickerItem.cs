using System;
using System.IO;
using System.Threading.Tasks;

namespace MELLEBEX.Models;

/// <summary>One item chosen in the in-app photo/video picker.</summary>
public class MediaPickerItem
{
    public bool IsVideo { get; set; }
    /// <summary>Lower case, without the dot.</summary>
    public string? OriginalExtension { get; set; }
    /// <summary>The picked file.</summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>The file's bytes, or null when it can't be read.</summary>
    public async Task<byte[]?> LoadDataAsync()
    {
        try { return await File.ReadAllBytesAsync(FilePath); }
        catch { return null; }
    }

    /// <summary>
    /// Copies the file to a new temp file and returns its path (the caller owns it), or null on failure.
    /// </summary>
    public async Task<string?> ExportToTempAsync()
    {
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "MELLEBEX_Import");
            Directory.CreateDirectory(dir);
            var temp = Path.Combine(dir, Guid.NewGuid().ToString("N") + Path.GetExtension(FilePath));
            await using (var src = File.OpenRead(FilePath))
            await using (var dst = File.Create(temp))
                await src.CopyToAsync(dst);
            return temp;
        }
        catch { return null; }
    }
}
