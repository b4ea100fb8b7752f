/*
 * Computes the highest number of sessions open at once on each calendar day. GetPeaks walks every
 * day from the earliest to the latest start date and calls GetSessionCount for each one.
 * GetSessionCount sorts start and end events and sweeps over them. Days with no matching sessions
 * give zero, so the returned list has no gaps.
 */
namespace Models.SessionPrediction
{
    public class PeakConcurrentSessions
    {
        private readonly List<WorkspacePoolSessionInfo> _sessionHistory;

        public PeakConcurrentSessions(List<WorkspacePoolSessionInfo> sessionHistory)
        {
            _sessionHistory = sessionHistory;
        }

        public List<SessionCount> GetPeaks()
        {
            // Null or empty history returns an empty list before Min and Max, which throw on an
            // empty sequence.
            if (_sessionHistory == null || !_sessionHistory.Any()) return new List<SessionCount>();

            var firstDate = _sessionHistory.Min(s => s.StartTime.Date);
            var lastDate = _sessionHistory.Max(s => s.StartTime.Date);
            var results = new List<SessionCount>();

            for (DateTime day = firstDate; day <= lastDate; day = day.AddDays(1))
            {
                int dailyPeak = GetSessionCount(day);
                results.Add(new SessionCount { Date = day, Count = dailyPeak });
            }

            return results;
        }

        public int GetSessionCount(DateTime date)
        {
            // A session counts for a day only if it starts or ends on that date; the time of day
            // is ignored.
            List<WorkspacePoolSessionInfo> relevantSessions = _sessionHistory
                .Where(s => s.StartTime.Date == date.Date ||
                           (s.SessionEndedTime.HasValue && s.SessionEndedTime.Value.Date == date.Date))
                .ToList();

            if (!relevantSessions.Any()) return 0;

            List<(DateTime Time, bool IsStart)> sessionEvents = [];

            foreach (WorkspacePoolSessionInfo session in relevantSessions)
            {
                sessionEvents.Add((session.StartTime, true));
                // A session with no end time is treated as still open up to the current moment.
                DateTime endTime = session.SessionEndedTime ?? DateTime.Now;
                sessionEvents.Add((endTime, false));
            }

            // At equal times starts sort before ends, so a session that begins exactly when
            // another ends still overlaps it: A 8:00–9:00 and B 9:00–10:00 give a peak of 2.
            sessionEvents = [.. sessionEvents
                .OrderBy(t => t.Time)
                .ThenBy(t => t.IsStart ? 0 : 1)]; //ordre les evenements pour voir a quel moment chaque evenement a eu lieu dans la liste

            int currentOverlap = 0;
            int maxOverlap = 0;

            foreach ((DateTime Time, bool IsStart) in sessionEvents)
            {
                if (IsStart)
                {
                    currentOverlap++;
                }
                else
                {
                    currentOverlap--;
                }

                maxOverlap = Math.Max(maxOverlap, currentOverlap);
            }

            return maxOverlap;
        }
    }

    public class SessionCount
    {
        public DateTime Date { get; set; }
        public int Count { get; set; }
    }
}
