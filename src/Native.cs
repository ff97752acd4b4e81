using System.Runtime.InteropServices;
using Windows.Storage;

namespace Lumen;

/// <summary>
/// The Win32 calls Lumen makes: natural sort, title bar colours, deleting through the shell
/// and the desktop background.
/// </summary>
internal static class Native
{
    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_CAPTION_COLOR = 35, DWMWA_TEXT_COLOR = 36,
        DWMWA_SYSTEMBACKDROP_TYPE = 38;
    const uint FO_DELETE = 3;
    const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_NOERRORUI = 0x400,
        FOF_WANTNUKEWARNING = 0x4000;
    const uint SPI_SETDESKWALLPAPER = 0x14, SPIF_UPDATEINIFILE = 0x1, SPIF_SENDCHANGE = 0x2;

    /// <summary>
    /// Unicode layout makes the string fields marshal as wide strings, as SHFileOperationW expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public int fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    /// <summary>
    /// Natural order compares digit runs as numbers, so "img2" sorts before "img10".
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int StrCmpLogicalW(string psz1, string psz2);

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHFileOperationW")]
    static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SystemParametersInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool SystemParametersInfo(uint action, uint param, string value, uint winIni);

    /// <summary>Title bar in the palette's colours. Older Windows refuses the attributes it doesn't know.</summary>
    public static void StyleTitleBar(nint hwnd)
    {
        var palette = Palettes.Current;
        // Return codes are ignored, so one refused attribute doesn't stop the rest from being set.
        SetAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, palette.Dark ? 1 : 0);
        SetAttribute(hwnd, DWMWA_CAPTION_COLOR, Palettes.ColorRef("Bg"));
        SetAttribute(hwnd, DWMWA_TEXT_COLOR, Palettes.ColorRef("Text"));
        // A backdrop of 0 leaves the window's backdrop as the system sets it.
        if (palette.Backdrop != 0) SetAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, palette.Backdrop);
    }

    /// <summary>
    /// Every attribute set here is a 4-byte int, passed by reference.
    /// </summary>
    static void SetAttribute(nint hwnd, int attribute, int value) =>
        DwmSetWindowAttribute(hwnd, attribute, ref value, sizeof(int));

    /// <summary>To the Recycle Bin without asking; the shell only asks when a file can't go there.</summary>
    public static (int code, bool cancelled) Recycle(nint hwnd, IEnumerable<string> paths) =>
        Delete(hwnd, paths, FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_WANTNUKEWARNING);

    /// <summary>
    /// Without the undo flag the files skip the Recycle Bin. No confirmation or error dialogs
    /// appear, so failures show only in the returned code.
    /// </summary>
    public static (int code, bool cancelled) DeletePermanently(nint hwnd, IEnumerable<string> paths) =>
        Delete(hwnd, paths, FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI);

    static (int code, bool cancelled) Delete(nint hwnd, IEnumerable<string> paths, ushort flags)
    {
        var op = new SHFILEOPSTRUCT
        {
            hwnd = hwnd,
            wFunc = FO_DELETE,
            pFrom = string.Join('\0', paths) + "\0\0",   // the list ends with an empty name
            fFlags = flags
        };
        int code = SHFileOperation(ref op);
        // Code 0 means the call itself succeeded. The second value reports whether any file was
        // left undone, for example by cancelling the shell's prompt.
        return (code, op.fAnyOperationsAborted != 0);
    }

    /// <summary>Sets the desktop background, saved to the profile and announced to every window.</summary>
    public static bool SetDesktopWallpaper(string path) =>
        SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, path, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);

    /// <summary>The desktop background from an image file Lumen wrote.</summary>
    public static async Task SetWallpaperAsync(nint hwnd, StorageFile file)
    {
        // SPIF_SENDCHANGE broadcasts the change to every top-level window, which can take a while,
        // so the call runs on the thread pool.
        if (!await Task.Run(() => SetDesktopWallpaper(file.Path)))
            throw new InvalidOperationException("Windows didn't take " + file.Path + " as the desktop background");
    }
}
