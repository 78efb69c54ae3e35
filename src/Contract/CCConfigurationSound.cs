using System;
using Ardalis.GuardClauses;
using CALBEREL.Atlas.TeamDesk.ExtensionMethods;

namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// A sound with its content, as uploaded or read back.
    /// </summary>
    public class CCConfigurationSound : CCConfigurationSoundBase
    {
        #region Constructors

        /// <param name="a_id">The sound's id; <see cref="Validate"/> refuses <see cref="Guid.Empty"/>.</param>
        public CCConfigurationSound(Guid a_id)
            : base(a_id)
        {
            // A sound built without a date counts as changed now, so replacing the content of a
            // stored sound is announced to the queues that use it.
            ChangeDateUTC = DateTime.UtcNow;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The file content (WAV or MP3). It is converted to 8 kHz mono WAV when it is stored.
        /// </summary>
        public byte[] Content { get; set; }

        /// <summary>
        /// When the content last changed. Only a change of this date makes the manager tell the
        /// queues that use the sound.
        /// </summary>
        public DateTime ChangeDateUTC { get; set; }

        #endregion

        #region Validation

        /// <summary>
        /// Checks what storing the sound relies on: an id, a file name and a real usage (queue
        /// links refuse Unknown), and, when asked, the content.
        /// </summary>
        /// <param name="a_withContent">true when the content must be present, as for every sound
        /// that is stored.</param>
        /// <exception cref="ArgumentException">A check failed (ArgumentNullException or
        /// ArgumentOutOfRangeException for the specific cases).</exception>
        public void Validate(bool a_withContent)
        {
            Guard.Against.EmptyGuid(ID, nameof(ID));
            Guard.Against.NullOrWhiteSpace(FileName, nameof(FileName));

            if (SoundUsage == ATCallCenterSoundUsage.Unknown || !Enum.IsDefined(SoundUsage))
            {
                throw new ArgumentOutOfRangeException(nameof(SoundUsage), SoundUsage, "A sound needs a defined usage other than Unknown.");
            }

            if (a_withContent)
            {
                // The conversion and the size and length checks read the content without a
                // null check.
                Guard.Against.NullOrEmpty(Content, nameof(Content));
            }
        }

        #endregion
    }
}
