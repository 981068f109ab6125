/*
 * Shows a folder picker and returns the chosen directory path, or null when nothing is picked.
 * PickFolder calls NativeDialogGuard.Arm and then drives the Windows shell IFileOpenDialog through
 * COM in PickFolderWindows. Any exception there is logged as a warning, and the same title and
 * start folder are handed to PickFolderFallback, which uses StandaloneFileBrowser.OpenFolderPanel
 * instead. The COM path sets folder-only options, an optional title and start folder, and shows
 * the dialog parented to the active window. It then reads the result item's file-system path and
 * releases the dialog and result objects in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using UnityEngine;
using TriLibCore.SFB;

/// <summary>
/// 在 Windows 上打开原生的「现代」文件夹选择器（资源管理器 / 快速访问 样式），
/// 替代传统的树形目录对话框。失败时自动回退到 StandaloneFileBrowser。
/// </summary>
public static partial class ModernFolderPicker
{
    /// <summary>
    /// These bit flags are OR'd into the dialog's existing options. SIGDN_FILESYSPATH asks
    /// GetDisplayName for a file-system path, and S_OK is the success HRESULT that Show and
    /// SHCreateItemFromParsingName are compared against.
    /// </summary>
    private const uint FOS_PICKFOLDERS   = 0x00000020;
    private const uint FOS_FORCEFILESYSTEM = 0x00000040;
    private const uint FOS_PATHMUSTEXIST = 0x00000800;
    private const uint SIGDN_FILESYSPATH = 0x80058000;
    private const int  S_OK              = 0;

    /// <summary>
    /// Supplies the owner window for Show, so the dialog is parented to whichever window is active
    /// on the calling thread.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr GetActiveWindow();

    /// <summary>
    /// Turns the start directory string into an IShellItem for SetFolder; the int return is the
    /// HRESULT, which is checked instead of throwing.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        [MarshalAs(UnmanagedType.LPWStr)] string pszPath,
        IntPtr pbc,
        ref Guid riid,
        out IShellItem ppv);

    /// <summary>
    /// Calls are dispatched by vtable slot, so these methods must stay in exactly this order; Show
    /// is PreserveSig so a cancel comes back as a non-zero HRESULT, while failures in the other
    /// members throw and are caught by PickFolder.
    /// </summary>
    [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        [PreserveSig] int Show(IntPtr hwndParent);
        void SetFileTypes(uint cFileTypes, IntPtr rgFilterSpec);
        void SetFileTypeIndex(uint iFileType);
        void GetFileTypeIndex(out uint piFileType);
        void Advise(IntPtr pfde, out uint pdwCookie);
        void Unadvise(uint dwCookie);
        void SetOptions(uint fos);
        void GetOptions(out uint pfos);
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
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(IntPtr pFilter);
        void GetResults(out IntPtr ppenum);
        void GetSelectedItems(out IntPtr ppsai);
    }

    /// <summary>
    /// The same slot-order rule applies here; only GetDisplayName is called.
    /// </summary>
    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
        void GetParent(out IShellItem ppsi);
        void GetDisplayName(uint sigdnName, out IntPtr ppszName);
        void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
        void Compare(IShellItem psi, uint hint, out int piOrder);
    }

    /// <summary>
    /// 弹出原生现代文件夹选择器，返回选中目录的绝对路径；取消返回 null。
    /// </summary>
    public static string PickFolder(string title, string startDir)
    {
        NativeDialogGuard.Arm();
        try
        {
            return PickFolderWindows(title, startDir);
        }
        catch (Exception e)
        {
            // Exceptions from creating the dialog or from any non-PreserveSig call land here, and
            // the fallback gets the same arguments.
            Debug.LogWarning("[ModernFolderPicker] Modern dialog failed, using fallback: " + e.Message);
            return PickFolderFallback(title, startDir);
        }
    }

    /// <summary>用 StandaloneFileBrowser 作为兜底。</summary>
    public static string PickFolderFallback(string title, string startDir)
    {
        NativeDialogGuard.Arm();
        // A null startDir becomes an empty string, and false requests a single selection.
        IList<ItemWithStream> selection = StandaloneFileBrowser.OpenFolderPanel(title, startDir ?? "", false);
        if (selection != null && selection.Count > 0 && !string.IsNullOrEmpty(selection[0].Name))
        {
            string path = selection[0].Name;
            // Cuts a file path back to its folder: an existing file, or a missing path with an
            // extension, becomes its parent, e.g. C:/a/b.txt becomes C:/a. An existing directory,
            // or a missing path without an extension, is returned unchanged.
            if (File.Exists(path) || (!Directory.Exists(path) && Path.HasExtension(path)))
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    path = dir;
            }
            return path;
        }
        return null;
    }

    private static string PickFolderWindows(string title, string startDir)
    {
        // The cast queries the created COM object for IFileOpenDialog.
        IFileOpenDialog dialog = (IFileOpenDialog)new FileOpenDialogRCW();
        try
        {
            // Current options are read first and the folder flags OR'd in, so the options the
            // dialog already has are kept.
            dialog.GetOptions(out uint options);
            dialog.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);

            if (!string.IsNullOrEmpty(title))
                dialog.SetTitle(title);

            // The start folder is applied only when it exists; if parsing it fails, the dialog
            // opens at its own default location.
            if (!string.IsNullOrEmpty(startDir) && Directory.Exists(startDir))
            {
                Guid iidShellItem = typeof(IShellItem).GUID;
                if (SHCreateItemFromParsingName(startDir, IntPtr.Zero, ref iidShellItem, out IShellItem folderItem) == S_OK && folderItem != null)
                {
                    dialog.SetFolder(folderItem);
                    // Released right after SetFolder because this reference is not used again.
                    Marshal.ReleaseComObject(folderItem);
                }
            }

            // Any non-S_OK result, a user cancel included, gives null here without falling back.
            if (dialog.Show(GetActiveWindow()) != S_OK)
                return null;

            dialog.GetResult(out IShellItem result);
            if (result == null)
                return null;

            try
            {
                // GetDisplayName allocates the string with the COM task allocator, so it is copied
                // to a managed string and then freed with FreeCoTaskMem.
                result.GetDisplayName(SIGDN_FILESYSPATH, out IntPtr pathPtr);
                if (pathPtr == IntPtr.Zero)
                    return null;

                string path = Marshal.PtrToStringUni(pathPtr);
                Marshal.FreeCoTaskMem(pathPtr);
                return path;
            }
            finally
            {
                Marshal.ReleaseComObject(result);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(dialog);
        }
    }
}
