namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// The server-side texts of the call center: error messages and the labels of the sound
    /// choices. One fixed English text each; no resource file is needed.
    /// </summary>
    public static class ATCallCenterResXHelperSrv
    {
        /// <summary>
        /// An update was refused because the stored configuration changed since it was read.
        /// </summary>
        public static string GetErrDBConfigModifiedString()
        {
            return "The configuration was changed by someone else in the meantime; reload it and try again.";
        }

        /// <summary>
        /// A sound was refused because its converted content is larger than 5 MiB.
        /// </summary>
        public static string GetExceptionCallCenterSoundSize()
        {
            return "The sound file is too large; the limit is 5 MB.";
        }

        /// <summary>
        /// A sound was refused because it plays longer than 5 minutes.
        /// </summary>
        public static string GetExceptionCallCenterSoundLength()
        {
            return "The sound is too long; the limit is 5 minutes.";
        }

        /// <summary>
        /// The label of the "no sound" choice; the caller frames it as "- label -".
        /// </summary>
        public static string GetSoundNoneString()
        {
            return "No sound";
        }

        /// <summary>
        /// The label of a built-in default sound; the caller may add the language, as in
        /// "Default (German)".
        /// </summary>
        public static string GetSoundDefaultString()
        {
            return "Default";
        }

        /// <summary>
        /// The label of the built-in ringback tone played while callers wait.
        /// </summary>
        public static string GetSoundRingbackString()
        {
            return "Ringback tone";
        }
    }
}
