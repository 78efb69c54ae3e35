/*
 * Lazily creates two shared loggers that share one module name but write to different categories.
 * Each property builds its logger on first use under its own lock, then returns that same instance
 * to every later caller without locking.
 */
using System;
using System.Security;

using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.TeamDesk;

namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// Provides <see cref="ATLoggingEx"/> instances to write into the TeamDesk logs.
    /// </summary>
    internal sealed class Log
    {
        #region fields

        /// <summary>
        /// Singleton instance.
        /// </summary>
        private static ATLoggingEx m_logConfig;

        /// <summary>
        /// Guards only the creation of m_logConfig; kept apart from m_csTeamDeskLicense so creating
        /// one logger never waits on the other.
        /// </summary>
        private static Object m_csConfig = new Object();

        /// <summary>
        /// Module name passed to both loggers.
        /// </summary>
        private static string m_logModule = "Atlas";

        private static string m_logCategory = "Atlas.LogCategory.TeamDesk";

        /// <summary>
        /// Singleton instance.
        /// </summary>
        private static ATLoggingEx m_logTeamDeskLicense;

        private static Object m_csTeamDeskLicense = new Object();

        private static string m_logCategoryTeamDeskLicense = "Atlas.LogCategory.TeamDeskLicense";

        #endregion fields

        #region properties

        /// <summary>
        /// Gets the TeamDesk log instance.
        /// </summary>
        public static IATLoggingEx Config
        {
            get
            {
                // The unlocked check lets every call after creation skip the lock.
                if (null == m_logConfig)
                {
                    lock (m_csConfig)
                    {
                        // Checked again inside the lock because another thread may have created
                        // the logger while this one waited; without it a second instance would
                        // overwrite the first.
                        if (null == m_logConfig)
                        {
                            m_logConfig = new ATLoggingEx(m_logModule, m_logCategory);
                        }
                    }
                }
                return m_logConfig;
            }
        }


        /// <summary>
        /// Gets the TeamDesk license log instance.
        /// </summary>
        public static IATLoggingEx TeamDeskLicense
        {
            get
            {
                if (null == m_logTeamDeskLicense)
                {
                    lock (m_csTeamDeskLicense)
                    {
                        // Same recheck as in Config, for the license logger.
                        if (null == m_logTeamDeskLicense)
                        {
                            m_logTeamDeskLicense = new ATLoggingEx(m_logModule, m_logCategoryTeamDeskLicense);
                        }
                    }
                }
                return m_logTeamDeskLicense;
            }
        }
        #endregion properties
    }
}
