using Microsoft.Windows.ApplicationModel.Resources;

namespace MELLEBEX.Models;

/// <summary>
/// The sections of the main sidebar. Weather is 0: an unset section reads as Weather.
/// </summary>
public enum SidebarItem
{
    Weather,
    Photos,
    Videos,
    Background,
    Theme,
    Device,
    Feedback,
    About,
}

public static class SidebarItemExtensions
{
    /// <summary>The folder on the dock's USB disk that a media section shows; null for the others.</summary>
    public static string? GetDeviceFolder(this SidebarItem item) => item switch
    {
        SidebarItem.Photos => "photo",
        SidebarItem.Videos => "video",
        SidebarItem.Background => "Ani_bg",
        _ => null,
    };

    /// <summary>The localised sidebar label (resource key "Sidebar_&lt;section&gt;"), English when the key is missing.</summary>
    public static string GetDisplayName(this SidebarItem item, ResourceLoader resourceLoader)
    {
        string val = resourceLoader.GetString("Sidebar_" + item);
        return string.IsNullOrEmpty(val) ? item.ToString() : val;
    }

    /// <summary>A Segoe MDL2 Assets glyph for the section.</summary>
    public static string GetIcon(this SidebarItem item) => item switch
    {
        SidebarItem.Weather => "\uE753",
        SidebarItem.Photos => "\uEB9F",
        SidebarItem.Videos => "\uE714",
        SidebarItem.Background => "\uE771",
        SidebarItem.Theme => "\uE790",
        SidebarItem.Device => "\uE713",
        SidebarItem.Feedback => "\uED15",
        _ => "\uE946",
    };
}
