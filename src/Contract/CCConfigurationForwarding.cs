using System;
using CALBEREL.Atlas.TeamDesk.Enums;

namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// A forwarding of a queue's callers to another queue or to a phone number, through a gateway.
    /// </summary>
    public class CCConfigurationForwarding
    {
        #region Fields

        private string m_targetNumber = "";

        #endregion

        #region Constructors

        /// <param name="a_id">The forwarding's id.</param>
        /// <param name="a_timeType">When the forwarding applies; it cannot change afterwards.</param>
        public CCConfigurationForwarding(Guid a_id, ATCallCenterForwardingTimeType a_timeType)
        {
            // The id is checked with the container (CCConfigurationContainer.Validate), not here,
            // because the mapper builds forwardings from rows as they are.
            ID = a_id;
            TimeType = a_timeType;
            TargetType = ATCallCenterForwardingTargetType.Undefined;
            ForwardingInvalid = ATCallCenterForwardingInvalid.None;
        }

        #endregion

        #region Properties

        public Guid ID { get; }

        public ATCallCenterForwardingTimeType TimeType { get; }

        /// <summary>
        /// Whether the forwarding is used. The mapper switches off a forwarding that fails its
        /// checks (see <see cref="ForwardingInvalid"/>).
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// How long a caller waits before an inside-business forwarding applies.
        /// </summary>
        public int Duration { get; set; }

        /// <summary>
        /// The position among the queue's forwardings; the mapper adds them in ascending order.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// The phone number of a number target. Never null: the stored value is compared with it
        /// and the database keeps an empty string.
        /// </summary>
        public string TargetNumber
        {
            get => m_targetNumber;
            set => m_targetNumber = value ?? "";
        }

        /// <summary>
        /// The queue of a queue target, or <see cref="Guid.Empty"/>.
        /// </summary>
        public Guid TargetQueue { get; set; }

        /// <summary>
        /// The PBX gateway the call is forwarded through, or <see cref="Guid.Empty"/>.
        /// </summary>
        public Guid TargetGateway { get; set; }

        public ATCallCenterForwardingTargetType TargetType { get; set; }

        /// <summary>
        /// The container of the target queue. Filled by the mapper from the target queue; it is
        /// not stored.
        /// </summary>
        public Guid TargetContainerID { get; set; }

        /// <summary>
        /// Why the mapper found the forwarding invalid; <see cref="ATCallCenterForwardingInvalid.None"/>
        /// when it passed. It is not stored.
        /// </summary>
        public ATCallCenterForwardingInvalid ForwardingInvalid { get; set; }

        #endregion
    }
}
