using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CALBEREL.Atlas.ScheduleCollection.Public;

namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// The public face of the call-center configuration (CCConfigurationManager): containers with
    /// their users and queues, sounds, operation exclusions, global settings, the enum texts for
    /// clients, and the events raised after each change.
    /// </summary>
    public interface ICCConfigurationManager
    {
        #region Events

        /// <summary>
        /// An analytics-active container changed.
        /// </summary>
        event EventHandler<CCConfigurationEventArgsBase> AnalyticsContainerUpdated;
        event EventHandler<ATEventArg<CCConfigurationContainerBase>> AnalyticsContainerAdded;
        event EventHandler<ATEventArg<CCConfigurationContainerBase>> AnalyticsContainerRemoved;
        event EventHandler<ATEventArg<CCConfigurationContainerBase>> AnalyticsContainerDisabled;

        /// <summary>
        /// A call-center-active container changed.
        /// </summary>
        event EventHandler<CCConfigurationEventArgs> CallCenterConfigurationUpdated;
        event EventHandler<ATEventArg<CCConfigurationContainer>> CallCenterConfigurationAdded;
        event EventHandler<ATEventArg<CCConfigurationContainer>> CallCenterConfigurationRemoved;

        /// <summary>
        /// Any container changed, whatever it is active for.
        /// </summary>
        event EventHandler<CCConfigurationEventArgs> AnyConfigurationUpdated;
        event EventHandler<ATEventArg<CCConfigurationContainer>> AnyConfigurationAdded;
        event EventHandler<ATEventArg<CCConfigurationContainer>> AnyConfigurationRemoved;

        /// <summary>
        /// A queue that uses the changed or removed sound, as it is afterwards.
        /// </summary>
        event EventHandler<ATEventArg<CCConfigurationQueue>> SoundUpdated;
        event EventHandler<ATEventArg<CCConfigurationQueue>> SoundRemoved;

        /// <summary>
        /// A queue that uses the changed or removed operation exclusion, as it is afterwards.
        /// </summary>
        event EventHandler<ATEventArg<CCConfigurationQueue>> ExclusionUpdated;
        event EventHandler<ATEventArg<CCConfigurationQueue>> ExclusionRemoved;

        event EventHandler<ATEventArg<List<CCConfigurationGlobalSetting>>> CallCenterGlobalSettingsUpdated;

        #endregion

        #region Enum texts

        ReadOnlyDictionary<ATCallCenterQueueStrategy, string> DistributionStrategyToString { get; }
        ReadOnlyDictionary<ATCallCenterDayOfWeek, string> DayOfWeekToString { get; }
        ReadOnlyDictionary<ATCallCenterPostProcessingTime, string> PostProcessingTimesToString { get; }
        ReadOnlyDictionary<ATCallCenterSoundUsage, string> SoundUsageToString { get; }
        ReadOnlyDictionary<CCConfigurationQueueJournalDetails, string> JournalDetailsToString { get; }

        #endregion

        #region Start-up

        /// <summary>
        /// Prepares the database and stores the default sounds. Must run before anything else.
        /// </summary>
        void Init();

        #endregion

        #region Containers

        bool ExistsContainer(Guid a_containerId);

        /// <summary>
        /// All containers with their users and queue summaries.
        /// </summary>
        List<CCConfigurationContainerBase> GetContainers();

        /// <summary>
        /// All containers with their full queues.
        /// </summary>
        List<CCConfigurationContainer> GetContainers2();

        CCConfigurationContainerBase GetContainer0(Guid a_containerId);

        CCConfigurationContainer GetContainer(Guid a_containerId);

        /// <summary>
        /// The names of all queues keyed by queue id (as text); with a_justActiveQueues only those
        /// of call-center-active containers.
        /// </summary>
        Dictionary<string, string> GetQueues(bool a_justActiveQueues = false);

        void AddOrUpdateContainer(CCConfigurationContainer a_configurationContainer);

        void RemoveContainer(Guid a_containerId);

        /// <summary>
        /// Removes a user that was deleted from the server from every container.
        /// </summary>
        void OnUserRemoved(Guid a_userId);

        #endregion

        #region Queue shortcuts

        void QueueAddAgent(Guid a_containerId, Guid a_queueId, CCConfigurationAgent a_agent);

        void QueueUpdateAgent(Guid a_containerID, Guid a_queueID, CCConfigurationAgent a_agent);

        void QueueRemoveAgent(Guid a_containerId, Guid a_queueId, Guid a_userId);

        void QueueChangeStrategy(Guid a_containerId, Guid a_queueId, ATCallCenterQueueStrategy a_strategy);

        void QueueChangeAddAgentsBehaviour(Guid a_containerId, Guid a_queueId, bool a_addAgentsAutomatically, int a_agentLevel, int a_agentPosition);

        /// <summary>
        /// A queue with the default settings and empty ids and names.
        /// </summary>
        CCConfigurationQueue GetQueueDefaultValues();

        #endregion

        #region Sounds

        /// <summary>
        /// The choices for one usage: "no sound" or "default" where they apply, then the stored
        /// sounds of that usage.
        /// </summary>
        List<CCConfigurationSoundBase> GetSounds(ATCallCenterSoundUsage a_enumSoundUsage);

        CCConfigurationSound GetSound(Guid a_soundId);

        void AddOrUpdateSound(CCConfigurationSound a_configurationSound);

        void RemoveSound(Guid a_soundId);

        Guid GetDefaultSoundID(ATCallCenterSoundLanguage a_soundLanguage, ATCallCenterSoundUsage a_soundUsage);

        #endregion

        #region Operation exclusions

        List<IATScheduledExclusion> GetOperationExclusions();

        IATScheduledExclusion GetOperationExclusion(Guid a_ID);

        void AddOrUpdateOperationExclusion(IATScheduledExclusion scheduledExclusion);

        void RemoveOperationExclusion(Guid a_ID);

        #endregion

        #region Global settings

        List<CCConfigurationGlobalSetting> GetTeamDeskGlobalSettings();

        void AddOrUpdateGlobalSettings(List<CCConfigurationGlobalSetting> a_configurationGlobalSettings);

        #endregion
    }
}
