using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Ardalis.GuardClauses;
using CALBEREL.Atlas.ScheduleCollection.Public;
using CALBEREL.Atlas.TeamDesk.ExtensionMethods;

namespace CALBEREL.Atlas.TeamDesk
{
    /// <summary>
    /// The full configuration of a container with its queues, as read and as sent for an update.
    /// </summary>
    public class CCConfigurationContainer : CCConfigurationContainerBase
    {
        #region Fields

        private readonly List<CCConfigurationQueue> m_queues = new List<CCConfigurationQueue>();
        private ConcurrentDictionary<string, string> m_extensions = new ConcurrentDictionary<string, string>();

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a container with the defaults of a new container row.
        /// </summary>
        /// <param name="a_id">The container's id.</param>
        public CCConfigurationContainer(Guid a_id)
            : base(a_id)
        {
        }

        /// <summary>
        /// Creates a full container from a summary: the settings and the users are taken over, the
        /// queue summaries are not. The mapper adds the full queues afterwards, and taking the
        /// summaries too would list each queue twice.
        /// </summary>
        /// <param name="a_source">The summary. Its users are shared, not copied.</param>
        /// <exception cref="ArgumentNullException">a_source is null.</exception>
        public CCConfigurationContainer(CCConfigurationContainerBase a_source)
            : base(Guard.Against.Null(a_source, nameof(a_source)).ID)
        {
            IsActiveCallCenter = a_source.IsActiveCallCenter;
            IsActiveAnalytics = a_source.IsActiveAnalytics;
            IsDirectCallsEnabled = a_source.IsDirectCallsEnabled;
            Name = a_source.Name;
            Description = a_source.Description;
            DataProtectionLevel = a_source.DataProtectionLevel;
            CreatedUTC = a_source.CreatedUTC;
            LastModifiedUTC = a_source.LastModifiedUTC;

            foreach (CCConfigurationUser user in a_source.Users)
            {
                AddUser(user);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Additional key/value settings of the container. Never null: the manager reads IsEmpty
        /// without a check, and the mapper leaves it untouched when the stored text is blank. An
        /// empty dictionary leaves the stored extensions as they are.
        /// </summary>
        public ConcurrentDictionary<string, string> Extensions
        {
            get => m_extensions;
            set => m_extensions = value ?? new ConcurrentDictionary<string, string>();
        }

        /// <summary>
        /// A request flag for the analytics listeners: drop the data held for the container. It is
        /// not stored; the manager copies it from the request into the update event.
        /// </summary>
        public bool DiscardExistingData { get; set; }

        /// <summary>
        /// The container's queues, in the order they were added. For an update this is the
        /// complete set: stored queues missing here are removed.
        /// </summary>
        public IEnumerable<CCConfigurationQueue> Queues => m_queues.AsReadOnly();

        #endregion

        #region Methods

        /// <exception cref="ArgumentNullException">a_queue is null.</exception>
        public void AddQueue(CCConfigurationQueue a_queue)
        {
            Guard.Against.NullObjectWithArgumentNullException(a_queue, nameof(a_queue));

            m_queues.Add(a_queue);
        }

        /// <summary>
        /// Checks what storing the container relies on, before any database access: ids that are
        /// not empty and not repeated, names that are not blank, queue sounds with a usage, and a
        /// sound for every exclusion of a queue's schedule. Without these checks the same faults
        /// would surface in the middle of the update and roll it back, often with a misleading
        /// message.
        /// </summary>
        /// <exception cref="ArgumentException">A check failed (ArgumentNullException or
        /// ArgumentOutOfRangeException for the specific cases).</exception>
        public void Validate()
        {
            Guard.Against.EmptyGuid(ID, nameof(ID));
            Guard.Against.NullOrWhiteSpace(Name, nameof(Name));

            // User ids cannot be empty (CCConfigurationUser refuses them), but a repeated user
            // would be added twice.
            HashSet<Guid> userIds = new HashSet<Guid>();
            foreach (CCConfigurationUser user in Users)
            {
                if (!userIds.Add(user.ID))
                {
                    throw new ArgumentException($"User {user.ID} is listed twice in container {ID}.", nameof(Users));
                }
            }

            HashSet<Guid> queueIds = new HashSet<Guid>();
            foreach (CCConfigurationQueue queue in Queues)
            {
                if (queue.ID.Equals(Guid.Empty))
                {
                    throw new ArgumentNullException(nameof(Queues), $"Queue '{queue.Name}' has no id.");
                }
                if (!queueIds.Add(queue.ID))
                {
                    throw new ArgumentException($"Queue {queue.ID} is listed twice in container {ID}.", nameof(Queues));
                }

                ValidateQueue(queue);
            }
        }

        #endregion

        #region Helper

        private static void ValidateQueue(CCConfigurationQueue a_queue)
        {
            if (string.IsNullOrWhiteSpace(a_queue.Name))
            {
                throw new ArgumentNullException(nameof(Queues), $"Queue {a_queue.ID} has no name.");
            }

            // Agents are keyed by their user id within a queue.
            HashSet<Guid> agentIds = new HashSet<Guid>();
            foreach (CCConfigurationAgent agent in a_queue.Agents)
            {
                if (agent.ID.Equals(Guid.Empty))
                {
                    throw new ArgumentNullException(nameof(Queues), $"An agent of queue {a_queue.ID} has no user id.");
                }
                if (!agentIds.Add(agent.ID))
                {
                    throw new ArgumentException($"Agent {agent.ID} is listed twice in queue {a_queue.ID}.", nameof(Queues));
                }
            }

            // A queue keeps its forwardings keyed by id, and a repeated id throws there.
            HashSet<Guid> forwardingIds = new HashSet<Guid>();
            foreach (CCConfigurationForwarding forwarding in a_queue.Forwardings)
            {
                if (forwarding.ID.Equals(Guid.Empty))
                {
                    throw new ArgumentNullException(nameof(Queues), $"A forwarding of queue {a_queue.ID} has no id.");
                }
                if (!forwardingIds.Add(forwarding.ID))
                {
                    throw new ArgumentException($"Forwarding {forwarding.ID} is listed twice in queue {a_queue.ID}.", nameof(Queues));
                }
            }

            // An empty sound id means "the default sound of this usage" and is never linked. A
            // real sound is linked with its usage, and a link refuses Unknown.
            HashSet<Guid> soundIds = new HashSet<Guid>();
            foreach (CCConfigurationSoundBase sound in a_queue.Sounds)
            {
                if (sound.ID.Equals(Guid.Empty))
                {
                    continue;
                }
                if (sound.SoundUsage == ATCallCenterSoundUsage.Unknown)
                {
                    throw new ArgumentOutOfRangeException(nameof(Queues), $"Sound {sound.ID} of queue {a_queue.ID} has no usage.");
                }
                if (!soundIds.Add(sound.ID))
                {
                    throw new ArgumentException($"Sound {sound.ID} is listed twice in queue {a_queue.ID}.", nameof(Queues));
                }
            }

            // The manager links every exclusion of the schedule with its sound from the map.
            foreach (IATScheduledExclusion exclusion in a_queue.ScheduledWeek.GetExclusions())
            {
                if (!a_queue.ScheduledExclusionsSoundMap.ContainsKey(exclusion.ID))
                {
                    throw new ArgumentOutOfRangeException(nameof(Queues), $"Exclusion {exclusion.ID} of queue {a_queue.ID} has no sound.");
                }
            }
        }

        #endregion
    }
}
