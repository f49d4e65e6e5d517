namespace MELLEBEX.Models;

/// <summary>A re-edit whose source is gone: the view asks the user to locate it.</summary>
public class LocateSourceRequest
{
    public ImportMedia Record { get; set; } = new();
    public string DestFolder { get; set; } = string.Empty;
    public string DestBaseName { get; set; } = string.Empty;
}
