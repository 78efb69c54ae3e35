namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// Where a queue forwarding sends the call. Stored as int in the forwarding row, so the numbers
    /// must never change.
    /// </summary>
    public enum ATCallCenterForwardingTargetType
    {
        /// <summary>
        /// No target chosen yet; the value of a new forwarding row.
        /// </summary>
        Undefined                               = 0,
        /// <summary>
        /// Another call-center queue (TargetQueue), reached through a gateway that has a dial-in
        /// entry for that queue.
        /// </summary>
        ATCallCenterForwardingTargetTypeQueue   = 1,
        /// <summary>
        /// An external phone number (TargetNumber), dialled through the gateway.
        /// </summary>
        ATCallCenterForwardingTargetTypeNumber  = 2,
    }
}
