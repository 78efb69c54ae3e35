// Stand-in for the hosting server's schedule library: a week of operation times (grouped by
// day-set, in one time zone) plus dated exclusions (holidays).
using System;
using System.Collections.Generic;
using System.Linq;

using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.ScheduleCollection.Public
{
    /// <summary>A set of weekdays; stored as int, so the values must not change.</summary>
    [Flags]
    public enum ATScheduledDaysOfWeek : int
    {
        None = 0,
        Monday = 1,
        Tuesday = 2,
        Wednesday = 4,
        Thursday = 8,
        Friday = 16,
        Saturday = 32,
        Sunday = 64
    }

    public interface IATScheduledTime
    {
        /// <summary>Start, as local time in the week's time zone.</summary>
        DateTime Start { get; }
        DateTime End { get; }
    }

    /// <summary>The time ranges of one day-set.</summary>
    public interface IATScheduledDays
    {
        ATScheduledDaysOfWeek Days { get; }
        IEnumerable<IATScheduledTime> Times { get; }
    }

    /// <summary>A dated exclusion (e.g. a holiday); Start and End are UTC.</summary>
    public interface IATScheduledExclusion
    {
        Guid ID { get; }
        string Name { get; }
        string Description { get; }
        /// <summary>Repeats every year on the same dates.</summary>
        bool Annual { get; }
        DateTime Start { get; }
        DateTime End { get; }
    }

    public interface IATScheduledWeekConfig
    {
        void SetTimeZone(TimeZoneInfo a_timeZone);
        /// <summary>The week's zone; UTC until one is set, never null.</summary>
        TimeZoneInfo GetTimeZoneInfo();

        /// <summary>Adds time ranges to a day-set; repeated calls for the same day-set accumulate.</summary>
        void AddDays(ATScheduledDaysOfWeek a_days, IEnumerable<(DateTime startLocalTime, DateTime endLocalTime)> a_ranges);
        /// <summary>What AddDays received, one entry per day-set, in the order first added.</summary>
        IEnumerable<IATScheduledDays> GetDays();

        /// <summary>Adds an exclusion; one with the same ID is replaced.</summary>
        void AddExclusion(Guid a_id, string a_name, string a_description, bool a_annual, DateTime a_start, DateTime a_end);
        IReadOnlyList<IATScheduledExclusion> GetExclusions();

        /// <summary>Same time zone and the same (day-set, start, end) ranges, in any order. Exclusions are not compared.</summary>
        bool DaysAreEqual(IATScheduledWeekConfig a_other);
    }

    public static class ATScheduledWeekConfigFactory
    {
        /// <summary>An empty week; <paramref name="a_log"/> (may be null) receives its traces.</summary>
        public static IATScheduledWeekConfig GetAnInstance(IATLoggingEx a_log)
        {
            return new ATScheduledWeekConfig(a_log);
        }
    }

    public static class ATScheduledExclusionFactory
    {
        public static IATScheduledExclusion GetAnInstance(Guid a_id, string a_name, string a_description, bool a_annual,
            DateTime a_start, DateTime a_end)
        {
            return new ATScheduledExclusion(a_id, a_name, a_description, a_annual, a_start, a_end);
        }
    }

    #region implementation

    internal sealed class ATScheduledTime : IATScheduledTime
    {
        internal ATScheduledTime(DateTime a_start, DateTime a_end)
        {
            Start = a_start;
            End = a_end;
        }

        public DateTime Start { get; }
        public DateTime End { get; }

        public override string ToString() => $"{Start:HH:mm}-{End:HH:mm}";
    }

    internal sealed class ATScheduledDays : IATScheduledDays
    {
        internal ATScheduledDays(ATScheduledDaysOfWeek a_days, IReadOnlyList<IATScheduledTime> a_times)
        {
            Days = a_days;
            Times = a_times;
        }

        public ATScheduledDaysOfWeek Days { get; }
        public IEnumerable<IATScheduledTime> Times { get; }
    }

    internal sealed class ATScheduledExclusion : IATScheduledExclusion
    {
        internal ATScheduledExclusion(Guid a_id, string a_name, string a_description, bool a_annual, DateTime a_start, DateTime a_end)
        {
            ID = a_id;
            Name = a_name;
            Description = a_description;
            Annual = a_annual;
            Start = a_start;
            End = a_end;
        }

        public Guid ID { get; }
        public string Name { get; }
        public string Description { get; }
        public bool Annual { get; }
        public DateTime Start { get; }
        public DateTime End { get; }

        public override string ToString() => $"{Name} ({ID})";
    }

    internal sealed class ATScheduledWeekConfig : IATScheduledWeekConfig
    {
        private readonly object m_lock = new object();
        private readonly IATLoggingEx m_log;
        private TimeZoneInfo m_timeZone;
        // Day-sets in the order first added, each with its ranges in the order added.
        private readonly List<(ATScheduledDaysOfWeek days, List<IATScheduledTime> times)> m_days =
            new List<(ATScheduledDaysOfWeek, List<IATScheduledTime>)>();
        private readonly List<IATScheduledExclusion> m_exclusions = new List<IATScheduledExclusion>();

        internal ATScheduledWeekConfig(IATLoggingEx a_log)
        {
            m_log = a_log;
        }

        public void SetTimeZone(TimeZoneInfo a_timeZone)
        {
            if (a_timeZone == null) throw new ArgumentNullException(nameof(a_timeZone));
            lock (m_lock) m_timeZone = a_timeZone;
            m_log?.TRACE(() => $"Schedule time zone set to {a_timeZone.Id}");
        }

        // UTC by default: its Id is found on every system, so it survives a save and reload.
        public TimeZoneInfo GetTimeZoneInfo()
        {
            lock (m_lock) return m_timeZone ?? TimeZoneInfo.Utc;
        }

        public void AddDays(ATScheduledDaysOfWeek a_days, IEnumerable<(DateTime startLocalTime, DateTime endLocalTime)> a_ranges)
        {
            if (a_ranges == null) throw new ArgumentNullException(nameof(a_ranges));
            var times = a_ranges.Select(r => (IATScheduledTime)new ATScheduledTime(r.startLocalTime, r.endLocalTime)).ToList();

            lock (m_lock)
            {
                var index = m_days.FindIndex(d => d.days == a_days);
                if (index < 0)
                {
                    m_days.Add((a_days, times));
                }
                else
                {
                    m_days[index].times.AddRange(times);
                }
            }
            m_log?.TRACE(() => $"Schedule: {a_days} += {string.Join(", ", times)}");
        }

        public IEnumerable<IATScheduledDays> GetDays()
        {
            // Copies, so callers never see later changes or hold the lock.
            lock (m_lock)
            {
                return m_days.Select(d => (IATScheduledDays)new ATScheduledDays(d.days, d.times.ToArray())).ToList();
            }
        }

        public void AddExclusion(Guid a_id, string a_name, string a_description, bool a_annual, DateTime a_start, DateTime a_end)
        {
            var exclusion = new ATScheduledExclusion(a_id, a_name, a_description, a_annual, a_start, a_end);
            bool replaced;
            lock (m_lock)
            {
                var index = m_exclusions.FindIndex(e => e.ID == a_id);
                replaced = index >= 0;
                if (replaced)
                {
                    m_exclusions[index] = exclusion;
                }
                else
                {
                    m_exclusions.Add(exclusion);
                }
            }
            if (replaced)
            {
                m_log?.WARNING(() => $"Schedule: exclusion {a_id} was added twice; the later one is kept");
            }
        }

        public IReadOnlyList<IATScheduledExclusion> GetExclusions()
        {
            lock (m_lock) return m_exclusions.ToArray();
        }

        public bool DaysAreEqual(IATScheduledWeekConfig a_other)
        {
            if (a_other == null) return false;
            if (ReferenceEquals(a_other, this)) return true;

            if (!string.Equals(GetTimeZoneInfo().Id, a_other.GetTimeZoneInfo().Id, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return Flatten(GetDays()).SequenceEqual(Flatten(a_other.GetDays()));
        }

        // One sorted (day-set, start, end) entry per range, so grouping and order do not matter.
        private static List<(int days, long start, long end)> Flatten(IEnumerable<IATScheduledDays> a_days)
        {
            return (from d in a_days ?? Enumerable.Empty<IATScheduledDays>()
                    from t in d.Times ?? Enumerable.Empty<IATScheduledTime>()
                    select (days: (int)d.Days, start: t.Start.Ticks, end: t.End.Ticks))
                .OrderBy(x => x.days).ThenBy(x => x.start).ThenBy(x => x.end)
                .ToList();
        }
    }

    #endregion
}
