/*
 * Settings read once from settings.json beside the executable with AppJson.Options; a missing or
 * unreadable file gives the defaults. A null URL leaves the value written in the code in force.
 */
using System;
using System.IO;
using System.Text.Json;

namespace GalnoZo
{
    public class AppSettings
    {
        public const string FileName = "settings.json";

        public string Language { get; set; }
        public int NoticeCheckPeriod { get; set; }
        public string NodeLogUploadUrl { get; set; }
        public string UsageEventUrl { get; set; }

        static AppSettings current;
        public static AppSettings Current
        {
            get
            {
                if (current == null)
                    current = Load(Path.Combine(AppContext.BaseDirectory, FileName));
                return current;
            }
        }

        public static AppSettings Load(string path)
        {
            try
            {
                if (File.Exists(path))
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), AppJson.Options) ?? new AppSettings();
            }
            catch (Exception)
            {
            }
            return new AppSettings();
        }
    }
}
