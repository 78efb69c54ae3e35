using System.Collections.Generic;

namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// Describes one update of a container for call-center listeners and for listeners of any
    /// change (CCConfigurationManager.CallCenterConfigurationUpdated and AnyConfigurationUpdated).
    /// It carries the same data as its base; a handler written for the base also fits these
    /// events.
    /// </summary>
    public class CCConfigurationEventArgs : CCConfigurationEventArgsBase
    {
        /// <inheritdoc cref="CCConfigurationEventArgsBase(CCConfigurationContainer, CCConfigurationContainer, List{CCConfigurationUser}, List{CCConfigurationUser}, List{CCConfigurationUser}, List{CCConfigurationQueue}, List{CCConfigurationQueue}, List{CCConfigurationQueue})"/>
        public CCConfigurationEventArgs(CCConfigurationContainer a_containerBefore, CCConfigurationContainer a_containerAfter,
            List<CCConfigurationUser> a_usersAdded, List<CCConfigurationUser> a_usersChanged, List<CCConfigurationUser> a_usersRemoved,
            List<CCConfigurationQueue> a_queuesAdded, List<CCConfigurationQueue> a_queuesChanged, List<CCConfigurationQueue> a_queuesRemoved)
            : base(a_containerBefore, a_containerAfter, a_usersAdded, a_usersChanged, a_usersRemoved, a_queuesAdded, a_queuesChanged, a_queuesRemoved)
        {
        }
    }
}
