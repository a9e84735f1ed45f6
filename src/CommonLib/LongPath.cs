using System.IO;

namespace CommonLib
{
    /// <summary>
    /// The path forms shared by LongPathFile and LongPathDirectory: on Windows a full path of 260
    /// characters or more takes the \\?\ prefix that lifts the MAX_PATH limit.
    /// </summary>
    public static class LongPath
    {
        private const string Prefix = @"\\?\";

        public static string WithoutPrefix(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            if (path.StartsWith(Prefix)) path = path.Substring(Prefix.Length);
            return Path.GetFullPath(path);
        }

        public static string WithPrefix(string path)
        {
            var full = WithoutPrefix(path);
            if (string.IsNullOrEmpty(full) || Path.DirectorySeparatorChar != '\\' || full.Length < 260 || full.StartsWith(@"\\"))
                return full;
            return Prefix + full;
        }
    }
}
