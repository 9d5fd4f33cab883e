namespace ElmeLix
{
    /// <summary>Counters for the room ray scheduling, read and reset by <see cref="Summary"/>.</summary>
    internal static class RoomStats
    {
        /// <summary>
        /// Plain fields with no locking; to be written only from the thread that reads them.
        /// </summary>
        internal static int Scheduled, Skipped, Invalidated;

        internal static string Summary()
        {
            string s = $"room rays scheduled {Scheduled}, stationary skips {Skipped}, geometry invalidations {Invalidated}";
            // Reset after each report, so every summary covers only the time since the last one.
            Scheduled = Skipped = Invalidated = 0;

            return s;
        }
    }
}
