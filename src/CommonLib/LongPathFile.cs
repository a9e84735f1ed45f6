using System.IO;

namespace CommonLib.Common
{
    public class LongPathFile
    {
        private readonly string _path;

        private LongPathFile(string path) => _path = path;

        public string FullPathWithoutPrefix => LongPath.WithoutPrefix(_path);

        public bool IsExists => File.Exists(LongPath.WithPrefix(_path));

        public static explicit operator LongPathFile(string path) => new LongPathFile(path);

        public static explicit operator string(LongPathFile file) => LongPath.WithPrefix(file._path);
    }

    public class LongPathDirectory
    {
        private readonly string _path;

        private LongPathDirectory(string path) => _path = path;

        public string FullPathWithoutPrefix => LongPath.WithoutPrefix(_path);

        public bool IsExists => Directory.Exists(LongPath.WithPrefix(_path));

        public static explicit operator LongPathDirectory(string path) => new LongPathDirectory(path);

        public static explicit operator string(LongPathDirectory directory) => LongPath.WithPrefix(directory._path);
    }
}
