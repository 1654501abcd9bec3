/*
 * Works out which event-log entries to read: all entries from index 0 when none has been seen yet,
 * otherwise the entries after the last seen index up to and including the current index.
 */
namespace PelsaRix
{
    public class ReadEventLogHelper
    {
        public ReadEventLogHelper()
        {
        }

        public struct ReadEventLogInfo
        {
            public ushort StartIndex;
            public ushort NumEventsToRead;
        }

        public static ReadEventLogInfo GetReadEventLogInfo(ushort currentEventIndex, int? lastSeenExceptionIndex)
        {
            var startIndex = (ushort)(lastSeenExceptionIndex.HasValue ? lastSeenExceptionIndex.Value + 1 : 0);
            // For example, current 10 and last seen 7 give start 8 and count 3 (entries 8, 9 and
            // 10); with nothing seen, start is 0 and count is 11.
            var numEventsToRead = (ushort)(lastSeenExceptionIndex == null ? currentEventIndex + 1 : currentEventIndex - lastSeenExceptionIndex.Value);

            return new ReadEventLogInfo {StartIndex = startIndex, NumEventsToRead = numEventsToRead};
        }
    }
}
