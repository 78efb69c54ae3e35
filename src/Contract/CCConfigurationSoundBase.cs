using System;

namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// A sound without its content, as listed for a usage or linked to a queue.
    /// </summary>
    public class CCConfigurationSoundBase
    {
        #region Fields

        private string m_fileName = "";
        private string m_description = "";

        #endregion

        #region Constructors

        /// <param name="a_id">The sound's id. <see cref="Guid.Empty"/> is allowed: it stands for
        /// "no sound" and "default sound" in the choices, and a queue sound with it falls back to
        /// the default sound of its usage.</param>
        public CCConfigurationSoundBase(Guid a_id)
        {
            ID = a_id;
            SoundUsage = ATCallCenterSoundUsage.Unknown;
            SoundLanguage = ATCallCenterSoundLanguage.Unknown;
        }

        #endregion

        #region Properties

        public Guid ID { get; }

        /// <summary>
        /// The name of the uploaded file. Never null, like the stored value it is compared with.
        /// </summary>
        public string FileName
        {
            get => m_fileName;
            set => m_fileName = value ?? "";
        }

        /// <summary>
        /// Never null, like the stored value it is compared with.
        /// </summary>
        public string Description
        {
            get => m_description;
            set => m_description = value ?? "";
        }

        /// <summary>
        /// What the sound is played for; a stored sound's usage cannot change.
        /// </summary>
        public ATCallCenterSoundUsage SoundUsage { get; set; }

        /// <summary>
        /// The language of a built-in default sound; Unknown for uploaded sounds.
        /// </summary>
        public ATCallCenterSoundLanguage SoundLanguage { get; set; }

        #endregion
    }
}
