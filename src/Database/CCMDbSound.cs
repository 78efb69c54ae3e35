/*
 * Holds one call center sound in memory and copies it to and from the EfCallCenterSounds entity.
 * One constructor wraps a given non-empty ID with empty defaults for a new sound, and the other
 * copies an existing entity. Convert builds a fresh entity including the ID, while Refresh writes
 * onto an existing entity and sets SoundId only on a full copy. The string properties turn null
 * into an empty string, and ChangeDateUTC keeps whole seconds marked as UTC.
 */
using System;
using CALBEREL.Atlas.EfDataModel;

namespace CALBEREL.Atlas.TeamDesk.Database
{
    [Serializable]
    internal class CCMDbSound
    {
        /// <summary>
        /// These start empty so the getters never return null.
        /// </summary>
        private string m_fileName = "";
        private string m_description = "";
        private string m_extensions = "";

        public Guid ID { get; private set; }
        private DateTime m_changeDateUTC;
        public DateTime ChangeDateUTC
        {
            get
            {
                return m_changeDateUTC;
            }
            set
            {
                // Drops fractions of a second and relabels the Kind as Utc without converting. For
                // example, 10:15:30.750 local becomes 10:15:30 UTC with the same clock value.
                m_changeDateUTC = new DateTime(value.Year, value.Month, value.Day,
                                                value.Hour, value.Minute, value.Second,
                                                DateTimeKind.Utc);
            }
        }
        public byte[] Content { get; set; }
        public SoundUsage SoundUsage { get; set; }
        public string FileName
        {
            get
            {
                return m_fileName;
            }
            set
            {
                m_fileName = value ?? "";
            }
        }
        public string Description
        {
            get
            {
                return m_description;
            }

            set
            {
                m_description = value ?? "";
            }
        }
        public string Extensions
        {
            get
            {
                return m_extensions;
            }

            set
            {
                m_extensions = value ?? "";
            }
        }

        /// <summary>
        /// Constructor is only used for creation new sounds.
        /// Id cannot be changed afterwards.
        /// It is important to use this constructor for new sound objects because a new sound ID must be created.
        /// </summary>
        /// <param name="a_ID"></param>
        public CCMDbSound(Guid a_ID)
        {
            if (a_ID.Equals(Guid.Empty))
                throw new ArgumentNullException(nameof(a_ID));

            ID = a_ID;
            ChangeDateUTC = DateTime.UtcNow;
            Content = null;
            SoundUsage = SoundUsage.Unknown;
            FileName = "";
            Description = "";
            Extensions = "";
        }

        internal CCMDbSound(EfCallCenterSounds a_src)
        {
            if (a_src == null)
                throw new ArgumentNullException(nameof(a_src));

            ID = a_src.SoundId;
            // Because these assignments go through the setters, the entity's date is truncated to
            // whole seconds and marked UTC, and null strings become empty.
            ChangeDateUTC = a_src.ChangeDate;
            Content = a_src.Content;
            SoundUsage = (SoundUsage)a_src.SoundUsage;
            FileName = a_src.FileName;
            Description = a_src.Description;
            Extensions = a_src.Extensions;
        }

        public EfCallCenterSounds Convert()
        {
            var newSound = new EfCallCenterSounds();
            Refresh(newSound, true);
            return newSound;
        }

        public void Refresh(EfCallCenterSounds a_target, bool a_fullCopy = false)
        {
            if (a_target == null)
                throw new ArgumentNullException(nameof(a_target));

            // Without a full copy the target keeps its own SoundId, so an existing entity is
            // updated but never re-keyed.
            if (a_fullCopy)
                a_target.SoundId = ID;
            a_target.ChangeDate = ChangeDateUTC;
            // The byte array is assigned by reference, so the entity and this object share one
            // buffer.
            a_target.Content = Content;
            a_target.SoundUsage = (int)SoundUsage;
            a_target.FileName = FileName;
            a_target.Description = Description;
            a_target.Extensions = Extensions;
        }
        
    }
}
