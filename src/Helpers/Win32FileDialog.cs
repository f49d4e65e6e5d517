using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MELLEBEX.Helpers;

/// <summary>
/// The classic Win32 open-file dialog (GetOpenFileNameW). Callers run it from thread-pool
/// threads, so each call shows the dialog on its own STA thread, modal to the given window.
/// Filters are (label, "*.jpg;*.jpeg") pairs.
/// </summary>
public static class Win32FileDialog
{
    private const int OFN_ALLOWMULTISELECT = 0x00000200;
    private const int OFN_PATHMUSTEXIST = 0x00000800;
    private const int OFN_FILEMUSTEXIST = 0x00001000;
    private const int OFN_NOCHANGEDIR = 0x00000008;
    private const int OFN_EXPLORER = 0x00080000;

    // Room for many selected names in one multi-select result.
    private const int FileBufferChars = 65536;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OPENFILENAME
    {
        public int lStructSize;
        public IntPtr hwndOwner;
        public IntPtr hInstance;
        public string lpstrFilter;
        public IntPtr lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        public IntPtr lpstrFile;
        public int nMaxFile;
        public IntPtr lpstrFileTitle;
        public int nMaxFileTitle;
        public string? lpstrInitialDir;
        public string? lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public string? lpstrDefExt;
        public IntPtr lCustData;
        public IntPtr lpfnHook;
        public string? lpTemplateName;
        public IntPtr pvReserved;
        public int dwReserved;
        public int FlagsEx;
    }

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetOpenFileNameW(ref OPENFILENAME ofn);

    /// <summary>The chosen files; empty when cancelled.</summary>
    public static IReadOnlyList<string> PickMultipleFiles(IntPtr hwnd, List<(string, string)> filters)
        => RunOnSta(() => Show(hwnd, filters, multiple: true));

    /// <summary>The chosen file; null when cancelled.</summary>
    public static string? PickSingleFile(IntPtr hwnd, List<(string, string)> filters)
    {
        var picked = RunOnSta(() => Show(hwnd, filters, multiple: false));
        return picked.Count > 0 ? picked[0] : null;
    }

    private static List<string> RunOnSta(Func<List<string>> show)
    {
        List<string> result = new();
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try { result = show(); }
            catch (Exception ex) { error = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (error != null) throw error;
        return result;
    }

    private static List<string> Show(IntPtr hwnd, List<(string, string)> filters, bool multiple)
    {
        // "label\0pattern\0label\0pattern\0\0"
        var filter = new StringBuilder();
        foreach (var (label, pattern) in filters)
            filter.Append(label).Append('\0').Append(pattern).Append('\0');
        filter.Append('\0');

        IntPtr buffer = Marshal.AllocHGlobal(FileBufferChars * sizeof(char));
        try
        {
            Marshal.WriteInt16(buffer, 0);
            var ofn = new OPENFILENAME
            {
                lStructSize = Marshal.SizeOf<OPENFILENAME>(),
                hwndOwner = hwnd,
                lpstrFilter = filter.ToString(),
                nFilterIndex = 1,
                lpstrFile = buffer,
                nMaxFile = FileBufferChars,
                Flags = OFN_EXPLORER | OFN_PATHMUSTEXIST | OFN_FILEMUSTEXIST | OFN_NOCHANGEDIR
                        | (multiple ? OFN_ALLOWMULTISELECT : 0),
            };
            // False on cancel and on errors alike.
            if (!GetOpenFileNameW(ref ofn)) return new List<string>();

            // One file: "C:\dir\a.jpg\0\0". Several: "C:\dir\0a.jpg\0b.jpg\0\0".
            var parts = new List<string>();
            int offset = 0;
            while (true)
            {
                var s = Marshal.PtrToStringUni(buffer + offset * sizeof(char));
                if (string.IsNullOrEmpty(s)) break;
                parts.Add(s);
                offset += s.Length + 1;
            }
            if (parts.Count <= 1) return parts;
            var dir = parts[0];
            var files = new List<string>(parts.Count - 1);
            for (int i = 1; i < parts.Count; i++) files.Add(Path.Combine(dir, parts[i]));
            return files;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
