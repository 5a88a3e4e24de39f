namespace CyreTra;

internal static class PathUtilExt
{
    /// <summary>The folder's full name when it exists, else the input unchanged.</summary>
    public static string GetFullNameIfExists(string dir) => Directory.Exists(dir) ? new DirectoryInfo(dir).FullName : dir;
}
