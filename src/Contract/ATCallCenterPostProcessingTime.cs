namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// The time an agent gets after a call for call-specific comments. It mirrors
    /// Database.PostProcessingTime in names and numbers (seconds, except Manual), because the two
    /// are converted with casts and compared as integers.
    /// </summary>
    public enum ATCallCenterPostProcessingTime
    {
        /// <summary>
        /// The agent can take the next call at once.
        /// </summary>
        None        = 0,
        /// <summary>
        /// The agent ends the post-processing by hand.
        /// </summary>
        Manual      = 1,
        Seconds30   = 30,
        Minutes1    = 60,
        Minutes5    = 60 * 5,
        Minutes10   = 60 * 10,
        Minutes15   = 60 * 15,
        Minutes30   = 60 * 30,
        Hours1      = 60 * 60,
    }
}
