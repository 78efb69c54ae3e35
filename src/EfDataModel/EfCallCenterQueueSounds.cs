using System;
using System.Data.Entity;

namespace CALBEREL.Atlas.EfDataModel
{
    /// <summary>
    /// Assignment of a sound to a queue for one usage, table dbo.EfCallCenterQueueSounds.
    /// </summary>
    public class EfCallCenterQueueSounds
    {
        #region Constructor

        /// <summary>
        /// Creates an empty assignment.
        /// </summary>
        public EfCallCenterQueueSounds()
        {
        }

        #endregion

        #region Properties

        /// <summary>Key part 1 and FK to the queue.</summary>
        public Guid QueueId { get; set; }

        /// <summary>Key part 2 and FK to the sound.</summary>
        public Guid SoundId { get; set; }

        /// <summary>Key part 3: what the queue uses the sound for (Database.SoundUsage as int).</summary>
        public int Usage { get; set; }

        /// <summary>Further settings as key=value; text.</summary>
        public string Extensions { get; set; }

        #endregion

        #region Navigation

        /// <summary>
        /// The assigned sound. Read only: the module sets it to null before saving so that EF
        /// neither inserts nor attaches it.
        /// </summary>
        public EfCallCenterSounds Sound { get; set; }

        #endregion

        #region Model

        /// <summary>
        /// Maps the assignment with its composite key. Its relations are set up by
        /// <see cref="EfCallCenterQueue.OnModelCreating"/> and <see cref="EfCallCenterSounds.OnModelCreating"/>.
        /// </summary>
        /// <param name="a_modelBuilder">The builder of CCMDbContext.</param>
        public static void OnModelCreating(DbModelBuilder a_modelBuilder)
        {
            if (a_modelBuilder == null)
                throw new ArgumentNullException(nameof(a_modelBuilder));

            var entity = a_modelBuilder.Entity<EfCallCenterQueueSounds>();
            entity.ToTable("EfCallCenterQueueSounds", "dbo");
            entity.HasKey(qs => new { qs.QueueId, qs.SoundId, qs.Usage });
        }

        #endregion
    }
}
