namespace MELLEBEX.Models;

/// <summary>What an edited import becomes on the device: a 368 px photo or video, or a 360 px background.</summary>
public enum MediaEditOutputKind
{
    Photo,
    Video,
    Background,
}
