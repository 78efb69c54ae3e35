using System;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.TeamDesk.Database
{
    /// <summary>
    /// Ein Datensatz der alten CCMSrv.DB_Queues-Tabelle.
    /// </summary>
    [Serializable]
    internal class CCMDbQueue
    {
        private readonly Dictionary<Guid, CCMDbOperationTime> m_operationTimes = new Dictionary<Guid, CCMDbOperationTime>();
        private readonly Dictionary<Guid, CCMDbOperationExclusion> m_operationExclusions = new Dictionary<Guid, CCMDbOperationExclusion>();
        private readonly Dictionary<Guid, CCMDbQueueForwarding> m_forwardings = new Dictionary<Guid, CCMDbQueueForwarding>();

        /// <summary>
        /// Die eindeutige ID der Queue.
        /// </summary>
        public Guid ID { get; private set; }

        /// <summary>
        /// Die ID des Containers auf welchem sich die Queue befindet.
        /// </summary>
        public Guid ContainerID { get; private set; }

        /// <summary>
        /// Die Beschreibung der Queue.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Die Verteilstrategie der Queue.
        /// </summary>
        public Strategy Strategy { get; set; }

        /// <summary>
        /// Die Häufigkeit der Ansagen.
        /// </summary>
        public int AnnouncementFrequency { get; set; }

        /// <summary>
        /// Wert für das Erreichen der maximalen Wartezeit ohne Agent.
        /// </summary>
        public int MaxWaitTimeNoAgentTimeReached { get; set; }

        /// <summary>
        /// Gibt an, ob die Tier-Regeln angewendet werden.
        /// </summary>
        public bool TierRulesApply { get; set; }

        /// <summary>
        /// Wartezeit der Tier-Regeln in Sekunden.
        /// </summary>
        public int TierRuleWaitSeconds { get; set; }

        /// <summary>
        /// Gibt an, ob die Wartezeit der Tier-Regeln mit dem Level multipliziert wird.
        /// </summary>
        public bool TierRuleWaitMultiplyLevel { get; set; }

        /// <summary>
        /// Gibt an, ob ohne Agent nicht gewartet wird.
        /// </summary>
        public bool TierRuleNoAgentNoWait { get; set; }

        /// <summary>
        /// Zeit, nach der abgebrochene Anrufe verworfen werden.
        /// </summary>
        public int DiscardAbandonedAfter { get; set; }

        /// <summary>
        /// Gibt an, ob abgebrochene Anrufe wieder aufgenommen werden dürfen.
        /// </summary>
        public bool AbandonedResumeAllowed { get; set; }

        /// <summary>
        /// Weiterleitung ausserhalb der Geschäftszeiten aktiv.
        /// </summary>
        public bool ForwardingOutsideBusinessActive { get; set; }

        /// <summary>
        /// Weiterleitung innerhalb der Geschäftszeiten aktiv.
        /// </summary>
        public bool ForwardingInsideBusinessActive { get; set; }

        /// <summary>
        /// Gibt an, ob die Benutzer des Containers als Agenten verwendet werden.
        /// </summary>
        public bool ContainerUserAsAgent { get; set; }

        /// <summary>
        /// Die Nachbearbeitungszeit.
        /// </summary>
        public PostProcessingTime PostProcessingTime { get; set; }

        /// <summary>
        /// Die Guid des CNO-Dienstes.
        /// </summary>
        public ATGuid CnoServiceGuid { get; set; }

        /// <summary>
        /// KPI: verfügbare Agenten.
        /// </summary>
        public int KPIAvailableAgent { get; set; }

        /// <summary>
        /// KPI: Anrufer in der Queue.
        /// </summary>
        public int KPIQueueCaller { get; set; }

        /// <summary>
        /// KPI: am längsten wartender Anrufer.
        /// </summary>
        public int KPILongestWaitingCaller { get; set; }

        /// <summary>
        /// Die maximale Wartezeit.
        /// </summary>
        public int MaxWaitTime { get; set; }

        /// <summary>
        /// Die maximale Wartezeit ohne Agent.
        /// </summary>
        public int MaxWaitTimeNoAgent { get; set; }

        /// <summary>
        /// Die maximale Anzahl verpasster Anrufe.
        /// </summary>
        public int MaxMissedCalls { get; set; }

        /// <summary>
        /// Timeout für den Anruf beim Agenten.
        /// </summary>
        public int AgentCallTimeout { get; set; }

        /// <summary>
        /// Wert für einen besetzten Agenten.
        /// </summary>
        public int AgentBusy { get; set; }

        /// <summary>
        /// Wert für einen nicht antwortenden Agenten.
        /// </summary>
        public int AgentNoAnswer { get; set; }

        /// <summary>
        /// Wert für einen Agenten, der den Anruf ablehnt.
        /// </summary>
        public int AgentRejectTheCall { get; set; }

        /// <summary>
        /// Die Details des Journals.
        /// </summary>
        public JournalDetails JournalDetails { get; set; }

        private string m_name;
        /// <summary>
        /// Der eindeutige Name der Warteschlange.
        /// </summary>
        /// <exception cref="ArgumentNullException">Es wurde <see langword="null"/>, Leerstring oder nur
        /// Whitespaces übergen.</exception>
        public string Name
        {
            get { return m_name; }
            set
            {
                // Blank text is rejected just like null, and a value made only of spaces throws as
                // well. The exception type is ArgumentNullException in every case.
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new ArgumentNullException("Name");
                }
                m_name = value;
            }
        }

        private string m_recordTemplate = "";
        /// <summary>
        /// Vorlage für die durchschnittlich zu erwartende Gesprächmitsschreibungsdauer oder
        /// Leerstring bzw. <see langword="null"/> wenn die Aufzeichnung für den Anruf nicht verwendet wird.
        /// Die Zeitangabe erfolgt in Sekunden.
        /// </summary>
        public string RecordTemplate
        {
            get { return m_recordTemplate; }
            set
            {
                // Null is stored as an empty string, so readers never get null back. The same rule
                // holds for the other text properties.
                m_recordTemplate = value ?? "";
            }
        }

        private string m_timeBaseScore = "";
        /// <summary>
        /// Intervall in dem die Score der Agenten überarbeitet wird oder Leerstring bzw. <see langword="null"/>
        /// wenn der allgemeine Wert verwendet wird.
        /// </summary>
        public string TimeBaseScore
        {
            get { return m_timeBaseScore; }
            set
            {
                m_timeBaseScore = value ?? "";
            }
        }

        private string m_notificationRecipients = "";
        /// <summary>
        /// Empfänger die über die Benachrichtungsdienste (Dynamische und statische Bekanndmachungen)
        /// der Warteschlange informiert werden sollen.
        /// </summary>
        public string NotificationRecipients
        {
            get { return m_notificationRecipients; }
            set
            {
                m_notificationRecipients = value ?? "";
            }
        }

        private string m_extensions = "";

        /// <summary>
        /// Beliebige zusätzliche Parameter mit key:value|key:value aufgebaut.
        /// </summary>
        public string Extensions
        {
            get { return m_extensions; }
            set
            {
                m_extensions = value ?? "";
            }
        }

        /// <summary>
        /// Alle Agenten dieser Queue.
        /// </summary>
        public List<CCMDbQueueAgent> Agents { get; } = new List<CCMDbQueueAgent>();

        /// <summary>
        /// Alle Sounds, welche der Queue mit einem bestimmten Zweck zugewiesen sind.
        /// </summary>
        public List<CCMDbQueueSound> Sounds { get; } = new List<CCMDbQueueSound>();
        /// <summary>
        /// Alle Öffnungzeiten der Queue.
        /// </summary>
        public List<CCMDbOperationTime> OperationTimes
        {
            // Each call builds a new list from the dictionary. Adding to or removing from the
            // returned list does not change the queue.
            get { return m_operationTimes.Values.ToList(); }
        }

        /// <summary>
        /// Alle Ausnahmen der Öffnungzeiten.
        /// </summary>
        public List<CCMDbOperationExclusion> OperationExclusions
        {
            get { return m_operationExclusions.Values.ToList(); }
        }

        /// <summary>
        /// Alle Forwarding-Einträge der Queue.
        /// </summary>
        public List<CCMDbQueueForwarding> Forwardings
        {
            get { return m_forwardings.Values.ToList(); }
        }

        /// <summary>
        /// Initialisiert ein neues Objekt.
        /// </summary>
        /// <param name="a_name">Der eindeutige Name der Warteschlange.</param>
        /// <param name="a_ID">Die eindeutige ID der Queue.</param>
        /// <param name="a_containerID">Die ID des Containers auf welchem sich die Queue befindet.</param>
        /// <exception cref="ArgumentNullException">a_name enthält nur Whitespaces, Leerstring oder ist <see langword="null"/> bzw.
        /// a_ID hat den Wert <see cref="Guid.Empty"/> bzw. a_containerID enthält <see cref="Guid.Empty"/>.</exception>
        public CCMDbQueue(string a_name, Guid a_ID, Guid a_containerID)
        {
            if (string.IsNullOrWhiteSpace(a_name))
            {
                throw new ArgumentNullException("a_name");
            }
            if (a_ID.Equals(Guid.Empty))
            {
                throw new ArgumentNullException("a_ID");
            }
            if (a_containerID.Equals(Guid.Empty))
            {
                throw new ArgumentNullException("a_containerID");
            }

            // Default-Werte
            ID = a_ID;
            ContainerID = a_containerID;
            Description = "";
            Strategy = Strategy.Random;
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
            PostProcessingTime = PostProcessingTime.None;
            CnoServiceGuid = ATGuid.EmptyGuid();
            Name = a_name;
            RecordTemplate = "";
            TimeBaseScore = "system";
            NotificationRecipients = "";
            Extensions = "";
            KPIAvailableAgent = 1;
            KPIQueueCaller = 3;
            KPILongestWaitingCaller = 120;
            MaxWaitTimeNoAgent = 300;
            MaxWaitTime = 300;
            MaxMissedCalls = 0;
            AgentCallTimeout = 30;
            AgentBusy = 60;
            AgentNoAnswer = 3;
            // This copies the value set two lines above, so it starts at 300. Changing the
            // MaxWaitTime default also changes this default.
            AgentRejectTheCall = MaxWaitTime;
            JournalDetails = JournalDetails.AnsweredCallForAnsweringAgent;
        }

        /// <summary>
        /// Initialisiert ein neues Objekt.
        /// </summary>
        /// <param name="a_src">Der Entity Framework Record der Queue oder
        /// <see langword="null"/> um einen neuen Datensatz zu erstellen.</param>
        /// <exception cref="ArgumentNullException">a_src ist <see langword="null"/>.</exception>
        internal CCMDbQueue(EfDataModel.EfCallCenterQueue a_src)
        {
            // The Entity Framework record is mandatory here even though the parameter text
            // mentions null; a new queue is built with the other constructor instead.
            if (a_src == null)
            {
                throw new ArgumentNullException("a_src");
            }

            // In der Extension stehen einige Parameter, welche in der V9.0 des EfCallCenterQueue
            // enthalten sind. Diese Parameter müssen entnommen werden.

            string extensions = a_src.Extensions;

            ATGuid atGuidCno;
            string rawKPIAvailableAgent;
            string rawKPIQueueCaller;
            string rawKPILongestWaitingCaller;
            string rawAgentCallTimeout;
            string rawAgentBusy;
            string rawAgentNoAnswer;
            string rawAgentRejectTheCall;
            string rawJournalDetails;

            // The service GUID is converted through its text form. If parsing fails, atGuidCno
            // keeps whatever TryParse leaves in it, and no exception is raised.
            ATGuid.TryParse(a_src.CnoServiceGuid.ToString(), out atGuidCno);

            ID = a_src.QueueId;
            ContainerID = a_src.ContainerId;
            Description = a_src.Description;
            Strategy = (Strategy)a_src.Strategy;
            AnnouncementFrequency = a_src.AnnouncementFrequency;
            MaxWaitTimeNoAgentTimeReached = a_src.MaxWaitTimeNoAgentTimeReached;
            TierRulesApply = a_src.TierRulesApply;
            TierRuleWaitSeconds = a_src.TierRuleWaitSeconds;
            TierRuleWaitMultiplyLevel = a_src.TierRuleWaitMultiplyLevel;
            TierRuleNoAgentNoWait = a_src.TierRuleNoAgentNoWait;
            DiscardAbandonedAfter = a_src.DiscardAbandonedAfter;
            AbandonedResumeAllowed = a_src.AbandonedResumeAllowed;
            ForwardingOutsideBusinessActive = a_src.ForwardingOutsideBusinessActive;
            ForwardingInsideBusinessActive = a_src.ForwardingInsideBusinessActive;
            ContainerUserAsAgent = a_src.ContainerUserAsAgent;
            PostProcessingTime = (PostProcessingTime)a_src.PostProcessingTime;
            CnoServiceGuid = atGuidCno;
            Name = a_src.Name;
            RecordTemplate = a_src.RecordTemplate;
            TimeBaseScore = a_src.TimeBaseScore;
            NotificationRecipients = a_src.NotificationRecipients;
            // KPI and agent values have no column in the record. These lines seed the defaults,
            // and the extension text below may override them. The defaults match the other
            // constructor, for example 1, 3 and 120 for the KPIs.
            KPIAvailableAgent = 1;
            KPIQueueCaller = 3;
            KPILongestWaitingCaller = 120;
            MaxWaitTimeNoAgent = a_src.MaxWaitTimeNoAgent;
            MaxWaitTime = a_src.MaxWaitTime;
            MaxMissedCalls = a_src.MaxMissedCalls;
            AgentCallTimeout = 30;
            AgentBusy = 60;
            AgentNoAnswer = 3;
            // This is the literal 300. The other constructor copies MaxWaitTime instead, which is
            // also 300 at that point, so both start from the same number.
            AgentRejectTheCall = 300;
            JournalDetails = JournalDetails.AnsweredCallForAnsweringAgent;

            // Extensions auswerten und Wert extrahieren
            if (CCMDbAccessBase.RemoveExtension("KPIAvailableAgent", out rawKPIAvailableAgent, ref extensions))
            {
                int value;
                if (int.TryParse(rawKPIAvailableAgent, out value))
                {
                    KPIAvailableAgent = value;
                }
            }

            if (CCMDbAccessBase.RemoveExtension("KPIQueueCaller", out rawKPIQueueCaller, ref extensions))
            {
                int value;
                if (int.TryParse(rawKPIQueueCaller, out value))
                {
                    KPIQueueCaller = value;
                }
            }

            if (CCMDbAccessBase.RemoveExtension("KPILongestWaitingCaller", out rawKPILongestWaitingCaller, ref extensions))
            {
                int value;
                if (int.TryParse(rawKPILongestWaitingCaller, out value))
                {
                    KPILongestWaitingCaller = value;
                }
            }

            // These three values have real columns, already read above. Any copies left in the
            // extension text are dropped unread, so an old text value can never override the
            // column.
            string dummyValue;

            CCMDbAccessBase.RemoveExtension("MaxWaitTimeNoAgent", out dummyValue, ref extensions);
            CCMDbAccessBase.RemoveExtension("MaxWaitTime", out dummyValue, ref extensions);
            CCMDbAccessBase.RemoveExtension("MaxMissedCalls", out dummyValue, ref extensions);

            if (CCMDbAccessBase.RemoveExtension("AgentCallTimeout", out rawAgentCallTimeout, ref extensions))
            {
                int value;
                if (int.TryParse(rawAgentCallTimeout, out value))
                {
                    AgentCallTimeout = value;
                }
            }

            if (CCMDbAccessBase.RemoveExtension("AgentBusy", out rawAgentBusy, ref extensions))
            {
                int value;
                if (int.TryParse(rawAgentBusy, out value))
                {
                    AgentBusy = value;
                }
            }

            if (CCMDbAccessBase.RemoveExtension("AgentNoAnswer", out rawAgentNoAnswer, ref extensions))
            {
                int value;
                if (int.TryParse(rawAgentNoAnswer, out value))
                {
                    AgentNoAnswer = value;
                }
            }

            if (CCMDbAccessBase.RemoveExtension("AgentRejectTheCall", out rawAgentRejectTheCall, ref extensions))
            {
                int value;
                if (int.TryParse(rawAgentRejectTheCall, out value))
                {
                    AgentRejectTheCall = value;
                }
            }

            // The stored number is cast to the enum without a range check, so an undefined number
            // is kept as it is.
            if (CCMDbAccessBase.RemoveExtension("JournalDetails", out rawJournalDetails, ref extensions))
            {
                int value;
                if (int.TryParse(rawJournalDetails, out value))
                {
                    JournalDetails = (JournalDetails)value;
                }
            }

            // Extensions Wert speichern
            Extensions = extensions;

            // Sounds
            if (a_src.Sounds != null)
            {
                AddSounds(a_src.Sounds);
            }

            // Öffnungzeiten
            if (a_src.OperationTimes != null)
            {
                AddTimes(a_src.OperationTimes);
            }

            // Öffnungzeiten-Ausnahmen
            if (a_src.OperationExclusions != null)
            {
                AddExclusions(a_src.OperationExclusions);
            }

            // Agents
            if (a_src.Agents != null)
            {
                AddAgents(a_src.Agents);
            }

            // Weiterleitungen
            if (a_src.Forwardings != null)
            {
                AddForwardings(a_src.Forwardings);
            }
        }

        /// <summary>
        /// Erstellt einen neuen Datensatz für Entity-Framework.
        /// </summary>
        /// <returns>Die Instanz des Datensatzes.</returns>
        public EfDataModel.EfCallCenterQueue Convert()
        {
            // The record is a full copy, so it also carries QueueId, which Refresh leaves out when
            // called without a_fullCopy.
            var queue = new EfDataModel.EfCallCenterQueue();
            Refresh(queue, true);
            return queue;
        }

        /// <summary>
        /// Alle Parameter aus der Datenbank neu laden.
        /// </summary>
        public void ReloadFromDB()
        {
            // An unknown ID is reported as ArgumentOutOfRangeException rather than by returning
            // quietly.
            var src = CCMDbAccess.Instance.GetQueue(ID, true);
            if (src == null)
            {
                throw new ArgumentOutOfRangeException("ID");
            }

            // In der Extension stehen einige Parameter, welche in der V9.0 des EfCallCenterQueue
            // enthalten sind. Diese Parameter müssen entnommen werden.
            Description = src.Description;
            Strategy = src.Strategy;
            AnnouncementFrequency = src.AnnouncementFrequency;
            MaxWaitTime = src.MaxWaitTime;
            MaxWaitTimeNoAgent = src.MaxWaitTimeNoAgent;
            MaxMissedCalls = src.MaxMissedCalls;
            MaxWaitTimeNoAgentTimeReached = src.MaxWaitTimeNoAgentTimeReached;
            TierRulesApply = src.TierRulesApply;
            TierRuleWaitSeconds = src.TierRuleWaitSeconds;
            TierRuleWaitMultiplyLevel = src.TierRuleWaitMultiplyLevel;
            TierRuleNoAgentNoWait = src.TierRuleNoAgentNoWait;
            DiscardAbandonedAfter = src.DiscardAbandonedAfter;
            AbandonedResumeAllowed = src.AbandonedResumeAllowed;
            ForwardingOutsideBusinessActive = src.ForwardingOutsideBusinessActive;
            ForwardingInsideBusinessActive = src.ForwardingInsideBusinessActive;
            ContainerUserAsAgent = src.ContainerUserAsAgent;
            PostProcessingTime = src.PostProcessingTime;
            CnoServiceGuid = src.CnoServiceGuid;
            Name = src.Name;
            RecordTemplate = src.RecordTemplate;
            TimeBaseScore = src.TimeBaseScore;
            NotificationRecipients = src.NotificationRecipients;
            // The KPI and agent values are taken from the freshly loaded object. The extension
            // parsing below runs on src.Extensions, which has already had these keys removed when
            // src was built, so in that case the copied values stay.
            KPIAvailableAgent = src.KPIAvailableAgent;
            KPIQueueCaller = src.KPIQueueCaller;
            KPILongestWaitingCaller = src.KPILongestWaitingCaller;
            AgentCallTimeout = src.AgentCallTimeout;
            AgentBusy = src.AgentBusy;
            AgentNoAnswer = src.AgentNoAnswer;
            AgentRejectTheCall = src.AgentRejectTheCall;
            JournalDetails = src.JournalDetails;

            // Extensions auswerten und Wert extrahieren
            string extensions = src.Extensions;

            string rawKPIAvailableAgent;
            string rawKPIQueueCaller;
            string rawKPILongestWaitingCaller;
            string rawAgentCallTimeout;
            string rawAgentBusy;
            string rawAgentNoAnswer;
            string rawAgentRejectTheCall;
            string rawJournalDetails;

            if (CCMDbAccessBase.RemoveExtension("KPIAvailableAgent", out rawKPIAvailableAgent, ref extensions))
            {
                int value;
                if (int.TryParse(rawKPIAvailableAgent, out value))
                {
                    KPIAvailableAgent = value;
                }
            }

            if (CCMDbAccessBase.RemoveExtension("KPIQueueCaller", out rawKPIQueueCaller, ref extensions))
            {
                int value;
                if (int.TryParse(rawKPIQueueCaller, out value))
                {
                    KPIQueueCaller = value;
                }
            }

            if (CCMDbAccessBase.RemoveExtension("KPILongestWaitingCaller", out rawKPILongestWaitingCaller, ref extensions))
            {
                int value;
                if (int.TryParse(rawKPILongestWaitingCaller, out value))
                {
                    KPILongestWaitingCaller = value;
                }
            }

            string dummyValue;

            CCMDbAccessBase.RemoveExtension("MaxWaitTimeNoAgent", out dummyValue, ref extensions);
            CCMDbAccessBase.RemoveExtension("MaxWaitTime", out dummyValue, ref extensions);
            CCMDbAccessBase.RemoveExtension("MaxMissedCalls", out dummyValue, ref extensions);

            if (CCMDbAccessBase.RemoveExtension("AgentCallTimeout", out rawAgentCallTimeout, ref extensions))
            {
                int value;
                if (int.TryParse(rawAgentCallTimeout, out value))
                {
                    AgentCallTimeout = value;
                }
            }

            if (CCMDbAccessBase.RemoveExtension("AgentBusy", out rawAgentBusy, ref extensions))
            {
                int value;
                if (int.TryParse(rawAgentBusy, out value))
                {
                    AgentBusy = value;
                }
            }

            if (CCMDbAccessBase.RemoveExtension("AgentNoAnswer", out rawAgentNoAnswer, ref extensions))
            {
                int value;
                if (int.TryParse(rawAgentNoAnswer, out value))
                {
                    AgentNoAnswer = value;
                }
            }

            if (CCMDbAccessBase.RemoveExtension("AgentRejectTheCall", out rawAgentRejectTheCall, ref extensions))
            {
                int value;
                if (int.TryParse(rawAgentRejectTheCall, out value))
                {
                    AgentRejectTheCall = value;
                }
            }

            if (CCMDbAccessBase.RemoveExtension("JournalDetails", out rawJournalDetails, ref extensions))
            {
                int value;
                if (int.TryParse(rawJournalDetails, out value))
                {
                    JournalDetails = (JournalDetails)value;
                }
            }

            // Extensions Wert speichern
            Extensions = extensions;

            // Listen leeren und neu aufsetzen
            Agents.Clear();
            src.Agents.ForEach(q => Agents.Add(q));

            Sounds.Clear();
            src.Sounds.ForEach(s => Sounds.Add(s));

            // The dictionaries are cleared first, so Add cannot meet a key left from the previous
            // state. src was filled through the duplicate-checked Add methods, so its keys are
            // unique.
            m_operationTimes.Clear();
            src.m_operationTimes.ForEach(u => m_operationTimes.Add(u.Key, u.Value));

            m_operationExclusions.Clear();
            src.m_operationExclusions.ForEach(u => m_operationExclusions.Add(u.Key, u.Value));

            m_forwardings.Clear();
            src.m_forwardings.ForEach(u => m_forwardings.Add(u.Key, u.Value));
        }

        /// <summary>
        /// Einen Entity Framework Record aktualisieren.
        /// </summary>
        /// <param name="a_target">Der Ziel-Datensatz.</param>
        /// <param name="a_fullCopy">Alle Felder aktualisieren.</param>
        /// <exception cref="ArgumentNullException">a_target ist <see langword="null"/>.</exception>
        public void Refresh(EfDataModel.EfCallCenterQueue a_target, bool a_fullCopy = false)
        {
            if (a_target == null)
            {
                throw new ArgumentNullException("a_target");
            }

            // QueueId is written only for a full copy. On an update, the tracked record keeps its
            // existing key.
            if (a_fullCopy)
            {
                // Queue ID
                a_target.QueueId = ID;
            }

            a_target.ContainerId = ContainerID;
            a_target.Name = Name;
            a_target.Description = Description;
            a_target.Strategy = (int)Strategy;
            a_target.AnnouncementFrequency = AnnouncementFrequency;
            a_target.RecordTemplate = RecordTemplate;
            a_target.TimeBaseScore = TimeBaseScore;
            a_target.MaxWaitTimeNoAgentTimeReached = MaxWaitTimeNoAgentTimeReached;
            a_target.TierRulesApply = TierRulesApply;
            a_target.TierRuleWaitSeconds = TierRuleWaitSeconds;
            a_target.TierRuleWaitMultiplyLevel = TierRuleWaitMultiplyLevel;
            a_target.TierRuleNoAgentNoWait = TierRuleNoAgentNoWait;
            a_target.DiscardAbandonedAfter = DiscardAbandonedAfter;
            a_target.AbandonedResumeAllowed = AbandonedResumeAllowed;
            a_target.ForwardingOutsideBusinessActive = ForwardingOutsideBusinessActive;
            a_target.ForwardingInsideBusinessActive = ForwardingInsideBusinessActive;
            a_target.NotificationRecipients = NotificationRecipients;
            a_target.ContainerUserAsAgent = ContainerUserAsAgent;
            a_target.PostProcessingTime = (int)PostProcessingTime;
            a_target.CnoServiceGuid = CnoServiceGuid.Guid;

            // Extensions erstellen und setzen
            string extensions = Extensions;

            // The known values are merged into the text as decimal strings. For example,
            // KPIQueueCaller = 3 gives the key KPIQueueCaller with the value "3".
            CCMDbAccessBase.AddOrUpdateExtension("KPIAvailableAgent", KPIAvailableAgent.ToString(), ref extensions);
            CCMDbAccessBase.AddOrUpdateExtension("KPIQueueCaller", KPIQueueCaller.ToString(), ref extensions);
            CCMDbAccessBase.AddOrUpdateExtension("KPILongestWaitingCaller", KPILongestWaitingCaller.ToString(), ref extensions);

            string dummyValue;

            // Any legacy copies of the three column-backed values are removed before writing. This
            // leaves the columns set below as their only stored form.
            CCMDbAccessBase.RemoveExtension("MaxWaitTimeNoAgent", out dummyValue, ref extensions);
            CCMDbAccessBase.RemoveExtension("MaxWaitTime", out dummyValue, ref extensions);
            CCMDbAccessBase.RemoveExtension("MaxMissedCalls", out dummyValue, ref extensions);

            a_target.MaxWaitTime = MaxWaitTime;
            a_target.MaxWaitTimeNoAgent = MaxWaitTimeNoAgent;
            a_target.MaxMissedCalls = MaxMissedCalls;

            CCMDbAccessBase.AddOrUpdateExtension("AgentCallTimeout", AgentCallTimeout.ToString(), ref extensions);
            CCMDbAccessBase.AddOrUpdateExtension("AgentBusy", AgentBusy.ToString(), ref extensions);
            CCMDbAccessBase.AddOrUpdateExtension("AgentNoAnswer", AgentNoAnswer.ToString(), ref extensions);
            CCMDbAccessBase.AddOrUpdateExtension("AgentRejectTheCall", AgentRejectTheCall.ToString(), ref extensions);
            // The enum is stored as its int value, matching the int parse when the queue is read
            // back.
            CCMDbAccessBase.AddOrUpdateExtension("JournalDetails", ((int)JournalDetails).ToString(), ref extensions);

            // Agents, sounds, operation times, exclusions and forwardings are not written here;
            // only the queue's own fields and the extension text are.
            a_target.Extensions = extensions;
        }

        /// <summary>
        /// Fügt der Queue eine Öffnungzeit-Eintrag hinzu.
        /// </summary>
        /// <param name="a_time">Der hinzuzufügende Öffnungszeit-Eintrag.</param>
        /// <exception cref="ArgumentNullException">a_time ist <see langword="null"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Ein Eintrag mit der in a_time angegebenen
        /// OperationTimesId ist bereits vorhanden.</exception>
        private void AddTime(EfDataModel.EfCallCenterOperationTimes a_time)
        {
            if (a_time == null)
            {
                throw new ArgumentNullException("a_time");
            }

            // The OperationTimesId is the dictionary key. A second entry with the same ID throws
            // instead of replacing the first.
            if (m_operationTimes.ContainsKey(a_time.OperationTimesId))
            {
                throw new ArgumentOutOfRangeException("OperationTimesId");
            }

            var dbRecord = new CCMDbOperationTime(a_time);
            m_operationTimes.Add(a_time.OperationTimesId, dbRecord);
        }

        /// <summary>
        /// Fügt der Queue alle Öffnungzeit-Einträge hinzu.
        /// </summary>
        /// <param name="a_times">Die hinzuzufügende Liste der Öffnungszeit-Einträge.</param>
        /// <exception cref="ArgumentNullException">a_times ist <see langword="null"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Ein Eintrag mit der in einem Eintrag der Liste angegebenen
        /// OperationTimesId ist bereits vorhanden.</exception>
        private void AddTimes(List<EfDataModel.EfCallCenterOperationTimes> a_times)
        {
            if (a_times == null)
            {
                throw new ArgumentNullException("a_times");
            }

            // Entries are added one by one. If a duplicate throws partway through, the entries
            // before it stay in the dictionary.
            foreach (var time in a_times)
            {
                AddTime(time);
            }
        }

        /// <summary>
        /// Fügt der Queue eine Ausnahmen der Öffnungzeiten hinzu.
        /// </summary>
        /// <param name="a_exclusion">Die hinzuzufügende Ausnahmen der Öffnungzeiten.</param>
        /// <exception cref="ArgumentNullException">a_exclusion ist <see langword="null"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Ein Eintrag mit der in a_exclusion angegebenen
        /// OperationExclusionID ist bereits vorhanden.</exception>
        private void AddExclusion(EfDataModel.EfCallCenterOperationExclusions a_exclusion)
        {
            if (a_exclusion == null)
            {
                throw new ArgumentNullException("a_exclusion");
            }

            // The OperationExclusionID is the dictionary key, so duplicates are rejected rather
            // than overwritten.
            if (m_operationExclusions.ContainsKey(a_exclusion.OperationExclusionID))
            {
                throw new ArgumentOutOfRangeException("OperationExclusionID");
            }

            var dbRecord = new CCMDbOperationExclusion(a_exclusion);
            m_operationExclusions.Add(a_exclusion.OperationExclusionID, dbRecord);
        }

        /// <summary>
        /// Fügt der Queue alle Ausnahmen der Öffnungzeiten hinzu.
        /// </summary>
        /// <param name="a_exclusions">Die hinzuzufügende Ausnahmen der Öffnungzeiten.</param>
        /// <exception cref="ArgumentNullException">a_exclusions ist <see langword="null"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Ein Eintrag mit der in einem Eintrag der Liste angegebenen
        /// OperationExclusionID ist bereits vorhanden.</exception>
        private void AddExclusions(List<EfDataModel.EfCallCenterOperationExclusions> a_exclusions)
        {
            if (a_exclusions == null)
            {
                throw new ArgumentNullException("a_exclusions");
            }

            foreach (var exclusion in a_exclusions)
            {
                AddExclusion(exclusion);
            }
        }

        /// <summary>
        /// Fügt der Queue einen Agent hinzu.
        /// </summary>
        /// <param name="a_agent">Der hinzuzufügende Agent.</param>
        /// <exception cref="ArgumentNullException">a_agent ist <see langword="null"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Der in a_agent angegebene Agent ist bereits enthalten.</exception>
        private void AddAgent(EfDataModel.EfCallCenterQueueAgents a_agent)
        {
            if (a_agent == null)
            {
                throw new ArgumentNullException("a_agent");
            }

            // Agents are unique per UserID within one queue. ContainerID is not part of this
            // check.
            if (Agents.Exists(a => a.UserID.Equals(a_agent.UserId)))
            {
                throw new ArgumentOutOfRangeException("UserId");
            }

            var dbRecord = new CCMDbQueueAgent(a_agent);
            Agents.Add(dbRecord);
        }

        /// <summary>
        /// Fügt der Queue alle Agents hinzu.
        /// </summary>
        /// <param name="a_agents">Die hinzuzufügenden Agents.</param>
        /// <exception cref="ArgumentNullException">a_agents ist <see langword="null"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Ein bereits enthaltener Eintrag ist in der Liste enthalten.</exception>
        private void AddAgents(List<EfDataModel.EfCallCenterQueueAgents> a_agents)
        {
            if (a_agents == null)
            {
                throw new ArgumentNullException("a_agents");
            }

            foreach (var agent in a_agents)
            {
                AddAgent(agent);
            }
        }

        /// <summary>
        /// Fügt der Queue einen Sound hinzu.
        /// </summary>
        /// <param name="a_sound">Der hinzuzufügende Sound.</param>
        /// <exception cref="ArgumentNullException">a_sound ist <see langword="null"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Der in a_sound angegebene Sound ist bereits enthalten.</exception>
        private void AddSound(EfDataModel.EfCallCenterQueueSounds a_sound)
        {
            if (a_sound == null)
            {
                throw new ArgumentNullException("a_sound");
            }

            // Sounds are unique per SoundID alone, so the same sound cannot be added twice, even
            // for a different Usage.
            if (Sounds.Exists(s => s.SoundID.Equals(a_sound.SoundId)))
            {
                throw new ArgumentOutOfRangeException("SoundId");
            }

            var dbRecord = new CCMDbQueueSound(a_sound);
            Sounds.Add(dbRecord);
        }

        /// <summary>
        /// Fügt der Queue alle Sounds hinzu.
        /// </summary>
        /// <param name="a_sounds">Die hinzuzufügenden Sounds.</param>
        /// <exception cref="ArgumentNullException">a_sounds ist <see langword="null"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Ein bereits enthaltener Eintrag ist in der Liste enthalten.</exception>
        private void AddSounds(List<EfDataModel.EfCallCenterQueueSounds> a_sounds)
        {
            if (a_sounds == null)
            {
                throw new ArgumentNullException("a_sounds");
            }

            foreach (var sound in a_sounds)
            {
                AddSound(sound);
            }
        }

        /// <summary>
        /// Fügt der Queue einen Forwarding-Eintrag hinzu.
        /// </summary>
        /// <param name="a_forwarding">Der hinzuzufügende Forwarding-Eintrag.</param>
        /// <exception cref="ArgumentNullException">a_forwarding ist <see langword="null"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Ein Eintrag mit der in a_forwarding angegebenen
        /// ID ist bereits vorhanden.</exception>
        private void AddForwarding(EfDataModel.EfCallCenterQueueForwardings a_forwarding)
        {
            if (a_forwarding == null)
            {
                throw new ArgumentNullException("a_forwarding");
            }

            // The forwarding ID is the dictionary key. A repeated ID throws
            // ArgumentOutOfRangeException.
            if (m_forwardings.ContainsKey(a_forwarding.ID))
            {
                throw new ArgumentOutOfRangeException("ID");
            }

            var dbRecord = new CCMDbQueueForwarding(a_forwarding);
            m_forwardings.Add(a_forwarding.ID, dbRecord);
        }

        /// <summary>
        /// Fügt der Queue alle Forwarding-Einträge hinzu.
        /// </summary>
        /// <param name="a_forwardings">Die hinzuzufügenden Forwarding-Einträge.</param>
        /// <exception cref="ArgumentNullException">a_forwardings ist <see langword="null"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Ein Eintrag mit der in einem Eintrag der Liste angegebenen
        /// ID ist bereits vorhanden.</exception>
        private void AddForwardings(List<EfDataModel.EfCallCenterQueueForwardings> a_forwardings)
        {
            if (a_forwardings == null)
            {
                throw new ArgumentNullException("a_forwardings");
            }

            foreach (var forwarding in a_forwardings)
            {
                AddForwarding(forwarding);
            }
        }
    }

    /// <summary>
    /// Ein Datensatz der alten EfCCMQueueAgents-Tabelle.
    /// </summary>
    [Serializable]
    internal class CCMDbQueueAgent
    {
        /// <summary>
        /// Container-ID des Agents.
        /// </summary>
        public Guid ContainerID { get; private set; }

        /// <summary>
        /// UserID des Agents.
        /// </summary>
        public Guid UserID { get; private set; }

        /// <summary>
        /// ID der Agent-Queue.
        /// </summary>
        public Guid QueueID { get; private set; }

        /// <summary>
        /// Das Level des Agents.
        /// </summary>
        public int AgentLevel { get; set; }

        /// <summary>
        /// Die Priorität des Agents. (Höchste Priorität zuerst)
        /// </summary>
        public int AgentPriority { get; set; }

        private string m_extensions = "";

        /// <summary>
        /// Weitere Extensions des Agents.
        /// </summary>
        public string Extensions
        {
            get { return m_extensions; }
            set
            {
                m_extensions = value ?? "";
            }
        }

        /// <summary>
        /// Der Benutzerdatensatz von EfCCMContainerUsers, wenn er bei SELECTS geladen wurde.
        /// </summary>
        public CCMDbContainerUser User { get; private set; }

        /// <summary>
        /// Initialisiert ein neues Objekt.
        /// </summary>
        /// <param name="a_containerID">Container-ID des Agents.</param>
        /// <param name="a_userID">UserID des Agents.</param>
        /// <param name="a_queueID">ID der Agent-Queue.</param>
        /// <param name="a_agentLevel">Das Level des Agents.</param>
        /// <param name="a_agentPriority">Die Priorität des Agents. (Höchste Priorität zuerst)</param>
        /// <exception cref="ArgumentNullException">a_containerID hat den Wert <see cref="Guid.Empty"/> bzw.
        /// a_userID hat den Wert <see cref="Guid.Empty"/> bzw. a_queueID enthält <see cref="Guid.Empty"/>.</exception>
        public CCMDbQueueAgent(Guid a_containerID, Guid a_userID, Guid a_queueID, int a_agentLevel, int a_agentPriority)
        {
            if (a_containerID.Equals(Guid.Empty))
            {
                throw new ArgumentNullException("a_containerID");
            }
            if (a_userID.Equals(Guid.Empty))
            {
                throw new ArgumentNullException("a_userID");
            }
            if (a_queueID.Equals(Guid.Empty))
            {
                throw new ArgumentNullException("a_queueID");
            }

            ContainerID = a_containerID;
            UserID = a_userID;
            QueueID = a_queueID;
            AgentLevel = a_agentLevel;
            AgentPriority = a_agentPriority;
            Extensions = "";
        }

        /// <summary>
        /// Initialisiert ein neues Objekt.
        /// </summary>
        /// <param name="a_src">Der Entity Framework Record des Agents oder
        /// <see langword="null"/> um einen neuen Datensatz zu erstellen.</param>
        /// <exception cref="ArgumentNullException">a_src ist <see langword="null"/>.</exception>
        internal CCMDbQueueAgent(EfDataModel.EfCallCenterQueueAgents a_src)
        {
            // A null record throws, despite the parameter text; new agents come from the other
            // constructor.
            if (a_src == null)
            {
                throw new ArgumentNullException("a_src");
            }

            ContainerID = a_src.ContainerId;
            UserID = a_src.UserId;
            QueueID = a_src.QueueId;
            AgentLevel = a_src.AgentLevel;
            AgentPriority = a_src.AgentPriority;
            Extensions = a_src.Extensions;

            // The user is only present when the record was loaded together with its container
            // user. Otherwise User stays null.
            if (a_src.ContainerUser != null)
            {
                User = new CCMDbContainerUser(a_src.ContainerUser);
            }
        }

        /// <summary>
        /// Erstellt einen neuen Datensatz für Entity-Framework.
        /// </summary>
        /// <returns>Die Instanz des Datensatzes.</returns>
        public EfDataModel.EfCallCenterQueueAgents Convert()
        {
            var agent = new EfDataModel.EfCallCenterQueueAgents();
            // A full copy also sets the three key IDs on the new record.
            Refresh(agent, true);
            return agent;
        }

        /// <summary>
        /// Alle Parameter aus der Datenbank neu laden.
        /// </summary>
        public void ReloadFromDB()
        {
            // The agent is looked up by its full key of container, user and queue. A missing row
            // is reported as ArgumentOutOfRangeException.
            CCMDbQueueAgent src = CCMDbAccess.Instance.GetQueueAgent(ContainerID, UserID, QueueID);
            if (src == null)
            {
                throw new ArgumentOutOfRangeException("UserID");
            }

            // Only the editable values are reloaded. The key IDs and the loaded User stay as they
            // were.
            AgentLevel = src.AgentLevel;
            AgentPriority = src.AgentPriority;
            Extensions = src.Extensions;
        }

        /// <summary>
        /// Einen Entity Framework Record aktualisieren.
        /// </summary>
        /// <param name="a_target">Der Ziel-Datensatz.</param>
        /// <param name="a_fullCopy">Alle Felder aktualisieren.</param>
        /// <exception cref="ArgumentNullException">a_target ist <see langword="null"/>.</exception>
        public void Refresh(EfDataModel.EfCallCenterQueueAgents a_target, bool a_fullCopy = false)
        {
            if (a_target == null)
            {
                throw new ArgumentNullException("a_target");
            }

            // The three IDs form the key and are written only for a full copy, so an update never
            // moves the agent to another user, container or queue.
            if (a_fullCopy)
            {
                a_target.ContainerId = ContainerID;
                a_target.UserId = UserID;
                a_target.QueueId = QueueID;
            }

            a_target.AgentLevel = AgentLevel;
            a_target.AgentPriority = AgentPriority;
            a_target.Extensions = Extensions;

            // Diese Informationen werden nur gelesen
            a_target.ContainerUser = null;
        }
    }

    /// <summary>
    /// Ein Datensatz der alten EfCCMQueueSounds-Tabelle.
    /// </summary>
    [Serializable]
    internal class CCMDbQueueSound
    {
        /// <summary>
        /// Die SoundID welche verwendet werden soll.
        /// </summary>
        public Guid SoundID { get; set; }

        /// <summary>
        /// Die ID der Queue.
        /// </summary>
        public Guid QueueID { get; set; }

        /// <summary>
        /// Der Zweck für den der Sound verwendet wird.
        /// </summary>
        /// <remarks>Siehe auch <see cref="SoundUsage"/>.</remarks>
        public SoundUsage Usage { get; set; }

        private string m_extensions = "";

        /// <summary>
        /// Weitere Extensions des Sounds. Entspricht der DB-Tabelle.
        /// </summary>
        public string Extensions
        {
            get { return m_extensions; }
            set
            {
                m_extensions = value ?? "";
            }
        }

        /// <summary>
        /// Der Sound, welcher RO von der nativen Gettern gesetzt wird.
        /// </summary>
        public CCMDbSound DbSound { get; private set; }

        /// <summary>
        /// Initialisiert ein neues Objekt.
        /// </summary>
        /// <param name="a_soundID">Die SoundID welche verwendet werden soll.</param>
        /// <param name="a_queueID">Die ID der Queue.</param>
        /// <param name="a_usage">Der Zweck für den der Sound verwendet wird.</param>
        /// <remarks>Siehe auch <see cref="SoundUsage"/>.</remarks>
        /// <exception cref="ArgumentNullException">a_soundID hat den Wert <see cref="Guid.Empty"/> bzw.
        /// a_queueID hat den Wert <see cref="Guid.Empty"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Ausserhalb des gültigen Wertebereiches von <see cref="SoundUsage"/>.</exception>
        public CCMDbQueueSound(Guid a_soundID, Guid a_queueID, SoundUsage a_usage)
        {
            // The queue ID is checked before the sound ID, so when both are empty the exception
            // names a_queueID.
            if (a_queueID.Equals(Guid.Empty))
            {
                throw new ArgumentNullException("a_queueID");
            }
            if (a_soundID.Equals(Guid.Empty))
            {
                throw new ArgumentNullException("a_soundID");
            }
            // Unknown (no usage) is rejected. Any other value, even one the enum does not define,
            // passes this check.
            if (a_usage == SoundUsage.Unknown)
            {
                throw new ArgumentOutOfRangeException("a_usage");
            }

            QueueID = a_queueID;
            SoundID = a_soundID;
            Usage = a_usage;
            Extensions = "";
        }

        /// <summary>
        /// Initialisiert ein neues Objekt.
        /// </summary>
        /// <param name="a_src">Der Entity Framework Record des Sounds oder
        /// <see langword="null"/> um einen neuen Datensatz zu erstellen.</param>
        /// <exception cref="ArgumentNullException">a_src ist <see langword="null"/>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Ausserhalb des gültigen Wertebereiches von <see cref="SoundUsage"/>.</exception>
        internal CCMDbQueueSound(EfDataModel.EfCallCenterQueueSounds a_src)
        {
            if (a_src == null)
            {
                throw new ArgumentNullException("a_src");
            }

            SoundID = a_src.SoundId;
            QueueID = a_src.QueueId;
            // The stored int is cast without a check, so this path can produce None or an
            // undefined usage, unlike the other constructor.
            Usage = (SoundUsage)a_src.Usage;
            Extensions = a_src.Extensions;

            // The sound row is only present when it was loaded with the record; otherwise DbSound
            // stays null.
            if (a_src.Sound != null)
            {
                DbSound = new CCMDbSound(a_src.Sound);
            }
        }

        /// <summary>
        /// Erstellt einen neuen Datensatz für Entity-Framework.
        /// </summary>
        /// <returns>Die Instanz des Datensatzes.</returns>
        public EfDataModel.EfCallCenterQueueSounds Convert()
        {
            var sound = new EfDataModel.EfCallCenterQueueSounds();
            Refresh(sound, true);
            return sound;
        }

        /// <summary>
        /// Einen Entity Framework Record aktualisieren.
        /// </summary>
        /// <param name="a_target">Der Ziel-Datensatz.</param>
        /// <param name="a_fullCopy">Alle Felder aktualisieren.</param>
        /// <exception cref="ArgumentNullException">a_target ist <see langword="null"/>.</exception>
        public void Refresh(EfDataModel.EfCallCenterQueueSounds a_target, bool a_fullCopy = false)
        {
            if (a_target == null)
            {
                throw new ArgumentNullException("a_target");
            }

            // Queue ID, sound ID and usage are written only for a full copy. On an update, only
            // the extension text changes.
            if (a_fullCopy)
            {
                a_target.QueueId = QueueID;
                a_target.SoundId = SoundID;
                a_target.Usage = (int)Usage;
            }

            a_target.Extensions = Extensions;

            // Diese Informationen werden nur gelesen.
            a_target.Sound = null;
        }
    }
}
