using System;
using System.Collections.Generic;
using Ardalis.GuardClauses;
using CALBEREL.Atlas.TeamDesk.ExtensionMethods;

namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// The summary of a queue: its identity, its container, its strategy and its agents. The full
    /// configuration is <see cref="CCConfigurationQueue"/>.
    /// </summary>
    public class CCConfigurationQueueBase
    {
        #region Fields

        private readonly List<CCConfigurationAgent> m_agents = new List<CCConfigurationAgent>();
        private string m_name = "";
        private string m_description = "";

        #endregion

        #region Constructors

        /// <param name="a_id">The queue's id.</param>
        /// <param name="a_name">The queue's name.</param>
        /// <param name="a_description">The queue's description.</param>
        /// <param name="a_containerId">The id of the queue's container.</param>
        /// <param name="a_containerName">The name of the queue's container.</param>
        /// <param name="a_distributionStrategy">How the queue distributes its calls.</param>
        public CCConfigurationQueueBase(Guid a_id, string a_name, string a_description, Guid a_containerId,
            string a_containerName, ATCallCenterQueueStrategy a_distributionStrategy)
        {
            // Nothing is checked here: CCConfigurationQueue's constructor also serves the default
            // values (empty ids and names). CCConfigurationContainer.Validate checks the queues that
            // are to be stored.
            ID = a_id;
            Name = a_name;
            Description = a_description;
            ContainerID = a_containerId;
            ContainerName = a_containerName ?? "";
            DistributionStrategy = a_distributionStrategy;
        }

        #endregion

        #region Properties

        public Guid ID { get; }

        /// <summary>
        /// Never null; a queue to be stored needs a name that is not blank.
        /// </summary>
        public string Name
        {
            get => m_name;
            set => m_name = value ?? "";
        }

        /// <summary>
        /// Never null, like the stored value it is compared with.
        /// </summary>
        public string Description
        {
            get => m_description;
            set => m_description = value ?? "";
        }

        /// <summary>
        /// The container the queue belongs to. The queue carries it so that it can be used
        /// without its container.
        /// </summary>
        public Guid ContainerID { get; }

        /// <summary>
        /// The name of the container the queue belongs to.
        /// </summary>
        public string ContainerName { get; }

        public ATCallCenterQueueStrategy DistributionStrategy { get; set; }

        /// <summary>
        /// The queue's agents, in the order they were added.
        /// </summary>
        public IEnumerable<CCConfigurationAgent> Agents => m_agents.AsReadOnly();

        #endregion

        #region Methods

        /// <exception cref="ArgumentNullException">a_agent is null.</exception>
        public void AddAgent(CCConfigurationAgent a_agent)
        {
            Guard.Against.NullObjectWithArgumentNullException(a_agent, nameof(a_agent));

            m_agents.Add(a_agent);
        }

        #endregion
    }
}
