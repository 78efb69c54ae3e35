using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Ardalis.GuardClauses;
using CALBEREL.Atlas.ScheduleCollection.Public;
using CALBEREL.Atlas.TeamDesk.ExtensionMethods;

namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// The full configuration of a queue: its settings, agents, sounds, forwardings and schedule.
    /// </summary>
    public class CCConfigurationQueue : CCConfigurationQueueBase
    {
        #region Fields

        private readonly List<CCConfigurationSoundBase> m_sounds = new List<CCConfigurationSoundBase>();
        private readonly List<CCConfigurationForwarding> m_forwardings = new List<CCConfigurationForwarding>();
        private string m_notificationRecipients = "";
        private string m_timeBaseScore = "";
        private string m_recordTemplate = "";
        private ATGuid m_cnoServiceGuid = ATGuid.EmptyGuid();
        private ConcurrentDictionary<string, string> m_extensions = new ConcurrentDictionary<string, string>();
        private IATScheduledWeekConfig m_scheduledWeek = ATScheduledWeekConfigFactory.GetAnInstance(null);

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a queue with the default settings. This constructor is also the public
        /// "default values" (CCConfigurationManager.GetQueueDefaultValues, which passes empty ids
        /// and names), so it checks nothing; CCConfigurationContainer.Validate checks a queue that
        /// is to be stored.
        /// </summary>
        /// <remarks>
        /// The defaults are those of a new queue row (Database.CCMDbQueue), so a queue created
        /// from them is stored as it is and compares as unchanged afterwards.
        /// </remarks>
        /// <param name="a_id">The queue's id.</param>
        /// <param name="a_name">The queue's name.</param>
        /// <param name="a_description">The queue's description.</param>
        /// <param name="a_containerId">The id of the queue's container.</param>
        /// <param name="a_containerName">The name of the queue's container.</param>
        public CCConfigurationQueue(Guid a_id, string a_name, string a_description, Guid a_containerId, string a_containerName)
            : base(a_id, a_name, a_description, a_containerId, a_containerName, ATCallCenterQueueStrategy.Random)
        {
            AnnouncementFrequency = 90;
            MaxWaitTimeNoAgentTimeReached = 5;
            TierRulesApply = false;
            TierRuleWaitSeconds = 300;
            TierRuleWaitMultiplyLevel = true;
            TierRuleNoAgentNoWait = false;
            DiscardAbandonedAfter = 60;
            AbandonedResumeAllowed = false;
            ForwardingOutsideBusinessActive = false;
            ForwardingInsideBusinessActive = false;
            ContainerUserAsAgent = true;
            PostProcessingTime = ATCallCenterPostProcessingTime.None;
            TimeBaseScore = "system";
            KPIAvailableAgent = 1;
            KPIQueueCaller = 3;
            KPILongestWaitingCaller = 120;
            MaxWaitTimeNoAgent = 300;
            MaxWaitTime = 300;
            // A CircularRingingAllInLevel queue is kept at 0 whatever is sent.
            MaxMissedCalls = 0;
            AgentCallTimeout = 30;
            AgentBusy = 60;
            AgentNoAnswer = 3;
            // Like the row's default, this follows MaxWaitTime (set above).
            AgentRejectTheCall = MaxWaitTime;
            JournalDetails = CCConfigurationQueueJournalDetails.AnsweredCallForAnsweringAgent;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Who is told about the queue's state. Never null, like the stored value it is compared
        /// with.
        /// </summary>
        public string NotificationRecipients
        {
            get => m_notificationRecipients;
            set => m_notificationRecipients = value ?? "";
        }

        public ATCallCenterPostProcessingTime PostProcessingTime { get; set; }

        /// <summary>
        /// Whether every container user who can be an agent is an agent of the queue. If not, the
        /// queue's own <see cref="CCConfigurationQueueBase.Agents"/> are used.
        /// </summary>
        public bool ContainerUserAsAgent { get; set; }

        /// <summary>
        /// The CNO service of the queue. Never null: the database layer reads its Guid
        /// unchecked, so null becomes <see cref="ATGuid.EmptyGuid"/>.
        /// </summary>
        public ATGuid CnoServiceGuid
        {
            get => m_cnoServiceGuid;
            set => m_cnoServiceGuid = value ?? ATGuid.EmptyGuid();
        }

        public int AnnouncementFrequency { get; set; }

        public int MaxWaitTime { get; set; }

        public int TierRuleWaitSeconds { get; set; }

        public int DiscardAbandonedAfter { get; set; }

        /// <summary>
        /// Never null, like the stored value it is compared with.
        /// </summary>
        public string TimeBaseScore
        {
            get => m_timeBaseScore;
            set => m_timeBaseScore = value ?? "";
        }

        /// <summary>
        /// Never null, like the stored value it is compared with.
        /// </summary>
        public string RecordTemplate
        {
            get => m_recordTemplate;
            set => m_recordTemplate = value ?? "";
        }

        public bool TierRulesApply { get; set; }

        public bool TierRuleWaitMultiplyLevel { get; set; }

        public bool TierRuleNoAgentNoWait { get; set; }

        public bool AbandonedResumeAllowed { get; set; }

        public bool ForwardingOutsideBusinessActive { get; set; }

        public bool ForwardingInsideBusinessActive { get; set; }

        public int KPIQueueCaller { get; set; }

        public int KPILongestWaitingCaller { get; set; }

        public int KPIAvailableAgent { get; set; }

        public int MaxWaitTimeNoAgent { get; set; }

        public int MaxWaitTimeNoAgentTimeReached { get; set; }

        /// <summary>
        /// How many calls an agent may miss. Stored as 0 whenever the strategy is
        /// <see cref="ATCallCenterQueueStrategy.CircularRingingAllInLevel"/>.
        /// </summary>
        public int MaxMissedCalls { get; set; }

        public int AgentCallTimeout { get; set; }

        public int AgentBusy { get; set; }

        public int AgentNoAnswer { get; set; }

        public int AgentRejectTheCall { get; set; }

        public CCConfigurationQueueJournalDetails JournalDetails { get; set; }

        /// <summary>
        /// Additional key/value settings of the queue. Never null: the manager reads IsEmpty
        /// without a check, and the mapper leaves it untouched when the stored text is blank.
        /// </summary>
        public ConcurrentDictionary<string, string> Extensions
        {
            get => m_extensions;
            set => m_extensions = value ?? new ConcurrentDictionary<string, string>();
        }

        /// <summary>
        /// The operation times, their time zone and the linked exclusions. Never null: the
        /// manager walks it without a check, so null is refused.
        /// </summary>
        /// <exception cref="ArgumentNullException">The value is null.</exception>
        public IATScheduledWeekConfig ScheduledWeek
        {
            get => m_scheduledWeek;
            set
            {
                Guard.Against.NullObjectWithArgumentNullException(value, nameof(ScheduledWeek));
                m_scheduledWeek = value;
            }
        }

        /// <summary>
        /// The sound of each exclusion of <see cref="ScheduledWeek"/>, keyed by exclusion id. Every
        /// exclusion needs an entry; the exclusions themselves are shared by all queues, their
        /// sound is not.
        /// </summary>
        public ConcurrentDictionary<Guid, Guid> ScheduledExclusionsSoundMap { get; } = new ConcurrentDictionary<Guid, Guid>();

        /// <summary>
        /// The queue's sounds. An entry with <see cref="Guid.Empty"/> stands for the default sound
        /// of its usage.
        /// </summary>
        public IEnumerable<CCConfigurationSoundBase> Sounds => m_sounds.AsReadOnly();

        /// <summary>
        /// The queue's forwardings, in the order they were added.
        /// </summary>
        public IEnumerable<CCConfigurationForwarding> Forwardings => m_forwardings.AsReadOnly();

        #endregion

        #region Methods

        /// <exception cref="ArgumentNullException">a_sound is null.</exception>
        public void AddSound(CCConfigurationSoundBase a_sound)
        {
            Guard.Against.NullObjectWithArgumentNullException(a_sound, nameof(a_sound));

            m_sounds.Add(a_sound);
        }

        /// <exception cref="ArgumentNullException">a_forwarding is null.</exception>
        public void AddForwarding(CCConfigurationForwarding a_forwarding)
        {
            Guard.Against.NullObjectWithArgumentNullException(a_forwarding, nameof(a_forwarding));

            m_forwardings.Add(a_forwarding);
        }

        #endregion
    }
}
