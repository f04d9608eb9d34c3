/*
 * Checks EventMapRepository, the store that links Google event ids to Outlook items and keeps the
 * incremental sync token. Each test runs inside a fresh Sandbox so stored links and tokens from
 * one test are not seen by the next. Open returns a repository that has already had the Initialize
 * call the other methods need.
 */
using System;
using OutlookGoogleCalendarSync.Models;
using OutlookGoogleCalendarSync.Services;
using Xunit;

namespace OutlookGoogleCalendarSync.Tests
{
    public class EventMapRepositoryTests
    {
        /// <summary>
        /// A fixed UTC start keeps the Kind check and the window bounds independent of the clock.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2024, 3, 1, 9, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void SyncTokenIsKeptAcrossInstancesAndCleared()
        {
            using (new Sandbox())
            {
                var map = Open();
                Assert.Null(map.GetSyncToken());
                map.SetSyncToken("token-1");
                // A second instance sees the token, so it is persisted rather than held per
                // instance, and clearing it through one instance is visible through the other.
                var reopened = Open();
                Assert.Equal("token-1", reopened.GetSyncToken());
                reopened.SetSyncToken(null);
                Assert.Null(map.GetSyncToken());
            }
        }

        [Fact]
        public void UpsertOverwritesEveryColumn()
        {
            using (new Sandbox())
            {
                var map = Open();
                map.Upsert(new EventLink
                {
                    GoogleEventId = "g1", OutlookEntryId = "e1", OutlookGlobalId = "global-1",
                    StartUtc = Start, EndUtc = Start.AddHours(1), OutlookModifiedUtc = Start, ContentHash = "h1"
                });
                // The second upsert omits the entry id, global id and modified time. They must
                // come back null rather than keep their old values, and the old global id must no
                // longer be found.
                map.Upsert(new EventLink { GoogleEventId = "g1", StartUtc = Start.AddHours(2), EndUtc = Start.AddHours(3), ContentHash = "h2" });

                var link = map.FindByGoogleId("g1");
                Assert.Null(link.OutlookEntryId);
                Assert.Null(link.OutlookModifiedUtc);
                Assert.Null(map.FindByGlobalId("global-1"));
                Assert.Equal("h2", link.ContentHash);
                Assert.Equal(Start.AddHours(2), link.StartUtc);
                // StartUtc must come back with Kind Utc after the round trip.
                Assert.Equal(DateTimeKind.Utc, link.StartUtc.Kind);
            }
        }

        [Fact]
        public void WindowIsHalfOpenOnStart()
        {
            using (new Sandbox())
            {
                var map = Open();
                var windowEnd = Start.AddDays(1);
                // Of three links only "at-start" is returned. A start exactly at windowEnd is
                // excluded, and so is a link that began an hour before Start even though it runs
                // into the window, so the window filters on start alone.
                map.Upsert(new EventLink { GoogleEventId = "at-start", StartUtc = Start, EndUtc = Start.AddHours(1) });
                map.Upsert(new EventLink { GoogleEventId = "at-end", StartUtc = windowEnd, EndUtc = windowEnd.AddHours(1) });
                map.Upsert(new EventLink { GoogleEventId = "runs-into", StartUtc = Start.AddHours(-1), EndUtc = Start.AddHours(1) });

                var links = map.GetInWindow(Start, windowEnd);
                Assert.Equal("at-start", Assert.Single(links).GoogleEventId);
            }
        }

        [Fact]
        public void UseBeforeInitializeThrows()
        {
            using (new Sandbox())
            {
                var map = new EventMapRepository();
                Assert.Throws<InvalidOperationException>(() => map.GetSyncToken());
                Assert.Throws<InvalidOperationException>(() => map.FindByGoogleId("g1"));
                // A link without a GoogleEventId throws ArgumentException even before Initialize,
                // and a null id lookup returns null instead of throwing.
                Assert.Throws<ArgumentException>(() => map.Upsert(new EventLink()));
                Assert.Null(map.FindByGoogleId(null));
            }
        }

        private static EventMapRepository Open()
        {
            var map = new EventMapRepository();
            map.Initialize();
            return map;
        }
    }
}
