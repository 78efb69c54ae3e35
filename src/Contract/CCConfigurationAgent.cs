using System;
using System.Collections.Concurrent;

namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// A user's assignment as agent of one queue.
    /// </summary>
    public class CCConfigurationAgent
    {
        #region Fields

        private ConcurrentDictionary<string, string> m_extensions = new ConcurrentDictionary<string, string>();

        #endregion

        #region Constructors

        /// <param name="a_userId">The agent's user id; it is the agent's <see cref="ID"/>.</param>
        /// <param name="a_queueId">The queue the agent belongs to.</param>
        /// <param name="a_agentLevel">The agent's level in the queue.</param>
        /// <param name="a_agentPriority">The agent's priority within its level.</param>
        public CCConfigurationAgent(Guid a_userId, Guid a_queueId, int a_agentLevel, int a_agentPriority)
        {
            // Nothing is checked here: the queue shortcuts take the queue as a separate argument
            // and the database layer refuses an empty user id, and CCConfigurationContainer.Validate
            // checks the agents of a whole container before it is stored.
            ID = a_userId;
            QueueID = a_queueId;
            AgentLevel = a_agentLevel;
            AgentPriority = a_agentPriority;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The agent's user id. An agent is identified by its user within a queue.
        /// </summary>
        public Guid ID { get; }

        /// <summary>
        /// The queue the agent belongs to.
        /// </summary>
        public Guid QueueID { get; }

        public int AgentLevel { get; }

        public int AgentPriority { get; }

        /// <summary>
        /// Additional key/value settings of the agent. Never null: the manager reads IsEmpty
        /// without a check, and the mapper leaves it untouched when the stored text is blank.
        /// </summary>
        public ConcurrentDictionary<string, string> Extensions
        {
            get => m_extensions;
            set => m_extensions = value ?? new ConcurrentDictionary<string, string>();
        }

        #endregion
    }
}
