using System;
using System.IO;

namespace OutlookGoogleCalendarSync.Helpers
{
    /// <summary>The add-in's files, all in one folder under the user's application data.</summary>
    internal static class AppPaths
    {
        public static string Folder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "OutlookGoogleCalendarSync");

        public static string DatabaseFile => Path.Combine(Folder, "eventmap.db");

        public static string SettingsFile => Path.Combine(Folder, "settings.json");

        public static string LogFile => Path.Combine(Folder, "sync.log");

        /// <summary>Google.Apis' FileDataStore keeps the signed-in user's token here.</summary>
        public static string GoogleTokenFolder => Path.Combine(Folder, "google-token");

        public static void Ensure()
        {
            Directory.CreateDirectory(Folder);
        }
    }
}
