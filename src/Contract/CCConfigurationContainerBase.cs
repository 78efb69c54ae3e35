using System;
using System.Collections.Generic;
using Ardalis.GuardClauses;
using CALBEREL.Atlas.TeamDesk.ExtensionMethods;

namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// The summary of a container: its settings, its users and a summary of each queue. The full
    /// configuration is <see cref="CCConfigurationContainer"/>.
    /// </summary>
    public class CCConfigurationContainerBase
    {
        #region Fields

        private readonly List<CCConfigurationUser> m_users = new List<CCConfigurationUser>();
        private readonly List<CCConfigurationQueueBase> m_queueInfos = new List<CCConfigurationQueueBase>();
        private string m_name = "";
        private string m_description = "";

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a container with the defaults of a new container row: analytics and direct
        /// calls on, call center off, created and modified now.
        /// </summary>
        /// <param name="a_id">The container's id. Nothing is checked here; the full container's
        /// Validate checks what is to be stored.</param>
        public CCConfigurationContainerBase(Guid a_id)
        {
            DateTime now = DateTime.UtcNow;

            ID = a_id;
            IsActiveCallCenter = false;
            IsActiveAnalytics = true;
            IsDirectCallsEnabled = true;
            DataProtectionLevel = 0;
            CreatedUTC = now;
            LastModifiedUTC = now;
        }

        #endregion

        #region Properties

        public Guid ID { get; }

        /// <summary>
        /// Whether the container is active for the call center (its queues take calls).
        /// </summary>
        public bool IsActiveCallCenter { get; set; }

        /// <summary>
        /// Whether the container is active for analytics; its agents and supervisors then need an
        /// analytics licence.
        /// </summary>
        public bool IsActiveAnalytics { get; set; }

        public bool IsDirectCallsEnabled { get; set; }

        /// <summary>
        /// The container's name, unique among all containers. Never null; a container to be
        /// stored needs a name that is not blank.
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

        public int DataProtectionLevel { get; set; }

        public DateTime CreatedUTC { get; set; }

        /// <summary>
        /// The time of the last change as read from the database. It is the optimistic
        /// concurrency token: an update must send back exactly the value it read, so it is kept
        /// as it is, without any conversion.
        /// </summary>
        public DateTime LastModifiedUTC { get; set; }

        /// <summary>
        /// The container's users, in the order they were added. For an update this is the complete
        /// set: stored users missing here are removed.
        /// </summary>
        public IEnumerable<CCConfigurationUser> Users => m_users.AsReadOnly();

        /// <summary>
        /// The summary of each queue of the container.
        /// </summary>
        public IEnumerable<CCConfigurationQueueBase> QueueInfos => m_queueInfos.AsReadOnly();

        #endregion

        #region Methods

        /// <exception cref="ArgumentNullException">a_user is null.</exception>
        public void AddUser(CCConfigurationUser a_user)
        {
            Guard.Against.NullObjectWithArgumentNullException(a_user, nameof(a_user));

            m_users.Add(a_user);
        }

        /// <exception cref="ArgumentNullException">a_queueInfo is null.</exception>
        public void AddQueueInfo(CCConfigurationQueueBase a_queueInfo)
        {
            Guard.Against.NullObjectWithArgumentNullException(a_queueInfo, nameof(a_queueInfo));

            m_queueInfos.Add(a_queueInfo);
        }

        #endregion

        #region Overrides

        /// <summary>
        /// The licence manager logs containers that arrive with events with this text.
        /// </summary>
        public override string ToString()
        {
            return $"{Name} ({ID})";
        }

        #endregion
    }
}
