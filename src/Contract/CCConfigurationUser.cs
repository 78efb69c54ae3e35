using System;
using Ardalis.GuardClauses;
using CALBEREL.Atlas.TeamDesk.ExtensionMethods;

namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// A user's membership in a container and the roles the user has there.
    /// </summary>
    public class CCConfigurationUser
    {
        #region Constructors

        /// <summary>
        /// Creates a member with the defaults of a new container user row: agent role assignable,
        /// no supervisor or analyst role, created now.
        /// </summary>
        /// <param name="a_id">The user's id.</param>
        /// <exception cref="ArgumentNullException">a_id is <see cref="Guid.Empty"/>.</exception>
        public CCConfigurationUser(Guid a_id)
        {
            // The mapper relies on this check: it builds users from rows and only then guards the
            // result, so an empty id must already fail here.
            Guard.Against.EmptyGuid(a_id, nameof(a_id));

            ID = a_id;
            CanBeAssignedAgentRole = true;
            CreatedUTC = DateTime.UtcNow;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The user's id.
        /// </summary>
        public Guid ID { get; }

        public bool HasSupervisorRole { get; set; }

        public bool HasAnalystRole { get; set; }

        /// <summary>
        /// Whether the user may be an agent of the container's queues. Queues with
        /// ContainerUserAsAgent take every such user as agent.
        /// </summary>
        public bool CanBeAssignedAgentRole { get; set; }

        /// <summary>
        /// When the user joined the container. The licence manager asks for licences in this
        /// order, earliest first.
        /// </summary>
        public DateTime CreatedUTC { get; set; }

        #endregion

        #region Overrides

        /// <summary>
        /// The licence manager logs users with this text.
        /// </summary>
        public override string ToString()
        {
            return $"{ID} (supervisor: {HasSupervisorRole}, analyst: {HasAnalystRole}, agent: {CanBeAssignedAgentRole})";
        }

        #endregion
    }
}
