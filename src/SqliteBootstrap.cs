namespace OutlookGoogleCalendarSync.Helpers
{
    internal static class SqliteBootstrap
    {
        private static readonly object Gate = new object();
        private static bool _initialized;

        /// <summary>
        /// Points SQLitePCLRaw at the system's sqlite3 library, once per process.
        /// </summary>
        public static void EnsureInitialized()
        {
            lock (Gate)
            {
                if (_initialized) { return; }
                SQLitePCL.Batteries_V2.Init();
                _initialized = true;
            }
        }
    }
}
