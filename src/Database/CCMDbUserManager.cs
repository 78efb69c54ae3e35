/*
 * Looks up Atlas users by Guid through a user manager service that is fetched from
 * ATLoaderServices on first use and cached in a static field. If the fetched object is not an
 * IATUserManager, the cache stays null and the fetch is retried on the next access.
 */
using System;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.Loader;

namespace CALBEREL.Atlas.TeamDesk.Database
{
    /// <summary>
    /// User manager helper   
    /// </summary>
    internal class CCMDbUserManager
    {
        private static IATUserManager UserManager
        {
            get
            {
                if (_userManager == null)
                {
                    _userManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager) as IATUserManager;
                }
                return _userManager;
            }
        }

        /// <summary>
        /// Retrieve a UserSerial for a give User Id
        /// </summary>
        /// <param name="a_userGuid">User Id as Guid</param>
        /// <returns>UserSerial</returns>
        public static ATUserSerial GetUser(Guid a_userGuid)
        {
            if (a_userGuid.Equals(Guid.Empty))
                throw new ArgumentNullException(nameof(a_userGuid));
            
            var userGuid = new ATGuid(a_userGuid);
            // The empty-Guid check above means only non-empty IDs reach the service, and each one
            // is wrapped in ATGuid first.
            return UserManager.UserGet(userGuid, ATUserIncludeFlag.LineRef, false , ATUserIncludeFlag.None);
        }

        private static IATUserManager _userManager;
    }
}
