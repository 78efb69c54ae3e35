using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.TeamDesk.License
{
    /// <summary>
    /// The users whose TeamDesk licence should be checked again (TeamDeskLicenseManager.OnCheckLicense).
    /// </summary>
    public class ATTeamDeskOnCheckLicenseEventArgs : EventArgs
    {
        #region Fields

        private HashSet<ATGuid> m_users = new HashSet<ATGuid>();

        #endregion

        #region Properties

        /// <summary>
        /// Each user once. Never null, so a subscriber can enumerate it without a check.
        /// </summary>
        public HashSet<ATGuid> Users
        {
            get => m_users;
            set => m_users = value ?? new HashSet<ATGuid>();
        }

        #endregion
    }
}
