namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// How a queue distributes its calls to the agents. It mirrors Database.Strategy number for
    /// number, because the managers convert between the two with casts and compare them as
    /// integers; a new member needs the same number in both enums.
    /// </summary>
    public enum ATCallCenterQueueStrategy
    {
        /// <summary>
        /// All agents of a level ring at once (Database.Strategy.RingAll). A missed call cannot be
        /// held against one agent, so a queue with this strategy keeps MaxMissedCalls at 0.
        /// </summary>
        CircularRingingAllInLevel   = 0,
        LongestIdleAgent            = 1,
        RoundRobin                  = 2,
        TopDown                     = 3,
        AgentWithLeastTalkTime      = 4,
        AgentWithFewestCalls        = 5,
        SequentiallyByAgentOrder    = 6,
        Random                      = 7,
        RingProgressively           = 8,
    }
}
