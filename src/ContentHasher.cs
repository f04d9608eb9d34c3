using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using OutlookGoogleCalendarSync.Models;

namespace OutlookGoogleCalendarSync.Helpers
{
    /// <summary>
    /// Hashes the content that both sides share, so an Outlook item and a Google event with the
    /// same title, times, place and text give the same string.
    /// </summary>
    internal static class ContentHasher
    {
        public static string FromSnapshot(CalendarEventSnapshot snapshot)
        {
            return Hash(snapshot.Subject, snapshot.StartUtc, snapshot.EndUtc, snapshot.Location, snapshot.Body);
        }

        public static string FromExternal(ExternalEvent external)
        {
            return Hash(external.Summary,
                        external.StartUtc ?? DateTime.MinValue,
                        external.EndUtc ?? DateTime.MinValue,
                        external.Location,
                        external.Description);
        }

        private static string Hash(string title, DateTime startUtc, DateTime endUtc, string location, string text)
        {
            // Both calendars keep times to the minute, and Outlook ends its bodies with CRLF.
            var content = string.Join("\n",
                                      Normalize(title),
                                      startUtc.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture),
                                      endUtc.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture),
                                      Normalize(location),
                                      Normalize(text));
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", string.Empty);
            }
        }

        private static string Normalize(string value)
        {
            return (value ?? string.Empty).Replace("\r\n", "\n").Trim();
        }
    }
}
