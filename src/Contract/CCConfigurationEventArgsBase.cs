using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// Describes one update of a container: the container before and after, and the users and
    /// queues that were added, changed or removed. Raised for analytics listeners
    /// (CCConfigurationManager.AnalyticsContainerUpdated).
    /// </summary>
    public class CCConfigurationEventArgsBase : EventArgs
    {
        #region Constructors

        /// <param name="a_containerBefore">The container before the update.</param>
        /// <param name="a_containerAfter">The container after the update.</param>
        /// <param name="a_usersAdded">The users added to the container.</param>
        /// <param name="a_usersChanged">The users whose roles changed.</param>
        /// <param name="a_usersRemoved">The users removed from the container.</param>
        /// <param name="a_queuesAdded">The queues added.</param>
        /// <param name="a_queuesChanged">The queues changed.</param>
        /// <param name="a_queuesRemoved">The queues removed.</param>
        public CCConfigurationEventArgsBase(CCConfigurationContainer a_containerBefore, CCConfigurationContainer a_containerAfter,
            List<CCConfigurationUser> a_usersAdded, List<CCConfigurationUser> a_usersChanged, List<CCConfigurationUser> a_usersRemoved,
            List<CCConfigurationQueue> a_queuesAdded, List<CCConfigurationQueue> a_queuesChanged, List<CCConfigurationQueue> a_queuesRemoved)
        {
            ContainerBefore = a_containerBefore;
            ContainerAfter = a_containerAfter;
            UsersAdded = Snapshot(a_usersAdded);
            UsersUpdated = Snapshot(a_usersChanged);
            UsersRemoved = Snapshot(a_usersRemoved);
            QueuesAdded = Snapshot(a_queuesAdded);
            QueuesUpdated = Snapshot(a_queuesChanged);
            QueuesRemoved = Snapshot(a_queuesRemoved);
        }

        #endregion

        #region Properties

        public CCConfigurationContainer ContainerBefore { get; }

        public CCConfigurationContainer ContainerAfter { get; }

        public IReadOnlyList<CCConfigurationUser> UsersAdded { get; }

        /// <summary>
        /// The users whose roles changed.
        /// </summary>
        public IReadOnlyList<CCConfigurationUser> UsersUpdated { get; }

        public IReadOnlyList<CCConfigurationUser> UsersRemoved { get; }

        public IReadOnlyList<CCConfigurationQueue> QueuesAdded { get; }

        public IReadOnlyList<CCConfigurationQueue> QueuesUpdated { get; }

        public IReadOnlyList<CCConfigurationQueue> QueuesRemoved { get; }

        #endregion

        #region Overrides

        /// <summary>
        /// The licence manager logs the event with this text.
        /// </summary>
        public override string ToString()
        {
            return $"Container {ContainerAfter?.ToString() ?? ContainerBefore?.ToString()}: " +
                   $"users added {UsersAdded.Count}, updated {UsersUpdated.Count}, removed {UsersRemoved.Count}; " +
                   $"queues added {QueuesAdded.Count}, updated {QueuesUpdated.Count}, removed {QueuesRemoved.Count}";
        }

        #endregion

        #region Helper

        /// <summary>
        /// The manager hands the same lists to several events, which run one after another on
        /// other threads, so each event keeps its own read-only copy; a missing list is empty.
        /// </summary>
        private static IReadOnlyList<T> Snapshot<T>(List<T> a_list)
        {
            return a_list == null ? new List<T>().AsReadOnly() : new List<T>(a_list).AsReadOnly();
        }

        #endregion
    }
}
