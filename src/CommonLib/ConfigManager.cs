using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace CommonLib.Common
{
    /// <summary>
    /// The user's settings, kept as JSON in pdfconverter\settings.json under the application data
    /// folder.
    /// </summary>
    public static class ConfigManager
    {
        private static readonly object SyncRoot = new object();
        private static Dictionary<string, string> _values;

        public static string SettingsFile { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "pdfconverter", "settings.json");

        public static int GetConvertOutputPathMode() => int.TryParse(GetValue("ConvertOutputPathMode"), out var mode) ? mode : 0;

        public static void SetConvertOutputPathMode(int mode) => SetValue("ConvertOutputPathMode", mode.ToString());

        public static string GetConvertPath() => GetValue("ConvertPath");

        public static void SetConvertPath(string path) => SetValue("ConvertPath", path);

        public static bool GetConvertViewFileInExplore(string key) => GetValue(key) != bool.FalseString;

        public static void SetConvertViewFileInExplore(bool value, string key) => SetValue(key, value.ToString());

        /// <summary>0: PNG, 1: JPEG.</summary>
        public static int GetPDFToImageOutputFormatIndex() => int.TryParse(GetValue("PDFToImageOutputFormatIndex"), out var index) ? index : 0;

        public static string GetValue(string key)
        {
            lock (SyncRoot)
            {
                return Load().TryGetValue(key, out var value) ? value : null;
            }
        }

        public static void SetValue(string key, string value)
        {
            lock (SyncRoot)
            {
                var values = Load();
                values[key] = value;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                    File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(values, Formatting.Indented));
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        private static Dictionary<string, string> Load()
        {
            if (_values != null) return _values;
            try
            {
                if (File.Exists(SettingsFile))
                    _values = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(SettingsFile));
            }
            catch (Exception)
            {
                // A damaged settings file starts over with the defaults.
            }

            return _values ?? (_values = new Dictionary<string, string>());
        }
    }
}
