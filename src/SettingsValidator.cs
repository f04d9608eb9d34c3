using System;
using System.Collections.Generic;
using OutlookGoogleCalendarSync.Models;

namespace OutlookGoogleCalendarSync.Services
{
    internal static class SettingsValidator
    {
        public static SettingsValidationResult Validate(SyncSettings settings)
        {
            var faults = new List<string>();
            if (settings.PastDays < 0)
            {
                faults.Add("Geçmiş gün sayısı negatif olamaz.");
            }
            if (settings.FutureDays < 1)
            {
                faults.Add("Gelecek gün sayısı en az 1 olmalıdır.");
            }
            if (settings.SyncIntervalMinutes < 0)
            {
                faults.Add("Otomatik senkronizasyon aralığı negatif olamaz.");
            }
            if (string.IsNullOrWhiteSpace(settings.GoogleClientId) ||
                string.IsNullOrWhiteSpace(settings.GoogleClientSecret))
            {
                faults.Add("Google istemci kimliği ve gizli anahtarı girilmelidir.");
            }
            if (string.IsNullOrWhiteSpace(settings.CalendarId))
            {
                faults.Add("Google takvim kimliği girilmelidir.");
            }
            if (!string.IsNullOrWhiteSpace(settings.UpdateUrl) &&
                !Uri.IsWellFormedUriString(settings.UpdateUrl, UriKind.Absolute))
            {
                faults.Add("Güncelleme adresi geçerli bir adres değil.");
            }
            return new SettingsValidationResult(faults);
        }
    }
}
