namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// The language of a built-in default sound. Sounds uploaded by users have no language and
    /// report Unknown (see CCMapper.Check4DefaultSound).
    /// </summary>
    /// <remarks>
    /// The member names are part of the default-sound file names ("&lt;Language&gt;default&lt;Usage&gt;.wav")
    /// and of the default-sound descriptions, so they must not be renamed.
    /// </remarks>
    public enum ATCallCenterSoundLanguage
    {
        /// <summary>
        /// Not a default sound, or no language.
        /// </summary>
        Unknown         = 0,
        German          = 1,
        German2         = 2,
        GermanAustria   = 3,
        GermanSwiss     = 4,
        /// <summary>
        /// Only the call-center ringback tone is shipped in English.
        /// </summary>
        English         = 5,
        /// <summary>
        /// Spelling sounds; used only with the Ticket usage.
        /// </summary>
        Spell           = 6,
    }
}
