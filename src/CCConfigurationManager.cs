/*
 * Keeps the container configuration used for call-center queues and analytics in the database and
 * tells subscribers what changed; this covers containers, their users, queues with agents,
 * forwardings, operation times, exclusions and sounds, plus global settings and reusable operation
 * exclusions. Reads pass straight to DbQueryManager and simple writes go to DbCommandManager.
 * AddOrUpdateContainer instead compares a whole incoming container with the stored rows inside one
 * transaction and records which parts changed. Most public methods serialize on m_lock, and each
 * notification is wrapped in an action and handed to m_taskQueue rather than raised inline. Init
 * must complete first: it sets up the database context, stores the default sound files and cleans
 * containers.
 */
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.ScheduleCollection.Public;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.TeamDesk.Configuration;
using CALBEREL.Atlas.TeamDesk.Database;
using CALBEREL.Atlas.TeamDesk.ExtensionMethods;
using CALBEREL.Atlas.TPL;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Ardalis.GuardClauses;

namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// One instance is shared through Instance, and the private constructor keeps other code from
    /// creating more. The CheckIf... helpers further down both compare and copy: whenever one
    /// reports a difference, it has already written the incoming value onto the database object it
    /// was given, so the caller only has to save that object.
    /// </summary>
    public class CCConfigurationManager : ICCConfigurationManager
    {
        /// <summary>
        ///  The one and only instance of the manager
        /// </summary>
        public static readonly CCConfigurationManager Instance = new CCConfigurationManager();

        /// <summary>
        /// Read once, when Instance is built during type initialization, from the client identity.
        /// This name is passed as the acting admin to the writes that take one and is appended to
        /// the INFO log lines.
        /// </summary>
        private readonly string m_admin = ATAuthenticationServices.ClientIdentity.Fullname;

        /// <summary>
        /// Guards each read-modify-write sequence against the database. C# locks are reentrant for
        /// the owning thread, which matters because LoadDefaultSound holds this lock while calling
        /// AddOrUpdateSound, which takes it again.
        /// </summary>
        private readonly object        m_lock        = new object();
        /// <summary>
        /// Receives each notification as an Action instead of the event being invoked directly; the
        /// thread that runs those actions is decided by ATTaskQueue.
        /// </summary>
        internal readonly ATTaskQueue  m_taskQueue;

        /// <summary>
        /// Shared singletons: the query manager for reads and the command manager for single-step
        /// writes. AddOrUpdateContainer writes through its own CCMDbAccessTransactional instead, so
        /// that all of its steps commit or roll back together.
        /// </summary>
        internal readonly CCConfigurationQueryManager DbQueryManager =
            CCConfigurationQueryManager.Instance;

        internal readonly CCConfigurationCommandManager DbCommandManager =
            CCConfigurationCommandManager.Instance;

        /// <summary>
        /// Set only at the end of a successful Init. AddOrUpdateSound reads it so that it stays
        /// silent while Init stores the default sounds.
        /// </summary>
        private bool m_initialized;

        /// <summary>
        /// Key written into the Extensions text of each operation time row, followed by the Id of
        /// the queue schedule's time zone.
        /// </summary>
        private const string TimeZoneInfoID = "TimeZoneInfoID";

        #region AnalyticsContainerManagedEventHandlers
        /// <summary>
        /// Raised from queued actions. Updated comes from AddOrUpdateContainer and OnUserRemoved,
        /// Added and Disabled come only from AddOrUpdateContainer, and Removed comes only from
        /// RemoveContainer.
        /// </summary>
        public event EventHandler<CCConfigurationEventArgsBase> AnalyticsContainerUpdated;
        public event EventHandler<ATEventArg<CCConfigurationContainerBase>> AnalyticsContainerAdded;
        public event EventHandler<ATEventArg<CCConfigurationContainerBase>> AnalyticsContainerRemoved;
        public event EventHandler<ATEventArg<CCConfigurationContainerBase>> AnalyticsContainerDisabled;
        #endregion

        #region CallCenterContainerManagedEventHandlers
        /// <summary>
        /// Updated comes from AddOrUpdateContainer and OnUserRemoved, and Added only from
        /// AddOrUpdateContainer. Removed comes from RemoveContainer, or from AddOrUpdateContainer
        /// when a container stops being an active call center.
        /// </summary>
        public event EventHandler<CCConfigurationEventArgs> CallCenterConfigurationUpdated;
        public event EventHandler<ATEventArg<CCConfigurationContainer>> CallCenterConfigurationAdded;
        public event EventHandler<ATEventArg<CCConfigurationContainer>> CallCenterConfigurationRemoved;
        #endregion

        #region AnyContainerEventHandlers
        /// <summary>
        /// Fired whichever part of the container changed. Updated comes from AddOrUpdateContainer
        /// and OnUserRemoved, Added from AddOrUpdateContainer, and Removed from RemoveContainer.
        /// </summary>
        public event EventHandler<CCConfigurationEventArgs> AnyConfigurationUpdated;
        public event EventHandler<ATEventArg<CCConfigurationContainer>> AnyConfigurationAdded;
        public event EventHandler<ATEventArg<CCConfigurationContainer>> AnyConfigurationRemoved;
        #endregion

        #region SoundEventHandlers
        /// <summary>
        /// Both carry the affected queue, reloaded after the change. SoundUpdated comes from
        /// AddOrUpdateSound for each queue using a changed sound; SoundRemoved comes from
        /// RemoveSound for each queue it touched.
        /// </summary>
        public event EventHandler<ATEventArg<CCConfigurationQueue>> SoundUpdated;
        public event EventHandler<ATEventArg<CCConfigurationQueue>> SoundRemoved;
        #endregion

        #region OperationExclusionEventHandlers
        /// <summary>
        /// ExclusionUpdated comes from AddOrUpdateOperationExclusion and ExclusionRemoved from
        /// RemoveOperationExclusion, each queued once per queue that links to the exclusion.
        /// </summary>
        public event EventHandler<ATEventArg<CCConfigurationQueue>> ExclusionUpdated;
        public event EventHandler<ATEventArg<CCConfigurationQueue>> ExclusionRemoved;
        #endregion

        #region CallCenterSpecialEventHandlers
        /// <summary>
        /// Raised by AddOrUpdateGlobalSettings with the settings as stored after the call, even
        /// when none of them changed.
        /// </summary>
        public event EventHandler<ATEventArg<List<CCConfigurationGlobalSetting>>> CallCenterGlobalSettingsUpdated;
        #endregion

        #region CallCenterEnumMaps
        /// <summary>
        /// Each map is fetched from the resource helper on every read; this class keeps no copy.
        /// </summary>
        public ReadOnlyDictionary<ATCallCenterQueueStrategy, string> DistributionStrategyToString { get { return ATCallCenterResXHelperClt.GetDistributionStrategyEnumStringMap(); } }
        public ReadOnlyDictionary<ATCallCenterDayOfWeek, string> DayOfWeekToString { get { return ATCallCenterResXHelperClt.GetDayOfWeekEnumStringMap(); } }
        public ReadOnlyDictionary<ATCallCenterPostProcessingTime, string> PostProcessingTimesToString { get { return ATCallCenterResXHelperClt.GetPostProcessingTimeEnumStringMap(); } }
        public ReadOnlyDictionary<ATCallCenterSoundUsage, string> SoundUsageToString { get { return ATCallCenterResXHelperClt.GetSoundUsageEnumStringMap(); } }
        public ReadOnlyDictionary<CCConfigurationQueueJournalDetails, string> JournalDetailsToString { get { return ATCallCenterResXHelperClt.GetJournalDetailsEnumStringMap(); } }
        #endregion

        #region Constructors

        /// <summary>
        ///   Constructor for the configuration manager
        /// </summary>
        private CCConfigurationManager()
        {
            Log.Config.TRACE(() => "Creating Configuration Manager instance");
            // Created in the constructor, so the queue exists before any method can enqueue to it.
            m_taskQueue = new ATTaskQueue();
        }

        // IMPORTANT: Need to ensure that the Config has been FULLY initialized before accessing any member
        public void Init()
        {
            // Every failure, from the database setup through the container cleanup, is only
            // logged. In that case m_initialized stays false, so a later call runs the whole
            // sequence again.
            try
            {
                // Fast path without taking the lock once initialization has completed.
                if (m_initialized)
                {
                    return;
                }

                lock (m_lock)
                {
                    // Checked again under the lock, because another thread may have finished Init
                    // while this one was waiting.
                    if (m_initialized)
                    {
                        return;
                    }

                    Log.Config.TRACE(() => "Initializing TeamDesk configuration");
                    // Runs first, before the default sounds and the container cleanup touch the
                    // database.
                    CCMDbContext.Initialize(ATDataServices.GetDBConnection("Main"));
                    Log.Config.TRACE(() => "Checking default sounds");
                    // Stores one default sound per usage and language pair. Unknown is skipped for
                    // both. Ticket sounds are loaded only in the Spell language and Spell only for
                    // Ticket, which is why that single pair is loaded separately after the loops.
                    // With U usages and L languages in the enums this stores (U − 2) × (L − 2) + 1
                    // files.
                    foreach (ATCallCenterSoundUsage soundUsage in Enum.GetValues(typeof(ATCallCenterSoundUsage)))
                    {
                        if (soundUsage == ATCallCenterSoundUsage.Unknown || ATCallCenterSoundUsage.Ticket == soundUsage)
                        {
                            continue;
                        }

                        foreach (ATCallCenterSoundLanguage language in Enum.GetValues(typeof(ATCallCenterSoundLanguage)))
                        {
                            if (language == ATCallCenterSoundLanguage.Unknown ||
                                ATCallCenterSoundLanguage.Spell == language)
                            {
                                continue;
                            }

                            // Errors for a single file are caught and logged inside
                            // LoadDefaultSound, so a missing or broken file does not stop the
                            // loop.
                            LoadDefaultSound(language, soundUsage);
                        }
                    }
                    LoadDefaultSound(ATCallCenterSoundLanguage.Spell, ATCallCenterSoundUsage.Ticket);


                    // Runs only after the default sounds are stored; if anything earlier threw,
                    // the cleanup is skipped and Init can be retried.
                    DbCommandManager.CleanContainers();

                    // Set last, so the AddOrUpdateSound calls made by LoadDefaultSound above saw
                    // false and queued no SoundUpdated events.
                    m_initialized = true;
                }
            }
            catch (Exception ex)
            {
                Log.Config.ERROR(() => $"Failed to initialize TeamDesk configuration: {ex}");
            }
        }
        #endregion

        #region Retrieval

        /// <summary>
        /// Holds m_lock like the other reads, so it runs only between the locked writes made
        /// through this instance.
        /// </summary>
        public bool ExistsContainer(Guid a_containerId)
        {
            lock (m_lock)
            {
                Log.Config.TRACE(() => $"Checking existence of container {a_containerId}");

                return DbQueryManager.ExistsContainer(a_containerId);
            }
        }

        /// <summary>
        ///  Gets the bare bones container list, i.e. list container configurations without last modified information and queues
        /// </summary>
        /// <returns>a list of containers</returns>
        public List<CCConfigurationContainerBase> GetContainers()
        {
            lock (m_lock)
            {
                Log.Config.TRACE(() => $"Fetching list of containers (basic information)");

                return DbQueryManager.GetContainers();
            }
        }

        /// <summary>
        ///  Gets all containers from DB
        /// </summary>
        /// <returns>a list of containers</returns>
        public List<CCConfigurationContainer> GetContainers2()
        {
            lock (m_lock)
            {
                Log.Config.TRACE(() => $"Fetching list of containers (full information)");

                return DbQueryManager.GetContainers2();
            }
        }

        /// <summary>
        ///  Retrieve container base from DB based on ID
        /// </summary>
        /// <param name="a_containerId">the container ID</param>
        /// <returns>the container base</returns>
        public CCConfigurationContainerBase GetContainer0(Guid a_containerId)
        {
            // Unlike GetContainer, no guard rejects Guid.Empty here; the ID reaches the query
            // manager as given.
            lock (m_lock)
            {
                Log.Config.TRACE(() => $"Retrieving container based on ID (basic information)");

                return DbQueryManager.GetContainer0(a_containerId);
            }
        }

        /// <summary>
        ///  Retrieve container from DB based on ID
        /// </summary>
        /// <param name="a_containerId">the container ID</param>
        /// <returns>the container</returns>
        public CCConfigurationContainer GetContainer(Guid a_containerId)
        {
            // Guard.Against.EmptyGuid throws an ArgumentException for Guid.Empty before the lock
            // is taken.
            Guard.Against.EmptyGuid(a_containerId, nameof(a_containerId));

            lock (m_lock)
            {
                Log.Config.TRACE(() => $"Retrieving container from DB: {a_containerId}");

                return DbQueryManager.GetContainer(a_containerId);
            }
        }

        /// <summary>
        ///  Gets all queues from a container
        /// </summary>
        /// <returns>a list of queues</returns>
        public Dictionary<string, string> GetQueues(bool a_justActiveQueues = false)
        {
            lock (m_lock)
            {
                Log.Config.TRACE(() => "Fetching all Queues");

                return DbQueryManager.GetQueues(a_justActiveQueues);
            }
        }

        /// <summary>
        ///  Gets all specific sounds for one usage type
        /// </summary>
        /// <returns>a list of sounds</returns>
        public List<CCConfigurationSoundBase> GetSounds(ATCallCenterSoundUsage a_enumSoundUsage)
        {
            lock (m_lock)
            {
                Log.Config.TRACE(() => $"Fetching sounds for usage {a_enumSoundUsage}");

                return DbQueryManager.GetSounds(a_enumSoundUsage);
            }
        }

        /// <summary>
        ///  Gets a certain sound based on ID
        /// </summary>
        /// <returns>a sound</returns>
        public CCConfigurationSound GetSound(Guid a_soundId)
        {
            lock (m_lock)
            {
                Log.Config.TRACE(() => $"Retrieving sound {a_soundId}");

                return DbQueryManager.GetSound(a_soundId);
            }
        }

        #endregion

        #region Listener Event Callbacks

        /// <summary>
        /// Deletes a container and announces it. The container is loaded before the delete, and
        /// both event shapes are converted afterwards from that loaded object without reloading, so
        /// subscribers get the state just before removal. Events are enqueued while m_lock is still
        /// held, in the order analytics, call center and Any.
        /// </summary>
        public void RemoveContainer(Guid a_containerId)
        {
            Guard.Against.EmptyGuid(a_containerId, nameof(a_containerId));

            lock (m_lock)
            {
                Log.Config.INFO(() => $"Removing container {a_containerId}. Admin: {m_admin}");

                CCMDbContainer dbContainer = DbQueryManager.GetContainerFromDbById(a_containerId, true, true);
                // An unknown ID is not an error: nothing is deleted and no event is queued.
                if (dbContainer == null)
                {
                    return;
                }

                DbCommandManager.RemoveContainerFromDbById(dbContainer.ID, m_admin);

                CCConfigurationContainerBase containerBase = dbContainer.CCMDbContainerToConfigurationContainerBase();
                CCConfigurationContainer container = dbContainer.CCMDbContainerToConfigurationContainer();

                m_taskQueue.EnqueueAction(() =>
                {
                    ATCSServices.SaveInvoke(AnalyticsContainerRemoved, this, new ATEventArg<CCConfigurationContainerBase>(containerBase));
                });

                // A container that was not an active call center still gets the analytics and Any
                // removal events, but call-center subscribers are not told.
                if (dbContainer.IsActiveCallCenter)
                {
                    m_taskQueue.EnqueueAction(() => ATCSServices.SaveInvoke(CallCenterConfigurationRemoved, this, new ATEventArg<CCConfigurationContainer>(container)));
                }

                m_taskQueue.EnqueueAction(() => ATCSServices.SaveInvoke(AnyConfigurationRemoved, this, new ATEventArg<CCConfigurationContainer>(container)));
            }
        }

        /// <summary>
        /// Cleans up after a user is deleted from the server. Each container holding that user
        /// loses the membership and produces its own before and after snapshots and events. The
        /// roles stored on that membership decide the events: analyst gives
        /// AnalyticsContainerUpdated, supervisor or assignable agent gives
        /// CallCenterConfigurationUpdated, and AnyConfigurationUpdated is always queued. A user who
        /// is in no container produces no events.
        /// </summary>
        public void OnUserRemoved(Guid a_userId)
        {
            Guard.Against.EmptyGuid(a_userId, nameof(a_userId));

            lock (m_lock)
            {
                Log.Config.INFO(() => $"User {a_userId} was removed from the server. Admin: {m_admin}");

                // The added and changed lists and the three queue lists stay empty and are shared
                // by every event built below; only the removed-user list is filled.
                List<CCConfigurationUser> usersAdded = new List<CCConfigurationUser>();
                List<CCConfigurationUser> usersChanged = new List<CCConfigurationUser>();
                List<CCConfigurationQueue> queuesAdded = new List<CCConfigurationQueue>();
                List<CCConfigurationQueue> queuesChanged = new List<CCConfigurationQueue>();
                List<CCConfigurationQueue> queuesRemoved = new List<CCConfigurationQueue>();

                // Each container is used here only for its ID and name; the full snapshots are
                // loaded for each container further down.
                foreach (CCMDbContainer dbContainer in DbQueryManager.GetContainersFromDb(false, false, false))
                {
                    CCMDbContainerUser dbContainerUser = DbQueryManager.GetContainerUserFromDbById(dbContainer.ID, a_userId);
                    if (dbContainerUser != null)
                    {
                        Log.Config.TRACE(() => $"Removing removed user {a_userId} that was removed from the server from container {dbContainer.Name} ({dbContainer.ID}). Admin: {m_admin}");

                        // Created for each container, so events for different containers do not
                        // share one removed list.
                        List<CCConfigurationUser> usersRemoved = new List<CCConfigurationUser>();

                        // Taken before the delete so that cBefore still contains the user; cAfter
                        // is loaded after the delete, so subscribers can compare the two.
                        CCMDbContainer dbBefore = DbQueryManager.GetContainerFromDbById(dbContainer.ID, true, true);
                        CCConfigurationContainer cBefore = dbBefore.CCMDbContainerToConfigurationContainer();

                        DbCommandManager.RemoveContainerUserFromDb(dbContainerUser.ContainerID, dbContainerUser.ID, m_admin);

                        CCConfigurationUser configurationUser = dbContainerUser.CCMDbContainerUserToConfigurationUser();
                        usersRemoved.Add(configurationUser);

                        CCMDbContainer dbAfter = DbQueryManager.GetContainerFromDbById(dbContainer.ID, true, true);
                        CCConfigurationContainer cAfter = dbAfter.CCMDbContainerToConfigurationContainer();

                        // The role checks use the membership row read before deletion, so a user
                        // with several roles triggers each matching event. Example: an analyst who
                        // can also be assigned as agent yields all three update events.
                        if (dbContainerUser.HasAnalystRole)
                        {
                            m_taskQueue.EnqueueAction(() => ATCSServices.SaveInvoke(AnalyticsContainerUpdated, this, new CCConfigurationEventArgsBase(cBefore, cAfter, usersAdded, usersChanged, usersRemoved, queuesAdded, queuesChanged, queuesRemoved)));
                        }

                        if (dbContainerUser.HasSupervisorRole || dbContainerUser.CanBeAssignedAgentRole)
                        {
                            m_taskQueue.EnqueueAction(() => ATCSServices.SaveInvoke(CallCenterConfigurationUpdated, this, new CCConfigurationEventArgs(cBefore, cAfter, usersAdded, usersChanged, usersRemoved, queuesAdded, queuesChanged, queuesRemoved)));
                        }

                        m_taskQueue.EnqueueAction(() => ATCSServices.SaveInvoke(AnyConfigurationUpdated, this, new CCConfigurationEventArgs(cBefore, cAfter, usersAdded, usersChanged, usersRemoved, queuesAdded, queuesChanged, queuesRemoved)));
                    }
                }
            }
        }
        /// <summary>
        /// Adds one agent to a queue through the command manager under m_lock. Unlike
        /// AddOrUpdateContainer, this method queues no event; the update and remove methods below
        /// follow the same pattern.
        /// </summary>
        public void QueueAddAgent(Guid a_containerId, Guid a_queueId, CCConfigurationAgent a_agent)
        {
            Guard.Against.EmptyGuid(a_containerId, nameof(a_containerId));
            Guard.Against.EmptyGuid(a_queueId, nameof(a_queueId));
            Guard.Against.NullObjectWithArgumentNullException(a_agent, nameof(a_agent));

            try
            {
                lock (m_lock)
                {
                    DbCommandManager.QueueAddAgent(a_containerId, a_queueId, a_agent);
                }
            }
            catch (Exception e)
            {
                // Failures are logged and rethrown with throw;, which keeps the original stack
                // trace for the caller.
                Log.Config.ERROR(e);
                throw;
            }
        }

        public void QueueUpdateAgent(Guid a_containerID, Guid a_queueID, CCConfigurationAgent a_agent)
        {
            Guard.Against.EmptyGuid(a_containerID, nameof(a_containerID));
            Guard.Against.EmptyGuid(a_queueID, nameof(a_queueID));
            Guard.Against.NullObjectWithArgumentNullException(a_agent, nameof(a_agent));

            try
            {
                lock (m_lock)
                {
                    DbCommandManager.QueueUpdateAgent(a_containerID, a_queueID, a_agent);
                }
            }
            catch (Exception e)
            {
                Log.Config.ERROR(e);
                throw;
            }
        }

        public void QueueRemoveAgent(Guid a_containerId, Guid a_queueId, Guid a_userId)
        {
            Guard.Against.EmptyGuid(a_containerId, nameof(a_containerId));
            Guard.Against.EmptyGuid(a_queueId, nameof(a_queueId));
            Guard.Against.EmptyGuid(a_userId, nameof(a_userId));

            try
            {
                lock (m_lock)
                {
                    DbCommandManager.QueueRemoveAgent(a_containerId, a_queueId, a_userId);
                }
            }
            catch (Exception e)
            {
                Log.Config.ERROR(e);
                throw;
            }
        }

        /// <summary>
        /// Runs without m_lock and queues no event. The guards only reject empty IDs, and the
        /// strategy value is passed on as given.
        /// </summary>
        public void QueueChangeStrategy(Guid a_containerId, Guid a_queueId, ATCallCenterQueueStrategy a_strategy)
        {
            Guard.Against.EmptyGuid(a_containerId, nameof(a_containerId));
            Guard.Against.EmptyGuid(a_queueId, nameof(a_queueId));

            DbCommandManager.QueueChangeStrategy(a_containerId, a_queueId, a_strategy);
        }

        /// <summary>
        /// Same pattern as QueueChangeStrategy: no lock and no event. The flag, level and position
        /// reach the command manager as given.
        /// </summary>
        public void QueueChangeAddAgentsBehaviour(Guid a_containerId, Guid a_queueId, bool a_addAgentsAutomatically, int a_agentLevel, int a_agentPosition)
        {
            Guard.Against.EmptyGuid(a_containerId, nameof(a_containerId));
            Guard.Against.EmptyGuid(a_queueId, nameof(a_queueId));

            DbCommandManager.QueueChangeAddAgentsBehaviour(a_containerId, a_queueId, a_addAgentsAutomatically, a_agentLevel, a_agentPosition);
        }

        /// <summary>
        /// Saves a complete container configuration by comparing it with the stored rows.
        /// Everything up to the commit runs in one transaction: the container row, its users, and
        /// then its queues with agents, forwardings, operation times, exclusions and sounds. Any
        /// exception rolls back, is logged and is rethrown, and no event is queued. After the
        /// commit the container is reloaded and the change logs are converted. The exclusions
        /// unlinked from queues are then removed in a second transaction, and the events are queued
        /// once m_lock is released.
        /// </summary>
        public void AddOrUpdateContainer(CCConfigurationContainer a_configurationContainer)
        {
            Guard.Against.NullObjectWithArgumentNullException(a_configurationContainer, nameof(a_configurationContainer));

            // Filled inside the lock and enqueued only after the lock has been released.
            List<Action> events = new List<Action>();

            Boolean successfullyAddedOrUpdatedContainer;

            lock (m_lock)
            {
                Log.Config.INFO(() => $"Adding or updating container {a_configurationContainer.Name} ({a_configurationContainer.ID}). Admin: {m_admin}");
                a_configurationContainer.Validate();

                CCMDbContainer snapshotBefore;

                // The call-center lists collect users whose supervisor or agent status is
                // involved. The Any lists collect every user touched and feed both the analytics
                // event and the Any event.
                List<CCMDbContainerUser> usersAddedCallCenter = new List<CCMDbContainerUser>();
                List<CCMDbContainerUser> usersChangedCallCenter = new List<CCMDbContainerUser>();
                List<CCMDbContainerUser> usersRemovedCallCenter = new List<CCMDbContainerUser>();
                List<CCMDbContainerUser> usersAddedAny = new List<CCMDbContainerUser>();
                List<CCMDbContainerUser> usersChangedAny = new List<CCMDbContainerUser>();
                List<CCMDbContainerUser> usersRemovedAny = new List<CCMDbContainerUser>();
                List<CCMDbQueue> queuesAdded = new List<CCMDbQueue>();
                List<CCMDbQueue> queuesChanged = new List<CCMDbQueue>();
                List<CCMDbQueue> queuesRemoved = new List<CCMDbQueue>();
                // IDs of exclusions unlinked from queues in this transaction; they are removed as
                // exclusions only after the commit.
                List<Guid> exclusionsToRemove = new List<Guid>();
                // Collects flags as the comparison goes on. The IsNew flags mean a container or
                // one of its areas was activated, and the WasChanged flags mean rows changed.
                // Together they decide which events are built later.
                ContainerChangeFlags changeFlags = ContainerChangeFlags.None;

                // One accessor and one transaction serve every read and write up to the commit.
                CCMDbAccessTransactional dbAccessTransactional = new CCMDbAccessTransactional();

                try
                {
                    dbAccessTransactional.BeginTransaction();

                    CCMDbContainer dbContainer =
                        dbAccessTransactional.GetContainer(a_configurationContainer.ID, true, true);

                    // Make sure that the container will be added instead of updated
                    if (dbContainer == null)
                    {
                        // A missing row means the container is new. IsNewAny is set, plus
                        // IsNewCallCenter or IsNewAnalytics for each area the container is active
                        // in.
                        AlignChangeFlagsForNewContainer(a_configurationContainer, ref changeFlags);

                        dbContainer = InitializeCCMDbContainer(a_configurationContainer);

                        // Container extensions that cannot be serialized abort the whole save,
                        // with the reason text as the exception message.
                        if (!a_configurationContainer.Extensions.IsEmpty)
                        {
                            if (!CCHelper.TryGetStringFromDictionary(a_configurationContainer.Extensions, out string extensions, out string reason))
                            {
                                throw new InvalidOperationException(reason);
                            }
                            dbContainer.Extensions = extensions;
                        }

                        // The new row is inserted at once, so the snapshot below can be loaded
                        // from the database just as for an existing container.
                        dbAccessTransactional.AddOrUpdateContainer(dbContainer, m_admin);
                    }

                    // snapshotBefore is the stored state before any further change; for a new
                    // container it is the row just inserted. It feeds the concurrency check,
                    // FindAgentsToBeRemoved and the before side of the events.
                    snapshotBefore = dbAccessTransactional.GetContainer(dbContainer.ID, true, true);

                    // New containers skip the concurrency check because their row was created just
                    // now in this same call.
                    if (!changeFlags.HasFlag(ContainerChangeFlags.ContainerIsNewAny))
                    {
                        ValidateContainerChangeDates(a_configurationContainer.LastModifiedUTC, snapshotBefore.LastModifiedUTC);
                        // Must run before CheckIfCallCenterContainerWasChanged, which overwrites
                        // the active switches on dbContainer; after that a switch from false to
                        // true could no longer be detected.
                        AlignChangeFlagsForExistingContainer(a_configurationContainer, dbContainer, ref changeFlags);
                    }

                    CheckIfCallCenterContainerWasChanged(a_configurationContainer, ref changeFlags, ref dbContainer);

                    // At this point only the container's own fields can have set a WasChanged
                    // flag, so the row is written only when one of them differs. User and queue
                    // changes are saved separately below.
                    if (changeFlags.HasFlag(ContainerChangeFlags.ContainerWasChangedCallCenter) || changeFlags.HasFlag(ContainerChangeFlags.ContainerWasChangedAnalytics))
                    {
                        dbAccessTransactional.AddOrUpdateContainer(dbContainer, m_admin);
                    }

                    // Removal is decided by ID only; the roles stored on the removed row decide
                    // which lists and flags it ends up in.
                    foreach (CCMDbContainerUser dbContainerUser in dbContainer.Users)
                    {
                        if (!a_configurationContainer.Users.ToList().Exists(x => x.ID.Equals(dbContainerUser.ID)))
                        {
                            dbAccessTransactional.RemoveContainerUser(dbContainerUser.ContainerID, dbContainerUser.ID, m_admin);
                            AlignChangeFlagsAndRemovedUserLists(dbContainerUser, ref changeFlags, ref usersRemovedCallCenter, ref usersRemovedAny);
                        }
                    }

                    // An unknown user ID inserts a new membership. A known ID reloads the stored
                    // row and saves it only when its roles differ.
                    foreach (CCConfigurationUser configurationUser in a_configurationContainer.Users)
                    {
                        if (!dbContainer.Users.Exists(x => x.ID.Equals(configurationUser.ID)))
                        {
                            CCMDbContainerUser dbContainerUser = InitializeCCMDbContainerUser(configurationUser, dbContainer);
                            dbAccessTransactional.AddOrUpdateContainerUser(dbContainerUser, m_admin);
                            AlignChangeFlagsAndAddedUsersLists(configurationUser, ref changeFlags, ref usersAddedCallCenter, dbContainerUser, ref usersAddedAny);
                        }
                        else
                        {
                            // Reloaded through the transaction instead of taken from
                            // dbContainer.Users; the guard aborts the save if the row is missing.
                            CCMDbContainerUser dbContainerUser = dbAccessTransactional.GetContainerUser(dbContainer.ID, configurationUser.ID);
                            Guard.Against.NullObjectWithArgumentOutOfRangeException(dbContainerUser, nameof(CCMDbContainerUser.ID));

                            // Captured before CheckIfUserWasChanged overwrites the stored roles,
                            // so the helper can tell whether the user joins, leaves or stays in
                            // the call center.
                            bool wasActiveCallCenter = dbContainerUser.HasSupervisorRole || dbContainerUser.CanBeAssignedAgentRole;
                            bool willBeActiveCallCenter =
                                configurationUser.HasSupervisorRole || configurationUser.CanBeAssignedAgentRole;

                            (bool userWasChangedCallCenter, bool userWasChangedAnalytics) = CheckIfUserWasChanged(dbContainerUser, configurationUser);

                            if (userWasChangedCallCenter || userWasChangedAnalytics)
                            {
                                dbAccessTransactional.AddOrUpdateContainerUser(dbContainerUser, m_admin);
                                AlignChangeFlagsAndUsersLists(userWasChangedCallCenter, ref changeFlags, willBeActiveCallCenter, wasActiveCallCenter, usersChangedCallCenter, dbContainerUser, 
                                    usersAddedCallCenter, usersRemovedCallCenter, userWasChangedAnalytics, usersChangedAny);
                            }
                        }
                    }

                    // Stored queues that are absent from the incoming container are deleted and
                    // listed as removed. This sets only WasChangedCallCenter, not the analytics
                    // flag.
                    foreach (CCMDbQueue dbQueue in dbContainer.Queues)
                    {
                        if (!a_configurationContainer.Queues.ToList().Exists(x => x.ID.Equals(dbQueue.ID)))
                        {
                            dbAccessTransactional.RemoveQueue(dbQueue.ID, m_admin);
                            AlignChangeFlagsAndRemovedQueuesLists(ref changeFlags, ref queuesRemoved, dbQueue);
                        }
                    }

                    // New queues are inserted together with all their child rows. Existing queues
                    // are compared part by part, and each changed part marks the queue as changed.
                    foreach (CCConfigurationQueue configurationQueue in a_configurationContainer.Queues)
                    {
                        if (!dbContainer.Queues.Exists(x => x.ID.Equals(configurationQueue.ID)))
                        {
                            CCMDbQueue dbQueue = InitializeCCMDbQueue(configurationQueue, dbContainer);

                            dbAccessTransactional.AddOrUpdateQueue(dbQueue, m_admin);

                            // For a new queue every candidate agent is inserted. With
                            // ContainerUserAsAgent set these are all container users allowed the
                            // agent role; otherwise they are the queue's own agent list.
                            foreach (Guid agentId in FindAgentsToBeAdded(a_configurationContainer, configurationQueue))
                            {
                                CCConfigurationAgent agent = configurationQueue.Agents.FirstOrDefault(x => x.ID == agentId);
                                // An agent that is not in the queue's list, or whose extensions
                                // cannot be serialized, gets an empty extension string. A missing
                                // agent also gets InitializeCCMDbQueueAgent's default level and
                                // priority of 1.
                                string extension = "";
                                if (agent != null && !agent.Extensions.IsEmpty)
                                {
                                    if (CCHelper.TryGetStringFromDictionary(agent.Extensions, out string ext, out string reason))
                                    {
                                        extension = ext;
                                    }
                                }
                                CCMDbQueueAgent dbQueueAgent = InitializeCCMDbQueueAgent(dbContainer.ID, agentId, dbQueue.ID, agent, extension);

                                dbAccessTransactional.AddOrUpdateQueueAgent(dbQueueAgent, m_admin);
                            }

                            foreach (CCConfigurationForwarding configurationForwarding in
                                configurationQueue.Forwardings)
                            {
                                CCMDbQueueForwarding dbQueueForwarding =
                                    InitializeCCMDbQueueForwarding(configurationForwarding, dbQueue);

                                dbAccessTransactional.AddOrUpdateQueueForwarding(dbQueueForwarding, m_admin);
                            }

                            // Operation times and exclusions for the new queue come from its
                            // ScheduledWeek. An exclusion without an entry in
                            // ScheduledExclusionsSoundMap throws, which rolls back the save.
                            InitializeCCMDbOperationTime(dbAccessTransactional, configurationQueue);
                            InitializeCCMDbOperationExclusion(dbAccessTransactional, configurationQueue);

                            // only queue specific sounds should be added
                            foreach (CCConfigurationSoundBase configurationSoundBase in configurationQueue.Sounds)
                            {
                                // An entry with Guid.Empty means the queue uses the container's
                                // default sound for that usage, so no association row is written.
                                if (!configurationSoundBase.ID.Equals(Guid.Empty))
                                {
                                    CCMDbQueueSound dbQueueSound = new CCMDbQueueSound(configurationSoundBase.ID, configurationQueue.ID, (SoundUsage)configurationSoundBase.SoundUsage);
                                    try
                                    {
                                        dbAccessTransactional.AddOrUpdateQueueSound(dbQueueSound);
                                    }
                                    catch (Exception)
                                    {
                                        // Any failure here is replaced by an exception carrying
                                        // the resource text for a configuration modified in the
                                        // meantime; the original exception is not attached as the
                                        // inner exception.
                                        throw new Exception(ATCallCenterResXHelperSrv.GetErrDBConfigModifiedString());
                                    }
                                }
                            }

                            AlignChangeFlagsAndAddedQueuesLists(ref changeFlags, ref queuesAdded, dbQueue);
                        }
                        else
                        {
                            // The existing queue row is loaded again through the transaction; a
                            // missing row aborts the save through the guard.
                            CCMDbQueue dbQueue = dbAccessTransactional.GetQueue(configurationQueue.ID, true);
                            Guard.Against.NullObjectWithArgumentOutOfRangeException(dbQueue, nameof(CCMDbQueue.ID));

                            // Copies the changed scalar fields onto dbQueue now, but dbQueue is
                            // saved only at the end of this branch, after agents, forwardings,
                            // schedule, exclusions and sounds have been handled.
                            bool queueWasChanged = CheckIfQueueWasChanged(configurationQueue, ref dbQueue);

                            // agents of removed users, of users without agent role and agents no longer selected for the queue
                            HashSet<Guid> agentsToRemove = FindAgentsToBeRemoved(a_configurationContainer, snapshotBefore,
                                configurationQueue, dbQueue);

                            // STEP 1 - REMOVE THE AGENTS THAT ARE STILL ASSIGNED TO THE QUEUE
                            foreach (Guid agentId in agentsToRemove.ToArray())
                            {
                                // Only agents that are still assigned are deleted. IDs that are
                                // not assigned are dropped from the set, so afterwards it holds
                                // just the agents removed in this pass. Looping over a ToArray
                                // copy lets the set shrink inside the loop; changing a HashSet
                                // during its own enumeration would throw
                                // InvalidOperationException.
                                if (dbQueue.Agents.FirstOrDefault(x => x.UserID == agentId) != null)
                                {
                                    dbAccessTransactional.RemoveQueueAgent(dbContainer.ID, agentId, dbQueue.ID, m_admin);
                                    changeFlags |= ContainerChangeFlags.ContainerWasChangedCallCenter;
                                }
                                else
                                {
                                    agentsToRemove.Remove(agentId);
                                }
                            }
                            // STEP 2 - UPDATE/ADD THE REMAINING QUEUE AGENTS 
                            foreach (Guid agentId in configurationQueue.ContainerUserAsAgent ? a_configurationContainer.Users.Where(x => x.CanBeAssignedAgentRole).Select(y => y.ID).ToList() : configurationQueue.Agents.Select(x => x.ID).ToList())
                            {
                                // Agents deleted in step 1 are skipped so they are not added back
                                // in the same pass. Example: ContainerUserAsAgent is false, the
                                // queue lists A and B (both allowed the agent role), and the
                                // database holds A and C. Step 1 deletes C; here A is compared for
                                // changes and B is inserted.
                                if (!agentsToRemove.Contains(agentId))
                                {
                                    CCConfigurationAgent configurationAgent = configurationQueue.Agents.FirstOrDefault(x => x.ID == agentId);
                                    string extension = "";
                                    if (configurationAgent != null && !configurationAgent.Extensions.IsEmpty)
                                    {
                                        if (CCHelper.TryGetStringFromDictionary(configurationAgent.Extensions, out string ext, out string reason))
                                        {
                                            extension = ext;
                                        }
                                    }

                                    // An agent that is not yet assigned is inserted, with the
                                    // default level and priority when the queue's agent list has
                                    // no entry for it.
                                    if (!dbQueue.Agents.Exists(x => x.UserID.Equals(agentId)))
                                    {
                                        CCMDbQueueAgent dbQueueAgent = InitializeCCMDbQueueAgent(
                                            dbContainer.ID,
                                            agentId,
                                            dbQueue.ID,
                                            configurationAgent,
                                            extension);

                                        dbAccessTransactional.AddOrUpdateQueueAgent(dbQueueAgent, m_admin);
                                        changeFlags |= ContainerChangeFlags.ContainerWasChangedCallCenter;
                                    }
                                    else if (configurationAgent != null)
                                    {
                                        // A known agent is only compared when the queue's agent
                                        // list has an entry for it. With ContainerUserAsAgent, an
                                        // assigned user without such an entry keeps its stored
                                        // level, priority and extensions.
                                        CCMDbQueueAgent dbQueueAgent = dbAccessTransactional.GetQueueAgent(dbContainer.ID, configurationAgent.ID, dbQueue.ID);
                                        Guard.Against.NullObjectWithArgumentOutOfRangeException(dbQueueAgent, nameof(CCMDbQueueAgent.UserID));

                                        if (CheckIfAgentWasChanged(configurationAgent, extension, ref dbQueueAgent))
                                        {
                                            dbAccessTransactional.AddOrUpdateQueueAgent(dbQueueAgent, m_admin);
                                            changeFlags |= ContainerChangeFlags.ContainerWasChangedCallCenter;
                                        }
                                    }
                                }
                            }

                            // CHECK IF THE QUEUE'S FORWARDINGS NEED TO BE REMOVED OR UPDATED
                            foreach (CCMDbQueueForwarding dbQueueForwarding in dbQueue.Forwardings)
                            {
                                // Forwardings are matched by ID. Stored ones missing from the
                                // configuration are deleted, new IDs are inserted, and existing
                                // ones are updated field by field. Each change lists the queue in
                                // queuesChanged once and marks the call-center part as changed.
                                if (!configurationQueue.Forwardings.ToList().Exists(x => x.ID.Equals(dbQueueForwarding.ID)))
                                {
                                    dbAccessTransactional.RemoveQueueForwarding(dbQueueForwarding.ID, m_admin);
                                    AlignChangeFlagsAndChangedQueuesLists(ref changeFlags, ref queuesChanged, dbQueue);
                                }
                            }

                            foreach (CCConfigurationForwarding configurationForwarding in configurationQueue.Forwardings)
                            {
                                if (!dbQueue.Forwardings.Exists(x => x.ID.Equals(configurationForwarding.ID)))
                                {
                                    CCMDbQueueForwarding dbQueueForwarding =
                                        InitializeCCMDbQueueForwarding(configurationForwarding, dbQueue.ID);

                                    dbAccessTransactional.AddOrUpdateQueueForwarding(dbQueueForwarding, m_admin);
                                    AlignChangeFlagsAndChangedQueuesLists(ref changeFlags, ref queuesChanged, dbQueue);
                                }
                                else
                                {
                                    CCMDbQueueForwarding dbQueueForwarding =
                                        dbAccessTransactional.GetQueueForwarding(configurationForwarding.ID);

                                    Guard.Against.NullObjectWithArgumentOutOfRangeException(dbQueueForwarding, nameof(CCMDbQueueForwarding.ID));

                                    if (CheckIfForwardingWasChanged(configurationForwarding, ref dbQueueForwarding))
                                    {
                                        dbAccessTransactional.AddOrUpdateQueueForwarding(dbQueueForwarding, m_admin);
                                        AlignChangeFlagsAndChangedQueuesLists(ref changeFlags, ref queuesChanged, dbQueue);
                                    }
                                }
                            }

                            // Schedules are not compared row by row. When the days differ in any
                            // way, every stored operation time is deleted and the whole week is
                            // inserted again with new IDs.
                            if (!configurationQueue.ScheduledWeek.DaysAreEqual(dbQueue.CCMDbQueueToScheduledWeek()))
                            {
                                foreach (CCMDbOperationTime dbOperationTime in dbQueue.OperationTimes)
                                {
                                    dbAccessTransactional.RemoveOperationTime(dbOperationTime.ID, m_admin);
                                }
                                InitializeCCMDbOperationTime(dbAccessTransactional, configurationQueue);

                                AlignChangeFlagsAndChangedQueuesLists(ref changeFlags, ref queuesChanged, dbQueue);
                            }

                            // Exclusions are matched by exclusion ID. Links that are no longer
                            // scheduled are removed here and remembered for deletion after the
                            // commit. New links need a sound from ScheduledExclusionsSoundMap, and
                            // for existing links only the sound is compared.
                            IReadOnlyList<IATScheduledExclusion> scheduledExclusions =
                                configurationQueue.ScheduledWeek.GetExclusions();

                            foreach (CCMDbOperationExclusion dbOperationExclusion in dbQueue.OperationExclusions)
                            {
                                if (scheduledExclusions.FirstOrDefault(x => x.ID.Equals(dbOperationExclusion.OperationExclusionID)) == null)
                                {
                                    dbAccessTransactional.RemoveQueueOperationExclusion(dbQueue.ID, dbOperationExclusion.OperationExclusionID, m_admin);
                                    exclusionsToRemove.Add(dbOperationExclusion.OperationExclusionID);

                                    AlignChangeFlagsAndChangedQueuesLists(ref changeFlags, ref queuesChanged, dbQueue);
                                }
                            }

                            foreach (IATScheduledExclusion scheduledExclusion in scheduledExclusions)
                            {
                                if (!dbQueue.OperationExclusions.Exists(x => x.OperationExclusionID.Equals(scheduledExclusion.ID)))
                                {
                                    // A scheduled exclusion without a mapped sound throws
                                    // ArgumentOutOfRangeException, which rolls back the whole
                                    // save.
                                    if (!configurationQueue.ScheduledExclusionsSoundMap.TryGetValue(scheduledExclusion.ID, out Guid soundId))
                                    {
                                        throw new ArgumentOutOfRangeException(nameof(scheduledExclusion.ID));
                                    }

                                    CCMDbOperationExclusion dbOperationExclusion = new CCMDbOperationExclusion(dbQueue.ID,
                                            scheduledExclusion.ID) { SoundID = soundId };

                                    dbAccessTransactional.AddOrUpdateQueueOperationExclusion(dbOperationExclusion);

                                    AlignChangeFlagsAndChangedQueuesLists(ref changeFlags, ref queuesChanged, dbQueue);
                                }
                                else
                                {
                                    CCMDbOperationExclusion dbOperationExclusion = dbAccessTransactional.GetQueueOperationExclusion(dbQueue.ID, scheduledExclusion.ID);
                                    Guard.Against.NullObjectWithArgumentOutOfRangeException(dbOperationExclusion, nameof(CCMDbOperationExclusion.OperationExclusionID));

                                    if (!configurationQueue.ScheduledExclusionsSoundMap.TryGetValue(scheduledExclusion.ID, out Guid soundId))
                                    {
                                        throw new ArgumentOutOfRangeException(nameof(scheduledExclusion.ID));
                                    }

                                    // When CheckIfExclusionWasChanged returns true, it has already
                                    // put soundId onto dbOperationExclusion.
                                    if (CheckIfExclusionWasChanged(soundId, dbOperationExclusion))
                                    {
                                        dbAccessTransactional.AddOrUpdateQueueOperationExclusion(dbOperationExclusion);

                                        AlignChangeFlagsAndChangedQueuesLists(ref changeFlags, ref queuesChanged, dbQueue);
                                    }
                                }
                            }

                            // Sound associations whose sound ID no longer appears among the
                            // configured sounds are deleted first.
                            foreach (CCMDbQueueSound dbQueueSound in dbQueue.Sounds)
                            {
                                if (!configurationQueue.Sounds.ToList().Exists(x => x.ID.Equals(dbQueueSound.SoundID)))
                                {
                                    dbAccessTransactional.RemoveQueueSound(dbQueueSound.QueueID, dbQueueSound.SoundID,
                                        dbQueueSound.Usage, m_admin);

                                    AlignChangeFlagsAndChangedQueuesLists(ref changeFlags, ref queuesChanged, dbQueue);
                                }
                            }

                            // if sound is an empty guid, it will get the default container sound
                            foreach (CCConfigurationSoundBase configSound in configurationQueue.Sounds)
                            {
                                // Matching is by usage, with both enum types compared as integers,
                                // so a single empty entry clears every stored association of that
                                // usage.
                                if (configSound.ID.Equals(Guid.Empty))
                                {
                                    foreach (CCMDbQueueSound dbQueueSound in dbQueue.Sounds)
                                    {
                                        if ((int)dbQueueSound.Usage == (int)configSound.SoundUsage)
                                        {
                                            dbAccessTransactional.RemoveQueueSound(dbQueueSound.QueueID, dbQueueSound.SoundID,
                                                dbQueueSound.Usage, m_admin);

                                            AlignChangeFlagsAndChangedQueuesLists(ref changeFlags, ref queuesChanged, dbQueue);
                                        }
                                    }
                                }
                            }

                            // only queue specific sounds should be added
                            foreach (CCConfigurationSoundBase configurationSoundBase in configurationQueue.Sounds)
                            {
                                if (!configurationSoundBase.ID.Equals(Guid.Empty))
                                {
                                    // case 1 - new sound association
                                    if (!dbQueue.Sounds.Exists(x => x.SoundID.Equals(configurationSoundBase.ID)))
                                    {
                                        CCMDbQueueSound dbQueueSound = new CCMDbQueueSound(configurationSoundBase.ID,
                                            configurationQueue.ID, (SoundUsage)configurationSoundBase.SoundUsage);

                                        try
                                        {
                                            dbAccessTransactional.AddOrUpdateQueueSound(dbQueueSound);
                                        }
                                        catch (Exception)
                                        {
                                            throw new Exception(ATCallCenterResXHelperSrv
                                                .GetErrDBConfigModifiedString());
                                        }

                                        AlignChangeFlagsAndChangedQueuesLists(ref changeFlags, ref queuesChanged,
                                            dbQueue);
                                    }
                                    else
                                    {
                                        // case 2 - existing sound association
                                        CCMDbQueueSound dbQueueSound = dbAccessTransactional.GetQueueSound(dbQueue.ID,
                                            configurationSoundBase.ID, (SoundUsage)configurationSoundBase.SoundUsage);
                                        // Known sound IDs are not updated. The lookup only
                                        // confirms that an association with this usage exists, and
                                        // the guard aborts the save when it does not.
                                        Guard.Against.NullObjectWithArgumentOutOfRangeException(dbQueueSound, nameof(CCMDbQueueSound.SoundID));
                                    }
                                }
                            }

                            // Saved last, so the scalar changes from CheckIfQueueWasChanged are
                            // written once, after all the child rows.
                            if (queueWasChanged)
                            {
                                dbAccessTransactional.AddOrUpdateQueue(dbQueue, m_admin);
                                AlignChangeFlagsAndChangedQueuesLists(ref changeFlags, ref queuesChanged, dbQueue);
                            }
                        }
                    }

                    // Every exception thrown above lands in the catch and is rethrown after the
                    // rollback.
                    dbAccessTransactional.CommitTransaction();
                    successfullyAddedOrUpdatedContainer = true;
                }
                catch (Exception exception)
                {
                    dbAccessTransactional.RollbackTransaction();
                    Log.Config.ERROR(() => $"Failed to add or update container {a_configurationContainer.Name} ({a_configurationContainer.ID}) :  {exception.Message}");
                    throw;
                }

                // Reached only after a commit, since the catch always rethrows.
                if (successfullyAddedOrUpdatedContainer)
                {
                    // Reloaded after the transaction to build the after side of the events. A
                    // missing row throws here, still inside the lock, and no event is queued.
                    CCMDbContainer dbAfter = DbQueryManager.GetContainerFromDbById(a_configurationContainer.ID, true, true);
                    if (dbAfter == null)
                    {
                        throw new ArgumentOutOfRangeException(nameof(dbAfter.ID));
                    }

                    (Dictionary<string, List<CCConfigurationUser>> userChangeLogs, Dictionary<string, List<CCConfigurationQueue>> queueChangeLogs) = InitializeChangeLogDictionaries();

                    // The string keys must match those in InitializeChangeLogDictionaries and
                    // InitializeEventListBasedOnChangeLogs; an unknown key throws
                    // KeyNotFoundException from the dictionary indexer. Removed users are
                    // converted without reloading, because their rows were deleted.
                    PopulateUserChangeLogs(usersAddedCallCenter, userChangeLogs, "AddedToCallCenter", true);
                    PopulateUserChangeLogs(usersChangedCallCenter, userChangeLogs, "ChangedInCallCenter", true);
                    PopulateUserChangeLogs(usersRemovedCallCenter, userChangeLogs, "RemovedFromCallCenter", false);
                    PopulateUserChangeLogs(usersAddedAny, userChangeLogs, "AddedAny", true);
                    PopulateUserChangeLogs(usersChangedAny, userChangeLogs, "ChangedAny", true);
                    PopulateUserChangeLogs(usersRemovedAny, userChangeLogs, "RemovedAny", false);

                    // Queues are converted with the container name from dbAfter, so a renamed
                    // container shows its new name in every queue change log. Removed queues are
                    // not reloaded.
                    PopulateQueueChangeLogs(queuesAdded, queueChangeLogs, "QueuesAdded", dbAfter.Name);
                    PopulateQueueChangeLogs(queuesChanged, queueChangeLogs, "QueuesChanged", dbAfter.Name);
                    PopulateQueueChangeLogs(queuesRemoved, queueChangeLogs, "QueuesRemoved", dbAfter.Name, false);


                    // Only builds the actions; nothing is enqueued until the lock has been
                    // released below.
                    events = InitializeEventListBasedOnChangeLogs(a_configurationContainer, dbAfter, snapshotBefore, changeFlags, userChangeLogs, queueChangeLogs);

                    // the service events are asynchronous, so the exclusions have to be removed AFTER them
                    // otherwise a race condition happens and things CAN break!
                    try
                    {
                        // A fresh accessor is needed because the first transaction is already
                        // committed. A failure here is only logged: the container changes stay
                        // committed and the events are still queued.
                        dbAccessTransactional = new CCMDbAccessTransactional();
                        dbAccessTransactional.BeginTransaction();
                        exclusionsToRemove.ForEach(a_id => dbAccessTransactional.RemoveOperationExclusion(a_id, true));
                        dbAccessTransactional.CommitTransaction();
                    }
                    catch (Exception exception)
                    {
                        dbAccessTransactional.RollbackTransaction();
                        Log.Config.ERROR(() => "Failed to remove OperationExclusions :  " + exception.Message);
                    }
                }
            }

            // Enqueued after m_lock is released, in the order InitializeEventListBasedOnChangeLogs
            // built them: analytics, then call center, then Any.
            if (successfullyAddedOrUpdatedContainer)
            {
                events.ForEach(a_action => m_taskQueue.EnqueueAction(a_action));
            }
        }

        /// <summary>
        /// Stores a sound after converting its content with CCHelper.Convert2wav and checking size
        /// and length. A new ID inserts the row. CheckIfSoundWasChanged then compares the incoming
        /// fields with the stored ones, and the row is saved only on a difference. A SoundUpdated
        /// event per queue using the sound is queued only when Init has finished, the sound already
        /// existed and its ChangeDateUTC moved.
        /// </summary>
        public void AddOrUpdateSound(CCConfigurationSound a_configurationSound)
        {
            Guard.Against.NullObjectWithArgumentNullException(a_configurationSound, nameof(a_configurationSound));

            lock (m_lock)
            {
                Log.Config.INFO(() => $"Adding or updating sound {a_configurationSound.ID} ({a_configurationSound.FileName}-{a_configurationSound.Description}) Usage: {a_configurationSound.SoundUsage}. Admin: {m_admin}");
                a_configurationSound.Validate(true);

                bool addedSound = false;

                CCMDbSound dbSound = DbQueryManager.GetSoundFromDbById(a_configurationSound.ID);

                // Conversion happens before any comparison, so the stored Content and all later
                // comparisons use the converted bytes.
                byte[] fileContent = CCHelper.Convert2wav(a_configurationSound.Content, a_configurationSound.FileName);
                // Throws before anything is written if the converted sound exceeds the limits
                // checked in ValidateSoundContent.
                ValidateSoundContent(fileContent);

                // For a new sound the comparison below finds no difference, because the row was
                // built from the same values, and addedSound keeps the notification off.
                if (dbSound == null)
                {
                    addedSound = true;
                    dbSound = InitializeCCMDbSound(a_configurationSound, fileContent);
                    DbCommandManager.AddOrUpdateSound(dbSound);
                }

                (bool soundWasChanged, bool soundContentHasChanged) = CheckIfSoundWasChanged(a_configurationSound, dbSound, fileContent);

                if (soundWasChanged)
                {
                    DbCommandManager.AddOrUpdateSound(dbSound);
                }

                // notify the call center if the sound content has changed
                if (m_initialized && !addedSound && soundContentHasChanged)
                {
                    // find out if the sound is used by any queues and notify the call center manager
                    foreach (var containerQueue in DbQueryManager.GetContainersFromDb(true, false, false).SelectMany(container => container.Queues, (container, queue) => new { c = container, q = queue }))
                    {
                        // A queue counts as affected when it uses the sound directly or as the
                        // sound of one of its operation exclusions; in either case one event is
                        // queued for that queue.
                        bool dbQueueWasUpdated = false;

                        if (containerQueue.q.Sounds.Exists(x => x.SoundID.Equals(dbSound.ID)))
                        {
                            Log.Config.INFO(() => $"Updating sound in queue {containerQueue.q.ID}@{containerQueue.c.ID} ({containerQueue.q.Name}@{containerQueue.c.Name}) - {dbSound.ID} ({dbSound.FileName}-{dbSound.Description}) Usage: {dbSound.SoundUsage}. Admin: {m_admin}");
                            dbQueueWasUpdated = true;
                        }

                        if (containerQueue.q.OperationExclusions.Exists(x => x.SoundID.Equals(dbSound.ID)))
                        {
                            Log.Config.INFO(() => $"Updating exclusion sound in queue {containerQueue.q.ID}@{containerQueue.c.ID} ({containerQueue.q.Name}@{containerQueue.c.Name}) - {dbSound.ID} ({dbSound.FileName}-{dbSound.Description}) Usage: {dbSound.SoundUsage}. Admin: {m_admin}");
                            dbQueueWasUpdated = true;
                        }

                        if (dbQueueWasUpdated)
                        {
                            // Reloaded so the event carries the queue as currently stored,
                            // converted with its container's name. A null conversion queues
                            // nothing.
                            containerQueue.q.ReloadFromDB();
                            CCConfigurationQueue queue =
                                containerQueue.q.CCMDbQueueToConfigurationQueue(containerQueue.c.Name);

                            if (queue != null)
                            {
                                m_taskQueue.EnqueueAction(
                                    () => ATCSServices.SaveInvoke(SoundUpdated, this,
                                        new ATEventArg<CCConfigurationQueue>(queue)));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Upserts each global setting by ID. New IDs are inserted with name and value. For
        /// existing settings only the value is compared and saved, so their names are not changed
        /// here.
        /// </summary>
        public void AddOrUpdateGlobalSettings(List<CCConfigurationGlobalSetting> a_configurationGlobalSettings)
        {
            Guard.Against.NullObjectWithArgumentNullException(a_configurationGlobalSettings, nameof(a_configurationGlobalSettings));

            List<CCConfigurationGlobalSetting> configurationSettings = new List<CCConfigurationGlobalSetting>();

            lock (m_lock)
            {
                foreach (CCConfigurationGlobalSetting configurationSetting in a_configurationGlobalSettings)
                {
                    Log.Config.INFO(() => $"Adding or updating global setting {configurationSetting.ID} ({configurationSetting.SettingName}-{configurationSetting.SettingValue})");

                    CCMDbGlobalSetting dbGlobalSetting = DbQueryManager.GetGlobalSettingFromDbById(configurationSetting.ID);

                    if (dbGlobalSetting == null)
                    {
                        dbGlobalSetting = InitializeCCMDbGlobalSetting(configurationSetting);
                        DbCommandManager.AddOrUpdateGlobalSetting(dbGlobalSetting);
                    }
                    else
                    {
                        if (CheckIfSettingWasChanged(configurationSetting, dbGlobalSetting))
                        {
                            DbCommandManager.AddOrUpdateGlobalSetting(dbGlobalSetting);
                        }
                    }

                    CCConfigurationGlobalSetting configurationSettingAfter =
                        dbGlobalSetting.CCMDbGlobalSettingToConfigurationGlobalSetting();

                    configurationSettings.Add(configurationSettingAfter);
                }
            }

            // Queued after the lock with the stored form of every setting passed in, changed or
            // not; an empty input list still raises the event, with an empty list.
            m_taskQueue.EnqueueAction(
                () => ATCSServices.SaveInvoke(CallCenterGlobalSettingsUpdated, this,
                    new ATEventArg<List<CCConfigurationGlobalSetting>>(configurationSettings)));
        }

        /// <summary>
        /// Deletes a user sound; default sounds are refused before the lock is taken. Each queue is
        /// handled first: exclusion links to the sound are switched to the default sound of the
        /// same usage, other queue links are dropped, and each touched queue gets a SoundRemoved
        /// event. Only then is the sound row deleted.
        /// </summary>
        public void RemoveSound(Guid a_soundId)
        {
            Guard.Against.EmptyGuid(a_soundId, nameof(a_soundId));

            // Error case: Default sounds cannot be removed by a user
            if (CCMapper.Check4DefaultSound(a_soundId) != ATCallCenterSoundLanguage.Unknown)
            {
                // The exception message is just the parameter name, and nothing has been changed
                // at this point.
                throw new InvalidOperationException(nameof(a_soundId));
            }

            lock (m_lock)
            {
                Log.Config.INFO(() => $"Removing sound {a_soundId}. Admin: {m_admin}");

                CCMDbSound dbSound = DbQueryManager.GetSoundFromDbById(a_soundId);

                // An unknown sound ID returns without error and without any event.
                if (dbSound == null)
                {
                    return;
                }

                // find out if the sound is used by any queues and notify the call center manager
                foreach (var containerQueue in DbQueryManager.GetContainersFromDb(true, false, false).SelectMany(dbContainer => dbContainer.Queues, (container, dbQueue) => new { c = container, q = dbQueue }))
                {
                    if (CheckAndApplyQueueChangesWhenRemovingSound(dbSound, containerQueue.q, containerQueue.c))
                    {
                        containerQueue.q.ReloadFromDB();
                        CCConfigurationQueue queue = containerQueue.q.CCMDbQueueToConfigurationQueue(containerQueue.c.Name);

                        if (queue != null)
                        {
                            m_taskQueue.EnqueueAction(
                                () => ATCSServices.SaveInvoke(SoundRemoved, this,
                                    new ATEventArg<CCConfigurationQueue>(queue)));
                        }
                    }
                }

                // Deleted only after the queue links above have been switched or removed.
                DbCommandManager.RemoveSound(dbSound.ID);
            }
        }

        #endregion

        #region OperationExclusion

        public List<IATScheduledExclusion> GetOperationExclusions()
        {
            lock (m_lock)
            {
                Log.Config.TRACE(() => "Fetching all OperationExclusions");

                return DbQueryManager.GetOperationExclusions();
            }
        }

        public List<CCConfigurationGlobalSetting> GetTeamDeskGlobalSettings()
        {
            lock (m_lock)
            {
                Log.Config.TRACE(() => "Fetching global TeamDesk settings");

                return DbQueryManager.GetGlobalTeamDeskSettings();
            }
        }

        /// <summary>
        /// No guard here; a Guid.Empty ID reaches the query manager unchanged.
        /// </summary>
        public IATScheduledExclusion GetOperationExclusion(Guid a_ID)
        {
            lock (m_lock)
            {
                return DbQueryManager.GetOperationExclusion(a_ID);
            }
        }

        /// <summary>
        /// Upserts a reusable operation exclusion. A new exclusion is inserted and queues nothing.
        /// An existing one is compared field by field; only a real change is saved and announced,
        /// once per queue that links to it, with ExclusionUpdated carrying the reloaded queue.
        /// </summary>
        public void AddOrUpdateOperationExclusion(IATScheduledExclusion scheduledExclusion)
        {
            Guard.Against.NullObjectWithArgumentNullException(scheduledExclusion, nameof(scheduledExclusion));

            lock (m_lock)
            {
                Log.Config.INFO(() => $"Adding or updating OperationExclusion {scheduledExclusion.ID} ({scheduledExclusion.Name}-{scheduledExclusion.Description}). Admin: {m_admin}");

                ATDbOperationExclusion dbOperationExclusion = DbQueryManager.GetOperationExclusionFromDbById(scheduledExclusion.ID);

                bool addedExclusion = false;

                if (dbOperationExclusion == null)
                {
                    addedExclusion = true;
                    dbOperationExclusion = InitializeAtDbOperationExclusion(scheduledExclusion);
                    DbCommandManager.AddOrUpdateOperationExclusion(dbOperationExclusion);
                }

                // For a freshly inserted exclusion this finds no difference, since both sides hold
                // the same values.
                bool exclusionWasChanged = CheckIfOperationExclusionWasChanged(scheduledExclusion, dbOperationExclusion);

                if (exclusionWasChanged)
                {
                    DbCommandManager.AddOrUpdateOperationExclusion(dbOperationExclusion);
                }

                // notify the call center if the exclusion was changed
                if (addedExclusion || !exclusionWasChanged)
                {
                    return;
                }

                // find out if the exclusion is used by any queues and notify the call center manager
                foreach (var containerQueue in DbQueryManager.GetContainersFromDb(true, false, false).SelectMany(a_container => a_container.Queues, (a_container, a_queue) => new { c = a_container, q = a_queue }))
                {
                    bool dbQueueWasUpdated = false;

                    if (containerQueue.q.OperationExclusions.Exists(x => x.OperationExclusionID.Equals(dbOperationExclusion.ID)))
                    {
                        Log.Config.INFO(() => $"Updating OperationExclusion in queue {containerQueue.q.ID}@{containerQueue.c.ID} ({containerQueue.q.Name}@{containerQueue.c.Name}) - {dbOperationExclusion.ID} ({dbOperationExclusion.Name}-{dbOperationExclusion.Description}). Admin: {m_admin}");
                        dbQueueWasUpdated = true;
                    }

                    if (dbQueueWasUpdated)
                    {
                        containerQueue.q.ReloadFromDB();
                        CCConfigurationQueue queue = containerQueue.q.CCMDbQueueToConfigurationQueue(containerQueue.c.Name);

                        if (queue != null)
                        {
                            m_taskQueue.EnqueueAction(
                                () => ATCSServices.SaveInvoke(ExclusionUpdated, this,
                                    new ATEventArg<CCConfigurationQueue>(queue)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlinks the exclusion from each queue that uses it, queues ExclusionRemoved for each
        /// such queue, and deletes the exclusion row last. An unknown ID returns quietly.
        /// </summary>
        public void RemoveOperationExclusion(Guid a_ID)
        {
            Guard.Against.EmptyGuid(a_ID, nameof(a_ID));

            lock (m_lock)
            {
                Log.Config.INFO(() => $"Removing OperationExclusion {a_ID}. Admin: {m_admin}");

                ATDbOperationExclusion dbOperationExclusion = DbQueryManager.GetOperationExclusionFromDbById(a_ID);

                if (dbOperationExclusion == null)
                {
                    return;
                }

                // find out if the exclusion is used by any queues and notify the call center manager
                foreach (var containerQueue in DbQueryManager.GetContainersFromDb(true, false, false).SelectMany(a_container => a_container.Queues, (a_container, a_queue) => new { c = a_container, q = a_queue }))
                {
                    bool dbQueueWasUpdated = false;

                    if (containerQueue.q.OperationExclusions.Exists(x => x.OperationExclusionID.Equals(dbOperationExclusion.ID)))
                    {
                        Log.Config.INFO(() => $"Removing Exclusion from queue {containerQueue.q.ID}@{containerQueue.c.ID} ({containerQueue.q.Name}@{containerQueue.c.Name}) - {dbOperationExclusion.ID} ({dbOperationExclusion.Name}-{dbOperationExclusion.Description}). Admin: {m_admin}");
                        dbQueueWasUpdated = true;

                        // The link is removed before the queue is reloaded below, so the event is
                        // built from the queue after unlinking.
                        DbCommandManager.RemoveQueueOperationExclusionFromDb(containerQueue.q.ID,
                            dbOperationExclusion.ID, m_admin);
                    }

                    if (dbQueueWasUpdated)
                    {
                        containerQueue.q.ReloadFromDB();
                        CCConfigurationQueue queue = containerQueue.q.CCMDbQueueToConfigurationQueue(containerQueue.c.Name);

                        if (queue != null)
                        {
                            m_taskQueue.EnqueueAction(
                                () => ATCSServices.SaveInvoke(ExclusionRemoved, this,
                                    new ATEventArg<CCConfigurationQueue>(queue)));
                        }
                    }
                }

                DbCommandManager.RemoveOperationExclusionFromDb(dbOperationExclusion.ID);
            }
        }
        #endregion

        #region Misc
        /// <summary>
        /// A blank queue template with empty IDs and empty strings; all other values are whatever
        /// the CCConfigurationQueue constructor sets.
        /// </summary>
        public CCConfigurationQueue GetQueueDefaultValues()
        {
            return new CCConfigurationQueue(
                Guid.Empty,
                "",
                "",
                Guid.Empty,
                "");
        }

        public Guid GetDefaultSoundID(ATCallCenterSoundLanguage a_soundLanguage, ATCallCenterSoundUsage a_soundUsage)
        {
            return CCMapper.GetDefaultSoundID(a_soundLanguage, a_soundUsage);
        }

        /// <summary>
        /// Reads one default sound file and stores it through AddOrUpdateSound under the ID
        /// CCMapper gives for this language and usage, so repeated Init runs update the same row. A
        /// missing file is logged and skipped. Read failures and store failures are logged
        /// separately and not rethrown.
        /// </summary>
        private void LoadDefaultSound(ATCallCenterSoundLanguage a_soundLanguage, ATCallCenterSoundUsage a_soundUsage)
        {
            lock (m_lock)
            {
                // File name example: language German and usage MainWelcome give "GermandefaultMainWelcome.wav"
                // in the Callcenter folder under the application base directory.
                string fileName = a_soundLanguage + "default" + a_soundUsage + ".wav";

                // Resolved against the application base directory, not the current working
                // directory.
                string directoryName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Callcenter");

                string filePath = Path.Combine(directoryName, fileName);

                if (!File.Exists(filePath))
                {
                    Log.Config.ERROR(() => $"Default sound for {a_soundUsage} does not exist: {filePath}");
                    return;
                }

                try
                {
                    byte[] bytes = File.ReadAllBytes(filePath);

                    // The file's last write time becomes ChangeDateUTC, so replacing a file on
                    // disk is treated as a content change on the next Init.
                    CCConfigurationSound configSound = InitializeCCConfigurationSound(a_soundLanguage, a_soundUsage, bytes, fileName, filePath);

                    try
                    {
                        // Reenters m_lock on the same thread, which C# locks allow.
                        AddOrUpdateSound(configSound);
                    }
                    catch (Exception exceptionAdd)
                    {
                        Log.Config.ERROR(() => $"Failed to create default sound for {a_soundUsage}: {exceptionAdd.Message}");
                    }
                }
                catch (Exception exceptionLoad)
                {
                    Log.Config.ERROR(() => $"Failed to load default sound for {a_soundUsage}: {exceptionLoad.Message}");
                }
            }
        }
        #endregion

        #region Validations
        /// <summary>
        /// Both limits apply to the converted WAV bytes. Content longer than 5242880 bytes is
        /// rejected, while exactly 5242880 bytes passes. TimeSpan.Compare returns 1 only when the
        /// duration is longer than five minutes, so a sound of exactly 5:00 is accepted.
        /// </summary>
        private void ValidateSoundContent(byte[] a_content)
        {
            if (a_content.Length > 5242880)
            {
                throw new Exception(ATCallCenterResXHelperSrv.GetExceptionCallCenterSoundSize());
            }

            if (TimeSpan.Compare(CCHelper.WavTotalTime(a_content), TimeSpan.FromMinutes(5)) == 1)
            {
                throw new Exception(ATCallCenterResXHelperSrv.GetExceptionCallCenterSoundLength());
            }
        }

        /// <summary>
        /// The caller must send exactly the LastModifiedUTC that was stored when it loaded the
        /// container. Example: a client loads at 10:00 and another save stores 10:05; the incoming
        /// 10:00 differs, so the whole save is rolled back with the modified-configuration message.
        /// </summary>
        private void ValidateContainerChangeDates(DateTime a_configurationContainerLastModified,
            DateTime a_dbContainerSnapshotBeforeLastModified)
        {
            // lastmodifiedutc from service differs from lastmodifiedutc from DB - database config has changed in meantime!!
            if (a_dbContainerSnapshotBeforeLastModified.CompareTo(a_configurationContainerLastModified) != 0)
            {
                throw new Exception(ATCallCenterResXHelperSrv.GetErrDBConfigModifiedString());
            }
        }
        #endregion

        #region AlignChangeFlags/Lists
        /// <summary>
        /// This helper and the two below each set WasChangedCallCenter and add the queue to their
        /// list once per ID, so many changes to one queue still list it only once.
        /// </summary>
        private void AlignChangeFlagsAndChangedQueuesLists(ref ContainerChangeFlags a_changeFlags, ref List<CCMDbQueue> a_queuesChanged, CCMDbQueue a_dbQueue)
        {
            a_changeFlags |= ContainerChangeFlags.ContainerWasChangedCallCenter;
            if (!a_queuesChanged.Exists(x => x.ID.Equals(a_dbQueue.ID)))
            {
                a_queuesChanged.Add(a_dbQueue);
            }
        }

        private void AlignChangeFlagsAndAddedQueuesLists(ref ContainerChangeFlags a_changeFlags, ref List<CCMDbQueue> a_queuesAdded, CCMDbQueue a_dbQueue)
        {
            a_changeFlags |= ContainerChangeFlags.ContainerWasChangedCallCenter;
            if (!a_queuesAdded.Exists(x => x.ID.Equals(a_dbQueue.ID)))
            {
                a_queuesAdded.Add(a_dbQueue);
            }
        }

        private void AlignChangeFlagsAndRemovedQueuesLists(ref ContainerChangeFlags a_changeFlags, ref List<CCMDbQueue> a_queuesRemoved, CCMDbQueue a_dbQueue)
        {
            a_changeFlags |= ContainerChangeFlags.ContainerWasChangedCallCenter;
            if (!a_queuesRemoved.Exists(x => x.ID.Equals(a_dbQueue.ID)))
            {
                a_queuesRemoved.Add(a_dbQueue);
            }
        }

        /// <summary>
        /// Sorts a newly added membership. Supervisor or agent-capable users mark the call-center
        /// part and join the call-center list. Analyst or agent-capable users mark the analytics
        /// part. Every user joins the Any list. Example: an agent-capable user without other roles
        /// sets both flags.
        /// </summary>
        private void AlignChangeFlagsAndAddedUsersLists(CCConfigurationUser a_configurationUser, ref ContainerChangeFlags a_changeFlags, ref List<CCMDbContainerUser> a_usersAddedCallCenter, CCMDbContainerUser a_dbContainerUser, ref List<CCMDbContainerUser> a_usersAddedAny)
        {
            if (a_configurationUser.HasSupervisorRole || a_configurationUser.CanBeAssignedAgentRole)
            {
                a_changeFlags |= ContainerChangeFlags.ContainerWasChangedCallCenter;
                if (!a_usersAddedCallCenter.Exists(x => x.ID.Equals(a_dbContainerUser.ID)))
                {
                    a_usersAddedCallCenter.Add(a_dbContainerUser);
                }
            }

            if (a_configurationUser.HasAnalystRole || a_configurationUser.CanBeAssignedAgentRole)
            {
                a_changeFlags |= ContainerChangeFlags.ContainerWasChangedAnalytics;
            }

            if (!a_usersAddedAny.Exists(x => x.ID.Equals(a_dbContainerUser.ID)))
            {
                a_usersAddedAny.Add(a_dbContainerUser);
            }
        }

        /// <summary>
        /// Applies the same rules as for added users, using the roles stored on the removed row.
        /// </summary>
        private void AlignChangeFlagsAndRemovedUserLists(CCMDbContainerUser a_dbContainerUser, ref ContainerChangeFlags a_changeFlags, ref List<CCMDbContainerUser> a_usersRemovedCallCenter, ref List<CCMDbContainerUser> a_usersRemovedAny)
        {
            if (a_dbContainerUser.HasSupervisorRole || a_dbContainerUser.CanBeAssignedAgentRole)
            {
                a_changeFlags |= ContainerChangeFlags.ContainerWasChangedCallCenter;
                if (!a_usersRemovedCallCenter.Exists(x => x.ID.Equals(a_dbContainerUser.ID)))
                {
                    a_usersRemovedCallCenter.Add(a_dbContainerUser);
                }
            }

            if (a_dbContainerUser.HasAnalystRole || a_dbContainerUser.CanBeAssignedAgentRole)
            {
                a_changeFlags |= ContainerChangeFlags.ContainerWasChangedAnalytics;
            }

            if (!a_usersRemovedAny.Exists(x => x.ID.Equals(a_dbContainerUser.ID)))
            {
                a_usersRemovedAny.Add(a_dbContainerUser);
            }
        }

        /// <summary>
        /// Used only when no row exists yet. IsNewAny is always set, and the area flags follow the
        /// container's active switches.
        /// </summary>
        private void AlignChangeFlagsForNewContainer(CCConfigurationContainer a_configurationContainer, ref ContainerChangeFlags a_changeFlags)
        {
            a_changeFlags |= ContainerChangeFlags.ContainerIsNewAny;

            if (a_configurationContainer.IsActiveCallCenter)
            {
                a_changeFlags |= ContainerChangeFlags.ContainerIsNewCallCenter;
            }

            if (a_configurationContainer.IsActiveAnalytics)
            {
                a_changeFlags |= ContainerChangeFlags.ContainerIsNewAnalytics;
            }
        }

        /// <summary>
        /// Routes a changed user by its call-center status before and after the change. Example: a
        /// supervisor-only user who loses the supervisor role is not active afterwards and goes to
        /// the removed list. An agent-capable user who gains the supervisor role stays active and
        /// goes to the changed list. A user who gains the agent role without having another
        /// call-center role goes to the added list. Every changed user also joins the Any list.
        /// </summary>
        private void AlignChangeFlagsAndUsersLists(bool a_userWasChangedCallCenter, ref ContainerChangeFlags a_changeFlags,
            bool a_userWillBeActiveCallCenter, bool a_userWasActiveCallCenter, List<CCMDbContainerUser> a_usersChangedCallCenter, CCMDbContainerUser a_dbContainerUser,
            List<CCMDbContainerUser> a_usersAddedCallCenter, List<CCMDbContainerUser> a_usersRemovedCallCenter, bool a_userWasChangedAnalytics, List<CCMDbContainerUser> a_usersChangedAny)
        {
            if (a_userWasChangedCallCenter)
            {
                a_changeFlags |= ContainerChangeFlags.ContainerWasChangedCallCenter;
                if (a_userWillBeActiveCallCenter)
                {
                    if (a_userWasActiveCallCenter)
                    {
                        if (!a_usersChangedCallCenter.Exists(
                            x =>
                                x.ID.Equals(a_dbContainerUser.ID)))
                        {
                            a_usersChangedCallCenter.Add(
                                a_dbContainerUser);
                        }
                    }
                    else
                    {
                        if (
                            !a_usersAddedCallCenter.Exists(
                                x =>
                                    x.ID.Equals(a_dbContainerUser.ID)))
                        {
                            a_usersAddedCallCenter.Add(
                                a_dbContainerUser);
                        }
                    }
                }
                else
                {
                    if (
                        !a_usersRemovedCallCenter.Exists(
                            x =>
                                x.ID.Equals(
                                    a_dbContainerUser.ID)))
                    {
                        a_usersRemovedCallCenter.Add(
                            a_dbContainerUser);
                    }
                }
            }
            if (a_userWasChangedAnalytics)
            {
                a_changeFlags |= ContainerChangeFlags.ContainerWasChangedAnalytics;
            }

            if (!a_usersChangedAny.Exists(
                x =>
                    x.ID.Equals(a_dbContainerUser.ID)))
            {
                a_usersChangedAny.Add(a_dbContainerUser);
            }
        }

        /// <summary>
        /// Sets an IsNew flag only for an area switched from off to on. Switching an area off is
        /// handled later, through the WasChanged flags and the container's active state after the
        /// save.
        /// </summary>
        private void AlignChangeFlagsForExistingContainer(CCConfigurationContainer a_configurationContainer, CCMDbContainer a_dbContainer, ref ContainerChangeFlags a_changeFlags)
        {
            if (a_dbContainer.IsActiveCallCenter == false && a_configurationContainer.IsActiveCallCenter)
            {
                a_changeFlags |= ContainerChangeFlags.ContainerIsNewCallCenter;
            }
            if (a_dbContainer.IsActiveAnalytics == false && a_configurationContainer.IsActiveAnalytics)
            {
                a_changeFlags |= ContainerChangeFlags.ContainerIsNewAnalytics;
            }
        }
        #endregion

        #region CheckIfWasChanged
        /// <summary>
        /// Only the sound of a queue's exclusion link is compared here; the exclusion's own fields
        /// are handled by AddOrUpdateOperationExclusion.
        /// </summary>
        private bool CheckIfExclusionWasChanged(Guid a_soundId, CCMDbOperationExclusion a_dbOperationExclusion)
        {
            bool soundWasChanged = false;

            if (!a_dbOperationExclusion.SoundID.Equals(a_soundId))
            {
                soundWasChanged = true;
                a_dbOperationExclusion.SoundID = a_soundId;
            }

            return soundWasChanged;
        }

        /// <summary>
        /// Returns the candidate agents: with ContainerUserAsAgent set, the container users allowed
        /// the agent role; otherwise the queue's own list. They are not checked against current
        /// assignments.
        /// </summary>
        private List<Guid> FindAgentsToBeAdded(CCConfigurationContainer a_configurationContainer,
            CCConfigurationQueue a_configurationQueue)
        {
            if (a_configurationQueue.ContainerUserAsAgent)
            {
                return a_configurationContainer.Users.Where(x => x.CanBeAssignedAgentRole).Select(y => y.ID).ToList();
            }
            return a_configurationQueue.Agents.Select(x => x.ID).ToList();
        }

        /// <summary>
        /// Collects three kinds of IDs: users in the stored container but not in the incoming one,
        /// incoming users not allowed the agent role, and, when the queue picks its own agents,
        /// stored agents missing from its list. Example: stored users {A,B}, incoming users {A
        /// without agent role, C}, queue list {C}, stored agents {A,B}; the result is {A,B}.
        /// </summary>
        private HashSet<Guid> FindAgentsToBeRemoved(CCConfigurationContainer a_configurationContainer,
            CCMDbContainer a_before,
            CCConfigurationQueue a_configurationQueue, CCMDbQueue a_dbQueue)
        {
            HashSet<Guid> agentsToRemove = new HashSet<Guid>();

            foreach (Guid agent in a_before.Users.Select(x => x.ID).ToList()
                .Except(a_configurationContainer.Users.Select(n => n.ID)))
            {
                agentsToRemove.Add(agent);
            }

            foreach (CCConfigurationUser configurationUser in a_configurationContainer.Users)
            {
                if (!configurationUser.CanBeAssignedAgentRole)
                {
                    agentsToRemove.Add(configurationUser.ID);
                }
            }

            if (!a_configurationQueue.ContainerUserAsAgent)
            {
                foreach (CCMDbQueueAgent dbQueueAgent in a_dbQueue.Agents)
                {
                    if (!a_configurationQueue.Agents.ToList().Exists(x => x.ID.Equals(dbQueueAgent.UserID)))
                    {
                        agentsToRemove.Add(dbQueueAgent.UserID);
                    }
                }
            }

            return agentsToRemove;
        }

        /// <summary>
        /// Compares the container fields and copies each difference onto a_dbContainer. Name and
        /// Description count for both areas. The active-call-center switch counts for the
        /// call-center part only. The analytics switch, direct calls and data protection level
        /// count for the analytics part only.
        /// </summary>
        private void CheckIfCallCenterContainerWasChanged(CCConfigurationContainer a_configurationContainer, ref ContainerChangeFlags a_changeFlags, ref CCMDbContainer a_dbContainer)
        {
            if (a_dbContainer.IsActiveCallCenter != a_configurationContainer.IsActiveCallCenter)
            {
                a_changeFlags |= ContainerChangeFlags.ContainerWasChangedCallCenter;
                a_dbContainer.IsActiveCallCenter = a_configurationContainer.IsActiveCallCenter;
            }

            if (a_dbContainer.IsActiveAnalytics != a_configurationContainer.IsActiveAnalytics)
            {
                a_changeFlags |= ContainerChangeFlags.ContainerWasChangedAnalytics;
                a_dbContainer.IsActiveAnalytics = a_configurationContainer.IsActiveAnalytics;
            }

            if (a_dbContainer.IsDirectCallsEnabled != a_configurationContainer.IsDirectCallsEnabled)
            {
                a_changeFlags |= ContainerChangeFlags.ContainerWasChangedAnalytics;
                a_dbContainer.IsDirectCallsEnabled = a_configurationContainer.IsDirectCallsEnabled;
            }

            if (a_dbContainer.Name != a_configurationContainer.Name)
            {
                a_changeFlags |= ContainerChangeFlags.ContainerWasChangedAnalytics;
                a_changeFlags |= ContainerChangeFlags.ContainerWasChangedCallCenter;
                a_dbContainer.Name = a_configurationContainer.Name;
            }

            if (a_dbContainer.Description != a_configurationContainer.Description)
            {
                a_changeFlags |= ContainerChangeFlags.ContainerWasChangedAnalytics;
                a_changeFlags |= ContainerChangeFlags.ContainerWasChangedCallCenter;
                a_dbContainer.Description = a_configurationContainer.Description;
            }

            if (a_dbContainer.DataProtectionLevel != a_configurationContainer.DataProtectionLevel)
            {
                a_changeFlags |= ContainerChangeFlags.ContainerWasChangedAnalytics;
                a_dbContainer.DataProtectionLevel = a_configurationContainer.DataProtectionLevel;
            }

            // Only a non-empty incoming dictionary is compared; an empty one leaves the stored
            // extensions untouched. A change here marks the call-center part.
            if (!a_configurationContainer.Extensions.IsEmpty)
            {
                if (!CCHelper.TryGetStringFromDictionary(a_configurationContainer.Extensions, out string extensions, out string reason))
                {
                    throw new InvalidOperationException(reason);
                }

                if (a_dbContainer.Extensions != extensions)
                {
                    a_changeFlags |= ContainerChangeFlags.ContainerWasChangedCallCenter;
                    a_dbContainer.Extensions = extensions;
                }
            }
        }

        /// <summary>
        /// Compares level, priority and the serialized extensions, copying each difference onto the
        /// stored agent.
        /// </summary>
        private bool CheckIfAgentWasChanged(CCConfigurationAgent a_configurationAgent, string a_extensions, ref CCMDbQueueAgent a_dbQueueAgent)
        {
            bool agentWasChanged = false;

            if (a_dbQueueAgent.AgentLevel != a_configurationAgent.AgentLevel)
            {
                agentWasChanged = true;
                a_dbQueueAgent.AgentLevel = a_configurationAgent.AgentLevel;
            }

            if (a_dbQueueAgent.AgentPriority != a_configurationAgent.AgentPriority)
            {
                agentWasChanged = true;
                a_dbQueueAgent.AgentPriority = a_configurationAgent.AgentPriority;
            }

            if (a_extensions != a_dbQueueAgent.Extensions)
            {
                agentWasChanged = true;
                a_dbQueueAgent.Extensions = a_extensions;
            }

            return agentWasChanged;
        }

        /// <summary>
        /// A supervisor change counts for the call center and an analyst change for analytics. An
        /// agent-role change counts for both, matching how the Align helpers treat that role.
        /// </summary>
        private (bool userWasChangedCallCenter, bool userWasChangedAnalytics) CheckIfUserWasChanged(CCMDbContainerUser a_dbContainerUser, CCConfigurationUser a_configurationUser)
        {
            bool userWasChangedCallCenter = false;
            bool userWasChangedAnalytics = false;

            if (a_dbContainerUser.HasSupervisorRole != a_configurationUser.HasSupervisorRole)
            {
                userWasChangedCallCenter = true;
                a_dbContainerUser.HasSupervisorRole = a_configurationUser.HasSupervisorRole;
            }

            if (a_dbContainerUser.HasAnalystRole != a_configurationUser.HasAnalystRole)
            {
                userWasChangedAnalytics = true;
                a_dbContainerUser.HasAnalystRole = a_configurationUser.HasAnalystRole;
            }

            if (a_dbContainerUser.CanBeAssignedAgentRole != a_configurationUser.CanBeAssignedAgentRole)
            {
                userWasChangedCallCenter = userWasChangedAnalytics = true;
                a_dbContainerUser.CanBeAssignedAgentRole = a_configurationUser.CanBeAssignedAgentRole;
            }

            return (userWasChangedCallCenter, userWasChangedAnalytics);
        }

        /// <summary>
        /// Compares name, description, start, end and the annual switch; Start and End are compared
        /// with CompareTo.
        /// </summary>
        private bool CheckIfOperationExclusionWasChanged(IATScheduledExclusion a_scheduledExclusion, ATDbOperationExclusion a_dbOperationExclusion)
        {
            bool exclusionWasChanged = false;

            if (a_dbOperationExclusion.Name != a_scheduledExclusion.Name)
            {
                exclusionWasChanged = true;
                a_dbOperationExclusion.Name = a_scheduledExclusion.Name;
            }
            if (a_dbOperationExclusion.Description != a_scheduledExclusion.Description)
            {
                exclusionWasChanged = true;
                a_dbOperationExclusion.Description = a_scheduledExclusion.Description;
            }
            if (a_dbOperationExclusion.Start.CompareTo(a_scheduledExclusion.Start) != 0)
            {
                exclusionWasChanged = true;
                a_dbOperationExclusion.Start = a_scheduledExclusion.Start;
            }
            if (a_dbOperationExclusion.End.CompareTo(a_scheduledExclusion.End) != 0)
            {
                exclusionWasChanged = true;
                a_dbOperationExclusion.End = a_scheduledExclusion.End;
            }
            if (a_dbOperationExclusion.Annual != a_scheduledExclusion.Annual)
            {
                exclusionWasChanged = true;
                a_dbOperationExclusion.Annual = a_scheduledExclusion.Annual;
            }

            return exclusionWasChanged;
        }

        /// <summary>
        /// Content changes are found by comparing bytes, but soundContentHasChanged follows
        /// ChangeDateUTC only. Example: the same bytes with a newer date set both flags, while new
        /// bytes with the same date set only soundWasChanged, so AddOrUpdateSound saves without
        /// notifying queues. A usage mismatch throws after the other fields were copied onto
        /// a_dbSound, before anything is saved.
        /// </summary>
        private (bool soundWasChanged, bool soundContentHasChanged) CheckIfSoundWasChanged(
            CCConfigurationSound a_configurationSound, CCMDbSound a_dbSound, byte[] a_content)
        {
                bool soundWasChanged = false;
                bool soundContentHasChanged = false;

                if (a_dbSound.FileName != a_configurationSound.FileName)
                {
                    soundWasChanged = true;
                    a_dbSound.FileName = a_configurationSound.FileName;
                }

                if (a_dbSound.Description != a_configurationSound.Description)
                {
                    soundWasChanged = true;
                    a_dbSound.Description = a_configurationSound.Description;
                }

                if (!a_dbSound.Content.SequenceEqual(a_content))
                {
                    soundWasChanged = true;
                    a_dbSound.Content = a_content;
                }

                if (a_dbSound.ChangeDateUTC.CompareTo(a_configurationSound.ChangeDateUTC) != 0)
                {
                    soundContentHasChanged = soundWasChanged = true;
                    a_dbSound.ChangeDateUTC = a_configurationSound.ChangeDateUTC;
                }

                if ((int)a_dbSound.SoundUsage != (int)a_configurationSound.SoundUsage)
                {
                    throw new InvalidOperationException(nameof(a_dbSound.SoundUsage));
                }

                return (soundWasChanged, soundContentHasChanged);
            }

        /// <summary>
        /// Only the value is compared and copied; a different name for an existing ID is ignored.
        /// </summary>
        private bool CheckIfSettingWasChanged(CCConfigurationGlobalSetting a_configurationSetting, CCMDbGlobalSetting a_dbSetting)
        {
            if (a_dbSetting.SettingValue == a_configurationSetting.SettingValue)
            {
                return false;
            }

            a_dbSetting.SettingValue = a_configurationSetting.SettingValue;

            return true;
        }

        /// <summary>
        /// Copies every compared scalar onto a_dbQueue and reports whether any of them differed.
        /// The tier-rule fields, DiscardAbandonedAfter, TimeBaseScore, RecordTemplate,
        /// AbandonedResumeAllowed and MaxWaitTimeNoAgentTimeReached are set by InitializeCCMDbQueue
        /// but are not compared here, so existing queues keep their stored values for them.
        /// </summary>
        private bool CheckIfQueueWasChanged(CCConfigurationQueue a_configurationQueue, ref CCMDbQueue a_dbQueue)
        {
            bool queueWasChanged = false;

            if (a_dbQueue.Name != a_configurationQueue.Name)
            {
                queueWasChanged = true;
                a_dbQueue.Name = a_configurationQueue.Name;
            }

            if (a_dbQueue.Description != a_configurationQueue.Description)
            {
                queueWasChanged = true;
                a_dbQueue.Description = a_configurationQueue.Description;
            }

            // Under CircularRingingAllInLevel, MaxMissedCalls is stored as 0. Example: stored 3
            // and incoming 5 with that strategy stores 0, while any other strategy stores 5. The
            // strategy check below applies the same rule when only the strategy changes.
            if (a_dbQueue.MaxMissedCalls != a_configurationQueue.MaxMissedCalls)
            {
                queueWasChanged = true;
                a_dbQueue.MaxMissedCalls = a_configurationQueue.DistributionStrategy == ATCallCenterQueueStrategy.CircularRingingAllInLevel ? 0 : a_configurationQueue.MaxMissedCalls;
            }

            if ((int)a_dbQueue.Strategy != (int)a_configurationQueue.DistributionStrategy)
            {
                queueWasChanged = true;
                a_dbQueue.Strategy = (Strategy)a_configurationQueue.DistributionStrategy;

                if ((int)a_dbQueue.Strategy == (int)ATCallCenterQueueStrategy.CircularRingingAllInLevel)
                {
                    a_dbQueue.MaxMissedCalls = 0;
                }
            }
            if (a_dbQueue.NotificationRecipients != a_configurationQueue.NotificationRecipients)
            {
                queueWasChanged = true;
                a_dbQueue.NotificationRecipients = a_configurationQueue.NotificationRecipients;
            }
            if ((int)a_dbQueue.PostProcessingTime != (int)a_configurationQueue.PostProcessingTime)
            {
                queueWasChanged = true;
                a_dbQueue.PostProcessingTime = (PostProcessingTime)a_configurationQueue.PostProcessingTime;
            }
            if (a_dbQueue.ContainerUserAsAgent != a_configurationQueue.ContainerUserAsAgent)
            {
                queueWasChanged = true;
                a_dbQueue.ContainerUserAsAgent = a_configurationQueue.ContainerUserAsAgent;
            }
            if (!a_dbQueue.CnoServiceGuid.Equals(a_configurationQueue.CnoServiceGuid))
            {
                queueWasChanged = true;
                a_dbQueue.CnoServiceGuid = a_configurationQueue.CnoServiceGuid;
            }
            if (a_dbQueue.AnnouncementFrequency != a_configurationQueue.AnnouncementFrequency)
            {
                queueWasChanged = true;
                a_dbQueue.AnnouncementFrequency = a_configurationQueue.AnnouncementFrequency;
            }
            if (a_dbQueue.KPILongestWaitingCaller != a_configurationQueue.KPILongestWaitingCaller)
            {
                queueWasChanged = true;
                a_dbQueue.KPILongestWaitingCaller = a_configurationQueue.KPILongestWaitingCaller;
            }
            if (a_dbQueue.KPIQueueCaller != a_configurationQueue.KPIQueueCaller)
            {
                queueWasChanged = true;
                a_dbQueue.KPIQueueCaller = a_configurationQueue.KPIQueueCaller;
            }
            if (a_dbQueue.KPIAvailableAgent != a_configurationQueue.KPIAvailableAgent)
            {
                queueWasChanged = true;
                a_dbQueue.KPIAvailableAgent = a_configurationQueue.KPIAvailableAgent;
            }
            if (a_dbQueue.MaxWaitTime != a_configurationQueue.MaxWaitTime)
            {
                queueWasChanged = true;
                a_dbQueue.MaxWaitTime = a_configurationQueue.MaxWaitTime;
            }
            if (a_dbQueue.MaxWaitTimeNoAgent != a_configurationQueue.MaxWaitTimeNoAgent)
            {
                queueWasChanged = true;
                a_dbQueue.MaxWaitTimeNoAgent = a_configurationQueue.MaxWaitTimeNoAgent;
            }
            if (a_dbQueue.AgentCallTimeout != a_configurationQueue.AgentCallTimeout)
            {
                queueWasChanged = true;
                a_dbQueue.AgentCallTimeout = a_configurationQueue.AgentCallTimeout;
            }
            if (a_dbQueue.AgentBusy != a_configurationQueue.AgentBusy)
            {
                queueWasChanged = true;
                a_dbQueue.AgentBusy = a_configurationQueue.AgentBusy;
            }
            if (a_dbQueue.AgentNoAnswer != a_configurationQueue.AgentNoAnswer)
            {
                queueWasChanged = true;
                a_dbQueue.AgentNoAnswer = a_configurationQueue.AgentNoAnswer;
            }
            if (a_dbQueue.AgentRejectTheCall != a_configurationQueue.AgentRejectTheCall)
            {
                queueWasChanged = true;
                a_dbQueue.AgentRejectTheCall = a_configurationQueue.AgentRejectTheCall;
            }
            if ((int)a_dbQueue.JournalDetails != (int)a_configurationQueue.JournalDetails)
            {
                queueWasChanged = true;
                a_dbQueue.JournalDetails = (JournalDetails)a_configurationQueue.JournalDetails;
            }
            if (a_dbQueue.ForwardingInsideBusinessActive != a_configurationQueue.ForwardingInsideBusinessActive)
            {
                queueWasChanged = true;
                a_dbQueue.ForwardingInsideBusinessActive = a_configurationQueue.ForwardingInsideBusinessActive;
            }
            if (a_dbQueue.ForwardingOutsideBusinessActive != a_configurationQueue.ForwardingOutsideBusinessActive)
            {
                queueWasChanged = true;
                a_dbQueue.ForwardingOutsideBusinessActive = a_configurationQueue.ForwardingOutsideBusinessActive;
            }

            // Extensions are rebuilt from the stored text: keys absent from the incoming set are
            // dropped, incoming keys are added or overwritten, and the result is serialized again.
            // Example: stored {a=1,b=2} and incoming {b=3,c=4} give {b=3,c=4}. Stored text that
            // cannot be parsed throws. With an empty incoming set every stored key is dropped and
            // the text becomes empty.
            ConcurrentDictionary<string, string> extensionsOld = new ConcurrentDictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(a_dbQueue.Extensions))
            {
                if (!CCHelper.TryGetDictionaryFromString(a_dbQueue.Extensions, out extensionsOld, out string reason))
                {
                    throw new InvalidOperationException(reason);
                }
            }

            ConcurrentDictionary<string, string> extensionsNew = new ConcurrentDictionary<string, string>();
            if (!a_configurationQueue.Extensions.IsEmpty)
            {
                extensionsNew = a_configurationQueue.Extensions;
            }

            List<string> keysToRemove = new List<string>();

            extensionsOld.ForEach(pair =>
            {
                string key = pair.Key;
                if (!extensionsNew.ContainsKey(key))
                {
                    keysToRemove.Add(key);
                }
            });

            keysToRemove.ForEach(key =>
            {
                extensionsOld.TryRemove(key, out _);
            });

            extensionsNew.ForEach(extension =>
            {
                string key = extension.Key;
                string value = extension.Value;

                extensionsOld.AddOrUpdate(key, value, (_, oldValue) => value);
            });

            string extensions = "";
            if (!extensionsOld.IsEmpty)
            {
                if (!CCHelper.TryGetStringFromDictionary(extensionsOld, out extensions, out string reason))
                {
                    throw new InvalidOperationException(reason);
                }
            }

            if (a_dbQueue.Extensions != extensions)
            {
                queueWasChanged = true;
                a_dbQueue.Extensions = extensions;
            }
            return queueWasChanged;
        }
        /// <summary>
        /// Compares every forwarding field and copies each difference onto the stored row.
        /// </summary>
        private bool CheckIfForwardingWasChanged(CCConfigurationForwarding a_configurationForwarding, ref CCMDbQueueForwarding a_dbQueueForwarding)
        {
            bool forwardingWasChanged = false;

            if (a_dbQueueForwarding.IsActive != a_configurationForwarding.IsActive)
            {
                forwardingWasChanged = true;
                a_dbQueueForwarding.IsActive = a_configurationForwarding.IsActive;
            }

            if (a_dbQueueForwarding.Order != a_configurationForwarding.Order)
            {
                forwardingWasChanged = true;
                a_dbQueueForwarding.Order = a_configurationForwarding.Order;
            }

            if (a_dbQueueForwarding.TargetNumber != a_configurationForwarding.TargetNumber)
            {
                forwardingWasChanged = true;
                a_dbQueueForwarding.TargetNumber = a_configurationForwarding.TargetNumber;
            }

            if (a_dbQueueForwarding.TargetQueueID != a_configurationForwarding.TargetQueue)
            {
                forwardingWasChanged = true;
                a_dbQueueForwarding.TargetQueueID = a_configurationForwarding.TargetQueue;
            }

            if (a_dbQueueForwarding.TargetGatewayID != a_configurationForwarding.TargetGateway)
            {
                forwardingWasChanged = true;
                a_dbQueueForwarding.TargetGatewayID = a_configurationForwarding.TargetGateway;
            }

            if (a_dbQueueForwarding.TargetType != a_configurationForwarding.TargetType)
            {
                forwardingWasChanged = true;
                a_dbQueueForwarding.TargetType = a_configurationForwarding.TargetType;
            }

            if (a_dbQueueForwarding.TimeType != a_configurationForwarding.TimeType)
            {
                forwardingWasChanged = true;
                a_dbQueueForwarding.TimeType = a_configurationForwarding.TimeType;
            }

            if (a_dbQueueForwarding.Duration != a_configurationForwarding.Duration)
            {
                forwardingWasChanged = true;
                a_dbQueueForwarding.Duration = a_configurationForwarding.Duration;
            }

            return forwardingWasChanged;
        }

        /// <summary>
        /// Returns true when the queue referenced the sound and its links were changed, which tells
        /// RemoveSound to reload and announce that queue.
        /// </summary>
        private bool CheckAndApplyQueueChangesWhenRemovingSound(CCMDbSound a_dbSound, CCMDbQueue a_dbQueue, CCMDbContainer a_dbContainer)
        {
            bool dbQueueWasUpdated = false;
            // Exclusion sounds are still referenced by exclusions, so they are replaced with the
            // German default sound instead of being unlinked.
            if (a_dbSound.SoundUsage == SoundUsage.Exclusion)
            {
                foreach (CCMDbOperationExclusion dbOperationExclusion in
                    a_dbQueue.OperationExclusions.Where(opEx => opEx.SoundID.Equals(a_dbSound.ID)))
                {
                    Log.Config.INFO(
                        () =>
                            $"Replacing OperationExclusionSound with default OperationExclusionSound in queue {a_dbQueue.ID}@{a_dbContainer.ID} ({a_dbQueue.Name}@{a_dbContainer.Name}) - {a_dbSound.ID} ({a_dbSound.FileName}-{a_dbSound.Description}) Usage: {a_dbSound.SoundUsage}. Admin: {m_admin}");

                    dbQueueWasUpdated = true;
                    Guid soundId =
                        CCMapper.GetDefaultSoundID(ATCallCenterSoundLanguage.German,
                            (ATCallCenterSoundUsage)a_dbSound.SoundUsage);
                    // A link object with the same queue and exclusion IDs is passed to the upsert,
                    // with only SoundID set to the default.
                    CCMDbOperationExclusion tmpDbOperationExclusion =
                        new CCMDbOperationExclusion(a_dbQueue.ID, dbOperationExclusion.OperationExclusionID)
                        {
                            SoundID = soundId
                        };
                    DbCommandManager.AddOrUpdateQueueOperationExclusion(tmpDbOperationExclusion);
                }
            }
            else if (a_dbQueue.Sounds.Exists(x => x.SoundID == a_dbSound.ID))
            {
                Log.Config.INFO(
                    () =>
                        $"Removing removed sound in queue {a_dbQueue.ID}@{a_dbContainer.ID} ({a_dbQueue.Name}@{a_dbContainer.Name}) - {a_dbSound.ID} ({a_dbSound.FileName}-{a_dbSound.Description}) Usage: {a_dbSound.SoundUsage}. Admin: {m_admin}");

                dbQueueWasUpdated = true;
                // Sounds of other usages are unlinked from the queue by queue ID, sound ID and
                // usage.
                DbCommandManager.RemoveQueueSound(a_dbQueue.ID, a_dbSound.ID, a_dbSound.SoundUsage, m_admin);
            }
            return dbQueueWasUpdated;
        }
        #endregion

        /// <summary>
        /// Builds the row from the already converted bytes; the incoming Content property is not
        /// used.
        /// </summary>
        private CCMDbSound InitializeCCMDbSound(CCConfigurationSound a_configurationSound, byte[] a_content)
        {
            return new CCMDbSound(a_configurationSound.ID)
            {
                FileName = a_configurationSound.FileName,
                Description = a_configurationSound.Description,
                Content = a_content,
                ChangeDateUTC = a_configurationSound.ChangeDateUTC,
                SoundUsage = (SoundUsage)a_configurationSound.SoundUsage
            };
        }
        private CCMDbGlobalSetting InitializeCCMDbGlobalSetting(CCConfigurationGlobalSetting a_configurationGlobalSetting)
        {
            return new CCMDbGlobalSetting(a_configurationGlobalSetting.ID)
            {
                SettingValue = a_configurationGlobalSetting.SettingValue,
                SettingName = a_configurationGlobalSetting.SettingName
            };
        }
        /// <summary>
        /// Inserts one link for each exclusion in the queue's ScheduledWeek, each with its sound
        /// from ScheduledExclusionsSoundMap. A missing entry throws ArgumentOutOfRangeException and
        /// rolls back the caller's transaction.
        /// </summary>
        private void InitializeCCMDbOperationExclusion(CCMDbAccessTransactional transaction, CCConfigurationQueue configurationQueue)
        {
            foreach (IATScheduledExclusion scheduledExclusion in configurationQueue.ScheduledWeek.GetExclusions())
            {
                if (!configurationQueue.ScheduledExclusionsSoundMap.TryGetValue(scheduledExclusion.ID, out Guid soundId))
                {
                    throw new ArgumentOutOfRangeException(nameof(scheduledExclusion.ID));
                }

                CCMDbOperationExclusion dbOperationExclusion = new CCMDbOperationExclusion(configurationQueue.ID,
                        scheduledExclusion.ID) { SoundID = soundId };

                transaction.AddOrUpdateQueueOperationExclusion(dbOperationExclusion);
            }
        }

        /// <summary>
        /// Extensions are not set here; AddOrUpdateContainer adds them for new containers.
        /// </summary>
        private CCMDbContainer InitializeCCMDbContainer(CCConfigurationContainer a_configurationContainer)
        {
            return new CCMDbContainer(a_configurationContainer.ID, a_configurationContainer.Name)
            {
                IsActiveCallCenter = a_configurationContainer.IsActiveCallCenter,
                IsActiveAnalytics = a_configurationContainer.IsActiveAnalytics,
                IsDirectCallsEnabled = a_configurationContainer.IsDirectCallsEnabled,
                DataProtectionLevel = a_configurationContainer.DataProtectionLevel,
                Description = a_configurationContainer.Description
            };
        }
        /// <summary>
        /// Writes one row per time range of each day entry, each with a fresh ID. Example: a day
        /// entry with two ranges and a time zone whose Id is UTC gives two rows whose Extensions
        /// text is TimeZoneInfoID=UTC;.
        /// </summary>
        private void InitializeCCMDbOperationTime(CCMDbAccessTransactional transaction, CCConfigurationQueue configurationQueue)
        {
            foreach (IATScheduledDays scheduledDays in configurationQueue.ScheduledWeek.GetDays())
            {
                foreach (IATScheduledTime scheduledTime in scheduledDays.Times)
                {
                    CCMDbOperationTime dbOperationTime = new CCMDbOperationTime(Guid.NewGuid(),
                            configurationQueue.ID)
                    {
                        DayOfWeek = scheduledDays.Days,
                        StartTime = scheduledTime.Start,
                        EndTime = scheduledTime.End,
                        Extensions = $"{TimeZoneInfoID}={configurationQueue.ScheduledWeek.GetTimeZoneInfo().Id};"
                    };

                    transaction.AddOrUpdateOperationTime(dbOperationTime, m_admin);
                }
            }
        }
        /// <summary>
        /// Both overloads build the same forwarding; this one takes the queue row, the next one
        /// only its ID.
        /// </summary>
        private CCMDbQueueForwarding InitializeCCMDbQueueForwarding(CCConfigurationForwarding a_configurationForwarding, CCMDbQueue a_dbQueue)
        {
            return new CCMDbQueueForwarding(a_configurationForwarding.ID, a_dbQueue.ID)
            {
                TimeType = a_configurationForwarding.TimeType,
                TargetType = a_configurationForwarding.TargetType,
                TargetQueueID = a_configurationForwarding.TargetQueue,
                TargetGatewayID = a_configurationForwarding.TargetGateway,
                TargetNumber = a_configurationForwarding.TargetNumber,
                Order = a_configurationForwarding.Order,
                Duration = a_configurationForwarding.Duration,
                IsActive = a_configurationForwarding.IsActive
            };
        }
        private CCMDbQueueForwarding InitializeCCMDbQueueForwarding(CCConfigurationForwarding a_configurationForwarding, Guid a_queueId)
        {
            return new CCMDbQueueForwarding(a_configurationForwarding.ID, a_queueId)
            {
                IsActive = a_configurationForwarding.IsActive,
                Order = a_configurationForwarding.Order,
                TargetNumber = a_configurationForwarding.TargetNumber,
                TargetQueueID = a_configurationForwarding.TargetQueue,
                TargetGatewayID = a_configurationForwarding.TargetGateway,
                TargetType = a_configurationForwarding.TargetType,
                TimeType = a_configurationForwarding.TimeType,
                Duration = a_configurationForwarding.Duration
            };
        }
        private CCMDbContainerUser InitializeCCMDbContainerUser(CCConfigurationUser a_configurationUser, CCMDbContainer a_dbContainer)
        {
            Guard.Against.NullObjectWithArgumentNullException(a_dbContainer, nameof(a_dbContainer));
            return new CCMDbContainerUser(a_configurationUser.ID, a_dbContainer.ID)
            {
                HasSupervisorRole = a_configurationUser.HasSupervisorRole,
                HasAnalystRole = a_configurationUser.HasAnalystRole,
                CanBeAssignedAgentRole = a_configurationUser.CanBeAssignedAgentRole,
                CreatedUTC = a_configurationUser.CreatedUTC
            };
        }
        /// <summary>
        /// A null agent, such as a container user added through ContainerUserAsAgent without an
        /// entry in the queue's list, gets level 1 and priority 1.
        /// </summary>
        private CCMDbQueueAgent InitializeCCMDbQueueAgent(Guid a_dbContainerId, Guid a_agentId, Guid a_dbQueueId, CCConfigurationAgent a_configurationAgent, string a_extensions)
        {
            return new CCMDbQueueAgent(a_dbContainerId, a_agentId, a_dbQueueId, a_configurationAgent?.AgentLevel ?? 1,
                a_configurationAgent?.AgentPriority ?? 1)
            { Extensions = a_extensions };
        }
        /// <summary>
        /// Maps every queue field for a new queue. Extensions that cannot be serialized throw
        /// InvalidOperationException with the reason text.
        /// </summary>
        private CCMDbQueue InitializeCCMDbQueue(CCConfigurationQueue a_configurationQueue, CCMDbContainer a_dbContainer)
        {
            CCMDbQueue dbQueue = new CCMDbQueue(a_configurationQueue.Name, a_configurationQueue.ID, a_dbContainer.ID)
            {
                Description = a_configurationQueue.Description,
                Strategy = (Strategy)a_configurationQueue.DistributionStrategy,
                NotificationRecipients = a_configurationQueue.NotificationRecipients,
                PostProcessingTime = (PostProcessingTime)a_configurationQueue.PostProcessingTime,
                ContainerUserAsAgent = a_configurationQueue.ContainerUserAsAgent,
                CnoServiceGuid = a_configurationQueue.CnoServiceGuid,
                AnnouncementFrequency = a_configurationQueue.AnnouncementFrequency,
                MaxWaitTime = a_configurationQueue.MaxWaitTime,
                TierRuleWaitSeconds = a_configurationQueue.TierRuleWaitSeconds,
                DiscardAbandonedAfter = a_configurationQueue.DiscardAbandonedAfter,
                TimeBaseScore = a_configurationQueue.TimeBaseScore,
                RecordTemplate = a_configurationQueue.RecordTemplate,
                TierRulesApply = a_configurationQueue.TierRulesApply,
                TierRuleWaitMultiplyLevel = a_configurationQueue.TierRuleWaitMultiplyLevel,
                TierRuleNoAgentNoWait = a_configurationQueue.TierRuleNoAgentNoWait,
                AbandonedResumeAllowed = a_configurationQueue.AbandonedResumeAllowed,
                ForwardingOutsideBusinessActive = a_configurationQueue.ForwardingOutsideBusinessActive,
                ForwardingInsideBusinessActive = a_configurationQueue.ForwardingInsideBusinessActive,
                KPILongestWaitingCaller = a_configurationQueue.KPILongestWaitingCaller,
                KPIQueueCaller = a_configurationQueue.KPIQueueCaller,
                KPIAvailableAgent = a_configurationQueue.KPIAvailableAgent,
                MaxWaitTimeNoAgent = a_configurationQueue.MaxWaitTimeNoAgent,
                MaxWaitTimeNoAgentTimeReached = a_configurationQueue.MaxWaitTimeNoAgentTimeReached,
                MaxMissedCalls = a_configurationQueue.MaxMissedCalls,
                AgentCallTimeout = a_configurationQueue.AgentCallTimeout,
                AgentBusy = a_configurationQueue.AgentBusy,
                AgentNoAnswer = a_configurationQueue.AgentNoAnswer,
                AgentRejectTheCall = a_configurationQueue.AgentRejectTheCall,
                JournalDetails = (JournalDetails)a_configurationQueue.JournalDetails
            };

            if (!a_configurationQueue.Extensions.IsEmpty)
            {
                if (!CCHelper.TryGetStringFromDictionary(a_configurationQueue.Extensions, out string extensions, out string reason))
                {
                    throw new InvalidOperationException(reason);
                }

                dbQueue.Extensions = extensions;
            }

            return dbQueue;
        }

        /// <summary>
        /// The description reads as language, " default ", usage. The ID comes from CCMapper for
        /// the language and usage pair.
        /// </summary>
        private CCConfigurationSound InitializeCCConfigurationSound(ATCallCenterSoundLanguage a_soundLanguage, ATCallCenterSoundUsage a_soundUsage, byte[] a_bytes, string a_fileName, string a_filePath)
        {
            CCConfigurationSound configSound = new CCConfigurationSound(CCMapper.GetDefaultSoundID(a_soundLanguage, a_soundUsage))
            {
                Content = a_bytes,
                Description = a_soundLanguage + " default " + a_soundUsage,
                FileName = a_fileName,
                SoundUsage = a_soundUsage,
                ChangeDateUTC = File.GetLastWriteTimeUtc(a_filePath)
            };

            return configSound;
        }

        /// <summary>
        /// Fresh, empty lists for every save; the keys are the names used by the Populate methods
        /// and by the event builder.
        /// </summary>
        private (Dictionary<string, List<CCConfigurationUser>> userChangeLogs, Dictionary<string, List<CCConfigurationQueue>> queueChangeLogs) InitializeChangeLogDictionaries()
        {
            Dictionary<string, List<CCConfigurationUser>> userChangeLogs = new Dictionary<string, List<CCConfigurationUser>>();
            userChangeLogs.Add("AddedToCallCenter", new List<CCConfigurationUser>());
            userChangeLogs.Add("ChangedInCallCenter", new List<CCConfigurationUser>());
            userChangeLogs.Add("RemovedFromCallCenter", new List<CCConfigurationUser>());
            userChangeLogs.Add("AddedAny", new List<CCConfigurationUser>());
            userChangeLogs.Add("ChangedAny", new List<CCConfigurationUser>());
            userChangeLogs.Add("RemovedAny", new List<CCConfigurationUser>());
            Dictionary<string, List<CCConfigurationQueue>> queueChangeLogs = new Dictionary<string, List<CCConfigurationQueue>>()
            {
                {"QueuesAdded", new List<CCConfigurationQueue>()},
                {"QueuesChanged", new List<CCConfigurationQueue>()},
                {"QueuesRemoved", new List<CCConfigurationQueue>()}
            };

            return (userChangeLogs, queueChangeLogs);
        }

        private ATDbOperationExclusion InitializeAtDbOperationExclusion(IATScheduledExclusion scheduledExclusion)
        {
            return new ATDbOperationExclusion(scheduledExclusion.ID)
            {
                Name = scheduledExclusion.Name,
                Description = scheduledExclusion.Description,
                Start = scheduledExclusion.Start,
                End = scheduledExclusion.End,
                Annual = scheduledExclusion.Annual
            };
        }

        /// <summary>
        /// Turns the change flags into actions, at most one per area, in the order analytics, call
        /// center, Any. In each area a new-area flag wins and yields Added; otherwise a change
        /// yields Updated if the area is active afterwards, or Disabled or Removed if not. Example:
        /// an existing container active only as a call center whose queue name changed gets
        /// AnalyticsContainerDisabled, CallCenterConfigurationUpdated and AnyConfigurationUpdated.
        /// </summary>
        private List<Action> InitializeEventListBasedOnChangeLogs(CCConfigurationContainer a_configurationContainer, 
            CCMDbContainer a_after, CCMDbContainer a_before,
            ContainerChangeFlags a_changeFlags, Dictionary<string, List<CCConfigurationUser>> a_userChangeLogs,
            Dictionary<string, List<CCConfigurationQueue>> a_queueChangeLogs)
        {
            Guard.Against.NullObjectWithArgumentNullException(a_after, nameof(a_after));

            List<Action> events = new List<Action>();
            CCConfigurationContainerBase cAfterBase = a_after.CCMDbContainerToConfigurationContainerBase();
            CCConfigurationContainer cBefore = a_before.CCMDbContainerToConfigurationContainer();
            CCConfigurationContainer cAfter = a_after.CCMDbContainerToConfigurationContainer();

            // Derived only here; the flags are passed by value, so the caller's copy stays
            // unchanged.
            if (a_changeFlags.HasFlag(ContainerChangeFlags.ContainerWasChangedCallCenter) || a_changeFlags.HasFlag(ContainerChangeFlags.ContainerWasChangedAnalytics))
            {
                a_changeFlags |= ContainerChangeFlags.ContainerWasChangedAny;
            }

            if (a_changeFlags.HasFlag(ContainerChangeFlags.ContainerIsNewAnalytics))
            {
                events.Add(() => ATCSServices.SaveInvoke(AnalyticsContainerAdded, this,
                    new ATEventArg<CCConfigurationContainerBase>(cAfterBase)));
            }
            else if (a_changeFlags.HasFlag(ContainerChangeFlags.ContainerWasChangedAny))
            {
                if (a_after.IsActiveAnalytics)
                {
                    // Set on cAfter before any action runs. The same cAfter object is also passed
                    // to the call-center and Any events, so they carry this value too.
                    cAfter.DiscardExistingData = a_configurationContainer.DiscardExistingData;

                    // The change-log lists are looked up by key when the queued action runs, not
                    // when it is built.
                    events.Add(() => ATCSServices.SaveInvoke(AnalyticsContainerUpdated, this,
                        new CCConfigurationEventArgsBase(cBefore, cAfter, a_userChangeLogs["AddedAny"],
                            a_userChangeLogs["ChangedAny"], a_userChangeLogs["RemovedAny"],
                            a_queueChangeLogs["QueuesAdded"], a_queueChangeLogs["QueuesChanged"],
                            a_queueChangeLogs["QueuesRemoved"])));
                }
                else
                {
                    events.Add(() => ATCSServices.SaveInvoke(AnalyticsContainerDisabled, this,
                        new ATEventArg<CCConfigurationContainerBase>(cAfterBase)));
                }
            }

            if (a_changeFlags.HasFlag(ContainerChangeFlags.ContainerIsNewCallCenter))
            {
                events.Add(() => ATCSServices.SaveInvoke(CallCenterConfigurationAdded, this,
                    new ATEventArg<CCConfigurationContainer>(cAfter)));
            }
            else if (a_changeFlags.HasFlag(ContainerChangeFlags.ContainerWasChangedCallCenter))
            {
                if (a_after.IsActiveCallCenter)
                {
                    events.Add(() => ATCSServices.SaveInvoke(CallCenterConfigurationUpdated, this,
                        new CCConfigurationEventArgs(cBefore, cAfter, a_userChangeLogs["AddedToCallCenter"],
                            a_userChangeLogs["ChangedInCallCenter"], a_userChangeLogs["RemovedFromCallCenter"],
                            a_queueChangeLogs["QueuesAdded"], a_queueChangeLogs["QueuesChanged"],
                            a_queueChangeLogs["QueuesRemoved"])));
                }
                else
                {
                    events.Add(() => ATCSServices.SaveInvoke(CallCenterConfigurationRemoved, this,
                        new ATEventArg<CCConfigurationContainer>(cAfter)));
                }
            }

            if (a_changeFlags.HasFlag(ContainerChangeFlags.ContainerIsNewAny))
            {
                events.Add(() => ATCSServices.SaveInvoke(AnyConfigurationAdded, this,
                    new ATEventArg<CCConfigurationContainer>(cAfter)));
            }
            else if (a_changeFlags.HasFlag(ContainerChangeFlags.ContainerWasChangedAny))
            {
                events.Add(() => ATCSServices.SaveInvoke(AnyConfigurationUpdated, this,
                    new CCConfigurationEventArgs(cBefore, cAfter, a_userChangeLogs["AddedAny"],
                        a_userChangeLogs["ChangedAny"], a_userChangeLogs["RemovedAny"],
                        a_queueChangeLogs["QueuesAdded"], a_queueChangeLogs["QueuesChanged"],
                        a_queueChangeLogs["QueuesRemoved"])));
            }
            return events;
        }

        /// <summary>
        /// Queues whose conversion returns null are left out of the log. Removed queues come in
        /// with a_withReload false, because their rows were deleted in the transaction.
        /// </summary>
        private void PopulateQueueChangeLogs(List<CCMDbQueue> a_queues, Dictionary<string, List<CCConfigurationQueue>> a_queueChangeLogs, string a_queueChange, string a_containerName, bool a_withReload = true)
        {
            a_queues.ForEach(a_queue =>
            {
                if (a_withReload)
                {
                    a_queue.ReloadFromDB();
                }
                CCConfigurationQueue configQueue = a_queue.CCMDbQueueToConfigurationQueue(a_containerName);
                if (configQueue != null)
                {
                    a_queueChangeLogs[a_queueChange].Add(configQueue);
                }
            });
        }
        private void PopulateUserChangeLogs(List<CCMDbContainerUser> a_users, Dictionary<string, List<CCConfigurationUser>> a_userChangeLogs, string a_userChange, bool a_withReload = true)
        {
            a_users.ForEach(a_user =>
            {
                if (a_withReload)
                {
                    a_user.ReloadFromDB();
                }
                a_userChangeLogs[a_userChange].Add(a_user.CCMDbContainerUserToConfigurationUser());
            });
        }
    }
}
