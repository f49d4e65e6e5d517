/*
 * Shows the Windows shell folder picker through raw COM interop and returns the chosen folder's
 * file-system path. PickFolder creates the shell FileOpenDialog object, adds folder-only and
 * file-system options, sets an optional starting folder from a path, shows the dialog modally over
 * the owner window, and reads the result's path. The interface declarations list methods in the
 * order the COM objects lay them out, because the runtime calls them by position. Every COM object
 * and native string it receives is released in finally blocks.
 */
using System;
using System.Runtime.InteropServices;

namespace MELLEBEX.Services
{
    /// <summary>
    /// Unpackaged WinUI 3 apps crash under a [STAThread] host when using WinRT's FolderPicker
    /// (E_INVALIDARG 0x80070057 - ICustomPropertyProviderImpl::GetProperty(String)).
    /// Calling the native Windows Shell IFileOpenDialog (FOS_PICKFOLDERS) directly avoids the WinRT metadata casting path entirely.
    /// </summary>
    internal static partial class NativeFolderPickerHelper
    {
        /// <summary>
        /// Turns a path string into an IShellItem; it returns an HRESULT, and only 0 is treated as
        /// success.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
            IntPtr pbc,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out IShellItem ppv);

        /// <summary>
        /// With InterfaceIsIUnknown, calls are bound by slot position, so this list must keep the
        /// native order of the base dialog methods followed by the open-dialog ones; reordering or
        /// removing an entry makes calls hit the wrong method.
        /// </summary>
        [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            /// <summary>
            /// PreserveSig returns the HRESULT instead of throwing, so a cancelled dialog comes
            /// back as a non-zero value rather than an exception.
            /// </summary>
            [PreserveSig] int Show(IntPtr parent);
            void SetFileTypes(uint cFileTypes, IntPtr rgFilterSpec);
            void SetFileTypeIndex(uint iFileType);
            void GetFileTypeIndex(out uint piFileType);
            void Advise(IntPtr pfde, out uint pdwCookie);
            void Unadvise(uint dwCookie);
            void SetOptions(FOS fos);
            void GetOptions(out FOS pfos);
            void SetDefaultFolder(IShellItem psi);
            void SetFolder(IShellItem psi);
            void GetFolder(out IShellItem ppsi);
            void GetCurrentSelection(out IShellItem ppsi);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            void GetResult(out IShellItem ppsi);
            void AddPlace(IShellItem psi, uint fdap);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
            void Close(int hr);
            void SetClientGuid([In] ref Guid guid);
            void ClearClientData();
            void SetFilter(IntPtr pFilter);
            void GetResults(out IntPtr ppenum);
            void GetSelectedItems(out IntPtr ppsai);
        }

        /// <summary>
        /// Same slot-order rule as above; only GetDisplayName is called, but the earlier entries
        /// keep it in the right position.
        /// </summary>
        [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr pbc, [In] ref Guid bhid, [In] ref Guid riid, out IntPtr ppv);
            void GetParent(out IShellItem ppsi);
            void GetDisplayName(SIGDN sigdnName, out IntPtr ppszName);
            void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
            void Compare(IShellItem psi, uint hint, out int piOrder);
        }

        [Flags]
        private enum FOS : uint
        {
            FOS_PICKFOLDERS = 0x00000020,
            FOS_FORCEFILESYSTEM = 0x00000040,
            FOS_PATHMUSTEXIST = 0x00000800,
        }

        private enum SIGDN : uint
        {
            SIGDN_FILESYSPATH = 0x80058000,
        }

        /// <summary>
        /// The shell's FileOpenDialog coclass; a new instance is cast to IFileOpenDialog.
        /// </summary>
        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialogRCW { }

        /// <summary>
        /// Opens a native folder picker window and returns the selected folder's absolute path, or null if cancelled.
        /// Must be called on the UI thread (a .NET-native modal dialog, ownerHwnd is WinUI3's own native window handle).
        /// </summary>
        public static string? PickFolder(IntPtr ownerHwnd, string? initialDirectory = null)
        {
            // Creating the class instance creates the COM dialog; the cast makes the runtime ask
            // it for IFileOpenDialog.
            var dialog = (IFileOpenDialog)new FileOpenDialogRCW();
            try
            {
                // Reads the current options first and ORs in the new flags, so default options the
                // dialog already has are kept.
                dialog.GetOptions(out var opts);
                opts |= FOS.FOS_PICKFOLDERS | FOS.FOS_FORCEFILESYSTEM | FOS.FOS_PATHMUSTEXIST;
                dialog.SetOptions(opts);

                // A missing or blank starting path is ignored and the dialog opens wherever the
                // shell decides.
                if (!string.IsNullOrWhiteSpace(initialDirectory) && System.IO.Directory.Exists(initialDirectory))
                {
                    if (SHCreateItemFromParsingName(initialDirectory, IntPtr.Zero, typeof(IShellItem).GUID, out var folderItem) == 0
                        && folderItem != null)
                    {
                        // SetFolder opens the dialog in this folder even if the shell remembers a
                        // different one; SetDefaultFolder would apply only when nothing is
                        // remembered.
                        dialog.SetFolder(folderItem);
                        Marshal.ReleaseComObject(folderItem);
                    }
                }

                // Any non-zero HRESULT, whether cancellation or a failure, returns null, so
                // callers cannot tell the two apart.
                if (dialog.Show(ownerHwnd) != 0) return null; // cancelled
                dialog.GetResult(out var item);
                try
                {
                    // The shell allocates this string with the COM task allocator, so it is copied
                    // into a managed string and then freed with FreeCoTaskMem.
                    item.GetDisplayName(SIGDN.SIGDN_FILESYSPATH, out var pszPath);
                    try { return Marshal.PtrToStringUni(pszPath); }
                    finally { Marshal.FreeCoTaskMem(pszPath); }
                }
                finally
                {
                    Marshal.ReleaseComObject(item);
                }
            }
            finally
            {
                // The dialog is released even when an option call or GetResult throws.
                Marshal.ReleaseComObject(dialog);
            }
        }
    }
}
