namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// What a sound is played for. The numbers are shared with Database.SoundUsage, which takes
    /// its values from these members, and they are compared as integers with it; the default-sound
    /// ids of CCMapper encode the usage as their last digit. So the numbers must never change.
    /// </summary>
    /// <remarks>
    /// The member names are visible outside the module: Init builds the default-sound file names
    /// from them ("&lt;Language&gt;default&lt;Usage&gt;.wav"), and the client shows them through
    /// ATCallCenterResXHelperClt. Each value has exactly one name, so ToString is unambiguous.
    /// </remarks>
    public enum ATCallCenterSoundUsage
    {
        /// <summary>
        /// No usage: a sound that is not configured. It is never stored for a queue.
        /// </summary>
        Unknown             = 0,
        /// <summary>
        /// A queue's greeting (Database.SoundUsage.Greeting).
        /// </summary>
        MainWelcome         = 1,
        /// <summary>
        /// What callers hear while they wait (Database.SoundUsage.Waiting).
        /// </summary>
        Ringin              = 2,
        /// <summary>
        /// A queue's jingle (Database.SoundUsage.Jingle).
        /// </summary>
        SupAnnouncement     = 3,
        /// <summary>
        /// A queue's fallback announcement (Database.SoundUsage.Fallback).
        /// </summary>
        Secondary           = 4,
        /// <summary>
        /// A queue's exit announcement (Database.SoundUsage.Exit).
        /// </summary>
        Main                = 5,
        /// <summary>
        /// The announcement of an operation exclusion (Database.SoundUsage.Exclusion).
        /// </summary>
        Post                = 6,
        /// <summary>
        /// Inside business hours (Database.SoundUsage.InBusiness); not played in queues.
        /// </summary>
        Ringout             = 7,
        /// <summary>
        /// Redirect (Database.SoundUsage.Redirect); not played in queues.
        /// </summary>
        Hold                = 8,
        /// <summary>
        /// Ticket sounds; they exist only in the Spell language (see Init).
        /// </summary>
        Ticket              = 9,
    }
}
