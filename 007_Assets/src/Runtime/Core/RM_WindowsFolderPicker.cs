/*
 * Shows the Windows shell folder-selection dialog through COM interop and returns the chosen
 * file-system path. Pick creates the dialog, switches it to folder mode, optionally sets a title
 * and a starting folder through TrySetInitialDirectory, shows it over the active window, and reads
 * the result as a shell item. Cancellation, errors and exceptions all become an empty string, so
 * callers never receive null. Every COM object and native string obtained is released in finally
 * blocks, even when an early return or exception occurs.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

internal static partial class RM_WindowsFolderPicker
{
    private const uint FOS_PICKFOLDERS = 0x00000020;
    private const uint FOS_FORCEFILESYSTEM = 0x00000040;
    private const uint FOS_NOCHANGEDIR = 0x00000008;
    private const uint SIGDN_FILESYSPATH = 0x80058000;
    private const uint ERROR_CANCELLED = 0x800704C7;

    /// <summary>
    /// For an IUnknown-based COM interface, the declaration order fixes each method's vtable slot,
    /// so methods here must not be reordered, removed or inserted even when unused.
    /// </summary>
    [ComImport]
    [Guid("d57c7288-d4ad-4768-be02-9d969532d960")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        /// <summary>
        /// PreserveSig makes Show return its HRESULT instead of throwing, which lets Pick treat
        /// cancellation as a normal outcome.
        /// </summary>
        [PreserveSig]
        int Show(IntPtr parent);
        void SetFileTypes(uint fileTypes, IntPtr filterSpec);
        void SetFileTypeIndex(uint fileType);
        void GetFileTypeIndex(out uint fileType);
        void Advise(IntPtr events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem folder);
        void SetFolder(IShellItem folder);
        void GetFolder(out IShellItem folder);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
        void AddPlace(IShellItem place, int alignment);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int result);
        void SetClientGuid([In] ref Guid guid);
        void ClearClientData();
        void SetFilter(IntPtr filter);
        void GetResults(out IntPtr items);
        void GetSelectedItems(out IntPtr items);
    }

    /// <summary>
    /// Only GetDisplayName is called, but the slots before it must still be declared so it lands on
    /// the correct vtable entry.
    /// </summary>
    [ComImport]
    [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(IntPtr bindingContext, ref Guid handler, ref Guid riid, out IntPtr result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint sigdnName, out IntPtr name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        [MarshalAs(UnmanagedType.LPWStr)] string path,
        IntPtr bindingContext,
        ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItem shellItem);

    [DllImport("user32.dll")]
    private static extern IntPtr GetActiveWindow();

    public static string Pick(string title, string initialDirectory)
    {
        IFileOpenDialog dialog = null;
        try
        {
            dialog = (IFileOpenDialog)new FileOpenDialogRcw();
            dialog.GetOptions(out uint options);
            // The current options are OR-ed in rather than replaced, so the dialog's default flags
            // stay set alongside folder picking, file-system-only results and leaving the working
            // directory unchanged.
            dialog.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_NOCHANGEDIR);
            if (!string.IsNullOrEmpty(title))
                dialog.SetTitle(title);

            TrySetInitialDirectory(dialog, initialDirectory);

            // A null active window still shows the dialog, just without an owner.
            int showResult = dialog.Show(GetActiveWindow());
            if (showResult != 0)
            {
                // Show returns a signed int, so the cancel code 0x800704C7 arrives as a negative
                // number; casting to uint makes the comparison with the constant match.
                if ((uint)showResult != ERROR_CANCELLED)
                    Debug.LogWarning($"[RuntimeMeshy] Windows folder dialog returned 0x{showResult:X8}");
                return string.Empty;
            }

            dialog.GetResult(out IShellItem shellItem);
            if (shellItem == null)
                return string.Empty;

            try
            {
                // The display-name buffer is allocated by the shell and must be freed with
                // FreeCoTaskMem, which the nested finally does after copying it into a managed
                // string.
                shellItem.GetDisplayName(SIGDN_FILESYSPATH, out IntPtr displayNamePtr);
                if (displayNamePtr == IntPtr.Zero)
                    return string.Empty;
                try
                {
                    return Marshal.PtrToStringUni(displayNamePtr) ?? string.Empty;
                }
                finally
                {
                    Marshal.FreeCoTaskMem(displayNamePtr);
                }
            }
            finally
            {
                // The shell item is released here before the outer finally releases the dialog.
                Marshal.ReleaseComObject(shellItem);
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"[RuntimeMeshy] Windows folder dialog failed: {ex.Message}");
            return string.Empty;
        }
        finally
        {
            if (dialog != null)
                Marshal.ReleaseComObject(dialog);
        }
    }

    /// <summary>
    /// Null or blank paths, unparsable paths and exceptions all leave the dialog at its own default
    /// folder; failure is only logged, never propagated to Pick.
    /// </summary>
    private static void TrySetInitialDirectory(IFileOpenDialog dialog, string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return;

        try
        {
            var iid = typeof(IShellItem).GUID;
            // A nonzero HRESULT or a null item means the path could not be turned into a shell
            // item, so no folder is set.
            if (SHCreateItemFromParsingName(directory, IntPtr.Zero, ref iid, out IShellItem folderItem) != 0 || folderItem == null)
                return;
            try
            {
                dialog.SetFolder(folderItem);
            }
            finally
            {
                Marshal.ReleaseComObject(folderItem);
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[RuntimeMeshy] 初期フォルダを設定できませんでした ({directory}): {ex.Message}");
        }
    }
}
