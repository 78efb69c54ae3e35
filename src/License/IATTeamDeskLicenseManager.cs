using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.TeamDesk.License
{
    /// <summary>
    /// The public face of the TeamDesk licence manager (TeamDeskLicenseManager): licence checks and
    /// counts for users and containers, and the callbacks of the server's licence manager.
    /// </summary>
    public interface IATTeamDeskLicenseManager
    {
        /// <summary>
        /// Raised with the users whose licence should be checked again, collected over a short
        /// window.
        /// </summary>
        event EventHandler<ATTeamDeskOnCheckLicenseEventArgs> OnCheckLicense;

        /// <summary>
        /// Starts the TeamDesk configuration and follows its analytics containers.
        /// </summary>
        void Init();

        /// <summary>
        /// Raises OnCheckLicense at once for every cached user.
        /// </summary>
        void ForceCheckLicense();

        /// <summary>
        /// Requests the analytics licences of all TeamDesk users again.
        /// </summary>
        void ReloadLicense();

        /// <summary>
        /// Whether the user holds both a valid analytics licence and the branch licence.
        /// </summary>
        bool HasValidLicense(ATGuid a_userGuid);

        /// <summary>
        /// Whether the user holds a valid analytics licence; the branch licence is not looked at.
        /// </summary>
        bool HasValidTeamDeskLicense(ATGuid a_userGuid);

        /// <summary>
        /// For each licence kind, how many TeamDesk users lack it.
        /// </summary>
        Dictionary<TeamDeskUserLicenseInfoEnum, int> GetMissingTeamDeskLicenseCount();

        Dictionary<TeamDeskUserLicenseInfoEnum, int> GetMissingTeamDeskLicenseCountOfUser(Guid a_userGuid, Guid a_containerGuid);

        Dictionary<TeamDeskUserLicenseInfoEnum, int> GetMissingTeamDeskLicenseCountOfContainer(Guid a_containerGuid);

        /// <summary>
        /// How many distinct users of the containers are locked.
        /// </summary>
        int GetLockedUsersCount();

        /// <summary>
        /// How many users of one container are locked.
        /// </summary>
        int GetLockedUsersCountOfGroup(Guid a_groupGuid);

        #region Callbacks of the server's licence manager

        void OnReload();

        void OnBranchLicenseChanged(HashSet<ATGuid> a_userGuids);

        void OnBranchLicenseChanged(ATGuid a_userGuid);

        void OnBranchLicenseDeleted(ATGuid a_userGuid);

        #endregion
    }
}
