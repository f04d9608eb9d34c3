/*
 * Tests OutlookCalendarGateway directly against the sandbox Outlook calendar. It covers reading a
 * UTC window into snapshots with meeting and series flags, writing a Google event into Outlook
 * with its Google id stamped on the item, and removing or finding items through that id.
 * WindowStart is local midnight tomorrow, and times are converted to UTC before they reach the
 * gateway.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using OutlookGoogleCalendarSync.Models;
using OutlookGoogleCalendarSync.Services;
using Xunit;

namespace OutlookGoogleCalendarSync.Tests
{
    public class OutlookCalendarGatewayTests
    {
        private static readonly DateTime WindowStart = DateTime.Now.Date.AddDays(1);

        [Fact]
        public void ReadWindowTakesOverlappingItemsAndFlagsMeetingsAndSeries()
        {
            using (var box = new Sandbox())
            {
                // Each item lasts an hour: "Önce" ends an hour before the window, "Taşan" starts
                // 30 minutes before it and overlaps it, and "Sonra" starts exactly at the window
                // end, so only overlapping items are read.
                box.AddAppointment("Önce", WindowStart.AddHours(-2));
                box.AddAppointment("Taşan", WindowStart.AddMinutes(-30));
                box.AddAppointment("Sonra", WindowStart.AddDays(1));
                var meeting = box.AddAppointment("Toplantı", WindowStart.AddHours(3));
                meeting.MeetingStatus = OlMeetingStatus.olMeeting;
                meeting.Save();
                var series = box.AddAppointment("Seri", WindowStart.AddHours(5));
                series.IsRecurring = true;
                series.Save();

                var report = new SyncReport();
                var items = new OutlookCalendarGateway(box.Outlook)
                    .ReadWindow(WindowStart.ToUniversalTime(), WindowStart.AddDays(1).ToUniversalTime(), report);

                Assert.Equal(new[] { "Seri", "Taşan", "Toplantı" }, items.Select(item => item.Subject).OrderBy(subject => subject));
                Assert.True(items.Single(item => item.Subject == "Toplantı").IsMeeting);
                Assert.True(items.Single(item => item.Subject == "Seri").IsRecurring);
                Assert.False(items.Single(item => item.Subject == "Taşan").IsMeeting || items.Single(item => item.Subject == "Taşan").IsRecurring);
            }
        }

        [Fact]
        public void UpsertStampsTheGoogleIdThatReadWindowReadsBack()
        {
            using (var box = new Sandbox())
            {
                var gateway = new OutlookCalendarGateway(box.Outlook);
                var external = new ExternalEvent { Id = "g1", Summary = "Yeni", StartUtc = WindowStart.AddHours(9).ToUniversalTime(), EndUtc = WindowStart.AddHours(10).ToUniversalTime() };
                // A null entry id creates an item; passing the created entry id then updates that
                // same item instead of adding another.
                var created = gateway.Upsert(external, null);
                external.Summary = "Güncel";
                var updated = gateway.Upsert(external, created.EntryId);

                var read = Assert.Single(gateway.ReadWindow(WindowStart.ToUniversalTime(), WindowStart.AddDays(1).ToUniversalTime(), new SyncReport()));
                Assert.Equal(created.EntryId, updated.EntryId);
                Assert.Equal("g1", read.GoogleEventId);
                Assert.Equal("Güncel", read.Subject);
                // The stamped Google id and the UTC start survive the round trip through Outlook's
                // local times.
                Assert.Equal(external.StartUtc, read.StartUtc);
            }
        }

        [Fact]
        public void RemoveFindsItemsByGoogleIdAndFindMissingReportsGoneItems()
        {
            using (var box = new Sandbox())
            {
                var gateway = new OutlookCalendarGateway(box.Outlook);
                var stamped = box.AddAppointment("Damgalı", WindowStart);
                var kept = box.AddAppointment("Kalan", WindowStart);
                gateway.StampGoogleId(stamped.EntryID, "g1");
                var links = new[]
                {
                    new EventLink { GoogleEventId = "g1", OutlookEntryId = stamped.EntryID },
                    new EventLink { GoogleEventId = "g2", OutlookEntryId = kept.EntryID }
                };

                // An unknown entry id still succeeds because the item is found through its stamped
                // "g1". A second call for the already removed item also returns true.
                Assert.True(gateway.RemoveFromCalendar("unknown-entry-id", "g1"));
                Assert.True(gateway.RemoveFromCalendar(stamped.EntryID, "g1"));
                Assert.Equal("Kalan", Assert.Single(box.Appointments()).Subject);
                // FindMissing returns the links whose Outlook item no longer exists, here only g1,
                // since g2's item is still there.
                Assert.Equal("g1", Assert.Single(gateway.FindMissing(links)).GoogleEventId);
            }
        }
    }
}
