using System;
using System.Data.Entity;

namespace CALBEREL.Atlas.EfDataModel
{
    /// <summary>
    /// Link of a queue to a global operation exclusion (<see cref="EfOperationExclusions"/>),
    /// table dbo.EfCallCenterOperationExclusions.
    /// </summary>
    public class EfCallCenterOperationExclusions
    {
        #region Constructor

        /// <summary>
        /// Creates an empty link.
        /// </summary>
        public EfCallCenterOperationExclusions()
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Key part 1: id of the <see cref="EfOperationExclusions"/> row. Not a database FK: the
        /// exclusion may be removed while links still name it (RemoveOperationExclusion without
        /// a_justIfNotUsed).
        /// </summary>
        public Guid OperationExclusionID { get; set; }

        /// <summary>Key part 2 and FK to the queue.</summary>
        public Guid QueueID { get; set; }

        /// <summary>Id of the sound played during the exclusion (<see cref="EfCallCenterSounds"/>, not a database FK).</summary>
        public Guid SoundID { get; set; }

        /// <summary>Further settings as key=value; text.</summary>
        public string Extensions { get; set; }

        #endregion

        #region Model

        /// <summary>
        /// Maps the link with its composite key. The relation to the queue is set up by
        /// <see cref="EfCallCenterQueue.OnModelCreating"/>.
        /// </summary>
        /// <param name="a_modelBuilder">The builder of CCMDbContext.</param>
        public static void OnModelCreating(DbModelBuilder a_modelBuilder)
        {
            if (a_modelBuilder == null)
                throw new ArgumentNullException(nameof(a_modelBuilder));

            var entity = a_modelBuilder.Entity<EfCallCenterOperationExclusions>();
            entity.ToTable("EfCallCenterOperationExclusions", "dbo");
            entity.HasKey(e => new { e.OperationExclusionID, e.QueueID });
        }

        #endregion
    }
}
