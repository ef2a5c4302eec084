/*
 * Reads whole files into memory for comparison, returning null, or -1 for a size, instead of
 * throwing on an empty path or an unreadable file.
 */
namespace TheHexDiff.Services;

public static class FileLoader
{
    public const long FileSizeWarn = 64 * 1024 * 1024;      // 64 MB
    public const long FileSizeMax  = 256 * 1024 * 1024;     // 256 MB

    public static byte[]? LoadFile(string filepath)
    {
        if (string.IsNullOrEmpty(filepath)) return null;

        try
        {
            var info = new FileInfo(filepath);
            // Files over FileSizeMax are refused before any read.
            if (!info.Exists || info.Length > FileSizeMax) return null;

            return File.ReadAllBytes(filepath);
        }
        catch
        {
            return null;
        }
    }

    public static long GetFileSize(string filepath)
    {
        if (string.IsNullOrEmpty(filepath)) return -1;
        try { return new FileInfo(filepath).Length; }
        catch { return -1; }
    }
}
