using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MELLEBEX.Helpers;

/// <summary>
/// Accepts Explorer file drops on the main window through WM_DROPFILES. UIPI blocks OLE drag and
/// drop between processes of different integrity levels (e.g. Explorer into an elevated app);
/// letting WM_DROPFILES and its helper messages through the window's message filter makes those
/// drops arrive anyway.
/// </summary>
public static class ElevatedFileDropHelper
{
    private const uint WM_DROPFILES = 0x0233;
    private const uint WM_COPYDATA = 0x004A;
    private const uint WM_COPYGLOBALDATA = 0x0049;
    private const uint MSGFLT_ALLOW = 1;
    private const nuint SubclassId = 0x0233;

    private delegate nint SUBCLASSPROC(nint hWnd, uint uMsg, nint wParam, nint lParam, nuint uIdSubclass, nint dwRefData);

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(nint hWnd, SUBCLASSPROC pfnSubclass, nuint uIdSubclass, nint dwRefData);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hWnd, uint uMsg, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ChangeWindowMessageFilterEx(nint hWnd, uint message, uint action, nint pChangeFilterStruct);

    [DllImport("shell32.dll")]
    private static extern void DragAcceptFiles(nint hWnd, bool fAccept);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFileW(nint hDrop, uint iFile, [Out] char[]? lpszFile, uint cch);

    [DllImport("shell32.dll")]
    private static extern void DragFinish(nint hDrop);

    // Kept in a field: comctl32 holds the native pointer for as long as the window lives.
    private static readonly SUBCLASSPROC s_proc = WndProc;
    private static nint s_installedHwnd;

    /// <summary>Raised with the dropped paths, on the window's thread.</summary>
    public static event Action<IReadOnlyList<string>>? FilesDropped;

    /// <summary>Hooks the window once; later calls for the same window do nothing.</summary>
    public static void EnsureInstalled(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || s_installedHwnd == hwnd) return;
        s_installedHwnd = hwnd;
        ChangeWindowMessageFilterEx(hwnd, WM_DROPFILES, MSGFLT_ALLOW, 0);
        ChangeWindowMessageFilterEx(hwnd, WM_COPYDATA, MSGFLT_ALLOW, 0);
        ChangeWindowMessageFilterEx(hwnd, WM_COPYGLOBALDATA, MSGFLT_ALLOW, 0);
        DragAcceptFiles(hwnd, true);
        SetWindowSubclass(hwnd, s_proc, SubclassId, 0);
    }

    private static nint WndProc(nint hWnd, uint uMsg, nint wParam, nint lParam, nuint uIdSubclass, nint dwRefData)
    {
        if (uMsg != WM_DROPFILES)
            return DefSubclassProc(hWnd, uMsg, wParam, lParam);

        var paths = new List<string>();
        try
        {
            uint count = DragQueryFileW(wParam, 0xFFFFFFFF, null, 0);
            for (uint i = 0; i < count; i++)
            {
                uint len = DragQueryFileW(wParam, i, null, 0);
                var buf = new char[len + 1];
                DragQueryFileW(wParam, i, buf, len + 1);
                paths.Add(new string(buf, 0, (int)len));
            }
        }
        finally
        {
            DragFinish(wParam);
        }
        if (paths.Count > 0) FilesDropped?.Invoke(paths);
        return 0;
    }
}
