/*
 * Write-side entry point for TeamDesk configuration: one shared instance whose methods forward
 * changes to queues, agents, sounds, settings, operation exclusions and containers to the
 * CCMDbAccess singleton. Most methods are one-line pass-throughs. The queue strategy and
 * add-agents methods instead load the queue, change it and write it back, and they log and rethrow
 * any exception. The Queue methods at the top pass the fixed string "module" as their last
 * argument, while the remove methods for queue sounds, containers and container users take that
 * value from the caller.
 */
using System;
using System.Linq;
using CALBEREL.Atlas.ScheduleCollection.Public;
using CALBEREL.Atlas.TeamDesk.Database;
using CALBEREL.Atlas.TeamDesk.ExtensionMethods;


namespace CALBEREL.Atlas.TeamDesk.Configuration
{
    internal class CCConfigurationCommandManager
    {
        /// <summary>
        /// The private constructor and this static field make Instance the only object of the
        /// class, and every caller reaches the methods through it.
        /// </summary>
        internal static readonly CCConfigurationCommandManager Instance = new CCConfigurationCommandManager();
  
        private CCConfigurationCommandManager()
        { }

        #region Queue Command Member

        /// <summary>
        /// Builds the queue agent row from the agent's ID, level and priority and hands it to
        /// AddOrUpdateQueueAgent, which decides whether the row is added or replaced.
        /// </summary>
        internal void QueueAddAgent(Guid a_containerId, Guid a_queueId, CCConfigurationAgent a_agent)
        {
            CCMDbAccess.Instance.AddOrUpdateQueueAgent(new CCMDbQueueAgent(a_containerId, a_agent.ID,
                                                                            a_queueId, a_agent.AgentLevel, a_agent.AgentPriority), "module");
        }
        /// <summary>
        /// Makes exactly the same call as QueueAddAgent, so an update behaves like an add for an
        /// agent already in the queue.
        /// </summary>
        internal void QueueUpdateAgent(Guid a_containerId, Guid a_queueId, CCConfigurationAgent a_agent)
        {
            CCMDbAccess.Instance.AddOrUpdateQueueAgent(new CCMDbQueueAgent(a_containerId, a_agent.ID,
                                                                            a_queueId, a_agent.AgentLevel, a_agent.AgentPriority), "module");
        }
        internal void QueueRemoveAgent(Guid a_containerId, Guid a_queueId, Guid a_userId)
        {

            // The argument order here is container, user, queue, which differs from this method's
            // own container, queue, user order.
            CCMDbAccess.Instance.RemoveQueueAgent(a_containerId, a_userId, a_queueId, "module");
        }
        internal void QueueChangeStrategy(Guid a_containerId, Guid a_queueId, ATCallCenterQueueStrategy a_strategy)
        {
            // container is by the db read and write active (so it isn't necessary to read the db active flag)
            // general complicated active rules for queues are not used!
            try
            {
                // The queue is read with false as its second argument, the a_deep flag in
                // GetQueueFromDbById. A missing queue becomes an ApplicationException, which the
                // catch below logs and rethrows.
                CCMDbQueue dbQueue = CCMDbAccess.Instance.GetQueue(a_queueId, false);
                if (dbQueue == null)
                    throw new ApplicationException($"Queue {a_queueId} does not exist!");
                // This is an enum-to-enum cast by underlying integer value with no range check, so
                // ATCallCenterQueueStrategy and Strategy must keep matching numbers.
                dbQueue.Strategy = (Strategy)a_strategy;
                CCMDbAccess.Instance.AddOrUpdateQueue(dbQueue, "module");
            }
            catch (Exception e)
            {
                Log.Config.ERROR(e);
                // A bare throw keeps the original stack trace for the caller after logging.
                throw;
            }
        }
        internal void QueueChangeAddAgentsBehaviour(Guid a_containerId, Guid a_queueId, bool a_addAgentsAutomatically, int a_agentLevel, int a_agentPosition)
        {
            // container is by the db read and write active (so it isn't necessary to read the db active flag)
            // general complicated active rules for queues are not used!
            try
            {
                CCMDbQueue dbQueue = CCMDbAccess.Instance.GetQueue(a_queueId, false);
                if (dbQueue == null)
                    throw new ApplicationException($"Queue {a_queueId} does not exist!");

                // The flag is written back before any agent is added, so that call has already
                // been made if the loop below throws. Setting the flag to false returns right
                // after the write and leaves existing queue agents in place.
                dbQueue.ContainerUserAsAgent = a_addAgentsAutomatically;

                CCMDbAccess.Instance.AddOrUpdateQueue(dbQueue, "module");

                // just add agents if flag is true
                if (dbQueue.ContainerUserAsAgent == false)
                    return;

                // Both deep flags are set here, as in CCConfigurationQueryManager.GetContainer,
                // because the container's Users are read below.
                CCMDbContainer dbContainer = CCMDbAccess.Instance.GetContainer(a_containerId, true, true);

                var allConfigurationUser = dbContainer.Users.Where(u => u.CanBeAssignedAgentRole == true);
                foreach (var configurationUser in allConfigurationUser)
                {
                    // A user who is already an agent of the queue, matched by UserID, is skipped,
                    // so repeated calls only add missing users. Each new agent gets the same
                    // a_agentLevel and a_agentPosition. Example: eligible users A, B and C with B
                    // already queued adds only A and C.
                    bool isQueueAgent = dbQueue.Agents.Exists(x => x.UserID.Equals(configurationUser.ID));
                    if (isQueueAgent == false)
                    {
                        // add agent to queue
                        CCMDbQueueAgent newDbQueueAgent = new CCMDbQueueAgent(dbContainer.ID, configurationUser.ID, dbQueue.ID,
                                                                              a_agentLevel, a_agentPosition);
                        CCMDbAccess.Instance.AddOrUpdateQueueAgent(newDbQueueAgent, "module");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Config.ERROR(e);
                throw;
            }
        }

        #endregion

        #region QueueOperation Member
        internal void AddOrUpdateQueueOperationExclusion(CCMDbOperationExclusion a_opEx)
        {
            CCMDbAccess.Instance.AddOrUpdateQueueOperationExclusion(a_opEx);
        }
        #endregion

        #region Global TeamDesk Setting Command
        internal void AddOrUpdateGlobalSetting(CCMDbGlobalSetting a_globalSetting)
        {
            CCMDbAccess.Instance.AddOrUpdateGlobalSetting(a_globalSetting);
        }
 
        internal void RemoveSound(Guid a_soundId)
        {
            CCMDbAccess.Instance.RemoveSound(a_soundId);
        }
        #endregion

        #region QueueSound Member
        internal void RemoveQueueSound(Guid a_dbQueueId, Guid a_dbSoundId, SoundUsage a_usage, string a_changingUserName)
        {
            CCMDbAccess.Instance.RemoveQueueSound(a_dbQueueId, a_dbSoundId, a_usage, a_changingUserName);
        }
        #endregion

        #region Curant List Member
        internal void RemoveOperationExclusionFromDb(Guid a_Id)
        {
            CCMDbAccess.Instance.RemoveOperationExclusion(a_Id, false);
        }

        internal void RemoveContainerFromDbById(Guid a_containerId, string a_changingUser)
        {
            CCMDbAccess.Instance.RemoveContainer(a_containerId, a_changingUser);
        }
        #endregion

        #region New Functions
        internal void RemoveQueueOperationExclusionFromDb(Guid a_queueId, Guid a_queueOperationExclusionId, string a_changingUserName)
        {
            CCMDbAccess.Instance.RemoveQueueOperationExclusion(a_queueId, a_queueOperationExclusionId, a_changingUserName);
        }
        internal void RemoveContainerUserFromDb(Guid a_containerId, Guid a_containerUserId, string a_changingUserName)
        {
            CCMDbAccess.Instance.RemoveContainerUser(a_containerId, a_containerUserId, a_changingUserName);
        }
        #endregion

        #region Clean up
        internal void CleanContainers()
        {
            CCMDbAccess.Instance.CleanContainers();
        }
        #endregion

        #region General routines
        internal void AddOrUpdateSound(CCMDbSound a_dbSound)
        {
            CCMDbAccess.Instance.AddOrUpdateSound(a_dbSound);
        }
        internal void AddOrUpdateOperationExclusion(ATDbOperationExclusion a_opEx)
        {
            CCMDbAccess.Instance.AddOrUpdateOperationExclusion(a_opEx);
        }
        #endregion
    }
}
