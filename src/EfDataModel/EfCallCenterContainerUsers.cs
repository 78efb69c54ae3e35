using System;
using System.Data.Entity;

namespace CALBEREL.Atlas.EfDataModel
{
    /// <summary>
    /// A user's membership and roles in one container, table dbo.EfCallCenterContainerUsers.
    /// </summary>
    public class EfCallCenterContainerUsers
    {
        #region Constructor

        /// <summary>
        /// Creates an empty membership row.
        /// </summary>
        public EfCallCenterContainerUsers()
        {
        }

        #endregion

        #region Properties

        /// <summary>Key part 1 and FK to the container.</summary>
        public Guid ContainerId { get; set; }

        /// <summary>Key part 2: the platform user's id.</summary>
        public Guid UserId { get; set; }

        /// <summary>Whether the user is a supervisor of the container.</summary>
        public bool HasSupervisorRole { get; set; }

        /// <summary>Whether the user is an analyst of the container.</summary>
        public bool HasAnalystRole { get; set; }

        /// <summary>Whether the user may be made an agent of the container's queues.</summary>
        public bool CanBeAssignedAgentRole { get; set; }

        /// <summary>Creation time (UTC).</summary>
        public DateTime DtCreated { get; set; }

        /// <summary>Further settings as key=value; text.</summary>
        public string Extensions { get; set; }

        #endregion

        #region Model

        /// <summary>
        /// Maps the membership with its composite key. The relation to the container is set up by
        /// <see cref="EfCallCenterContainer.OnModelCreating"/>, the one to the queue agents by
        /// <see cref="EfCallCenterQueueAgents.OnModelCreating"/>.
        /// </summary>
        /// <param name="a_modelBuilder">The builder of CCMDbContext.</param>
        public static void OnModelCreating(DbModelBuilder a_modelBuilder)
        {
            if (a_modelBuilder == null)
                throw new ArgumentNullException(nameof(a_modelBuilder));

            var entity = a_modelBuilder.Entity<EfCallCenterContainerUsers>();
            entity.ToTable("EfCallCenterContainerUsers", "dbo");
            // The order (ContainerId, UserId) is the order of the queue agents' composite FK.
            entity.HasKey(u => new { u.ContainerId, u.UserId });
        }

        #endregion
    }
}
