using System.Runtime.InteropServices;

internal static partial class RM_WindowsFolderPicker
{
    /// <summary>Windows のファイルを開くダイアログ（CLSID_FileOpenDialog）。</summary>
    [ComImport]
    [Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
    private class FileOpenDialogRcw
    {
    }
}
