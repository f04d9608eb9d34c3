/*
 * Keeps a local SQLite table that links each Google event id to an Outlook item, with its times,
 * change stamps and content hash, plus a key-value table that holds the Google sync token.
 * Initialize must run once before any other call, since every other query goes through
 * EnsureReady, which throws until the schema exists. Each call takes the shared lock, opens its
 * own connection through Open, runs one command and disposes everything. All timestamps go through
 * FormatUtc and ParseUtc, so they are stored as UTC round-trip text and read back as UTC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using OutlookGoogleCalendarSync.Helpers;
using OutlookGoogleCalendarSync.Models;

namespace OutlookGoogleCalendarSync.Services
{
    /// <summary>
    /// Stores the links between Google events and Outlook items, and the Google
    /// sync token, in a local SQLite file that is opened anew for each call.
    /// </summary>
    internal sealed class EventMapRepository
    {
        /// <summary>
        /// Name of the single SyncState row this class uses; GetSyncToken and SetSyncToken both
        /// address only this key.
        /// </summary>
        private const string SyncTokenKey = "googleSyncToken";
        /// <summary>
        /// Every method that touches the database takes this lock, so threads sharing one
        /// repository never run commands at the same time; other processes are only held off by the
        /// busy_timeout set in Open.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>
        /// Set only after the schema command succeeds, so an exception in Initialize leaves it
        /// false and the next call tries again.
        /// </summary>
        private bool _initialized;

        public void Initialize()
        {
            lock (_gate)
            {
                // Repeated calls return here without opening the file, so Initialize is
                // idempotent.
                if (_initialized)
                {
                    return;
                }

                // Both run before the first Open, which creates the database file at
                // AppPaths.DatabaseFile because of ReadWriteCreate mode.
                AppPaths.Ensure();
                SqliteBootstrap.EnsureInitialized();

                using (SqliteConnection connection = Open())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandTimeout = 15;
                    // GoogleEventId is the primary key, so there is at most one link per Google
                    // event. IF NOT EXISTS leaves an existing file and its rows untouched. The
                    // index on OutlookGlobalId serves FindByGlobalId. Times are TEXT columns
                    // filled by FormatUtc.
                    command.CommandText = @"
CREATE TABLE IF NOT EXISTS EventLink (
    GoogleEventId TEXT NOT NULL PRIMARY KEY,
    OutlookEntryId TEXT,
    OutlookGlobalId TEXT,
    StartUtc TEXT NOT NULL,
    EndUtc TEXT NOT NULL,
    GoogleUpdatedUtc TEXT,
    OutlookModifiedUtc TEXT,
    ContentHash TEXT,
    LastSyncedUtc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS IX_EventLink_GlobalId ON EventLink(OutlookGlobalId);
CREATE TABLE IF NOT EXISTS SyncState (
    Key TEXT NOT NULL PRIMARY KEY,
    Value TEXT
);";
                    command.ExecuteNonQuery();
                }

                _initialized = true;
            }
        }

        public string GetSyncToken()
        {
            lock (_gate)
            {
                // Throws InvalidOperationException if Initialize has not completed.
                EnsureReady();
                using (SqliteConnection connection = Open())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandTimeout = 15;
                    command.CommandText = "SELECT Value FROM SyncState WHERE Key = $key";
                    command.Parameters.AddWithValue("$key", SyncTokenKey);
                    object value = command.ExecuteScalar();
                    // ExecuteScalar gives null when no row exists and DBNull when the row holds
                    // NULL; both become null here, so callers cannot tell a missing token from a
                    // cleared one.
                    return value == null || value == DBNull.Value ? null : Convert.ToString(value);
                }
            }
        }

        public void SetSyncToken(string syncToken)
        {
            lock (_gate)
            {
                EnsureReady();
                using (SqliteConnection connection = Open())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandTimeout = 15;
                    // The upsert keeps a single row per key. Passing null stores NULL in that row
                    // rather than deleting it, and GetSyncToken then reads it back as null.
                    command.CommandText = @"
INSERT INTO SyncState (Key, Value) VALUES ($key, $value)
ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value";
                    command.Parameters.AddWithValue("$key", SyncTokenKey);
                    command.Parameters.AddWithValue("$value", (object)syncToken ?? DBNull.Value);
                    command.ExecuteNonQuery();
                }
            }
        }

        public EventLink FindByGoogleId(string googleEventId)
        {
            // A null or empty id returns null at once, without taking the lock or querying.
            if (string.IsNullOrEmpty(googleEventId))
            {
                return null;
            }

            return FindOne("SELECT * FROM EventLink WHERE GoogleEventId = $id", "$id", googleEventId);
        }

        public EventLink FindByGlobalId(string globalId)
        {
            if (string.IsNullOrEmpty(globalId))
            {
                return null;
            }

            // OutlookGlobalId is indexed but not unique, so when several rows share it FindOne
            // returns whichever row SQLite yields first.
            return FindOne("SELECT * FROM EventLink WHERE OutlookGlobalId = $id", "$id", globalId);
        }

        public IReadOnlyList<EventLink> GetInWindow(DateTime windowStartUtc, DateTime windowEndUtc)
        {
            lock (_gate)
            {
                EnsureReady();
                var results = new List<EventLink>();
                using (SqliteConnection connection = Open())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandTimeout = 15;
                    // This compares text, which matches time order because FormatUtc writes every
                    // value as UTC with fixed-width fields and a trailing Z. For example,
                    // "…T09:00:00.0000000Z" sorts before "…T10:30:00.0000000Z". Start is inclusive
                    // and end is exclusive. Only StartUtc is tested, so a link that starts before
                    // the window is excluded even if it ends inside it.
                    command.CommandText = "SELECT * FROM EventLink WHERE StartUtc >= $start AND StartUtc < $end";
                    command.Parameters.AddWithValue("$start", FormatUtc(windowStartUtc));
                    command.Parameters.AddWithValue("$end", FormatUtc(windowEndUtc));
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            results.Add(ReadLink(reader));
                        }
                    }
                }

                return results;
            }
        }

        public void Upsert(EventLink link)
        {
            // A null link or a missing Google id is rejected with ArgumentException before any
            // lock or connection.
            if (link == null || string.IsNullOrEmpty(link.GoogleEventId))
            {
                throw new ArgumentException("Google olay kimliği olmayan eşleme yazılamaz.", "link");
            }

            lock (_gate)
            {
                EnsureReady();
                using (SqliteConnection connection = Open())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandTimeout = 15;
                    // On conflict every column is replaced from the new values, so a null field on
                    // the link clears the stored value instead of keeping it.
                    command.CommandText = @"
INSERT INTO EventLink (
    GoogleEventId, OutlookEntryId, OutlookGlobalId, StartUtc, EndUtc,
    GoogleUpdatedUtc, OutlookModifiedUtc, ContentHash, LastSyncedUtc)
VALUES (
    $googleId, $entryId, $globalId, $start, $end,
    $googleUpdated, $outlookModified, $hash, $synced)
ON CONFLICT(GoogleEventId) DO UPDATE SET
    OutlookEntryId = excluded.OutlookEntryId,
    OutlookGlobalId = excluded.OutlookGlobalId,
    StartUtc = excluded.StartUtc,
    EndUtc = excluded.EndUtc,
    GoogleUpdatedUtc = excluded.GoogleUpdatedUtc,
    OutlookModifiedUtc = excluded.OutlookModifiedUtc,
    ContentHash = excluded.ContentHash,
    LastSyncedUtc = excluded.LastSyncedUtc";
                    command.Parameters.AddWithValue("$googleId", link.GoogleEventId);
                    command.Parameters.AddWithValue("$entryId", (object)link.OutlookEntryId ?? DBNull.Value);
                    command.Parameters.AddWithValue("$globalId", (object)link.OutlookGlobalId ?? DBNull.Value);
                    command.Parameters.AddWithValue("$start", FormatUtc(link.StartUtc));
                    command.Parameters.AddWithValue("$end", FormatUtc(link.EndUtc));
                    command.Parameters.AddWithValue("$googleUpdated", FormatNullable(link.GoogleUpdatedUtc));
                    command.Parameters.AddWithValue("$outlookModified", FormatNullable(link.OutlookModifiedUtc));
                    command.Parameters.AddWithValue("$hash", (object)link.ContentHash ?? DBNull.Value);
                    // An unset LastSyncedUtc (default DateTime) is stamped with the current UTC
                    // time, so the NOT NULL column always gets a real time.
                    command.Parameters.AddWithValue(
                        "$synced",
                        FormatUtc(link.LastSyncedUtc == default(DateTime) ? DateTime.UtcNow : link.LastSyncedUtc));
                    command.ExecuteNonQuery();
                }
            }
        }

        public void Delete(string googleEventId)
        {
            // A null or empty id is a no-op, and deleting an id that has no row also changes
            // nothing without error.
            if (string.IsNullOrEmpty(googleEventId))
            {
                return;
            }

            lock (_gate)
            {
                EnsureReady();
                using (SqliteConnection connection = Open())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandTimeout = 15;
                    command.CommandText = "DELETE FROM EventLink WHERE GoogleEventId = $id";
                    command.Parameters.AddWithValue("$id", googleEventId);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Shared by both Find methods. It reads only the first row of the result and returns null
        /// when there is none.
        /// </summary>
        private EventLink FindOne(string sql, string parameterName, string parameterValue)
        {
            lock (_gate)
            {
                EnsureReady();
                using (SqliteConnection connection = Open())
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandTimeout = 15;
                    command.CommandText = sql;
                    command.Parameters.AddWithValue(parameterName, parameterValue);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        return reader.Read() ? ReadLink(reader) : null;
                    }
                }
            }
        }

        private void EnsureReady()
        {
            if (!_initialized)
            {
                throw new InvalidOperationException("Eşleme veritabanı henüz hazır değil.");
            }
        }

        private static SqliteConnection Open()
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = AppPaths.DatabaseFile,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared
            };

            var connection = new SqliteConnection(builder.ConnectionString);
            connection.Open();

            // A competing writer waits instead of failing right away with SQLITE_BUSY.
            using (SqliteCommand pragma = connection.CreateCommand())
            {
                pragma.CommandTimeout = 15;
                // Set on each new connection because busy_timeout applies per connection. The wait
                // is capped at 5000 ms before SQLITE_BUSY is raised.
                pragma.CommandText = "PRAGMA busy_timeout = 5000;";
                pragma.ExecuteNonQuery();
            }

            return connection;
        }

        private static EventLink ReadLink(SqliteDataReader reader)
        {
            // Columns declared NOT NULL are read with GetString directly; nullable ones go through
            // ReadString, so a NULL becomes a null string or a null DateTime.
            return new EventLink
            {
                GoogleEventId = reader.GetString(reader.GetOrdinal("GoogleEventId")),
                OutlookEntryId = ReadString(reader, "OutlookEntryId"),
                OutlookGlobalId = ReadString(reader, "OutlookGlobalId"),
                StartUtc = ParseUtc(reader.GetString(reader.GetOrdinal("StartUtc"))),
                EndUtc = ParseUtc(reader.GetString(reader.GetOrdinal("EndUtc"))),
                GoogleUpdatedUtc = ParseNullable(ReadString(reader, "GoogleUpdatedUtc")),
                OutlookModifiedUtc = ParseNullable(ReadString(reader, "OutlookModifiedUtc")),
                ContentHash = ReadString(reader, "ContentHash"),
                LastSyncedUtc = ParseUtc(reader.GetString(reader.GetOrdinal("LastSyncedUtc")))
            };
        }

        private static string ReadString(SqliteDataReader reader, string column)
        {
            int ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }

        private static string FormatUtc(DateTime value)
        {
            // ToUniversalTime treats a value of Kind Unspecified as local time and shifts it by
            // the local offset; Utc values pass through unchanged.
            DateTime utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
            // The "o" format gives a layout such as yyyy-MM-ddTHH:mm:ss.fffffffZ for UTC values,
            // which ParseUtc reads back exactly.
            return utc.ToString("o", CultureInfo.InvariantCulture);
        }

        private static object FormatNullable(DateTime? value)
        {
            return value.HasValue ? (object)FormatUtc(value.Value) : DBNull.Value;
        }

        private static DateTime ParseUtc(string value)
        {
            // RoundtripKind keeps the trailing Z, so the parsed value already has Kind Utc and
            // ToUniversalTime leaves it as is.
            return DateTime
                .Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                .ToUniversalTime();
        }

        private static DateTime? ParseNullable(string value)
        {
            // Null or empty text maps to a null DateTime, which is how NULL timestamp columns come
            // back.
            return string.IsNullOrEmpty(value) ? (DateTime?)null : ParseUtc(value);
        }
    }
}
