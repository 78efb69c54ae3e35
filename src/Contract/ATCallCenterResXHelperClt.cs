/*
 * Builds one read-only map per call-center enum, from each value to its member name, for the
 * client to show. CreateEnumStringMap fills each map during the class's static initialization, and
 * every getter returns that same shared instance on each call, so nothing is rebuilt or copied.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// The client-side texts of the call-center enums: each value mapped to its name. The maps are
    /// built once and shared, as they are read-only.
    /// </summary>
    public static class ATCallCenterResXHelperClt
    {
        #region Fields

        /// <summary>
        /// Keyed by value, so a lookup of RoundRobin (2) yields "RoundRobin"; an undeclared number
        /// such as 42 has no entry.
        /// </summary>
        private static readonly ReadOnlyDictionary<ATCallCenterQueueStrategy, string> m_distributionStrategyMap =
            CreateEnumStringMap<ATCallCenterQueueStrategy>();

        private static readonly ReadOnlyDictionary<ATCallCenterDayOfWeek, string> m_dayOfWeekMap =
            CreateEnumStringMap<ATCallCenterDayOfWeek>();

        /// <summary>
        /// The keys are the declared values and not their positions: Minutes5 is stored under 300
        /// and maps to "Minutes5".
        /// </summary>
        private static readonly ReadOnlyDictionary<ATCallCenterPostProcessingTime, string> m_postProcessingTimeMap =
            CreateEnumStringMap<ATCallCenterPostProcessingTime>();

        private static readonly ReadOnlyDictionary<ATCallCenterSoundUsage, string> m_soundUsageMap =
            CreateEnumStringMap<ATCallCenterSoundUsage>();

        private static readonly ReadOnlyDictionary<CCConfigurationQueueJournalDetails, string> m_journalDetailsMap =
            CreateEnumStringMap<CCConfigurationQueueJournalDetails>();

        #endregion

        #region Methods

        /// <summary>
        /// Callers share this instance; it cannot be changed through the wrapper, so one caller
        /// cannot alter what another sees.
        /// </summary>
        public static ReadOnlyDictionary<ATCallCenterQueueStrategy, string> GetDistributionStrategyEnumStringMap()
        {
            return m_distributionStrategyMap;
        }

        public static ReadOnlyDictionary<ATCallCenterDayOfWeek, string> GetDayOfWeekEnumStringMap()
        {
            return m_dayOfWeekMap;
        }

        public static ReadOnlyDictionary<ATCallCenterPostProcessingTime, string> GetPostProcessingTimeEnumStringMap()
        {
            return m_postProcessingTimeMap;
        }

        public static ReadOnlyDictionary<ATCallCenterSoundUsage, string> GetSoundUsageEnumStringMap()
        {
            return m_soundUsageMap;
        }

        /// <summary>
        /// The single flags only, as declared; combinations have no entry.
        /// </summary>
        public static ReadOnlyDictionary<CCConfigurationQueueJournalDetails, string> GetJournalDetailsEnumStringMap()
        {
            return m_journalDetailsMap;
        }

        #endregion

        #region Helper

        private static ReadOnlyDictionary<TEnum, string> CreateEnumStringMap<TEnum>() where TEnum : struct, Enum
        {
            Dictionary<TEnum, string> map = new Dictionary<TEnum, string>();
            // Enumerates only declared members, so the map has exactly one entry per member and
            // nothing for combined or out-of-range values.
            foreach (TEnum value in Enum.GetValues<TEnum>())
            {
                // Every value has a single name (no aliases), so ToString gives that name.
                map[value] = value.ToString();
            }
            // The inner dictionary stays reachable only through this wrapper, which refuses
            // additions and removals.
            return new ReadOnlyDictionary<TEnum, string>(map);
        }

        #endregion
    }
}
