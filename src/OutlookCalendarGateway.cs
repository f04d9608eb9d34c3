using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using OutlookGoogleCalendarSync.Models;
using Exception = System.Exception;

namespace OutlookGoogleCalendarSync.Services
{
    /// <summary>
    /// Reads and writes the default Outlook calendar. Every member must be called on Outlook's
    /// UI thread.
    /// </summary>
    internal sealed class OutlookCalendarGateway
    {
        /// <summary>The user property that holds the Google event id on an appointment.</summary>
        private const string GoogleIdProperty = "GoogleEventId";

        private readonly Application _application;

        public OutlookCalendarGateway(Application application)
        {
            _application = application;
        }

        /// <summary>
        /// Every appointment that overlaps the window. Recurring series come as their master item,
        /// flagged. An item that can't be read is reported and skipped.
        /// </summary>
        public List<CalendarEventSnapshot> ReadWindow(DateTime startUtc, DateTime endUtc, SyncReport report)
        {
            var snapshots = new List<CalendarEventSnapshot>();
            // Outlook filters on local times written in its "g" form, such as "03/01/2024 09:00".
            var filter = "[End] > '" + FilterTime(startUtc) + "' AND [Start] < '" + FilterTime(endUtc) + "'";
            var folder = CalendarFolder();
            var items = folder.Items;
            var found = items.Restrict(filter);
            try
            {
                foreach (var entry in found)
                {
                    var item = entry as AppointmentItem;
                    if (item == null)
                    {
                        Release(entry);
                        continue;
                    }
                    try
                    {
                        snapshots.Add(Snapshot(item));
                    }
                    catch (Exception exception)
                    {
                        report.AddError("Outlook kaydı okunamadı: " + exception.Message);
                    }
                    finally
                    {
                        Release(item);
                    }
                }
            }
            finally
            {
                Release(found);
                Release(items);
                Release(folder);
            }
            return snapshots;
        }

        /// <summary>
        /// Writes the Google event onto the item with that entry id, or onto a new appointment
        /// when the id is null, and returns the saved item.
        /// </summary>
        public CalendarEventSnapshot Upsert(ExternalEvent external, string entryId)
        {
            var item = string.IsNullOrEmpty(entryId)
                ? (AppointmentItem)_application.CreateItem(OlItemType.olAppointmentItem)
                : (AppointmentItem)_application.Session.GetItemFromID(entryId);
            try
            {
                item.Subject = external.Summary;
                item.Location = external.Location;
                item.Body = external.Description;
                item.Start = external.StartUtc.Value.ToLocalTime();
                item.End = external.EndUtc.Value.ToLocalTime();
                SetGoogleId(item, external.Id);
                item.Save();
                return Snapshot(item);
            }
            finally
            {
                Release(item);
            }
        }

        /// <summary>Returns the item's modification time after the save, in UTC.</summary>
        public DateTime StampGoogleId(string entryId, string googleEventId)
        {
            var item = (AppointmentItem)_application.Session.GetItemFromID(entryId);
            try
            {
                SetGoogleId(item, googleEventId);
                item.Save();
                return item.LastModificationTime.ToUniversalTime();
            }
            finally
            {
                Release(item);
            }
        }

        /// <summary>
        /// Finds the item by entry id, else by its stamped Google id, and deletes it. True when
        /// the item is gone afterwards, whether or not it was found.
        /// </summary>
        public bool RemoveFromCalendar(string entryId, string googleEventId)
        {
            var item = Find(entryId, googleEventId);
            if (item == null) { return true; }
            try
            {
                item.Delete();
                return true;
            }
            catch (COMException)
            {
                return false;
            }
            finally
            {
                Release(item);
            }
        }

        public List<EventLink> FindMissing(IEnumerable<EventLink> links)
        {
            var missing = new List<EventLink>();
            foreach (var link in links)
            {
                var item = Find(link.OutlookEntryId, link.GoogleEventId);
                if (item == null) { missing.Add(link); }
                else { Release(item); }
            }
            return missing;
        }

        private AppointmentItem Find(string entryId, string googleEventId)
        {
            if (!string.IsNullOrEmpty(entryId))
            {
                try
                {
                    if (_application.Session.GetItemFromID(entryId) is AppointmentItem byEntryId)
                    {
                        return byEntryId;
                    }
                }
                catch (COMException)
                {
                    // Outlook fails this way for an entry id that no longer exists.
                }
            }
            if (string.IsNullOrEmpty(googleEventId)) { return null; }

            var folder = CalendarFolder();
            var items = folder.Items;
            try
            {
                foreach (var entry in items)
                {
                    if (entry is AppointmentItem item && GetGoogleId(item) == googleEventId)
                    {
                        return item;
                    }
                    Release(entry);
                }
                return null;
            }
            finally
            {
                Release(items);
                Release(folder);
            }
        }

        private MAPIFolder CalendarFolder()
        {
            return _application.Session.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
        }

        private static CalendarEventSnapshot Snapshot(AppointmentItem item)
        {
            return new CalendarEventSnapshot
            {
                EntryId = item.EntryID,
                GlobalId = item.GlobalAppointmentID,
                GoogleEventId = GetGoogleId(item),
                Subject = item.Subject,
                Location = item.Location,
                Body = item.Body,
                StartUtc = item.Start.ToUniversalTime(),
                EndUtc = item.End.ToUniversalTime(),
                LastModifiedUtc = item.LastModificationTime.ToUniversalTime(),
                CreatedUtc = item.CreationTime.ToUniversalTime(),
                IsMeeting = item.MeetingStatus != OlMeetingStatus.olNonMeeting,
                IsRecurring = item.IsRecurring
            };
        }

        private static string GetGoogleId(AppointmentItem item)
        {
            var property = item.UserProperties.Find(GoogleIdProperty);
            var value = property?.Value as string;
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static void SetGoogleId(AppointmentItem item, string googleEventId)
        {
            var property = item.UserProperties.Find(GoogleIdProperty) ??
                           item.UserProperties.Add(GoogleIdProperty, OlUserPropertyType.olText);
            property.Value = googleEventId;
        }

        private static string FilterTime(DateTime utc)
        {
            return utc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        }

        /// <summary>Releases what Outlook handed out; plain .NET objects are left to the collector.</summary>
        private static void Release(object value)
        {
            if (value != null && Marshal.IsComObject(value))
            {
                Marshal.ReleaseComObject(value);
            }
        }
    }
}
