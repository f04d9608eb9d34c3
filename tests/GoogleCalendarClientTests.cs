/*
 * Exercises GoogleCalendarClient against the Google calendar JSON file that the Sandbox points to,
 * and SyncManager runs that combine it with the Outlook calendar and the event map. Client tests
 * connect a session, insert events built by Snapshot, then pull with and without a sync token.
 * Manager tests seed the map, the token or Outlook items first and then check the SyncReport or
 * both calendars. Start is tomorrow at 09:00 UTC, so every inserted event lies inside the windows
 * queried here.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using OutlookGoogleCalendarSync.Helpers;
using OutlookGoogleCalendarSync.Models;
using OutlookGoogleCalendarSync.Services;
using Xunit;

namespace OutlookGoogleCalendarSync.Tests
{
    public class GoogleCalendarClientTests
    {
        private static readonly DateTime Start = DateTime.UtcNow.Date.AddDays(1).AddHours(9);

        [Fact]
        public async Task IncrementalPullReturnsOnlyWhatChangedSinceTheToken()
        {
            using (var box = new Sandbox())
            {
                // The all-day event is written straight into the file with Date values instead of
                // DateTime, two and three days out by the local date.
                File.WriteAllText(box.GoogleFile, "{\"Items\":[{\"Summary\":\"Tatil\",\"Start\":{\"Date\":\"" + DateTime.Now.AddDays(2).ToString("yyyy-MM-dd") +
                                                  "\"},\"End\":{\"Date\":\"" + DateTime.Now.AddDays(3).ToString("yyyy-MM-dd") + "\"}}]}");
                var client = new GoogleCalendarClient();
                var session = await client.ConnectAsync(box.Settings, CancellationToken.None);
                var kept = await client.InsertAsync(session, Snapshot("Kalan"), CancellationToken.None);
                var changed = await client.InsertAsync(session, Snapshot("Değişen"), CancellationToken.None);

                // A null token means a full pull of the window: the holiday plus both inserted
                // events, with a NextSyncToken kept for the incremental pull below.
                var full = await client.PullAsync(session, null, Start.AddDays(-1), Start.AddDays(7), CancellationToken.None);
                Assert.Equal(3, full.Events.Count);
                var holiday = full.Events.Single(item => item.Summary == "Tatil");
                // An all-day date is read as local midnight and then converted to UTC.
                Assert.Equal(DateTime.Today.AddDays(2).ToUniversalTime(), holiday.StartUtc);

                await client.UpdateAsync(session, changed.Id, Snapshot("Değişti"), CancellationToken.None);
                await client.DeleteAsync(session, holiday.Id, CancellationToken.None);
                // Since the token, only the updated and the deleted events come back; the deletion
                // arrives as an event flagged IsDeleted, and the untouched event is left out.
                var since = await client.PullAsync(session, full.NextSyncToken, Start.AddDays(-1), Start.AddDays(7), CancellationToken.None);

                Assert.Equal(2, since.Events.Count);
                Assert.Equal("Değişti", since.Events.Single(item => item.Id == changed.Id).Summary);
                Assert.True(since.Events.Single(item => item.Id == holiday.Id).IsDeleted);
                Assert.DoesNotContain(since.Events, item => item.Id == kept.Id);
                // ListActiveIdsAsync takes no token and returns the ids still present, so the
                // deleted holiday is absent.
                Assert.Equal(new[] { kept.Id, changed.Id }.OrderBy(id => id),
                             (await client.ListActiveIdsAsync(session, Start.AddDays(-1), Start.AddDays(7), CancellationToken.None)).OrderBy(id => id));
                // An unknown token surfaces as SyncTokenExpiredException rather than as an empty
                // result.
                await Assert.ThrowsAsync<SyncTokenExpiredException>(
                    () => client.PullAsync(session, "stale", Start, Start.AddDays(1), CancellationToken.None));
            }
        }

        [Fact]
        public async Task ExpiredTokenMakesTheRunReadGoogleAfresh()
        {
            using (var box = new Sandbox())
            {
                var map = new EventMapRepository();
                map.Initialize();
                // A token the Google file does not know must make the manager fall back to a full
                // read, flagged by FullResync, and then store a new token.
                map.SetSyncToken("stale");
                var client = new GoogleCalendarClient();
                await client.InsertAsync(await client.ConnectAsync(box.Settings, CancellationToken.None), Snapshot("Google'dan"), CancellationToken.None);

                var report = await new SyncManager(box.Outlook, box.Ui).SynchronizeAsync(null, CancellationToken.None, false);

                Assert.True(report.FullResync);
                Assert.Equal(1, report.CreatedInOutlook);
                Assert.NotEqual("stale", map.GetSyncToken());
                Assert.Equal("Google'dan", Assert.Single(box.Appointments()).Subject);
            }
        }

        [Fact]
        public async Task GoogleErrorsAreDescribedInTheReport()
        {
            using (var box = new Sandbox())
            {
                var item = box.AddAppointment("Silinmiş olaya bağlı", DateTime.Now.AddDays(1));
                var gateway = new OutlookCalendarGateway(box.Outlook);
                gateway.StampGoogleId(item.EntryID, "missing");
                var map = new EventMapRepository();
                map.Initialize();
                // The map and the Outlook stamp both point to the Google id "missing", which the
                // Google file lacks, so the run's Google call fails and the summary must describe
                // that failure in words.
                map.Upsert(new EventLink { GoogleEventId = "missing", OutlookEntryId = item.EntryID, OutlookGlobalId = item.GlobalAppointmentID,
                                           StartUtc = item.Start.ToUniversalTime(), EndUtc = item.End.ToUniversalTime(), ContentHash = "old" });

                var report = await new SyncManager(box.Outlook, box.Ui).SynchronizeAsync(null, CancellationToken.None, false);

                Assert.Contains("Google takvimi veya olay bulunamadı.", report.ToSummary());
            }
        }

        [Fact]
        public async Task SameContentIsLinkedAndLaterOutlookEditsUpdateGoogle()
        {
            using (var box = new Sandbox())
            {
                var client = new GoogleCalendarClient();
                var session = await client.ConnectAsync(box.Settings, CancellationToken.None);
                var google = await client.InsertAsync(session, Snapshot("Ortak"), CancellationToken.None);
                // The same subject and start exist on both sides with no link, so the first run
                // must link them instead of creating a copy on either side.
                var item = box.AddAppointment("Ortak", Start.ToLocalTime());
                var manager = new SyncManager(box.Outlook, box.Ui);

                var linked = await manager.SynchronizeAsync(null, CancellationToken.None, false);
                item = box.Appointments().Single();
                item.Subject = "Ortak (düzenlendi)";
                item.Save();
                var edited = await manager.SynchronizeAsync(null, CancellationToken.None, false);

                Assert.Equal(0, linked.CreatedInOutlook + linked.CreatedInGoogle);
                // Linking stamps the existing Google id on the Outlook item, so the later edit
                // updates that same event.
                Assert.Equal(google.Id, item.UserProperties.Find("GoogleEventId").Value);
                Assert.Equal(1, edited.UpdatedInGoogle);
                var pulled = await client.PullAsync(session, null, Start.AddDays(-1), Start.AddDays(1), CancellationToken.None);
                Assert.Equal("Ortak (düzenlendi)", Assert.Single(pulled.Events).Summary);
            }
        }

        [Fact]
        public async Task LinkWithoutGlobalIdIsNotMatchedToAnotherItemWithoutOne()
        {
            using (var box = new Sandbox())
            {
                var client = new GoogleCalendarClient();
                var session = await client.ConnectAsync(box.Settings, CancellationToken.None);
                var google = await client.InsertAsync(session, Snapshot("Bağlı"), CancellationToken.None);
                // The Outlook data file is written by hand so neither item has a
                // GlobalAppointmentID; E2 is unrelated and carries a later modification time.
                var file = Path.Combine(box.Folder, "outlook.json");
                File.WriteAllText(file, JsonConvert.SerializeObject(new object[]
                {
                    new { EntryID = "E2", Subject = "İlgisiz", Start = Start.AddHours(2).ToLocalTime(), End = Start.AddHours(3).ToLocalTime(), LastModificationTime = DateTime.Now.AddHours(1) },
                    new { EntryID = "E1", Subject = "Bağlı", Start = Start.ToLocalTime(), End = Start.AddHours(1).ToLocalTime() }
                }));
                var map = new EventMapRepository();
                map.Initialize();
                // The link names E1 by entry id only, with no global id and a stale hash.
                map.Upsert(new EventLink { GoogleEventId = google.Id, OutlookEntryId = "E1", ContentHash = "old" });

                await new SyncManager(new Microsoft.Office.Interop.Outlook.Application(file), box.Ui).SynchronizeAsync(null, CancellationToken.None, false);

                var pulled = await client.PullAsync(session, null, Start.AddDays(-1), Start.AddDays(1), CancellationToken.None);
                // The linked event keeps its summary, so the two missing global ids were not
                // treated as a match that pushed E2 over the link.
                Assert.Equal("Bağlı", pulled.Events.Single(item => item.Id == google.Id).Summary);
            }
        }

        private static CalendarEventSnapshot Snapshot(string subject)
        {
            // A one-hour event at the shared Start, so every snapshot falls inside the same pull
            // windows.
            return new CalendarEventSnapshot { Subject = subject, StartUtc = Start, EndUtc = Start.AddHours(1) };
        }
    }
}
