using System.IO;
using Newtonsoft.Json;
using OutlookGoogleCalendarSync.Helpers;
using OutlookGoogleCalendarSync.Models;

namespace OutlookGoogleCalendarSync.Services
{
    /// <summary>Keeps the settings as JSON under AppPaths; the defaults stand until the first save.</summary>
    internal sealed class SettingsStore
    {
        public SyncSettings Load()
        {
            var path = AppPaths.SettingsFile;
            if (!File.Exists(path)) { return new SyncSettings(); }
            return JsonConvert.DeserializeObject<SyncSettings>(File.ReadAllText(path)) ?? new SyncSettings();
        }

        public void Save(SyncSettings settings)
        {
            AppPaths.Ensure();
            File.WriteAllText(AppPaths.SettingsFile, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
    }
}
