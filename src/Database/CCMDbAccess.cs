/*
 * A shared data-access object for call-center containers and their queues, operation times,
 * exclusions, users, agents, sounds, forwardings and global settings. Each public method opens its
 * own database context through CreateDbContext and disposes it before returning, so no tracked
 * entities outlive a call. Most writes and single reads pass that context to an overload that
 * takes it. Reads written out here use no-tracking queries and turn entities into CCMDb or ATDb
 * wrapper objects through Convert. The Exists methods log failures and answer false, the Get
 * methods wrap failures in InvalidOperationException, and CleanContainers purges the rows of
 * soft-deleted containers.
 */
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Log;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;

namespace CALBEREL.Atlas.TeamDesk.Database
{
    /// <summary>
    /// One object serves all callers through Instance; it holds no fields besides the lazy holder,
    /// so all per-call state lives in the context each method creates.
    /// </summary>
    internal class CCMDbAccess : CCMDbAccessBase
    {
        /// <summary>
        /// Lazy&lt;T&gt; built with only a factory uses the thread-safe mode, so the constructor
        /// runs once even when several threads read Instance at the same time.
        /// </summary>
        private static readonly Lazy<CCMDbAccess> DBAccess = new Lazy<CCMDbAccess>(() => new CCMDbAccess());

        /// <summary>
        /// Creates the shared object on first access and returns that same object afterwards.
        /// </summary>
        public static CCMDbAccess Instance
        {
            get
            {
                return DBAccess.Value;
            }
        }

        /// <summary>
        /// The using block disposes the context as soon as the context-taking overload returns, so
        /// one context covers only this one write.
        /// </summary>
        public override void AddOrUpdateContainer(CCMDbContainer a_dbContainer, string a_changingUserName)
        {
            using (var ctx = CreateDbContext())
            {
                AddOrUpdateContainer(ctx, a_dbContainer, a_changingUserName);
            }
        }

        public override void RemoveContainer(System.Guid a_containerID, string a_changingUserName)
        {
            // One transaction for the queue delete and the container update, so a failed update
            // takes the delete back.
            using (var ctx = CreateDbContext())
            using (var transaction = ctx.Database.BeginTransaction())
            {
                RemoveContainer(ctx, a_containerID, a_changingUserName);
                // Commit runs only if RemoveContainer returned normally; if it throws, the
                // transaction is disposed without a commit and rolled back.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns true only for a container row that exists and is not marked Deleted, so a
        /// soft-deleted container counts as missing.
        /// </summary>
        public bool ExistsContainer(System.Guid a_containerID)
        {
            // An empty Guid is rejected with ArgumentNullException rather than being looked up.
            if (Guid.Empty.Equals(a_containerID))
            {
                throw new ArgumentNullException(nameof(a_containerID));
            }

            using (var ctx = CreateDbContext())
            {
                try
                {
                    // The Deleted check sits in the predicate, so a flagged row gives null and the
                    // method answers false.
                    var efContainer = ctx.DsCallCenterContainers.EmReadFirstNoTracking(q => (q != null && q.ContainerId == a_containerID && !q.Deleted));
                    return (efContainer != null);
                }
                catch (Exception e)
                {
                    Log.Config.WARNING(() => $"Failed to retrieve container {a_containerID}, error {e.Message}");
                }
            }

            // Reached only after a caught exception, because the try block returns for both found
            // and not-found; callers cannot tell a failed read from a missing container.
            return false;
        }

        /// <summary>
        /// a_deeper has an effect only when a_deep is true. a_deleted keeps soft-deleted
        /// containers; CleanContainers calls (false, false, true) to get every row with only the
        /// eagerly included collections.
        /// </summary>
        public List<CCMDbContainer> GetContainers(bool a_deep, bool a_deeper, bool a_deleted = false)
        {
            using (var ctx = CreateDbContext())
            {
                try
                {
                    var dsContainers = ctx.DsCallCenterContainers;
                    // One no-tracking query eagerly includes each container's queues, their five
                    // child collections and the container users. Deleted rows are fetched too and
                    // filtered out in memory below.
                    var efContainers = dsContainers.EmQueryAllNoTracking(
                                          d => d.Queues,
                                          d => d.Queues.Select(q => q.OperationTimes),
                                          d => d.Queues.Select(q => q.OperationExclusions),
                                          d => d.Queues.Select(q => q.Agents),
                                          d => d.Queues.Select(q => q.Sounds),
                                          d => d.Queues.Select(q => q.Forwardings),
                                          d => d.Users);

                    if (!a_deleted)
                    {
                        // Filtering happens after the query, so the list shrinks in memory; with
                        // a_deleted true nothing is removed.
                        efContainers.RemoveAll(x => x.Deleted);
                    }

                    if (a_deep)
                    {
                        foreach (var efContainer in efContainers)
                        {
                            // Attaching puts the untracked graph under this context, which
                            // ctx.Entry needs in order to load collections and references for the
                            // queues below.
                            dsContainers.Attach(efContainer);
                            foreach (var queue in efContainer.Queues)
                            {
                                // Each ToList runs a query only for its side effect: the returned
                                // list is discarded, and the rows reach the queue's collections
                                // because the context links loaded entities to the tracked queue.
                                ctx.Entry(queue).Collection(q => q.Agents).Query().Where(qa => qa.QueueId.Equals(queue.QueueId)).ToList();
                                ctx.Entry(queue).Collection(q => q.OperationTimes).Query().Where(ot => ot.QueueId.Equals(queue.QueueId)).ToList();
                                ctx.Entry(queue).Collection(q => q.OperationExclusions).Query().Where(oe => oe.QueueID.Equals(queue.QueueId)).ToList();
                                ctx.Entry(queue).Collection(q => q.Sounds).Query().Where(qs => qs.QueueId.Equals(queue.QueueId)).ToList();
                                ctx.Entry(queue).Collection(q => q.Forwardings).Query().Where(qs => qs.OwnerQueueID.Equals(queue.QueueId)).ToList();

                                if (a_deeper)
                                {
                                    // Loads the Sound behind each queue sound and the
                                    // ContainerUser behind each agent, one query per item, so cost
                                    // grows with the number of sounds and agents.
                                    foreach (var sound in queue.Sounds)
                                    {
                                        ctx.Entry(sound).Reference(x => x.Sound).Load();
                                    }
                                    foreach (var agent in queue.Agents)
                                    {
                                        ctx.Entry(agent).Reference(x => x.ContainerUser).Load();
                                    }
                                }
                            }
                        }
                    }

                    // Conversion happens inside the using block, so everything loaded above is
                    // already in memory before the context is disposed; null entries are dropped.
                    return Convert(efContainers, efContainer => new CCMDbContainer(efContainer));
                }
                catch (Exception ex)
                {
                    // Any failure, including one in a loading step, surfaces as
                    // InvalidOperationException with the original as inner exception.
                    throw new InvalidOperationException("GetContainers failed", ex);
                }
            }
        }

        public override CCMDbContainer GetContainer(System.Guid a_containerID, bool a_deep, bool a_deeper)
        {
            using (var ctx = CreateDbContext())
            {
                return GetContainer(ctx, a_containerID, a_deep, a_deeper);
            }
        }

        // Container Queue(s) //

        public override void AddOrUpdateQueue(CCMDbQueue a_dbQueue, string a_changingUserName)
        {
            using (var ctx = CreateDbContext())
            {
                AddOrUpdateQueue(ctx, a_dbQueue, a_changingUserName);
            }
        }

        public override void RemoveQueue(System.Guid a_queueId, string a_changingUserName)
        {
            using (var ctx = CreateDbContext())
            {
                RemoveQueue(ctx, a_queueId, a_changingUserName);
            }
        }

        /// <summary>
        /// Unlike ExistsContainer, the predicate checks only the ID, so any stored queue row with
        /// that ID gives true.
        /// </summary>
        public bool ExistsQueue(Guid a_queueID)
        {
            if (Guid.Empty.Equals(a_queueID))
            {
                throw new ArgumentNullException(nameof(a_queueID));
            }

            using (var ctx = CreateDbContext())
            {
                try
                {
                    var efQueue = ctx.DsCallCenterQueues.EmReadFirstNoTracking(q => (q != null && q.QueueId.Equals(a_queueID)));
                    return (efQueue != null);
                }
                catch (Exception e)
                {
                    Log.Config.WARNING(() => $"Failed to retrieve queue {a_queueID}, error {e.Message}");
                }
            }

            // Reached only after a logged failure; missing and unreadable both give false.
            return false;
        }
        public override CCMDbQueue GetQueue(Guid a_queueID, bool a_deep)
        {
            using (var ctx = CreateDbContext())
            {
                return GetQueue(ctx, a_queueID, a_deep);
            }
        }

        /// <summary>
        /// By default the flag is false and is passed on unchanged to the context-taking overload.
        /// </summary>
        public override Dictionary<string, string> GetQueues(bool a_justActiveQueues = false)
        {
            using (var ctx = CreateDbContext())
            {
                return GetQueues(ctx, a_justActiveQueues);
            }
        }

        // Container Queue OperationTime(s) //

        public override void AddOrUpdateOperationTime(CCMDbOperationTime a_dbOperationTime, string a_changingUserName)
        {
            using (var ctx = CreateDbContext())
            {
                AddOrUpdateOperationTime(ctx, a_dbOperationTime, a_changingUserName);
            }
        }

        public override void RemoveOperationTime(System.Guid a_operationTimeID, string a_changingUserName)
        {
            using (var ctx = CreateDbContext())
            {
                RemoveOperationTime(ctx, a_operationTimeID, a_changingUserName);
            }
        }

        public override CCMDbOperationTime GetOperationTime(System.Guid a_operationTimeID)
        {
            using (var ctx = CreateDbContext())
            {
                return GetOperationTime(ctx, a_operationTimeID);
            }
        }

        // Container Queue OperationExclusion(s) //

        public override void AddOrUpdateQueueOperationExclusion(CCMDbOperationExclusion a_dbQueueOperationExclusion)
        {
            using (var ctx = CreateDbContext())
            {
                AddOrUpdateQueueOperationExclusion(ctx, a_dbQueueOperationExclusion);
            }
        }

        public override void RemoveQueueOperationExclusion(System.Guid a_queueID, System.Guid a_queueOperationExclusionID, string a_changingUserName)
        {
            using (var ctx = CreateDbContext())
            {
                RemoveQueueOperationExclusion(ctx, a_queueID, a_queueOperationExclusionID, a_changingUserName);
            }
        }

        /// <summary>
        /// Same pattern as ExistsQueue: an empty ID throws, a failed read is logged and reported as
        /// false.
        /// </summary>
        public bool ExistsQueueOperationExclusion(Guid a_queueOperationExclusionID)
        {
            if (Guid.Empty.Equals(a_queueOperationExclusionID))
            {
                throw new ArgumentNullException(nameof(a_queueOperationExclusionID));
            }

            using (var ctx = CreateDbContext())
            {
                try
                {
                    var efQueueOperationExclusion = ctx.DsCallCenterOperationExclusions.EmReadFirstNoTracking(x => (x != null && x.OperationExclusionID.Equals(a_queueOperationExclusionID)));
                    if (efQueueOperationExclusion != null)
                    {
                        return true;
                    }
                }
                catch (Exception e)
                {
                    Log.Config.WARNING(() => $"Failed to retrieve queue operation exclusion {a_queueOperationExclusionID}, error {e.Message}");
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null if the query result is null; otherwise one wrapper per non-null exclusion
        /// of the queue, an empty list when there are none.
        /// </summary>
        public List<CCMDbOperationExclusion> GetQueueOperationExclusions(Guid a_queueID)
        {
            if (Guid.Empty.Equals(a_queueID))
            {
                throw new ArgumentNullException(nameof(a_queueID));
            }

            using (var ctx = CreateDbContext())
            {
                try
                {
                    var efQueueOperationExclusions = ctx.DsCallCenterOperationExclusions.EmQueryNoTracking(x => (x != null && x.QueueID.Equals(a_queueID)));
                    if (efQueueOperationExclusions != null)
                    {
                        return Convert(efQueueOperationExclusions, efExclusion => new CCMDbOperationExclusion(efExclusion));
                    }
                }
                catch (Exception ex)
                {
                    // Failures are rethrown wrapped, unlike ExistsQueueOperationExclusion, which
                    // logs and returns false.
                    throw new InvalidOperationException("GetQueueOperationExclusions failed", ex);
                }
                // Reached only when the query produced null instead of a list.
                return null;
            }
        }

        public override CCMDbOperationExclusion GetQueueOperationExclusion(System.Guid a_queueID, System.Guid a_queueOperationExclusionID)
        {
            using (var ctx = CreateDbContext())
            {
                return GetQueueOperationExclusion(ctx, a_queueID, a_queueOperationExclusionID);
            }
        }

        // Container-User(s) //

        public override void AddOrUpdateContainerUser(CCMDbContainerUser a_dbContainerUser, string a_changingUserName)
        {
            using (var ctx = CreateDbContext())
            {
                AddOrUpdateContainerUser(ctx, a_dbContainerUser, a_changingUserName);
            }
        }

        public override void RemoveContainerUser(System.Guid a_containerID, System.Guid a_userID, string a_changingUserName)
        {
            using (var ctx = CreateDbContext())
            {
                RemoveContainerUser(ctx, a_containerID, a_userID, a_changingUserName);
            }
        }

        public override CCMDbContainerUser GetContainerUser(System.Guid a_containerID, System.Guid a_userID)
        {
            using (var ctx = CreateDbContext())
            {
                return GetContainerUser(ctx, a_containerID, a_userID);
            }
        }

        // Queue Agent(s) //

        public override void AddOrUpdateQueueAgent(CCMDbQueueAgent a_dbQueueAgent, string a_changingUserName)
        {
            using (var ctx = CreateDbContext())
            {
                AddOrUpdateQueueAgent(ctx, a_dbQueueAgent, a_changingUserName);
            }
        }

        public override void RemoveQueueAgent(System.Guid a_containerID, System.Guid a_userID, System.Guid a_queueID, string a_changingUserName)
        {
            using (var ctx = CreateDbContext())
            {
                RemoveQueueAgent(ctx, a_containerID, a_userID, a_queueID, a_changingUserName);
            }
        }

        public override CCMDbQueueAgent GetQueueAgent(System.Guid a_containerID, System.Guid a_userID, System.Guid a_queueID)
        {
            using (var ctx = CreateDbContext())
            {
                return GetQueueAgent(ctx, a_containerID, a_userID, a_queueID);
            }
        }

        /// <summary>
        /// Sound writes take no changing-user name, unlike container, queue and agent writes.
        /// </summary>
        public override void AddOrUpdateSound(CCMDbSound a_dbSound)
        {
            using (var ctx = CreateDbContext())
            {
                AddOrUpdateSound(ctx, a_dbSound);
            }
        }

        public override void RemoveSound(System.Guid a_soundID)
        {
            using (var ctx = CreateDbContext())
            {
                RemoveSound(ctx, a_soundID);
            }
        }

        /// <summary>
        /// Returns every stored sound with its SoundUsages included; no filter is applied.
        /// </summary>
        public List<CCMDbSound> GetSounds()
        {
            using (var ctx = CreateDbContext())
            {
                try
                {
                    var efSounds = ctx.DsCallCenterSounds.EmQueryAllNoTracking(d => d.SoundUsages);

                    return Convert(efSounds, efSound => new CCMDbSound(efSound));
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("GetSounds failed", ex);
                }
            }
        }

        /// <summary>
        /// Reads with a tracking LINQ query; SingleOrDefault throws if more than one row has the
        /// ID, and that surfaces as InvalidOperationException.
        /// </summary>
        public CCMDbSound GetSound(System.Guid a_soundID)
        {
            if (Guid.Empty.Equals(a_soundID))
            {
                throw new ArgumentNullException(nameof(a_soundID));
            }

            using (var ctx = CreateDbContext())
            {
                try
                {
                    var efSound = (
                    from q in ctx.DsCallCenterSounds where q.SoundId.Equals(a_soundID)
                    select q).SingleOrDefault();

                    if (efSound != null)
                    {
                        // The entity must belong to ctx so that ctx.Entry can load its SoundUsages
                        // in the next step.
                        ctx.DsCallCenterSounds.Attach(efSound);

                        // Need this in order to set QueueID of QueueSound
                        (from qa in ctx.Entry(efSound).Collection(c => c.SoundUsages).Query()
                            where (qa.SoundId == a_soundID) select qa).ToList();

                        // The wrapper is built while the context is still open, after the usages
                        // have been loaded into the entity.
                        return new CCMDbSound(efSound);
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("GetSound failed", ex);
                }
            }
        }
        public override void AddOrUpdateQueueSound(CCMDbQueueSound a_dbQueueSound)
        {
            using (var ctx = CreateDbContext())
            {
                AddOrUpdateQueueSound(ctx, a_dbQueueSound);
            }
        }

        /// <summary>
        /// The queue, the sound and the usage are passed together to pick the row, so one sound can
        /// be linked to one queue under several usages.
        /// </summary>
        public override void RemoveQueueSound(Guid a_queueID, Guid a_soundID, SoundUsage a_usage, string a_changingUserName)
        {
            using (var ctx = CreateDbContext())
            {
                RemoveQueueSound(ctx, a_queueID, a_soundID, a_usage, a_changingUserName);
            }
        }

        public override CCMDbQueueSound GetQueueSound(System.Guid a_queueID, System.Guid a_soundID, SoundUsage a_usage)
        {
            using (var ctx = CreateDbContext())
            {
                return GetQueueSound(ctx, a_queueID, a_soundID, a_usage);
            }
        }

        public override void AddOrUpdateQueueForwarding(CCMDbQueueForwarding a_dbQueueForwarding, string a_changingUserName)
        {
            using (var ctx = CreateDbContext())
            {
                AddOrUpdateQueueForwarding(ctx, a_dbQueueForwarding, a_changingUserName);
            }
        }

        /// <summary>
        /// A forwarding is addressed by its own ID alone, without the owning queue.
        /// </summary>
        public override void RemoveQueueForwarding(System.Guid a_ID, string a_changingUserName)
        {
            using (var ctx = CreateDbContext())
            {
                RemoveQueueForwarding(ctx, a_ID, a_changingUserName);
            }
        }

        public override CCMDbQueueForwarding GetQueueForwarding(System.Guid a_ID)
        {
            using (var ctx = CreateDbContext())
            {
                return GetQueueForwarding(ctx, a_ID);
            }
        }

        /// <summary>
        /// Works on DsOperationExclusions through ATDbOperationExclusion, a separate set from the
        /// per-queue CCMDbOperationExclusion rows in DsCallCenterOperationExclusions.
        /// </summary>
        public override void AddOrUpdateOperationExclusion(ATDbOperationExclusion a_dbOperationExclusion)
        {
            using (var ctx = CreateDbContext())
            {
                AddOrUpdateOperationExclusion(ctx, a_dbOperationExclusion);
            }
        }
        /// <summary>
        /// a_justIfNotUsed is passed on unchanged; with the default false no usage condition is
        /// requested.
        /// </summary>
        public override void RemoveOperationExclusion(System.Guid a_ID, bool a_justIfNotUsed = false)
        {
            using (var ctx = CreateDbContext())
            {
                RemoveOperationExclusion(ctx, a_ID, a_justIfNotUsed);
            }
        }

        /// <summary>
        /// Returns every row of the shared exclusion set, with no filter.
        /// </summary>
        public List<ATDbOperationExclusion> GetOperationExclusions()
        {
            using (var ctx = CreateDbContext())
            {
                try
                {
                    var efOperationExclusions = ctx.DsOperationExclusions.EmQueryAllNoTracking();
                    return Convert(efOperationExclusions, efOperationExclusion => new ATDbOperationExclusion(efOperationExclusion));
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("GetOperationExclusions failed", ex);
                }
            }
        }

        /// <summary>
        /// Returns every global setting row as a wrapper; failures are rethrown wrapped.
        /// </summary>
        public List<CCMDbGlobalSetting> GetGlobalTeamDeskSettings()
        {
            using (var ctx = CreateDbContext())
            {
                try
                {
                    var efGlobalSettings = ctx.DsCallCenterGlobalSettings.EmQueryAllNoTracking();
                    return Convert(efGlobalSettings, efGlobalSetting => new CCMDbGlobalSetting(efGlobalSetting));
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("GetTeamDeskGlobalSettings failed", ex);
                }
            }
        }


        /// <summary>
        /// Tracking read with SingleOrDefault: more than one matching row throws and is rethrown
        /// wrapped, while no row gives null.
        /// </summary>
        public ATDbOperationExclusion GetOperationExclusion(System.Guid a_ID)
        {
            if (Guid.Empty.Equals(a_ID))
            {
                throw new ArgumentNullException(nameof(a_ID));
            }

            using (var ctx = CreateDbContext())
            {
                try
                {
                    var efOperationExclusion = (
                    from q in ctx.DsOperationExclusions
                    where q.ID.Equals(a_ID)
                    select q).SingleOrDefault();

                    if (efOperationExclusion != null)
                    {
                        return new ATDbOperationExclusion(efOperationExclusion);
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("GetOperationExclusion failed", ex);
                }
            }
        }
        public override void AddOrUpdateGlobalSetting(CCMDbGlobalSetting a_globalSetting)
        {
            using (var ctx = CreateDbContext())
            {
                AddOrUpdateGlobalSetting(ctx, a_globalSetting);
            }
        }

        /// <summary>
        /// Returns null when no setting has the ID; read failures are rethrown wrapped rather than
        /// logged.
        /// </summary>
        public CCMDbGlobalSetting GetGlobalSetting(Guid a_settingId)
        {
            if (Guid.Empty.Equals(a_settingId))
            {
                throw new ArgumentNullException(nameof(a_settingId));
            }

            using (var ctx = CreateDbContext())
            {
                try
                {
                    var efGlobalSetting = ctx.DsCallCenterGlobalSettings.EmReadFirstNoTracking(x => x != null && x.SettingId.Equals(a_settingId));
                    if (efGlobalSetting != null)
                    {
                        return new CCMDbGlobalSetting(efGlobalSetting);
                    }

                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("GetGlobalSetting failed", ex);
                }
                return null;
            }
        }

        /// <summary>
        /// Every public method calls this once, so contexts are never shared between calls; the
        /// connection comes from the entry named "Main".
        /// </summary>
        private CCMDbContext CreateDbContext()
        {
            return CCMDbContext.Create(ATDataServices.GetDBConnection("Main"), true);
        }
        /// <summary>
        /// A null list gives null, and null items are skipped, so the result can be shorter than
        /// the input: [a, null, b] gives two wrappers.
        /// </summary>
        private List<TOut> Convert<TOut, TIn>(List<TIn> a_efItems, Func<TIn, TOut> conversionFunc)
           where TOut : class
           where TIn : class
        {
            if (a_efItems == null)
            {
                return null;
            }

            var result = new List<TOut>();
            foreach (var efItem in a_efItems)
            {
                if (efItem != null)
                {
                    var dbItem = conversionFunc(efItem);
                    result.Add(dbItem);
                }
            }
            return result;
        }

        /// <summary>
        /// Physically removes containers already flagged Deleted, one context per container. An
        /// exception stops the loop; containers purged before it stay purged and the rest wait for
        /// the next run.
        /// </summary>
        public void CleanContainers()
        {
            Log.Config.TRACE(() => "Removing deleted containers: START");

            try
            {
                //get all containers, including the deleted ones
                var containers = GetContainers(false, false, true);
                // The list comes from GetContainers with a_deleted true; rows not flagged Deleted
                // are skipped here.
                foreach (var dbContainer in containers)
                {
                    if (dbContainer.Deleted)
                    {
                        using (var ctx = CreateDbContext())
                        {
                            //cascade delete is not enabled on all relationships (tables), need to delete queues connected with the container
                            ctx.Database.ExecuteSqlCommand(
                                "DELETE FROM dbo.EfCallCenterQueue WHERE ContainerId=@coId",
                                new SqlParameter("@coId", dbContainer.ID)
                            );

                            var dsContainers = ctx.DsCallCenterContainers;
                            // A tracking read, unlike the no-tracking reads elsewhere, so the
                            // entity belongs to ctx when EmRemove and SaveChanges act on it.
                            var efContainer = dsContainers.EmReadFirst(q => (q != null && q.ContainerId.Equals(dbContainer.ID)));

                            // If the row no longer exists, nothing more happens for this container
                            // and the loop moves on.
                            if (efContainer != null)
                            {
                                dsContainers.EmRemove(ctx, efContainer);
                                ctx.SaveChanges();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The whole exception text is logged as a warning and not rethrown, so the caller
                // sees a normal return.
                Log.Config.WARNING(() => $"Failed to remove deleted containers: {ex}");
            }

            Log.Config.TRACE(() => "Removing deleted containers: FINISH");
        }
    }
}
