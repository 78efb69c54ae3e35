using System;

namespace CALBEREL.Atlas.TeamDesk.Enums
{
    /// <summary>
    /// Why a forwarding was found invalid when it was read (CCMapper). A forwarding can fail both
    /// checks, so the reasons are combined as flags.
    /// </summary>
    [Flags]
    public enum ATCallCenterForwardingInvalid
    {
        /// <summary>
        /// The forwarding passed the checks.
        /// </summary>
        None            = 0x00,
        /// <summary>
        /// The target queue is missing, unknown, or in a missing or inactive container.
        /// </summary>
        QueueInvalid    = 0x01,
        /// <summary>
        /// The gateway is missing, unknown, disabled, not permitted for the call center, or has no
        /// dial-in entry for the target queue.
        /// </summary>
        GatewayInvalid  = 0x02,
    }
}
