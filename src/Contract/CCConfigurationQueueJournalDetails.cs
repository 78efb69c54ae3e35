using System;

namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// Which journal entries a queue writes after a call. It mirrors Database.JournalDetails in
    /// names and bits, because the two are converted with casts and compared as integers.
    /// </summary>
    [Flags]
    public enum CCConfigurationQueueJournalDetails
    {
        /// <summary>
        /// No journal entry is written by TeamDesk.
        /// </summary>
        DoNothing                       = 0x00,
        /// <summary>
        /// An entry for the project and the agent who answered the call.
        /// </summary>
        AnsweredCallForAnsweringAgent   = 0x01,
        /// <summary>
        /// An entry for all agents after a call was answered.
        /// </summary>
        AnsweredCallForAllAgents        = 0x02,
        /// <summary>
        /// An entry for all agents after a call was missed.
        /// </summary>
        MissedCallForAllAgents          = 0x04,
    }
}
