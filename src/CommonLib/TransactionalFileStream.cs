using System;
using System.IO;

namespace CommonLib.Common
{
    /// <summary>
    /// Writes to a file beside the target; Commit puts it in place, and disposing without a
    /// commit removes it, so a failed write leaves no file.
    /// </summary>
    public class TransactionalFileStream : FileStream
    {
        private readonly string _path;
        private bool _committed;

        public TransactionalFileStream(string path, bool append, bool timeStampAsSuffix)
            : base(GetTempPath(path, timeStampAsSuffix), FileMode.Create, FileAccess.ReadWrite, FileShare.None)
        {
            _path = path;
            if (append && File.Exists(path))
            {
                using (var source = File.OpenRead(path)) source.CopyTo(this);
            }
        }

        /// <summary>Puts the written file at <paramref name="path"/>, or at the constructor's path when null.</summary>
        public void Commit(string path = null)
        {
            var target = path ?? _path;
            _committed = true;
            Dispose();
            try
            {
                if (File.Exists(target)) File.Delete(target);
                File.Move(Name, target);
            }
            catch
            {
                TryDelete(Name);
                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!_committed) TryDelete(Name);
        }

        private static string GetTempPath(string path, bool timeStampAsSuffix)
        {
            var suffix = timeStampAsSuffix ? DateTime.Now.ToString("yyyyMMddHHmmssfff") : Guid.NewGuid().ToString("N");
            return $"{path}.{suffix}.tmp";
        }

        private static void TryDelete(string file)
        {
            try
            {
                if (File.Exists(file)) File.Delete(file);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
