using System.Reflection;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;

namespace MELLEBEX.Helpers;

/// <summary>
/// Gives any element the hand (link) cursor. WinUI exposes the pointer cursor only as the
/// protected UIElement.ProtectedCursor, so it is set through reflection.
/// </summary>
public static class HandCursorHelper
{
    private static readonly PropertyInfo ProtectedCursor =
        typeof(UIElement).GetProperty("ProtectedCursor", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>True shows the hand over the element; false returns it to the default cursor.</summary>
    public static void SetIsHandCursor(UIElement element, bool value) =>
        ProtectedCursor.SetValue(element, value ? InputSystemCursor.Create(InputSystemCursorShape.Hand) : null);
}
