using System;
using System.Data.Entity;

namespace CALBEREL.Atlas.EfDataModel
{
    /// <summary>
    /// A container user acting as agent of one queue, table dbo.EfCallCenterQueueAgents.
    /// </summary>
    public class EfCallCenterQueueAgents
    {
        #region Constructor

        /// <summary>
        /// Creates an empty agent row.
        /// </summary>
        public EfCallCenterQueueAgents()
        {
        }

        #endregion

        #region Properties

        /// <summary>Key part 1; with <see cref="UserId"/> the FK to the container user.</summary>
        public Guid ContainerId { get; set; }

        /// <summary>Key part 2; with <see cref="ContainerId"/> the FK to the container user.</summary>
        public Guid UserId { get; set; }

        /// <summary>Key part 3 and FK to the queue.</summary>
        public Guid QueueId { get; set; }

        /// <summary>Tier level of the agent in the queue.</summary>
        public int AgentLevel { get; set; }

        /// <summary>Priority of the agent within the level.</summary>
        public int AgentPriority { get; set; }

        /// <summary>Further settings as key=value; text.</summary>
        public string Extensions { get; set; }

        #endregion

        #region Navigation

        /// <summary>
        /// The container user behind the agent. Read only: the module sets it to null before saving
        /// so that EF neither inserts nor attaches it.
        /// </summary>
        public EfCallCenterContainerUsers ContainerUser { get; set; }

        #endregion

        #region Model

        /// <summary>
        /// Maps the agent with its composite key and its relation to the container user. The relation
        /// to the queue is set up by <see cref="EfCallCenterQueue.OnModelCreating"/>.
        /// </summary>
        /// <param name="a_modelBuilder">The builder of CCMDbContext.</param>
        public static void OnModelCreating(DbModelBuilder a_modelBuilder)
        {
            if (a_modelBuilder == null)
                throw new ArgumentNullException(nameof(a_modelBuilder));

            var entity = a_modelBuilder.Entity<EfCallCenterQueueAgents>();
            entity.ToTable("EfCallCenterQueueAgents", "dbo");
            entity.HasKey(a => new { a.ContainerId, a.UserId, a.QueueId });

            // Cascade: a container user may be removed before its agent rows (AddOrUpdateContainer
            // does so), and the container's own cascade to its users must reach the agents too.
            // The queue side cascades as well; the two paths do not meet, as container -> queues
            // does not cascade.
            entity.HasRequired(a => a.ContainerUser)
                  .WithMany()
                  .HasForeignKey(a => new { a.ContainerId, a.UserId })
                  .WillCascadeOnDelete(true);
        }

        #endregion
    }
}
