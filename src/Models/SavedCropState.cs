namespace MELLEBEX.Models;

/// <summary>The editor's zoom and pan for one device file. UserScale &gt; 0 means a crop was saved.</summary>
public class SavedCropState
{
    public double UserScale { get; set; }
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
}
