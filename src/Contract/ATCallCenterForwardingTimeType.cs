namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// When a queue forwarding applies. A queue switches each kind on or off as a whole
    /// (ForwardingInsideBusinessActive, ForwardingOutsideBusinessActive). Stored as int in the
    /// forwarding row, so the numbers must never change.
    /// </summary>
    public enum ATCallCenterForwardingTimeType
    {
        /// <summary>
        /// Not chosen yet; the value of a new forwarding row.
        /// </summary>
        Undefined                                       = 0,
        /// <summary>
        /// During the operation times, after the caller has waited for the forwarding's Duration.
        /// </summary>
        ATCallCenterForwardingTimeTypeInsideBusiness    = 1,
        /// <summary>
        /// Outside the operation times and during exclusions.
        /// </summary>
        ATCallCenterForwardingTimeTypeOutsideBusiness   = 2,
    }
}
