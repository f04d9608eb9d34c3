/*
 * Checks that SettingsValidator collects every invalid field in one pass, and that settings with
 * only the Google client id and secret set pass validation.
 */
using OutlookGoogleCalendarSync.Models;
using OutlookGoogleCalendarSync.Services;
using Xunit;

namespace OutlookGoogleCalendarSync.Tests
{
    public class SettingsValidatorTests
    {
        [Fact]
        public void EachFaultIsReported()
        {
            // Six fields get a bad value, such as a negative count or a blank secret, while
            // GoogleClientId stays valid.
            var result = SettingsValidator.Validate(new SyncSettings
            {
                PastDays = -1, FutureDays = 0, SyncIntervalMinutes = -5,
                GoogleClientId = "id", GoogleClientSecret = " ", CalendarId = "", UpdateUrl = "sürüm.txt"
            });

            Assert.False(result.IsValid);
            Assert.Equal(6, result.Faults.Count);
            // Each phrase only needs to appear somewhere in Summary, so the rest of each message's
            // wording can change.
            foreach (var fault in new[] { "Geçmiş gün", "Gelecek gün", "aralığı", "gizli anahtarı", "takvim kimliği", "Güncelleme adresi" })
            {
                Assert.Contains(fault, result.Summary);
            }
            Assert.True(SettingsValidator.Validate(new SyncSettings { GoogleClientId = "id", GoogleClientSecret = "secret" }).IsValid);
        }
    }
}
