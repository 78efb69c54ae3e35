using System;

namespace CALBEREL.Atlas.TeamDesk.License
{
    /// <summary>
    /// The TeamDesk licences a user holds, combined as flags. Each value is also a key of the
    /// "missing licences" counts, so all values must stay distinct.
    /// </summary>
    [Flags]
    public enum TeamDeskUserLicenseInfoEnum
    {
        /// <summary>
        /// No TeamDesk licence.
        /// </summary>
        None                        = 0x00,
        /// <summary>
        /// A TeamDesk or a branch licence. The licence manager never sets it, so its count stays 0.
        /// </summary>
        HasTeamDeskOrBranchLicense  = 0x01,
        /// <summary>
        /// The branch licence (the user's product codes include the foundation feature pack).
        /// </summary>
        HasTeamDeskBranchLicense    = 0x02,
        /// <summary>
        /// A valid analytics licence from the licence cache.
        /// </summary>
        HasTeamDeskAnalyticsLicense = 0x04,
    }
}
