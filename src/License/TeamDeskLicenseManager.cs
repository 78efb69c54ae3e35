/*
 * Keeps a per-user cache of TeamDesk analytics license clients and answers license questions from
 * it. A full reload reads every TeamDesk container from CCConfigurationManager, rebuilds the
 * container-to-user map, frees the licenses held so far and requests a fresh single license client
 * for each agent or supervisor user. Container events and ReloadLicense run that reload at once.
 * OnReload and deleted branch licenses request it through a reload event queue. Each user whose
 * license may have changed goes onto a second, user-check queue, whose handler raises
 * OnCheckLicense with the collected users. HasValidLicense and the counting methods combine the
 * cached analytics state with the user's branch product codes, and no method here holds the cache
 * lock and the container lock together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Events;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Loader;
using static CALBEREL.Atlas.TeamDesk.Log;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.TeamDesk.License
{
    public class TeamDeskLicenseManager : IATTeamDeskLicenseManager
    {
        /// <summary>
        /// The constructor is private, so this field holds the only instance of the class.
        /// </summary>
        public static readonly TeamDeskLicenseManager Instance = new TeamDeskLicenseManager();

        /// <summary>
        /// Filled lazily by the UserManager property. A null lookup result is not kept, so the next
        /// access tries again.
        /// </summary>
        private IATUserManager m_userManager;
        private readonly object m_lockManager = new object();

        /// <summary>
        /// Collects user ids whose license state may have changed. Its handler,
        /// OnProcessQueueEventsUserCheck, receives them as a list and raises OnCheckLicense.
        /// </summary>
        private readonly ATEventQueue<ATGuid> m_eventQueueUserCheck;
        private const int m_eventQueueUserCheckCollectionTime = 30 * 1000; // 30s
        /// <summary>
        /// Collects reload requests. Its handler ignores the queued values and runs a full
        /// ReloadAnalyticsLicenses whenever at least one entry arrives.
        /// </summary>
        private readonly ATEventQueue<Guid> m_eventQueueReload;
        private const int m_eventQueueReloadCollectionTime = 3 * 1000; // 3s

        // product code 'XPhoneFoundationFeaturePack'
        private const int m_productCodeFoundationFeaturePack = 196608;

        // Key: User
        private readonly Dictionary<ATGuid, ATSingleLicenseClient> m_cache = new Dictionary<ATGuid, ATSingleLicenseClient>();
        /// <summary>
        /// Guards m_cache. An entry may hold a null client or a client that is not VALID_LICENSE,
        /// because ReloadAnalyticsLicenses caches a user even when the license request fails, so
        /// readers must check both.
        /// </summary>
        private readonly object m_lockCache = new object();

        /// <summary>
        /// Makes full reloads run one after another, whether they come from configuration events,
        /// ReloadLicense or the reload queue.
        /// </summary>
        private readonly object m_lockReloadAnalyticsLicenses = new object();

        // Key: Container
        // value: list of users in this container which can have an analytics license
        private readonly ConcurrentDictionary<Guid, HashSet<Guid>> m_cacheContainerToUser = new ConcurrentDictionary<Guid, HashSet<Guid>>();
        /// <summary>
        /// The dictionary is concurrent, but its HashSet values are not, so every read or change of
        /// the sets happens under this lock. This lock is never taken while m_lockCache is held,
        /// and the other way round.
        /// </summary>
        private readonly object m_lockCacheContainerToUser = new object();

        /// <summary>
        /// Exceptions while creating the queues are only logged, so the singleton is still created.
        /// </summary>
        private TeamDeskLicenseManager()
        {
            try
            {
                m_eventQueueUserCheck = new ATEventQueue<ATGuid>
                {
                    EventCollectionTime = m_eventQueueUserCheckCollectionTime
                };
                // The handler is attached once here. Every later Enqueue on this queue ends up in
                // OnProcessQueueEventsUserCheck.
                m_eventQueueUserCheck.OnDequeueEvents += OnProcessQueueEventsUserCheck;
                m_eventQueueReload = new ATEventQueue<Guid>
                {
                    EventCollectionTime = m_eventQueueReloadCollectionTime
                };
                m_eventQueueReload.OnDequeueEvents += OnProcessQueueEventsReload;
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_WARNING(ATLogEventType.EXCEPTION, "TeamDeskLicenseManager", $"Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Until Init has run, no container event triggers a reload, and licenses are loaded only
        /// through ReloadLicense or the reload queue.
        /// </summary>
        public void Init()
        {
            try
            {
                TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.Init", "Initialize TeamDesk configuration");
                CCConfigurationManager.Instance.Init();

                TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.Init", "Attach to TeamDesk configuration events");
                // Detaching before attaching means that a repeated Init leaves each handler
                // attached exactly once, since removing a handler that is not attached does
                // nothing.
                CCConfigurationManager.Instance.AnalyticsContainerAdded -= OnConfigContainerAdded;
                CCConfigurationManager.Instance.AnalyticsContainerRemoved -= OnConfigContainerRemoved;
                CCConfigurationManager.Instance.AnalyticsContainerUpdated -= OnConfigContainerUpdated;
                CCConfigurationManager.Instance.AnalyticsContainerDisabled -= OnConfigContainerDisabled;

                CCConfigurationManager.Instance.AnalyticsContainerAdded += OnConfigContainerAdded;
                CCConfigurationManager.Instance.AnalyticsContainerRemoved += OnConfigContainerRemoved;
                CCConfigurationManager.Instance.AnalyticsContainerUpdated += OnConfigContainerUpdated;
                CCConfigurationManager.Instance.AnalyticsContainerDisabled += OnConfigContainerDisabled;
            }
            catch (Exception ex)
            {
                // Keine Exception werfen, damit die Anwendung auch ohne TeamDesk starten kann.
                TeamDeskLicense.LOG_WARNING(ATLogEventType.EXCEPTION, $"{nameof(TeamDeskLicenseManager)}.{nameof(Init)}", $"Cannot attach to TeamDesk configuration events. Exception: {ex.Message}");
            }
        }

        // implementation _must_ be protected against re-entry!
        private IATUserManager UserManager
        {
            get
            {
                // Fast path without locking once a user manager has been found.
                var ret = m_userManager;
                if (ret != null) return ret;

                // The loader call is made under m_lockManager, so two threads never fetch the user
                // manager at the same time.
                lock (m_lockManager)
                {
                    ret = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager) as IATUserManager;
                    m_userManager = ret;
                }

                return ret;
            }
        }

        #region Methods OnProcessQueueEventsUserCheck and OnProcessQueueEventsReload

        /// <summary>
        /// Handler for the user-check queue. It turns a batch of user ids into a single
        /// OnCheckLicense event.
        /// </summary>
        private void OnProcessQueueEventsUserCheck(List<ATGuid> a_users)
        {
            try
            {
                if (a_users.Count == 0)
                {
                    return;
                }

                // Removes duplicates from the batch. For example, if A is queued by a reload and
                // again by a branch change, the batch [A, B, A] gives two users.
                var users = new HashSet<ATGuid>(a_users);
                TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.OnProcessQueueEventsUserCheck", $"Calling 'OnCheckLicense'. Number of users to check: {users.Count}");
                // With no subscriber, the batch is dropped.
                OnCheckLicense?.Invoke(this, new ATTeamDeskOnCheckLicenseEventArgs { Users = users });
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.OnProcessQueueEventsUserCheck", $"Exception: {ex.Message}");
            }
        }

        private void OnProcessQueueEventsReload(List<Guid> a_containers)
        {
            try
            {
                if (a_containers.Count == 0)
                {
                    return;
                }

                // The container ids are only counted for the log. The reload below always rebuilds
                // everything, whichever containers were queued.
                var containers = new HashSet<Guid>(a_containers);
                TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.OnProcessQueueEventsReload",
                    $"Calling 'ReloadAnalyticsLicenses'. Number of changed containers: {containers.Count}");
                ReloadAnalyticsLicenses();
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.OnProcessQueueEventsReload", $"Exception: {ex.Message}");
            }
        }

        #endregion Methods OnProcessQueueEventsUserCheck and OnProcessQueueEventsReload

        public event EventHandler<ATTeamDeskOnCheckLicenseEventArgs> OnCheckLicense;

        #region Methods forcing to check analytics license

        /// <summary>
        /// Queues every cached user for a license check, including users cached with a null or
        /// non-valid client.
        /// </summary>
        public void ForceCheckLicense()
        {
            try
            {
                TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.ForceCheckLicense", "Begin");

                int count;
                // Keys are read under the cache lock because reloads clear and refill m_cache.
                // Force is called after the lock has been released.
                lock (m_lockCache)
                {
                    count = m_cache.Keys.Count;
                    foreach (var key in m_cache.Keys)
                    {
                        m_eventQueueUserCheck.Enqueue(key, true);
                    }
                }
                m_eventQueueUserCheck.Force();

                TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.ForceCheckLicense", $"End. {count} users found in cache");
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_DEBUG($"{nameof(TeamDeskLicenseManager)}.{nameof(ForceCheckLicense)}", $"Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs a full reload on the caller's thread instead of through the 3 second reload queue.
        /// </summary>
        public void ReloadLicense()
        {
            try
            {
                TeamDeskLicense.LOG_DEBUG($"{nameof(TeamDeskLicenseManager)}.ReloadLicense", "Begin");
                // Drops reload requests that are already queued, because the reload that follows
                // covers them.
                m_eventQueueReload.Clear(false);
                ReloadAnalyticsLicenses();
                TeamDeskLicense.LOG_DEBUG($"{nameof(TeamDeskLicenseManager)}.ReloadLicense", "End");
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_DEBUG($"{nameof(TeamDeskLicenseManager)}.ReloadLicense", $"Exception: {ex.Message}");
            }
        }

        #endregion Methods forcing to check analytics license

        #region Methods to check if user has a valid license for TeamDesk

        // sehr schnelle Funktion, damit sie überall benutzbar ist
        public bool HasValidLicense(ATGuid a_userGuid)
        {
            // infoText is set only when debug logging is on, and it is written once in the finally
            // block, so each return path logs at most one line.
            var infoText = string.Empty;
            try
            {
                // The cache lock covers only the lookup. The branch license lookup further down
                // calls other services and runs after the lock has been released.
                lock (m_lockCache)
                {
                    // has analytics?
                    if (!m_cache.TryGetValue(a_userGuid, out var license))
                    {
                        // user is not in cache, no analytics license
                        if (TeamDeskLicense.IsDebugEnabled)
                        {
                            infoText = "has no valid analytics license for TeamDesk (not found in cache)";
                        }
                        return false;
                    }

                    // A null entry is stored when ReloadAnalyticsLicenses could not create a
                    // license client for the user.
                    if (license is null)
                    {
                        if (TeamDeskLicense.IsDebugEnabled)
                        {
                            infoText = "has no valid analytics license for TeamDesk (license client is null)";
                        }
                        return false;
                    }

                    if (license.LicenseState != ATSingleLicenseClient.enumLicenseState.VALID_LICENSE)
                    {
                        if (TeamDeskLicense.IsDebugEnabled)
                        {
                            infoText = "has no valid analytics license for TeamDesk (license state != VALID_LICENSE)";
                        }
                        return false;
                    }
                }

                // has branch license?
                var ril = GetUserBranchLicense(a_userGuid);
                // Both conditions must hold. A valid cached analytics license is not enough unless
                // the user's branch product codes also contain m_productCodeFoundationFeaturePack.
                // An empty set from GetUserBranchLicense (user not found or error) therefore means
                // false.
                var hasOfficePlusBranchLicense = ril.Contains(m_productCodeFoundationFeaturePack);
                if (!hasOfficePlusBranchLicense)
                {
                    if (TeamDeskLicense.IsDebugEnabled)
                    {
                        infoText = "has no valid office+ license for TeamDesk (missing product code 'XPhoneFoundationFeaturePack')";
                    }
                    return false;
                }
                if (TeamDeskLicense.IsDebugEnabled)
                {
                    infoText = "has valid license for TeamDesk (Office+, Analytics)";
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is treated as having no license.
                if (TeamDeskLicense.IsDebugEnabled)
                {
                    TeamDeskLicense.LOG_DEBUG($"{nameof(TeamDeskLicenseManager)}.{nameof(HasValidLicense)}", $"User {a_userGuid} has no valid license for TeamDesk. Exception: {ex.Message}");
                }
                return false;
            }
            finally
            {
                // Runs on every exit from the try block, including the early returns inside the
                // lock.
                if (TeamDeskLicense.IsDebugEnabled && !string.IsNullOrEmpty(infoText))
                {
                    TeamDeskLicense.LOG_DEBUG($"{nameof(TeamDeskLicenseManager)}.{nameof(HasValidLicense)}", $"User {a_userGuid} {infoText}");
                }
            }
        }

        /// <summary>
        /// Checks only the cached analytics license and leaves out the branch product code check
        /// that HasValidLicense adds.
        /// </summary>
        public bool HasValidTeamDeskLicense(ATGuid a_userGuid)
        {
            try
            {
                lock (m_lockCache)
                {
                    // has analytics?
                    // user is not in cache, no analytics license
                    if (m_cache.TryGetValue(a_userGuid, out var license)
                        && (license is not null)
                        && (license.LicenseState == ATSingleLicenseClient.enumLicenseState.VALID_LICENSE))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_WARNING(ATLogEventType.EXCEPTION, nameof(TeamDeskLicenseManager) + "." + nameof(HasValidTeamDeskLicense), $"User: {a_userGuid}. Exception: {ex.Message}");
                return false;
            }
        }

        public Dictionary<TeamDeskUserLicenseInfoEnum, int> GetMissingTeamDeskLicenseCount()
        {
            try
            {
                // A HashSet is used so that a user listed in several containers is counted once.
                var cachedUserGuids = new HashSet<Guid>();
                lock (m_lockCacheContainerToUser)
                {
                    foreach (var v in m_cacheContainerToUser.Values)
                    {
                        // Guards against null sets. AddOrUpdate in GetUsersForAnalyticsLicense
                        // never stores one.
                        if (v is null)
                        {
                            continue;
                        }
                        foreach (var c in v)
                        {
                            cachedUserGuids.Add(c);
                        }
                    }
                }

                // Counting runs outside the container lock, because it calls the user manager and
                // takes the cache lock for each user.
                return PrivGetMissingTeamDeskLicenseCount(cachedUserGuids.ToList());
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_WARNING(ATLogEventType.EXCEPTION, $"{nameof(TeamDeskLicenseManager)}.{nameof(GetMissingTeamDeskLicenseCount)}",
                    $"Exception: {ex.Message}");
                // On error, every category reports zero instead of partial numbers.
                return new Dictionary<TeamDeskUserLicenseInfoEnum, int>
                {
                    {TeamDeskUserLicenseInfoEnum.None, 0 },
                    {TeamDeskUserLicenseInfoEnum.HasTeamDeskOrBranchLicense, 0 },
                    {TeamDeskUserLicenseInfoEnum.HasTeamDeskBranchLicense, 0 },
                    {TeamDeskUserLicenseInfoEnum.HasTeamDeskAnalyticsLicense, 0 },
                };
            }
        }

        /// <summary>
        /// Counts only users that belong to the given container in the current map. An unknown
        /// container or user gives all zeros.
        /// </summary>
        public Dictionary<TeamDeskUserLicenseInfoEnum, int> GetMissingTeamDeskLicenseCountOfUser(Guid a_userGuid, Guid a_containerGuid)
        {
            var ret = new Dictionary<TeamDeskUserLicenseInfoEnum, int>
            {
                {TeamDeskUserLicenseInfoEnum.None, 0 },
                {TeamDeskUserLicenseInfoEnum.HasTeamDeskOrBranchLicense, 0 },
                {TeamDeskUserLicenseInfoEnum.HasTeamDeskBranchLicense, 0 },
                {TeamDeskUserLicenseInfoEnum.HasTeamDeskAnalyticsLicense, 0 },
            };

            try
            {
                lock (m_lockCacheContainerToUser)
                {
                    // A user removed by OnBranchLicenseDeleted is no longer in the set until the
                    // next reload rebuilds the map.
                    if (!m_cacheContainerToUser.TryGetValue(a_containerGuid, out var users) || (users is null))
                    {
                        return ret;
                    }
                    else if (!users.Contains(a_userGuid))
                    {
                        return ret;
                    }
                }

                // The container lock has already been released here, so the result reflects the
                // user's current licenses, not container state.
                return PrivGetMissingTeamDeskLicenseCount(new List<Guid> { a_userGuid });
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_WARNING(ATLogEventType.EXCEPTION, $"{nameof(TeamDeskLicenseManager)}.{nameof(GetMissingTeamDeskLicenseCountOfUser)}",
                    $"User: {a_userGuid}. Container: {a_containerGuid}. Exception: {ex.Message}");
                return ret;
            }
        }

        /// <summary>
        /// Same counting as GetMissingTeamDeskLicenseCount, limited to the users of one container.
        /// </summary>
        public Dictionary<TeamDeskUserLicenseInfoEnum, int> GetMissingTeamDeskLicenseCountOfContainer(Guid a_containerGuid)
        {
            var ret = new Dictionary<TeamDeskUserLicenseInfoEnum, int>
            {
                {TeamDeskUserLicenseInfoEnum.None, 0 },
                {TeamDeskUserLicenseInfoEnum.HasTeamDeskOrBranchLicense, 0 },
                {TeamDeskUserLicenseInfoEnum.HasTeamDeskBranchLicense, 0 },
                {TeamDeskUserLicenseInfoEnum.HasTeamDeskAnalyticsLicense, 0 },
            };

            try
            {
                HashSet<Guid> users;
                List<Guid> userList;
                lock (m_lockCacheContainerToUser)
                {
                    if (!m_cacheContainerToUser.TryGetValue(a_containerGuid, out users) || (users is null))
                    {
                        return ret;
                    }
                    // The set is copied to a list under the lock, because OnBranchLicenseDeleted
                    // removes users from it; counting then runs outside the container lock.
                    userList = users.ToList();
                }

                return PrivGetMissingTeamDeskLicenseCount(userList);
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_WARNING(ATLogEventType.EXCEPTION, $"{nameof(TeamDeskLicenseManager)}.{nameof(GetMissingTeamDeskLicenseCountOfContainer)}",
                    $"TeamDesk container: {a_containerGuid}. Exception: {ex.Message}");
                return ret;
            }
        }

        /// <summary>
        /// Counts locked users across all containers. The user manager is queried while the
        /// container lock is held, and with no try/catch here, exceptions from UserGet reach the
        /// caller.
        /// </summary>
        public int GetLockedUsersCount()
        {
            var lockedUsers = new List<string>();

            lock (m_lockCacheContainerToUser)
            {
                foreach (var c in m_cacheContainerToUser.Values.Where(c => c != null))
                {
                    foreach (var userGuid in c)
                    {
                        var user = UserManager.UserGet(new ATGuid(userGuid), ATUserIncludeFlag.BasicInfo, false);
                        // A user counts as locked when either Interlock or AuthUserLocked is set.
                        // The same test makes PrivGetMissingTeamDeskLicenseCount skip users.
                        if (user.Interlock || user.AuthUserLocked)
                        {
                            lockedUsers.Add(user.DN);
                        }
                    }
                }
            }

            // Distinct on DN counts a user listed in two containers once. For example, locked
            // users A, A and B give 2.
            return lockedUsers.Distinct().Count();
        }

        /// <summary>
        /// The id is looked up as a container key in m_cacheContainerToUser, so an unknown id gives
        /// 0.
        /// </summary>
        public int GetLockedUsersCountOfGroup(Guid a_groupGuid)
        {
            HashSet<Guid> users;
            lock (m_lockCacheContainerToUser)
            {
                if (!m_cacheContainerToUser.TryGetValue(a_groupGuid, out users))
                {
                    return 0;
                }
                // Walked as a copy taken under the lock, because OnBranchLicenseDeleted removes
                // users from the set.
                users = new HashSet<Guid>(users);
            }

            // Counting here runs without the container lock, over the copied set.
            var lockedUsersCount = 0;
            foreach (var userGuid in users)
            {
                var user = UserManager.UserGet(new ATGuid(userGuid), ATUserIncludeFlag.BasicInfo, false);
                if (user.Interlock || user.AuthUserLocked)
                {
                    lockedUsersCount++;
                }
            }

            return lockedUsersCount;
        }

        /// <summary>
        /// Builds a flag value from the two independent checks, so the result is None, one flag, or
        /// both flags.
        /// </summary>
        private TeamDeskUserLicenseInfoEnum PrivGetTeamDeskUserLicenseInfo(ATGuid a_userGuid)
        {
            var ret = TeamDeskUserLicenseInfoEnum.None;

            try
            {
                lock (m_lockCache)
                {
                    // has analytics?
                    // user is not in cache, no analytics license
                    if (m_cache.TryGetValue(a_userGuid, out var license)
                        && (license is not null)
                        && (license.LicenseState == ATSingleLicenseClient.enumLicenseState.VALID_LICENSE))
                    {
                        // Same analytics condition as HasValidTeamDeskLicense, taken under the
                        // cache lock.
                        ret |= TeamDeskUserLicenseInfoEnum.HasTeamDeskAnalyticsLicense;
                    }
                }

                // has branch license?
                var ril = GetUserBranchLicense(a_userGuid);
                // Same branch product code condition as HasValidLicense. An empty code set leaves
                // the branch flag unset.
                var hasArdsLicense = ril.Contains(m_productCodeFoundationFeaturePack);
                if (hasArdsLicense)
                {
                    ret |= TeamDeskUserLicenseInfoEnum.HasTeamDeskBranchLicense;
                }

                // Checked first so that the interpolated message is only built when debug logging
                // is on.
                if (TeamDeskLicense.IsDebugEnabled)
                {
                    TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.GetTeamDeskUserLicenseInfo", $"User: {a_userGuid}. TeamDesk license: {ret}");
                }
                return ret;
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_WARNING(ATLogEventType.EXCEPTION, "TeamDeskLicenseManager.GetTeamDeskUserLicenseInfo",
                    $"User: {a_userGuid}. Exception: {ex.Message}");
                // On an exception, the flags gathered before the failure are returned.
                return ret;
            }
        }

        /// <summary>
        /// Returns, for each licence category, how many unlocked users lack that licence. Only the
        /// HasTeamDeskAnalyticsLicense and HasTeamDeskBranchLicense entries are ever raised here.
        /// The None and HasTeamDeskOrBranchLicense entries stay 0 and exist so callers always find
        /// all four keys.
        /// </summary>
        private Dictionary<TeamDeskUserLicenseInfoEnum, int> PrivGetMissingTeamDeskLicenseCount(IEnumerable<Guid> a_users)
        {
            var ret = new Dictionary<TeamDeskUserLicenseInfoEnum, int>
            {
                {TeamDeskUserLicenseInfoEnum.None, 0 },
                {TeamDeskUserLicenseInfoEnum.HasTeamDeskOrBranchLicense, 0 },
                {TeamDeskUserLicenseInfoEnum.HasTeamDeskBranchLicense, 0 },
                {TeamDeskUserLicenseInfoEnum.HasTeamDeskAnalyticsLicense, 0 },
            };

            try
            {
                // A null user list gives all zeros.
                if (a_users is null)
                {
                    return ret;
                }

                foreach (var userGuid in a_users)
                {
                    // Each user is looked up in the user manager and then in the license cache, so
                    // the cost grows with the number of users.
                    var user = UserManager.UserGet(new ATGuid(userGuid), ATUserIncludeFlag.BasicInfo, false);
                    if (user.Interlock || user.AuthUserLocked)
                    {
                        // sperrte Benutzer werden nicht gezählt
                        continue;
                    }

                    // The value is rebuilt for every user on each call, so changes in the cache or
                    // in branch product codes show up at once.
                    var license = PrivGetTeamDeskUserLicenseInfo(new ATGuid(userGuid));

                    // do not count user if both licenses are available
                    if (license.HasFlag(TeamDeskUserLicenseInfoEnum.HasTeamDeskOrBranchLicense
                        | TeamDeskUserLicenseInfoEnum.HasTeamDeskBranchLicense
                        | TeamDeskUserLicenseInfoEnum.HasTeamDeskAnalyticsLicense))
                    {
                        // Users with every checked flag are skipped here. The two checks below
                        // also add nothing for a user who has both the analytics and the branch
                        // flag.
                        continue;
                    }

                    // only xphone
                    if (!license.HasFlag(TeamDeskUserLicenseInfoEnum.HasTeamDeskAnalyticsLicense))
                    {
                        // The key names the license that is missing. For example, a user with only
                        // the branch license adds 1 here and nothing below, and a user with
                        // neither license adds 1 here and 1 to the branch key.
                        ret[TeamDeskUserLicenseInfoEnum.HasTeamDeskAnalyticsLicense] += 1;
                    }

                    // only office+
                    if (!license.HasFlag(TeamDeskUserLicenseInfoEnum.HasTeamDeskBranchLicense))
                    {
                        // Raised when the branch flag is missing, independently of the analytics
                        // check above.
                        ret[TeamDeskUserLicenseInfoEnum.HasTeamDeskBranchLicense] += 1;
                    }
                }

                // An exception part-way through the loop goes to the catch block, which returns
                // the counts gathered so far.
                return ret;
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_WARNING(ATLogEventType.EXCEPTION, $"{nameof(TeamDeskLicenseManager)}.{nameof(PrivGetMissingTeamDeskLicenseCount)}(IEnumerable)",
                    $"Exception: {ex.Message}");
                return ret;
            }
        }

        #endregion Methods to check if user has a valid license for TeamDesk

        // Call this method only on a single thread
        private void ReloadAnalyticsLicenses()
        {
            // Rebuilds the container map and the license cache from the current TeamDesk
            // configuration, then queues every affected user for a license check.
            TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.ReloadAnalyticsLicenses", "Reload licenses for TeamDesk users");

            // Serialises concurrent callers, such as a configuration event arriving while a queued
            // reload runs.
            lock (m_lockReloadAnalyticsLicenses)
            {
                try
                {
                    // reload cache for users with an analytics license with TeamDesk configuration
                    var users = GetUsersForAnalyticsLicense(); // this method fills also the cache for containers

                    int analyticsLicenseCount;
                    int analyticsCachedLicenseCount;
                    lock (m_lockCache)
                    {
                        // free cached licenses
                        analyticsCachedLicenseCount = m_cache.Count;
                        // Users cached before the reload are queued for a check, so subscribers
                        // also learn about users who lose their license in this reload.
                        foreach (var key in m_cache.Keys)
                        {
                            m_eventQueueUserCheck.Enqueue(key, true);
                            if (m_cache.TryGetValue(key, out var license))
                            {
                                // Only clients that are VALID_LICENSE are released. See
                                // FreeLicense.
                                FreeLicense(license);
                            }
                        }
                        m_cache.Clear();

                        // get TeamDesk analytics licenses for users
                        foreach (var user in users)
                        {
                            // Repeats the role filter already applied in
                            // GetUsersForAnalyticsLicense. Users without an agent or supervisor
                            // role get no cache entry.
                            if (!user.CanBeAssignedAgentRole && !user.HasSupervisorRole)
                            {
                                continue;
                            }

                            // Users are handled in the order returned by
                            // GetUsersForAnalyticsLicense, oldest CreatedUTC first, so when there
                            // are fewer licenses than users, the earliest-created users request
                            // theirs first.
                            var userGuid = new ATGuid(user.ID);

                            // Users unknown to the user manager are only logged and get no cache
                            // entry, so HasValidLicense reports them as 'not found in cache'.
                            if (!UserManager.UserExists(userGuid, out _, out _, ATUserIncludeFlag.BasicInfo))
                            {
                                TeamDeskLicense.LOG_WARNING(ATLogEventType.EXECUTION, "TeamDeskLicenseManager.ReloadAnalyticsLicenses", $"Cannot get analytics license for user '{user}'. User not found.");
                                continue;
                            }

                            // Stays null if CreateSingleLicenseClient throws, and that null is
                            // then cached below.
                            ATSingleLicenseClient license = null;
                            try
                            {
                                // The license request must use product code XPhoneFeature (“Analytics”) with variant 1 (“Featurepack”).
                                // Because we have to work against this license very fast, the license management should use an optimistic approach (“OnlyCenter” is enough).
                                var licReq = new ATLicenseRequest
                                {
                                    ProductCode = ATProductCodes.TEAMDESK_ANALYTICS,
                                    Edition = (int)ATLicenseEdition.Featurepack,
                                    UsedBy = userGuid.ToString(),
                                    LicenseCheckMode = ATLicenseCheckModeEnum.OnlyCenter
                                };

                                // A client that is not null but not VALID_LICENSE is kept as well.
                                // The exception below only routes it to the warning log.
                                license = ATLicenseServices.CreateSingleLicenseClient(licReq);
                                if (license is null)
                                {
                                    throw new Exception("Could not create license client for analytics license.");
                                }

                                if (license.LicenseState != ATSingleLicenseClient.enumLicenseState.VALID_LICENSE)
                                {
                                    throw new Exception("No valid analytics license found.");
                                }
                            }
                            catch (Exception exAssign)
                            {
                                // Reading the name is best effort. If it fails, '<unknown>' is
                                // logged.
                                var userDN = "<unknown>";
                                try
                                {
                                    userDN = UserManager.UserGetName(userGuid, true, false);
                                }
                                catch
                                {
                                }
                                TeamDeskLicense.LOG_WARNING(ATLogEventType.LOGIC, "TeamDeskLicenseManager.ReloadAnalyticsLicenses", $"Cannot get analytics license for user '{user} / {userDN}'. Exception: {exAssign.Message}");
                            }

                            // Runs whether or not a license was obtained, so the user is always
                            // checked and cached, possibly with a null or non-valid client.
                            m_eventQueueUserCheck.Enqueue(userGuid, true);
                            // The indexer overwrites instead of throwing, but users are already
                            // unique because GetUsersForAnalyticsLicense keys them by ID.
                            m_cache[userGuid] = license;
                        }

                        // Counts cached users, including those whose license request failed, not
                        // only valid licenses.
                        analyticsLicenseCount = m_cache.Count;
                    }

                    TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.ReloadAnalyticsLicenses",
                        $"Number of required analytics licenses: {analyticsLicenseCount} (previous {analyticsCachedLicenseCount})");
                    // Called once, after the cache lock has been released and all users have been
                    // queued.
                    m_eventQueueUserCheck.Force();
                }
                catch (Exception ex)
                {
                    TeamDeskLicense.LOG_WARNING(ATLogEventType.EXCEPTION, "TeamDeskLicenseManager.ReloadAnalyticsLicenses", "Cannot reload analytics licenses. Exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns the distinct agent and supervisor users of all containers, and as a side effect
        /// rebuilds m_cacheContainerToUser.
        /// </summary>
        private List<CCConfigurationUser> GetUsersForAnalyticsLicense()
        {
            var ret = new Dictionary<Guid, CCConfigurationUser>();

            try
            {
                // Read before the container lock is taken, so only the map rebuild happens under
                // the lock.
                var containers = CCConfigurationManager.Instance.GetContainers();

                List<CCConfigurationUser> retList;
                lock (m_lockCacheContainerToUser)
                {
                    // The map is rebuilt from scratch, so containers and users that have been
                    // removed from the configuration disappear from it.
                    m_cacheContainerToUser.Clear();

                    // HINWEIS: Auch bei nicht aktiven TeamDesk-Containern muss die Anzahl und die Details
                    // der Benutzer bekannt sein - damit in den Statuscodes angezeigt werden kann, welche
                    // Container zu wievielen fehlenden Analytics-Lizenzen führen.

                    foreach (var container in containers)
                    {
                        foreach (var user in from user in container.Users
                                             where user.CanBeAssignedAgentRole || user.HasSupervisorRole
                                             select user)
                        {
                            // Keyed by ID, so a user in several containers appears once, and the
                            // instance from the last container visited is kept.
                            ret[user.ID] = user;

                            // remember users of containers
                            m_cacheContainerToUser.AddOrUpdate(container.ID,
                                k => new HashSet<Guid> { user.ID },
                                (k, oldValue) =>
                                {
                                    // Runs under m_lockCacheContainerToUser, which is what makes
                                    // changing the HashSet in place here safe against the other
                                    // methods of this class.
                                    oldValue.Add(user.ID);
                                    return oldValue;
                                });
                        }
                    }
                }

                retList = ret.Values.ToList();
                // Sorts by creation time so that licenses are requested in a stable order across
                // reloads.
                retList.Sort((a_user1, a_user2) =>
                {
                    var result = DateTime.Compare(a_user1.CreatedUTC, a_user2.CreatedUTC);
                    if (result != 0)
                    {
                        return result;
                    }

                    // Users created at the same CreatedUTC are ordered by ID, so the order never
                    // depends on dictionary enumeration.
                    return a_user1.ID.CompareTo(a_user2.ID);
                });

                TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.GetUsersForAnalyticsLicense", $"Number of users for analytics licenses: {retList.Count}");
                return retList;
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_WARNING(ATLogEventType.EXCEPTION, "TeamDeskLicenseManager.GetUsersForAnalyticsLicense", "Cannot get users for analytics licenses. Exception: " + ex.Message);
                // An empty list makes ReloadAnalyticsLicenses clear the cache without requesting
                // new licenses.
                return new List<CCConfigurationUser>();
            }
        }

        public void OnReload()
        {
            try
            {
                TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.OnReload", "Event from UMLicense manager");
                // The queued value is never read. Any entry leads to one full reload once the
                // queue delivers its batch.
                m_eventQueueReload.Enqueue(Guid.Empty, false);
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.OnReload", $"Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Queues a check for each given user that is cached. Null or empty input does nothing.
        /// </summary>
        public void OnBranchLicenseChanged(HashSet<ATGuid> a_userGuids)
        {
            try
            {
                TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.OnBranchLicenseChanged(HashSet)", "Event from UMLicense manager");
                if (a_userGuids == null || a_userGuids.Count == 0)
                {
                    return;
                }

                // The per-user overload takes m_lockCache again, which is allowed because C# lock
                // is reentrant on the same thread. Holding it across the loop keeps a reload from
                // replacing the cache part-way through.
                lock (m_lockCache)
                {
                    foreach (var userGuid in a_userGuids)
                    {
                        OnBranchLicenseChanged(userGuid);
                    }
                }
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.OnBranchLicenseChanged", $"Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Only queues a user-check event and requests no new license, so a cached user's analytics
        /// state stays as it is.
        /// </summary>
        public void OnBranchLicenseChanged(ATGuid a_userGuid)
        {
            try
            {
                TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.OnBranchLicenseChanged(ATGuid)", $"Event from UMLicense manager. User: {a_userGuid}");
                // sehr wenige Benutzer ändern - damit nicht ständig alle Lizenzen neu berechnet werden müssen ist es dann sinnvoll, die Überprüfung aktuell zu starten.
                lock (m_lockCache)
                {
                    // Users not in the cache are ignored, because they had no analytics license
                    // request to re-evaluate.
                    if (m_cache.ContainsKey(a_userGuid))
                    {
                        m_eventQueueUserCheck.Enqueue(a_userGuid, true);
                    }
                }
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.OnBranchLicenseChanged", $"Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Drops the user's cached analytics license and container memberships, then triggers a
        /// reload or a user check depending on what was released.
        /// </summary>
        public void OnBranchLicenseDeleted(ATGuid a_userGuid)
        {
            try
            {
                TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.OnBranchLicenseDeleted(ATGuid)", $"Event from UMLicense manager. User: {a_userGuid}");

                var found = false;
                var reloadLicense = false;

                lock (m_lockCache)
                {
                    // The result is kept in found so that a cached user with a null or non-valid
                    // client still gets a user check below.
                    found = m_cache.TryGetValue(a_userGuid, out var analyticsLicense);
                    if (found)
                    {
                        // True only when a valid license was handed back, which decides below
                        // whether a full reload follows.
                        reloadLicense = FreeLicense(analyticsLicense);
                        m_cache.Remove(a_userGuid);
                    }
                }

                // The container lock is taken only after the cache lock has been released. The
                // user is removed from every container set until the next reload rebuilds the map.
                lock (m_lockCacheContainerToUser)
                {
                    foreach (var v in m_cacheContainerToUser.Values)
                    {
                        // Container sets hold System.Guid values, so the ATGuid is unwrapped
                        // before Remove.
                        v?.Remove(a_userGuid.Guid);
                    }
                }

                // A released license may now be free for another user, so a full reload is queued
                // through the batching reload queue rather than run on this thread.
                if (reloadLicense)
                {
                    // nothing more to do - do not wait until analytics license is deleted after dequeue user check event
                    m_eventQueueReload.Enqueue(Guid.Empty, false);
                }
                else if (found)
                {
                    // The user was cached without a valid license, so nothing was released and
                    // only OnCheckLicense subscribers need to learn about the change.
                    m_eventQueueUserCheck.Enqueue(a_userGuid, true);
                }
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_DEBUG(nameof(TeamDeskLicenseManager) + "." + nameof(OnBranchLicenseDeleted), $"Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the user's product codes from the license user configuration, with the owner
        /// resolved by the user manager. It returns an empty set when the user is unknown or a call
        /// fails.
        /// </summary>
        private HashSet<int> GetUserBranchLicense(ATGuid a_userGuid)
        {
            try
            {
                // The owner from UserExists is needed as the first argument of GetProductCodes.
                if (!UserManager.UserExists(a_userGuid, out var owner, out _, ATUserIncludeFlag.BasicInfo))
                {
                    if (TeamDeskLicense.IsDebugEnabled)
                    {
                        TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.GetUserBranchLicense", $"Cannot get branch license for user '{a_userGuid}'. User not found.");
                    }
                    return new HashSet<int>();
                }

                var users = ATLicenseServices.GetLicenseUserConfiguration().GetProductCodes(owner, a_userGuid);

                // Copied into a HashSet so callers can test for a product code with Contains.
                return new HashSet<int>(users);
            }
            catch (Exception ex)
            {
                if (TeamDeskLicense.IsDebugEnabled)
                {
                    TeamDeskLicense.LOG_DEBUG(nameof(TeamDeskLicenseManager) + "." + nameof(GetUserBranchLicense), $"Cannot get branch license for user '{a_userGuid}'. Exception: {ex}");
                }
                return new HashSet<int>();
            }
        }

        /// <summary>
        /// Returns true only when a valid client's lease was reset. A null client, a non-valid
        /// client or a failing reset returns false.
        /// </summary>
        private bool FreeLicense(ATSingleLicenseClient a_licenseClient)
        {
            if (a_licenseClient is null)
            {
                return false;
            }

            try
            {
                // Non-valid clients are not released, since they hold no license.
                if (a_licenseClient.LicenseState == ATSingleLicenseClient.enumLicenseState.VALID_LICENSE)
                {
                    // The release goes through the license server by the client's Guid. On
                    // success, OnBranchLicenseDeleted queues a reload.
                    ATLicenseServices.GetLicenseServer2().ResetLicenseLeaseTime(a_licenseClient.Guid);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_DEBUG(nameof(TeamDeskLicenseManager) + "." + nameof(FreeLicense),
                    $"Cannot free TeamDesk license for {a_licenseClient.LicenseOwner} / {a_licenseClient.LicenseOwnerGuid}. Exception: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs a synchronous reload on the event thread, but only when the event reports added,
        /// removed or updated users.
        /// </summary>
        private void OnConfigContainerUpdated(object a_sender, CCConfigurationEventArgsBase a_evtArgs)
        {
            try
            {
                TeamDeskLicense.LOG_DEBUG(nameof(TeamDeskLicenseManager) + "." + nameof(OnConfigContainerUpdated),
                    $"Event from TeamDesk configuration arrived: {a_evtArgs}");

                // Null or empty user lists count as no change. For example, an update that only
                // renames a container causes no reload.
                if ((a_evtArgs.UsersAdded == null || a_evtArgs.UsersAdded.Count == 0)
                    && (a_evtArgs.UsersRemoved == null || a_evtArgs.UsersRemoved.Count == 0)
                    && (a_evtArgs.UsersUpdated == null || a_evtArgs.UsersUpdated.Count == 0))
                {
                    TeamDeskLicense.LOG_DEBUG("TeamDeskLicenseManager.OnConfigContainerUpdated", "No user changed in container");
                    return;
                }

                // Pending reload requests are dropped because the reload below covers them.
                m_eventQueueReload.Clear(false);
                ReloadAnalyticsLicenses();
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_WARNING(ATLogEventType.EXCEPTION, nameof(TeamDeskLicenseManager) + "." + nameof(OnConfigContainerUpdated), $"Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Any removed container triggers a full synchronous reload, so the licenses of its users
        /// are released and its entry leaves the container map.
        /// </summary>
        private void OnConfigContainerRemoved(object a_sender, ATEventArg<CCConfigurationContainerBase> a_evtArgs)
        {
            try
            {
                TeamDeskLicense.LOG_DEBUG(nameof(TeamDeskLicenseManager) + "." + nameof(OnConfigContainerRemoved),
                    $"Event from TeamDesk configuration arrived: {a_evtArgs.Data}");

                m_eventQueueReload.Clear(false);
                ReloadAnalyticsLicenses();
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_WARNING(ATLogEventType.EXCEPTION, nameof(TeamDeskLicenseManager) + "." + nameof(OnConfigContainerRemoved), $"Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// A disabled container is still read by GetUsersForAnalyticsLicense on the reload, so its
        /// users stay in the map and keep counting as missing licenses.
        /// </summary>
        private void OnConfigContainerDisabled(object a_sender, ATEventArg<CCConfigurationContainerBase> a_evtArgs)
        {
            try
            {
                TeamDeskLicense.LOG_DEBUG(nameof(TeamDeskLicenseManager) + "." + nameof(OnConfigContainerDisabled),
                    $"Event from TeamDesk configuration arrived: {a_evtArgs.Data}");

                m_eventQueueReload.Clear(false);
                ReloadAnalyticsLicenses();
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_WARNING(ATLogEventType.EXCEPTION, nameof(TeamDeskLicenseManager) + "." + nameof(OnConfigContainerDisabled), $"Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// A new container may bring new agent or supervisor users, which need license requests, so
        /// a full synchronous reload follows.
        /// </summary>
        private void OnConfigContainerAdded(object a_sender, ATEventArg<CCConfigurationContainerBase> a_evtArgs)
        {
            try
            {
                TeamDeskLicense.LOG_DEBUG(nameof(TeamDeskLicenseManager) + "." + nameof(OnConfigContainerAdded),
                    $"Event from TeamDesk configuration arrived: {a_evtArgs.Data}");

                m_eventQueueReload.Clear(false);
                ReloadAnalyticsLicenses();
            }
            catch (Exception ex)
            {
                TeamDeskLicense.LOG_WARNING(ATLogEventType.EXCEPTION, nameof(TeamDeskLicenseManager) + "." + nameof(OnConfigContainerAdded), $"Exception: {ex.Message}");
            }
        }
    }
}
