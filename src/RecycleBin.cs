using System.IO;
using System.Text;
using System.Security.Principal;

namespace Lumen;

/// <summary>
/// Puts a file back where it was deleted from, straight from the $Recycle.Bin index.
/// The move refuses when the original name is taken.
/// </summary>
internal static class RecycleBin
{
    public static bool Restore(string originalPath)
    {
        try
        {
            string? root = Path.GetPathRoot(originalPath);
            string? sid = WindowsIdentity.GetCurrent().User?.Value;
            // UNC paths and a missing user SID are not handled, so the restore gives up.
            if (string.IsNullOrEmpty(root) || sid == null || root.StartsWith(@"\\")) return false;

            var bin = new DirectoryInfo(Path.Combine(root, @"$Recycle.Bin", sid));
            if (!bin.Exists) return false;

            FileInfo? index = null;
            DateTime indexTime = DateTime.MinValue;
            foreach (var info in bin.EnumerateFiles(@"$I*"))
            {
                if (!TryRead(info.FullName, out var path, out var deleted)) continue;
                if (path.Equals(originalPath, StringComparison.OrdinalIgnoreCase) && deleted >= indexTime)
                {
                    index = info;
                    indexTime = deleted;
                }
            }
            if (index == null) return false;

            // $I and $R share the rest of their name.
            string data = Path.Combine(bin.FullName, @"$R" + index.Name[2..]);
            // A missing $R means the data is gone; an existing original is never overwritten.
            if (!File.Exists(data) || File.Exists(originalPath)) return false;

            // The parent folder may have been deleted as well.
            Directory.CreateDirectory(Path.GetDirectoryName(originalPath)!);
            File.Move(data, originalPath);
            // The index is removed only after the move succeeds, so a failed move leaves the bin
            // entry whole.
            index.Delete();   // the shell treats the item as restored once both halves are gone
            return true;
        }
        catch (Exception ex)
        {
            MainWindow.Debug("recycle restore failed: " + ex.Message);
            return false;
        }
    }

    // $I: version (i64), size (i64), deletion time (FILETIME), then the original
    // path, NUL-terminated UTF-16 in v1 and length-prefixed in v2.
    static bool TryRead(string file, out string path, out DateTime deleted)
    {
        path = ""; deleted = DateTime.MinValue;
        byte[] b = File.ReadAllBytes(file);
        // 28 bytes covers the 24-byte header plus the v2 length field.
        if (b.Length < 28) return false;
        long version = BitConverter.ToInt64(b, 0);
        deleted = DateTime.FromFileTimeUtc(BitConverter.ToInt64(b, 16));
        if (version == 2)
        {
            int chars = BitConverter.ToInt32(b, 24);
            if (28 + chars * 2 > b.Length) return false;
            path = Encoding.Unicode.GetString(b, 28, chars * 2).TrimEnd('\0');
        }
        else
        {
            // v1 holds at most 520 bytes, i.e. 260 UTF-16 characters.
            int len = Math.Min(520, b.Length - 24);
            path = Encoding.Unicode.GetString(b, 24, len).Split('\0')[0];
        }
        // An empty path counts as unreadable.
        return path.Length > 0;
    }
}
