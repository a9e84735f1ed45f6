using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace pdfconverter.Utils
{
    public static class UtilsManager
    {
        /// <summary>True when the file's extension is not one of <paramref name="extensions"/>.</summary>
        public static bool IsnotSupportFile(string path, string[] extensions)
        {
            var extension = Path.GetExtension(path);
            return string.IsNullOrEmpty(extension) || !extensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Opens Explorer on the file's folder, with the file selected when <paramref name="select"/>.</summary>
        public static void OpenFileInExplore(string path, bool select)
        {
            if (select)
                Process.Start("explorer.exe", $"/select,\"{path}\"");
            else
                OpenFolderInExplore(Path.GetDirectoryName(path));
        }

        public static void OpenFolderInExplore(string path)
        {
            if (Directory.Exists(path)) Process.Start("explorer.exe", $"\"{path}\"");
        }

        /// <summary>A folder name under <paramref name="parent"/> that is not taken: name, name (1), name (2)…</summary>
        public static string getValidFolder(string parent, string name)
        {
            var candidate = name;
            for (var i = 1; Directory.Exists(Path.Combine(parent, candidate)) || File.Exists(Path.Combine(parent, candidate)); i++)
                candidate = $"{name} ({i})";
            return candidate;
        }
    }

    public static class ExplorerUtils
    {
        public static Task SelectItemInExplorerAsync(string path, CancellationToken cancellationToken)
        {
            return Task.Run(() => UtilsManager.OpenFileInExplore(path, true), cancellationToken);
        }
    }

    /// <summary>Tells the user, with the system sound, that a converted file has been written.</summary>
    public class FileWatcherHelper
    {
        public static FileWatcherHelper Instance { get; } = new FileWatcherHelper();

        public bool TryShowNotify(string path)
        {
            if (string.IsNullOrEmpty(path) || !(File.Exists(path) || Directory.Exists(path))) return false;
            System.Media.SystemSounds.Asterisk.Play();
            return true;
        }
    }
}
