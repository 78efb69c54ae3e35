using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.ResX;

namespace CALBEREL.Atlas.TeamDesk.Database
{
    /// <summary>
    /// Each abstract member has a protected overload below that takes a CCMDbContext, so a derived
    /// class can implement it by supplying a context and calling that overload. The two static
    /// helpers edit an extension string and use no context at all.
    /// </summary>
    abstract class CCMDbAccessBase

    {
        /// <summary>
        /// a_deep and a_deeper select how much related data GetContainer loads; the protected
        /// overload shows which collections each flag adds.
        /// </summary>
        public abstract void AddOrUpdateContainer(CCMDbContainer a_dbContainer, string a_changingUserName);
        public abstract void RemoveContainer(Guid a_containerID, string a_changingUserName);
        public abstract CCMDbContainer GetContainer(Guid a_containerID, bool a_deep, bool a_deeper);

        public abstract void AddOrUpdateQueue(CCMDbQueue a_dbQueue, string a_changingUserName);
        public abstract void RemoveQueue(Guid a_queueId, string a_changingUserName);
        public abstract CCMDbQueue GetQueue(Guid a_queueID, bool a_deep);
        /// <summary>
        /// With the default false, every queue is listed. With true, only queues whose container is
        /// active are kept. Keys are queue IDs as strings and values are queue names.
        /// </summary>
        public abstract Dictionary<string, string> GetQueues(bool a_justActiveQueues = false);

        public abstract void AddOrUpdateOperationTime(CCMDbOperationTime a_dbOperationTime, string a_changingUserName);
        public abstract void RemoveOperationTime(Guid a_operationTimeID, string a_changingUserName);
        public abstract CCMDbOperationTime GetOperationTime(Guid a_operationTimeID);

        /// <summary>
        /// Like the sound, operation exclusion and global setting writes, this takes no changing
        /// user name, so it stamps no container.
        /// </summary>
        public abstract void AddOrUpdateQueueOperationExclusion(CCMDbOperationExclusion a_dbQueueOperationExclusion);
        public abstract void RemoveQueueOperationExclusion(Guid a_queueID, Guid a_queueOperationExclusionID, string a_changingUserName);
        public abstract CCMDbOperationExclusion GetQueueOperationExclusion(Guid a_queueID, Guid a_queueOperationExclusionID);

        public abstract void AddOrUpdateContainerUser(CCMDbContainerUser a_dbContainerUser, string a_changingUserName);
        public abstract void RemoveContainerUser(Guid a_containerID, Guid a_userID, string a_changingUserName);
        public abstract CCMDbContainerUser GetContainerUser(Guid a_containerID, Guid a_userID);

        public abstract void AddOrUpdateQueueAgent(CCMDbQueueAgent a_dbQueueAgent, string a_changingUserName);
        public abstract void RemoveQueueAgent(Guid a_containerID, Guid a_userID, Guid a_queueID, string a_changingUserName);
        public abstract CCMDbQueueAgent GetQueueAgent(Guid a_containerID, Guid a_userID, Guid a_queueID);

        /// <summary>
        /// Sound records are not tied to a queue. These two calls take neither a queue nor a user
        /// name.
        /// </summary>
        public abstract void AddOrUpdateSound(CCMDbSound a_dbSound);
        public abstract void RemoveSound(Guid a_soundID);
        public abstract void AddOrUpdateQueueSound(CCMDbQueueSound a_dbQueueSound);
        /// <summary>
        /// Queue sounds are keyed by queue, sound and usage together, so removal and lookup only
        /// find a row when the usage also matches.
        /// </summary>
        public abstract void RemoveQueueSound(Guid a_queueID, Guid a_soundID, SoundUsage a_usage, string a_changingUserName);
        public abstract CCMDbQueueSound GetQueueSound(Guid a_queueID, Guid a_soundID, SoundUsage a_usage);

        public abstract void AddOrUpdateQueueForwarding(CCMDbQueueForwarding a_dbQueueForwarding, string a_changingUserName);
        public abstract void RemoveQueueForwarding(Guid a_ID, string a_changingUserName);
        public abstract CCMDbQueueForwarding GetQueueForwarding(Guid a_ID);

        public abstract void AddOrUpdateOperationExclusion(ATDbOperationExclusion a_dbOperationExclusion);
        /// <summary>
        /// When a_justIfNotUsed is true, the exclusion is kept as long as any queue still links to
        /// it.
        /// </summary>
        public abstract void RemoveOperationExclusion(Guid a_ID, bool a_justIfNotUsed = false);

        public abstract void AddOrUpdateGlobalSetting(CCMDbGlobalSetting a_dbGlobalSetting);

        //---------------------------------------------------------------------------
        public static void AddOrUpdateExtension(string a_name, string a_value, ref string a_extensions)
        {
            // Parses the extension string into a name-value dictionary, sets a_name, and writes
            // the dictionary back into a_extensions. A blank input starts from an empty
            // dictionary, so adding "x" with "1" to an empty string gives a string holding only
            // that one pair.
            ConcurrentDictionary<string, string> extensions = new ConcurrentDictionary<string, string>();
            if (!String.IsNullOrWhiteSpace(a_extensions))
            { CCHelper.TryGetDictionaryFromString(a_extensions, out extensions, out _); }

            // The update delegate returns a_value and ignores oldValue, so a name that is already
            // present is overwritten, not kept.
            extensions.AddOrUpdate(a_name, a_value, (key, oldValue) => a_value);

            // The serialized result replaces the caller's string through the ref parameter. The
            // success flag and error output of the conversion are discarded.
            CCHelper.TryGetStringFromDictionary(extensions, out a_extensions, out _);
        }

        //---------------------------------------------------------------------------
        public static bool RemoveExtension(string a_name, out string a_value, ref string a_extensions)
        {
            // Removes a_name from the extension string and passes its value back out. It returns
            // false, with a_extensions left unchanged, when the string is blank, cannot be parsed,
            // or does not contain the name.
            a_value = "";
            if (String.IsNullOrWhiteSpace(a_extensions))
                return false;

            if (!CCHelper.TryGetDictionaryFromString(a_extensions, out var extensions, out _))
                return false;

            // When the key is missing, ConcurrentDictionary.TryRemove sets the out value to null.
            // So a_value is null after this false return, but an empty string after the two
            // earlier false returns.
            if (!extensions.TryRemove(a_name, out a_value))
                return false;

            // Removing the last pair yields an empty string rather than a serialized empty
            // dictionary. That matches the blank input that the checks above treat as having no
            // extensions.
            if (!extensions.IsEmpty)
                CCHelper.TryGetStringFromDictionary(extensions, out a_extensions, out _);
            else
                a_extensions = "";

            return true;
        }

        //-----------------------------------------------------------------------------
        protected void AddOrUpdateContainer(CCMDbContext a_dbContext, CCMDbContainer a_dbContainer, string a_changingUserName)
        {
            // Inserts a container or updates the stored one, then stamps it with the changing user
            // and the time, and saves. An empty ID is rejected with ArgumentNullException, whose
            // ParamName from nameof is just "ID".
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (a_dbContainer == null)
                throw new ArgumentNullException(nameof(a_dbContainer));
            if (Guid.Empty.Equals(a_dbContainer.ID))
                throw new ArgumentNullException(nameof(a_dbContainer.ID));
            if (String.IsNullOrWhiteSpace(a_changingUserName))
                throw new ArgumentNullException(nameof(a_changingUserName));

            try
            {
                DbSet<EfCallCenterContainer> dbSet = a_dbContext.DsCallCenterContainers;
                // The lookup does not filter on Deleted, so a soft-deleted container with this ID
                // is found here and is not added again.
                EfCallCenterContainer eo = dbSet.EmReadFirst(q => q != null && q.ContainerId.Equals(a_dbContainer.ID));
                if (eo != null)
                {
                    // A deleted row is neither refreshed here nor stamped below, so the call
                    // returns without saving and without raising an error.
                    if (!eo.Deleted)
                        a_dbContainer.Refresh(eo);
                }
                else
                {
                    eo = a_dbContainer.Convert();
                    dbSet.Add(eo);
                }

                // New and existing rows are both stamped before one SaveChanges, so the insert or
                // update and its stamp are committed together. LastModified holds UTC, as in every
                // stamp in this class.
                if (!eo.Deleted)
                {
                    eo.LastModified = DateTime.UtcNow;
                    eo.LastModifiedByUser = a_changingUserName;
                    a_dbContext.SaveChanges();
                }
            }
            catch (System.Data.Entity.Infrastructure.DbUpdateException dube)
            {
                //https://stackoverflow.com/questions/4906669/how-to-get-database-column-name-on-sqlexception
                if (dube.ToString().Contains("CallCenterContainerNameIndex"))
                {
                    //Container name should be unique
                    EfCallCenterContainer eo = dube.Entries.FirstOrDefault(e => e.Entity is EfCallCenterContainer)?.Entity as EfCallCenterContainer;
                    // A clash on the container name's unique index is recognised by the index name
                    // in the exception text. The container entry of the failed save supplies the
                    // name for the localized message. That exception has no inner exception, and
                    // because it is thrown from inside a catch clause, the later catch (Exception)
                    // does not wrap it again.
                    if (eo != null)
                        throw new InvalidOperationException(Ids.Ids_ExceptionCallCenterContainerName(eo.Name));
                }
                // Any other update failure, and a name clash with no container entry attached,
                // gets the generic message with the original as inner exception.
                throw new InvalidOperationException("AddOrUpdateContainer failed", dube);
            }
            catch (Exception ex)
            { throw new InvalidOperationException("AddOrUpdateContainer failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected void RemoveContainer(CCMDbContext a_dbContext, Guid a_containerID, string a_changingUserName)
        {
            // Soft-deletes a container. Its queue rows are deleted outright, and the container row
            // is flagged Deleted, renamed and stamped.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (Guid.Empty.Equals(a_containerID))
                throw new ArgumentNullException(nameof(a_containerID));
            if (String.IsNullOrWhiteSpace(a_changingUserName))
                throw new ArgumentNullException(nameof(a_changingUserName));

            try
            {
                // Queue rows of the container are deleted by raw SQL before the container row is
                // marked deleted. This statement runs outside SaveChanges, so the callers run both
                // in one transaction, and a failed save takes the delete back.
                a_dbContext.Database.ExecuteSqlCommand("DELETE FROM dbo.EfCallCenterQueue WHERE ContainerId=@coId",
                                                            new SqlParameter("@coId", a_containerID));

                DbSet<EfCallCenterContainer> dbSet = a_dbContext.DsCallCenterContainers;
                EfCallCenterContainer eo = dbSet.EmReadFirst(q => q != null && q.ContainerId.Equals(a_containerID));
                // When no container row exists, the queue delete above has already run and nothing
                // else is saved.
                if (eo != null)
                {
                    eo.Deleted = true;
                    // Replacing the name with the container's GUID string releases the original
                    // name. A new container can then use it without the name clash that
                    // AddOrUpdateContainer reports.
                    eo.Name = eo.ContainerId.ToString();
                    eo.LastModified = DateTime.UtcNow;
                    eo.LastModifiedByUser = a_changingUserName;
                    a_dbContext.SaveChanges();
                }
            }
            catch (Exception ex)
            { throw new InvalidOperationException("RemoveContainer failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected CCMDbContainer GetContainer(CCMDbContext a_dbContext, Guid a_containerID, bool a_deep, bool a_deeper)
        {
            // Returns the container with its queues and users loaded, or null when the ID is
            // unknown or the row is flagged Deleted.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (Guid.Empty.Equals(a_containerID))
                throw new ArgumentNullException(nameof(a_containerID));

            try
            {
                DbSet<EfCallCenterContainer> dbSet = a_dbContext.DsCallCenterContainers;
                EfCallCenterContainer eo = dbSet.EmReadFirstNoTracking( q => q != null && q.ContainerId == a_containerID && q.Deleted == false);
                if (eo != null)
                {
                    // Attaching ties the entity to this context, which the explicit
                    // Entry(...).Load calls below need.
                    dbSet.Attach(eo); //for lazy loading.
                    a_dbContext.Entry(eo).Collection(c => c.Queues).Load();
                    a_dbContext.Entry(eo).Collection(c => c.Users).Load();

                    // a_deep adds five collections per queue. a_deeper is only read inside this
                    // branch, so it has no effect when a_deep is false. Example: a container with
                    // 3 queues and a_deep true runs 2 + 3 × 5 = 17 collection loads. With a_deeper
                    // also true, one reference load is added per sound row and per agent row.
                    if (a_deep)
                    {
                        foreach (EfCallCenterQueue queue in eo.Queues)
                        {
                            a_dbContext.Entry(queue).Collection(q => q.Agents).Load();
                            a_dbContext.Entry(queue).Collection(q => q.OperationTimes).Load();
                            a_dbContext.Entry(queue).Collection(q => q.OperationExclusions).Load();
                            a_dbContext.Entry(queue).Collection(q => q.Sounds).Load();
                            a_dbContext.Entry(queue).Collection(q => q.Forwardings).Load();

                            if (a_deeper)
                            {
                                foreach (EfCallCenterQueueSounds queueSound in queue.Sounds)
                                    a_dbContext.Entry(queueSound).Reference(x => x.Sound).Load();

                                foreach (EfCallCenterQueueAgents queueAgent in queue.Agents)
                                    a_dbContext.Entry(queueAgent).Reference(x => x.ContainerUser).Load();
                            }
                        }
                    }
                    return new CCMDbContainer(eo);
                }
                return null;
            }
            catch (Exception ex)
            { throw new InvalidOperationException("GetContainer failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected void AddOrUpdateQueue(CCMDbContext a_dbContext, CCMDbQueue a_dbQueue, string a_changingUserName)
        {
            // Inserts or updates a queue by QueueId, stamps its container, and saves both in a
            // single SaveChanges.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (a_dbQueue == null)
                throw new ArgumentNullException(nameof(a_dbQueue));
            if (Guid.Empty.Equals(a_dbQueue.ID))
                throw new ArgumentNullException(nameof(a_dbQueue.ID));
            if (String.IsNullOrWhiteSpace(a_changingUserName))
                throw new ArgumentNullException(nameof(a_changingUserName));

            try
            {
                DbSet<EfCallCenterQueue> dbSet = a_dbContext.DsCallCenterQueues;
                // No Deleted or container filter is applied, so any row with this QueueId is
                // updated.
                EfCallCenterQueue eo = dbSet.EmReadFirst(q => q != null && q.QueueId.Equals(a_dbQueue.ID));
                if (eo != null)
                {
                    a_dbQueue.Refresh(eo);
                }
                else
                {
                    eo = a_dbQueue.Convert();
                    dbSet.Add(eo);
                }

                //-----

                UpdateContainerLastChange(eo.ContainerId, a_dbContext, a_changingUserName);

                // The container stamp set just before exists only in memory; this save commits it
                // together with the queue. A queue whose ContainerId is empty makes the stamp
                // throw ArgumentNullException, which is wrapped below, and then nothing is saved.
                a_dbContext.SaveChanges();
            }
            catch (Exception ex)
            { throw new InvalidOperationException("AddOrUpdateQueue failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected void RemoveQueue(CCMDbContext a_dbContext, Guid a_queueId, string a_changingUserName)
        {
            // Deletes a queue row by QueueId and stamps its container. An unknown ID does nothing
            // and saves nothing.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (Guid.Empty.Equals(a_queueId))
                throw new ArgumentNullException(nameof(a_queueId));
            if (String.IsNullOrWhiteSpace(a_changingUserName))
                throw new ArgumentNullException(nameof(a_changingUserName));

            try
            {
                DbSet<EfCallCenterQueue> dbSet = a_dbContext.DsCallCenterQueues;
                EfCallCenterQueue eo = dbSet.EmReadFirst(q => q != null && q.QueueId.Equals(a_queueId));
                if (eo != null)
                {
                    dbSet.EmRemove(a_dbContext, eo);
                    //-----
                    UpdateContainerLastChange(eo.ContainerId, a_dbContext, a_changingUserName);

                    // The removal and the container stamp are committed together here.
                    a_dbContext.SaveChanges();
                }
            }
            catch (Exception ex)
            { throw new InvalidOperationException("RemoveQueue failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected CCMDbQueue GetQueue(CCMDbContext a_dbContext, Guid a_queueID, bool a_deep)
        {
            // Returns the queue with its agents, operation times, exclusions, sounds and
            // forwardings loaded, or null when no row has this QueueId.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (Guid.Empty.Equals(a_queueID))
                throw new ArgumentNullException(nameof(a_queueID));

            try
            {
                DbSet<EfCallCenterQueue> dbSet = a_dbContext.DsCallCenterQueues;
                // SingleOrDefault throws when more than one row has this QueueId, and that error
                // surfaces wrapped as GetQueue failed. Unlike GetContainer, this read has no
                // Deleted filter.
                EfCallCenterQueue eq = a_dbContext.DsCallCenterQueues.Where(q => q.QueueId.Equals(a_queueID)).SingleOrDefault();
                if (eq != null)
                {
                    dbSet.Attach(eq); //for lazy loading.
                    a_dbContext.Entry(eq).Collection(c => c.Agents).Load();
                    a_dbContext.Entry(eq).Collection(c => c.OperationTimes).Load();
                    a_dbContext.Entry(eq).Collection(c => c.OperationExclusions).Load();
                    a_dbContext.Entry(eq).Collection(c => c.Sounds).Load();
                    a_dbContext.Entry(eq).Collection(c => c.Forwardings).Load();

                    //
                    // Manualy loading because of the security tables fail
                    //
                    a_dbContext.Entry(eq).Collection(c => c.Agents).Query().Where(qa => qa.QueueId == a_queueID).ToList();
                    // Each ToList result is thrown away. The rows matter only because the context
                    // tracks them and fixes them up into the collections of eq, each query being
                    // filtered explicitly on this queue's key.
                    a_dbContext.Entry(eq).Collection(c => c.OperationTimes).Query().Where(ot => ot.QueueId == a_queueID).ToList();
                    a_dbContext.Entry(eq).Collection(c => c.OperationExclusions).Query().Where(oe => oe.QueueID == a_queueID).ToList();
                    a_dbContext.Entry(eq).Collection(c => c.Sounds).Query().Where(qa => qa.QueueId == a_queueID).ToList();
                    a_dbContext.Entry(eq).Collection(c => c.Forwardings).Query().Where(qa => qa.OwnerQueueID == a_queueID).ToList();

                    // a_deep adds the Sound reference of each queue sound and the ContainerUser
                    // reference of each agent row.
                    if (a_deep)
                    {
                        //queue.Agents and queue.Sounds are already loaded
                        foreach (EfCallCenterQueueSounds queueSound in eq.Sounds)
                            a_dbContext.Entry(queueSound).Reference(x => x.Sound).Load();

                        foreach (EfCallCenterQueueAgents queueAgent in eq.Agents)
                            a_dbContext.Entry(queueAgent).Reference(x => x.ContainerUser).Load();
                    }

                    return new CCMDbQueue(eq);
                }
                return null;
            }
            catch (Exception ex)
            { throw new InvalidOperationException("GetQueue failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected Dictionary<string, string> GetQueues(CCMDbContext a_dbContext, bool a_justActiveQueues)
        {
            // Builds the ID-to-name map straight from the query. The a_justActiveQueues test is
            // part of the query, so with true only queues whose container is active come back.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));

            try
            {
                // If the queue set is null, the ?. and ?? yield an empty dictionary instead of an
                // error. ToDictionary throws on a repeated key, which is reported as GetQueues
                // failed.
                return a_dbContext.DsCallCenterQueues?.Where(a_x=> !a_justActiveQueues || a_x.Container.IsActive).ToDictionary(x => x.QueueId.ToString(), val => val.Name) ?? new Dictionary<string, string>();
            }
            catch (Exception ex)
            { throw new InvalidOperationException("GetQueues failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected void AddOrUpdateOperationTime(CCMDbContext a_dbContext, CCMDbOperationTime a_dbOperationTime, string a_changingUserName)
        {
            // Inserts or updates an operation time by its ID and stamps the container that owns
            // its queue.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (a_dbOperationTime == null)
                throw new ArgumentNullException(nameof(a_dbOperationTime));
            // The ID is not checked, so an empty ID is accepted here, unlike in the other
            // add-or-update methods.
            if (String.IsNullOrWhiteSpace(a_changingUserName))
                throw new ArgumentNullException(nameof(a_changingUserName));

            try
            {
                DbSet<EfCallCenterOperationTimes> dbSet = a_dbContext.DsCallCenterOperationTimes;
                EfCallCenterOperationTimes et = dbSet.EmReadFirst(q => q != null && q.OperationTimesId.Equals(a_dbOperationTime.ID));
                if (et != null)
                {
                    a_dbOperationTime.Refresh(et);
                }
                else
                {
                    et = a_dbOperationTime.Convert();
                    dbSet.Add(et);
                }

                //-----
                UpdateQueueLastChange(et.QueueId, a_dbContext, a_changingUserName);

                // The stamp goes through the queue. A QueueId with no queue row saves the time
                // without stamping any container, while an empty QueueId throws and nothing is
                // saved.
                a_dbContext.SaveChanges();
            }
            catch (Exception ex)
            { throw new InvalidOperationException("AddOrUpdateOperationTime failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected void RemoveOperationTime(CCMDbContext a_dbContext, Guid a_operationTimeID, string a_changingUserName)
        {
            // Deletes an operation time by ID and stamps the owning container through its queue.
            // An unknown ID does nothing.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (Guid.Empty.Equals(a_operationTimeID))
                throw new ArgumentNullException(nameof(a_operationTimeID));
            if (String.IsNullOrWhiteSpace(a_changingUserName))
                throw new ArgumentNullException(nameof(a_changingUserName));

            try
            {
                DbSet<EfCallCenterOperationTimes> dbSet = a_dbContext.DsCallCenterOperationTimes;
                EfCallCenterOperationTimes eot = dbSet.EmReadFirst(q => q.OperationTimesId.Equals(a_operationTimeID));
                if (eot != null)
                {
                    dbSet.EmRemove(a_dbContext, eot);
                    //-----
                    UpdateQueueLastChange(eot.QueueId, a_dbContext, a_changingUserName);

                    a_dbContext.SaveChanges();
                }
            }
            catch (Exception ex)
            { throw new InvalidOperationException("RemoveOperationTime failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected CCMDbOperationTime GetOperationTime(CCMDbContext a_dbContext, Guid a_operationTimeID)
        {
            // Returns the operation time as CCMDbOperationTime, or null when no row has this ID.
            // No related data is loaded.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (Guid.Empty.Equals(a_operationTimeID))
                throw new ArgumentNullException(nameof(a_operationTimeID));

            try
            {
                EfCallCenterOperationTimes eot = a_dbContext.DsCallCenterOperationTimes.EmReadFirstNoTracking(q => q != null && q.OperationTimesId.Equals(a_operationTimeID));
                if (eot != null)
                    return new CCMDbOperationTime(eot);
            }
            catch (Exception ex)
            { throw new InvalidOperationException("GetOperationTime failed", ex); }
            return null;
        }

        //-----------------------------------------------------------------------------
        protected void AddOrUpdateQueueOperationExclusion(CCMDbContext a_dbContext, CCMDbOperationExclusion a_dbQueueOperationExclusion)
        {
            // Inserts or updates the link between a queue and an operation exclusion, matched on
            // the pair of exclusion ID and queue ID.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (a_dbQueueOperationExclusion == null)
                throw new ArgumentNullException(nameof(a_dbQueueOperationExclusion));

            // Neither ID is checked for empty. This method neither takes a changing
            // user name nor stamps any container.

            try
            {
                DbSet<EfCallCenterOperationExclusions> dbSet = a_dbContext.DsCallCenterOperationExclusions;
                EfCallCenterOperationExclusions eoe = dbSet.EmReadFirst(x => x != null && ((x.OperationExclusionID.Equals(a_dbQueueOperationExclusion.OperationExclusionID)) && (x.QueueID.Equals(a_dbQueueOperationExclusion.QueueID))));
                if (eoe != null)
                {
                    a_dbQueueOperationExclusion.Refresh(eoe);
                }
                else
                {
                    eoe = a_dbQueueOperationExclusion.Convert();
                    dbSet.Add(eoe);
                }
                // Only the link row is saved. No queue or container stamp is set, because no user
                // name is available.
                a_dbContext.SaveChanges();
            }
            catch (Exception ex)
            { throw new InvalidOperationException("AddOrUpdateQueueOperationExclusion failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected void RemoveQueueOperationExclusion(CCMDbContext a_dbContext, Guid a_queueID, Guid a_queueOperationExclusionID, string a_changingUserName)
        {
            // Deletes one queue-exclusion link and stamps the container of that queue. The shared
            // exclusion in DsOperationExclusions remains; RemoveOperationExclusion handles that.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (Guid.Empty.Equals(a_queueID))
                throw new ArgumentNullException(nameof(a_queueID));
            if (Guid.Empty.Equals(a_queueOperationExclusionID))
                throw new ArgumentNullException(nameof(a_queueOperationExclusionID));
            if (String.IsNullOrWhiteSpace(a_changingUserName))
                throw new ArgumentNullException(nameof(a_changingUserName));

            try
            {
                DbSet<EfCallCenterOperationExclusions> dbSet = a_dbContext.DsCallCenterOperationExclusions;
                EfCallCenterOperationExclusions eoe = dbSet.EmReadFirst(x => x.OperationExclusionID.Equals(a_queueOperationExclusionID) && x.QueueID.Equals(a_queueID));
                if (eoe != null)
                {
                    dbSet.EmRemove(a_dbContext, eoe);
                    //-----
                    UpdateQueueLastChange(eoe.QueueID, a_dbContext, a_changingUserName);

                    a_dbContext.SaveChanges();
                }
            }
            catch (Exception ex)
            { throw new InvalidOperationException("RemoveQueueOperationExclusion failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected CCMDbOperationExclusion GetQueueOperationExclusion(CCMDbContext a_dbContext, Guid a_queueID, Guid a_queueOperationExclusionID)
        {
            // Reads one queue-exclusion link matching both IDs, or returns null.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (Guid.Empty.Equals(a_queueID))
                throw new ArgumentNullException(nameof(a_queueID));
            if (Guid.Empty.Equals(a_queueOperationExclusionID))
                throw new ArgumentNullException(nameof(a_queueOperationExclusionID));

            try
            {
                EfCallCenterOperationExclusions eoe = a_dbContext.DsCallCenterOperationExclusions.EmReadFirstNoTracking(x => x != null && ((x.OperationExclusionID.Equals(a_queueOperationExclusionID)) && (x.QueueID.Equals(a_queueID))));
                if (eoe != null)
                    return new CCMDbOperationExclusion(eoe);
            }
            catch (Exception ex)
            { throw new InvalidOperationException("GetQueueOperationExclusion failed", ex); }
            return null;
        }

        //-----------------------------------------------------------------------------
        protected void AddOrUpdateContainerUser(CCMDbContext a_dbContext, CCMDbContainerUser a_dbContainerUser, string a_changingUserName)
        {
            // Inserts or updates a container user keyed by container ID and user ID.
            // a_dbContainerUser.ID is compared with UserId, so it holds the user's ID.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (a_dbContainerUser == null)
                throw new ArgumentNullException(nameof(a_dbContainerUser));
            if (Guid.Empty.Equals(a_dbContainerUser.ID))
                throw new ArgumentNullException(nameof(a_dbContainerUser.ID));
            if (Guid.Empty.Equals(a_dbContainerUser.ContainerID))
                throw new ArgumentNullException(nameof(a_dbContainerUser.ContainerID));
            if (String.IsNullOrWhiteSpace(a_changingUserName))
                throw new ArgumentNullException(nameof(a_changingUserName));

            try
            {
                DbSet<EfCallCenterContainerUsers> dbSet = a_dbContext.DsCallCenterContainerUsers;
                EfCallCenterContainerUsers ecu = dbSet.EmReadFirst(q => q != null && q.ContainerId == a_dbContainerUser.ContainerID && q.UserId == a_dbContainerUser.ID);
                if (ecu != null)
                {
                    a_dbContainerUser.Refresh(ecu);
                }
                else
                {
                    ecu = a_dbContainerUser.Convert();
                    dbSet.Add(ecu);
                }
                //-----
                UpdateContainerLastChange(ecu.ContainerId, a_dbContext, a_changingUserName);

                // The container named by the record is stamped and saved with it. A ContainerId
                // with no container row still saves the user, just without a stamp.
                a_dbContext.SaveChanges();
            }
            catch (Exception ex)
            { throw new InvalidOperationException("AddOrUpdateContainerUser failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected void RemoveContainerUser(CCMDbContext a_dbContext, Guid a_containerID, Guid a_userID, string a_changingUserName)
        {
            // Deletes the user's row for this container and stamps the container. An unknown pair
            // does nothing.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (Guid.Empty.Equals(a_containerID))
                throw new ArgumentNullException(nameof(a_containerID));
            if (Guid.Empty.Equals(a_userID))
                throw new ArgumentNullException(nameof(a_userID));
            if (String.IsNullOrWhiteSpace(a_changingUserName))
                throw new ArgumentNullException(nameof(a_changingUserName));

            try
            {
                DbSet<EfCallCenterContainerUsers> dbSet = a_dbContext.DsCallCenterContainerUsers;
                EfCallCenterContainerUsers ecu = dbSet.EmReadFirst(q => q != null && q.ContainerId == a_containerID && q.UserId == a_userID);
                if (ecu != null)
                {
                    dbSet.EmRemove(a_dbContext, ecu);
                    //-----
                    UpdateContainerLastChange(ecu.ContainerId, a_dbContext, a_changingUserName);

                    a_dbContext.SaveChanges();
                }
            }
            catch (Exception ex)
            { throw new InvalidOperationException("RemoveContainerUser failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected CCMDbContainerUser GetContainerUser(CCMDbContext a_dbContext, Guid a_containerID, Guid a_userID)
        {
            // Returns the row for this container and user as CCMDbContainerUser, or null when none
            // matches.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (Guid.Empty.Equals(a_containerID))
                throw new ArgumentNullException(nameof(a_containerID));
            if (Guid.Empty.Equals(a_userID))
                throw new ArgumentNullException(nameof(a_userID));

            try
            {
                EfCallCenterContainerUsers ecu = a_dbContext.DsCallCenterContainerUsers.EmReadFirstNoTracking(q => ( q != null && q.ContainerId == a_containerID && q.UserId == a_userID));
                if (ecu != null)
                    return new CCMDbContainerUser(ecu);
            }
            catch (Exception ex)
            { throw new InvalidOperationException("GetContainerUsers failed", ex); }
            return null;
        }

        //-----------------------------------------------------------------------------
        protected void AddOrUpdateQueueAgent(CCMDbContext a_dbContext, CCMDbQueueAgent a_dbQueueAgent, string a_changingUserName)
        {
            // Inserts or updates a queue agent keyed by container, user and queue IDs together;
            // all three must be non-empty.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (a_dbQueueAgent == null)
                throw new ArgumentNullException(nameof(a_dbQueueAgent));
            if (Guid.Empty.Equals(a_dbQueueAgent.ContainerID))
                throw new ArgumentNullException(nameof(a_dbQueueAgent.ContainerID));
            if (Guid.Empty.Equals(a_dbQueueAgent.UserID))
                throw new ArgumentNullException(nameof(a_dbQueueAgent.UserID));
            if (Guid.Empty.Equals(a_dbQueueAgent.QueueID))
                throw new ArgumentNullException(nameof(a_dbQueueAgent.QueueID));
            if (String.IsNullOrWhiteSpace(a_changingUserName))
                throw new ArgumentNullException(nameof(a_changingUserName));

            try
            {
                DbSet<EfCallCenterQueueAgents> dbSet = a_dbContext.DsCallCenterQueueAgents;
                EfCallCenterQueueAgents eqa = dbSet.EmReadFirst(q => q != null && q.ContainerId == a_dbQueueAgent.ContainerID && q.UserId == a_dbQueueAgent.UserID && q.QueueId == a_dbQueueAgent.QueueID);
                if (eqa != null)
                {
                    a_dbQueueAgent.Refresh(eqa);
                }
                else
                {

                    eqa = a_dbQueueAgent.Convert();
                    dbSet.Add(eqa);
                }
                //-----
                UpdateContainerLastChange(eqa.ContainerId, a_dbContext, a_changingUserName);

                // The stamp goes straight to the record's ContainerId, not through the queue as
                // the operation-time methods do, so the queue row is never read.
                a_dbContext.SaveChanges();
            }
            catch (Exception ex)
            { throw new InvalidOperationException("AddOrUpdateQueueAgent failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected void RemoveQueueAgent(CCMDbContext a_dbContext, Guid a_containerID, Guid a_userID, Guid a_queueID, string a_changingUserName)
        {
            // Deletes the agent row for the three IDs and stamps its container. An unknown triple
            // does nothing.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (Guid.Empty.Equals(a_containerID))
                throw new ArgumentNullException(nameof(a_containerID));
            if (Guid.Empty.Equals(a_userID))
                throw new ArgumentNullException(nameof(a_userID));
            if (Guid.Empty.Equals(a_queueID))
                throw new ArgumentNullException(nameof(a_queueID));
            if (String.IsNullOrWhiteSpace(a_changingUserName))
                throw new ArgumentNullException(nameof(a_changingUserName));

            try
            {
                DbSet<EfCallCenterQueueAgents> dbSet = a_dbContext.DsCallCenterQueueAgents;
                EfCallCenterQueueAgents eqa = dbSet.EmReadFirst(q => q != null && q.ContainerId == a_containerID && q.UserId == a_userID && q.QueueId == a_queueID );
                if (eqa != null)
                {
                    dbSet.EmRemove(a_dbContext, eqa);
                    //-----
                    UpdateContainerLastChange(eqa.ContainerId, a_dbContext, a_changingUserName);

                    a_dbContext.SaveChanges();
                }
            }
            catch (Exception ex)
            { throw new InvalidOperationException("RemoveQueueAgent failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected CCMDbQueueAgent GetQueueAgent(CCMDbContext a_dbContext, Guid a_containerID, Guid a_userID, Guid a_queueID)
        {
            // Returns the agent with its ContainerUser reference loaded, or null when no row
            // matches all three IDs.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (Guid.Empty.Equals(a_containerID))
                throw new ArgumentNullException(nameof(a_containerID));
            if (Guid.Empty.Equals(a_userID))
                throw new ArgumentNullException(nameof(a_userID));
            if (Guid.Empty.Equals(a_queueID))
                throw new ArgumentNullException(nameof(a_queueID));

            try
            {
                DbSet<EfCallCenterQueueAgents> dbSet = a_dbContext.DsCallCenterQueueAgents;
                EfCallCenterQueueAgents eqa = dbSet.EmReadFirstNoTracking(q => q != null && q.ContainerId == a_containerID && q.UserId == a_userID && q.QueueId == a_queueID,
                                                                            q =>q.ContainerUser);
                if (eqa != null)
                {
                    dbSet.Attach(eqa); //for lazy loading.
                    // The reference is loaded explicitly after attaching, so the row handed to
                    // CCMDbQueueAgent has ContainerUser in place.
                    a_dbContext.Entry(eqa).Reference(x => x.ContainerUser).Load();

                    return new CCMDbQueueAgent(eqa);
                }
            }
            catch (Exception ex)
            { throw new InvalidOperationException("GetQueueAgent failed", ex); }
            return null;
        }

        //-----------------------------------------------------------------------------
        protected void AddOrUpdateSound(CCMDbContext a_dbContext, CCMDbSound a_dbSound)
        {
            // Inserts or updates a sound by its ID. Sounds carry no change stamp, so no user name
            // is taken.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (a_dbSound == null)
                throw new ArgumentNullException(nameof(a_dbSound));
            if (Guid.Empty.Equals(a_dbSound.ID))
                throw new ArgumentNullException(nameof(a_dbSound.ID));

            try
            {
                DbSet<EfCallCenterSounds> dbSet = a_dbContext.DsCallCenterSounds;
                EfCallCenterSounds es = dbSet.EmReadFirst(q => q != null && q.SoundId.Equals(a_dbSound.ID));
                if (es != null)
                {
                    a_dbSound.Refresh(es);
                    a_dbContext.SaveChanges();
                }
                else
                {
                    es = a_dbSound.Convert();
                    dbSet.Add(es);
                    a_dbContext.SaveChanges();
                }
            }
            catch (Exception ex)
            { throw new InvalidOperationException("AddOrUpdateSound failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected void RemoveSound(CCMDbContext a_dbContext, Guid a_soundID)
        {
            // Deletes a sound row by ID. Queue sound rows that refer to it are not touched by this
            // method.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (Guid.Empty.Equals(a_soundID))
                throw new ArgumentNullException(nameof(a_soundID));

            try
            {
                DbSet<EfCallCenterSounds> dbSet = a_dbContext.DsCallCenterSounds;
                EfCallCenterSounds es = dbSet.EmReadFirst(q => q != null && q.SoundId.Equals(a_soundID));
                if (es != null)
                {
                    dbSet.EmRemove(a_dbContext, es);
                    a_dbContext.SaveChanges();
                }
            }
            catch (Exception ex)
            { throw new InvalidOperationException("RemoveSound failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected void AddOrUpdateQueueSound(CCMDbContext a_dbContext, CCMDbQueueSound a_dbQueueSound)
        {
            // Inserts or updates a queue sound keyed by queue, sound and usage, with usage
            // compared as its integer value. Example: one sound attached to one queue for two
            // different usages gives two rows, and updating one leaves the other as it is.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (a_dbQueueSound == null)
                throw new ArgumentNullException(nameof(a_dbQueueSound));
            if (Guid.Empty.Equals(a_dbQueueSound.SoundID))
                throw new ArgumentNullException(nameof(a_dbQueueSound.SoundID));
            if (Guid.Empty.Equals(a_dbQueueSound.QueueID))
                throw new ArgumentNullException(nameof(a_dbQueueSound.QueueID));

            try
            {
                DbSet<EfCallCenterQueueSounds> dbSet = a_dbContext.DsCallCenterQueueSounds;
                EfCallCenterQueueSounds eqo = dbSet.EmReadFirst(q => q != null && q.QueueId == a_dbQueueSound.QueueID && q.SoundId == a_dbQueueSound.SoundID && q.Usage == (int)a_dbQueueSound.Usage);
                if (eqo != null)
                {
                    a_dbQueueSound.Refresh(eqo);
                }
                else
                {
                    eqo = a_dbQueueSound.Convert();
                    dbSet.Add(eqo);
                }
                // Saved without a container stamp, while RemoveQueueSound takes a user name and
                // does stamp.
                a_dbContext.SaveChanges();
            }
            catch (Exception ex)
            { throw new InvalidOperationException("AddOrUpdateQueueSound failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected void RemoveQueueSound(CCMDbContext a_dbContext, Guid a_queueID, Guid a_soundID, SoundUsage a_usage, string a_changingUserName)
        {
            // Deletes the queue sound for this queue, sound and usage, and stamps the queue's
            // container. a_usage is not range-checked, so a value that matches no row simply finds
            // nothing.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (Guid.Empty.Equals(a_queueID))
                throw new ArgumentNullException(nameof(a_queueID));
            if (Guid.Empty.Equals(a_soundID))
                throw new ArgumentNullException(nameof(a_soundID));
            if (String.IsNullOrWhiteSpace(a_changingUserName))
                throw new ArgumentNullException(nameof(a_changingUserName));

            try
            {
                DbSet<EfCallCenterQueueSounds> dbSet = a_dbContext.DsCallCenterQueueSounds;
                EfCallCenterQueueSounds eqo = dbSet.EmReadFirst(q => q != null && q.QueueId == a_queueID && q.SoundId == a_soundID && q.Usage == (int)a_usage);
                if (eqo != null)
                {
                    dbSet.EmRemove(a_dbContext, eqo);
                    //-----
                    UpdateQueueLastChange(eqo.QueueId, a_dbContext, a_changingUserName);

                    a_dbContext.SaveChanges();
                }
            }
            catch (Exception ex)
            { throw new InvalidOperationException("RemoveQueueSound failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected CCMDbQueueSound GetQueueSound(CCMDbContext a_dbContext, Guid a_queueID, Guid a_soundID, SoundUsage a_usage)
        {
            // Returns the queue sound for the three keys with its Sound reference loaded, or null.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (Guid.Empty.Equals(a_queueID))
                throw new ArgumentNullException(nameof(a_queueID));
            if (Guid.Empty.Equals(a_soundID))
                throw new ArgumentNullException(nameof(a_soundID));

            try
            {
                DbSet<EfCallCenterQueueSounds> dbSet = a_dbContext.DsCallCenterQueueSounds;
                EfCallCenterQueueSounds eqo = dbSet.EmReadFirstNoTracking(q => q != null && q.QueueId == a_queueID && q.SoundId == a_soundID && q.Usage == (int)a_usage,
                                                                            q=>q.Sound);
                if (eqo != null)
                {
                    dbSet.Attach(eqo); //for lazy loading.
                    a_dbContext.Entry(eqo).Reference(x => x.Sound).Load();

                    return new CCMDbQueueSound(eqo);
                }
            }
            catch (Exception ex)
            { throw new InvalidOperationException("GetQueueSound failed", ex); }
            return null;
        }

        //-----------------------------------------------------------------------------
        protected void AddOrUpdateQueueForwarding(CCMDbContext a_dbContext, CCMDbQueueForwarding a_dbQueueForwarding, string a_changingUserName)
        {
            // Inserts or updates a forwarding by its own ID and stamps the container of its owner
            // queue. The user name is not checked here. A blank one is rejected by
            // UpdateQueueLastChange and surfaces wrapped as AddOrUpdateQueueForwarding failed,
            // with nothing saved.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (a_dbQueueForwarding == null)
                throw new ArgumentNullException(nameof(a_dbQueueForwarding));
            if (Guid.Empty.Equals(a_dbQueueForwarding.ID))
                throw new ArgumentNullException(nameof(a_dbQueueForwarding.ID));
            if (Guid.Empty.Equals(a_dbQueueForwarding.OwnerQueueID))
                throw new ArgumentNullException(nameof(a_dbQueueForwarding.OwnerQueueID));

            try
            {
                DbSet<EfCallCenterQueueForwardings> dbSet = a_dbContext.DsCallCenterQueueForwardings;
                EfCallCenterQueueForwardings eqf = dbSet.EmReadFirst(q => q != null && q.ID == a_dbQueueForwarding.ID);
                if (eqf != null)
                {
                    a_dbQueueForwarding.Refresh(eqf);
                }
                else
                {
                    eqf = a_dbQueueForwarding.Convert();
                    dbSet.Add(eqf);
                }

                //-----
                UpdateQueueLastChange(eqf.OwnerQueueID, a_dbContext, a_changingUserName);

                a_dbContext.SaveChanges();
            }
            catch (Exception ex)
            { throw new InvalidOperationException("AddOrUpdateQueueForwarding failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected void RemoveQueueForwarding(CCMDbContext a_dbContext, Guid a_ID, string a_changingUserName)
        {
            // Deletes a forwarding by ID and stamps the container of its owner queue. An unknown
            // ID does nothing.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (Guid.Empty.Equals(a_ID))
                throw new ArgumentNullException(nameof(a_ID));
            if (String.IsNullOrWhiteSpace(a_changingUserName))
                throw new ArgumentNullException(nameof(a_changingUserName));

            try
            {
                DbSet<EfCallCenterQueueForwardings> dbSet = a_dbContext.DsCallCenterQueueForwardings;
                EfCallCenterQueueForwardings eqf = dbSet.EmReadFirst(q => q != null && q.ID == a_ID);
                if (eqf != null)
                {
                    dbSet.EmRemove(a_dbContext, eqf);
                    //-----
                    UpdateQueueLastChange(eqf.OwnerQueueID, a_dbContext, a_changingUserName);

                    a_dbContext.SaveChanges();
                }
            }
            catch (Exception ex)
            { throw new InvalidOperationException("RemoveQueueForwarding failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected CCMDbQueueForwarding GetQueueForwarding(CCMDbContext a_dbContext, Guid a_ID)
        {
            // Returns the forwarding as CCMDbQueueForwarding, or null when no row has this ID.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (Guid.Empty.Equals(a_ID))
                throw new ArgumentNullException(nameof(a_ID));

            try
            {
                EfCallCenterQueueForwardings eqf = a_dbContext.DsCallCenterQueueForwardings.EmReadFirstNoTracking(x => x != null && x.ID.Equals(a_ID));
                if (eqf != null)
                    return new CCMDbQueueForwarding(eqf);
            }
            catch (Exception ex)
            { throw new InvalidOperationException("GetQueueForwarding failed", ex); }
            return null;
        }

        //-----------------------------------------------------------------------------
        protected void AddOrUpdateOperationExclusion(CCMDbContext a_dbContext, ATDbOperationExclusion a_dbOperationExclusion)
        {
            // Inserts or updates a shared operation exclusion in DsOperationExclusions. Queues
            // point to these rows through the link rows handled by the queue operation exclusion
            // methods.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (a_dbOperationExclusion == null)
                throw new ArgumentNullException(nameof(a_dbOperationExclusion));
            if (Guid.Empty.Equals(a_dbOperationExclusion.ID))
                throw new ArgumentNullException(nameof(a_dbOperationExclusion.ID));

            try
            {
                DbSet<EfOperationExclusions> dbSet = a_dbContext.DsOperationExclusions;
                EfOperationExclusions eoex = dbSet.EmReadFirst(x => x != null && x.ID.Equals(a_dbOperationExclusion.ID));
                if (eoex != null)
                {
                    a_dbOperationExclusion.Refresh(eoex);
                    a_dbContext.SaveChanges();
                }
                else
                {
                    eoex = a_dbOperationExclusion.Convert();
                    dbSet.Add(eoex);
                    a_dbContext.SaveChanges();
                }
            }
            catch (Exception ex)
            { throw new InvalidOperationException("AddOrUpdateOperationExclusion failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected void RemoveOperationExclusion(CCMDbContext a_dbContext, Guid a_ID, bool a_justIfNotUsed = false)
        {
            // Deletes a shared operation exclusion by ID. With a_justIfNotUsed false, it is
            // removed even when link rows still point at it.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (Guid.Empty.Equals(a_ID))
                throw new ArgumentNullException(nameof(a_ID));

            try
            {
                if (a_justIfNotUsed)
                {
                    // A single link row from any queue is enough to keep the exclusion. The method
                    // then returns without an error and without saving.
                    EfCallCenterOperationExclusions eoe = a_dbContext.DsCallCenterOperationExclusions.EmReadFirst(x => x.OperationExclusionID.Equals(a_ID));
                    if (eoe != null)
                        return;
                }

                DbSet<EfOperationExclusions> dbSet = a_dbContext.DsOperationExclusions;
                EfOperationExclusions eoex = dbSet.EmReadFirst(x => x != null && x.ID.Equals(a_ID));
                if (eoex != null)
                {
                    dbSet.EmRemove(a_dbContext, eoex);
                    a_dbContext.SaveChanges();
                }
            }
            catch (Exception ex)
            { throw new InvalidOperationException("RemoveOperationExclusions failed", ex); }
        }

        //-----------------------------------------------------------------------------
        protected void AddOrUpdateGlobalSetting(CCMDbContext a_dbContext, CCMDbGlobalSetting a_dbGlobalSetting)
        {
            // Inserts or updates a global setting. A row matches only when both SettingId and
            // SettingName are equal, so the same ID with a different name adds a new row rather
            // than renaming the old one.
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (a_dbGlobalSetting == null)
                throw new ArgumentNullException(nameof(a_dbGlobalSetting));
            // SettingID is not checked; a setting is matched by ID and name together.
            if (a_dbGlobalSetting.SettingName == null)
                throw new ArgumentNullException(nameof(a_dbGlobalSetting.SettingName));

            try
            {
                DbSet<EfCallCenterGlobalSettings> dbSet = a_dbContext.DsCallCenterGlobalSettings;
                EfCallCenterGlobalSettings ecgs = dbSet.EmReadFirst(x => x != null && (x.SettingId.Equals(a_dbGlobalSetting.SettingID) && x.SettingName.Equals(a_dbGlobalSetting.SettingName)));
                if (ecgs != null)
                {
                    a_dbGlobalSetting.Refresh(ecgs);
                }
                else
                {
                    ecgs = a_dbGlobalSetting.Convert();
                    dbSet.Add(ecgs);
                }
                a_dbContext.SaveChanges();
            }
            catch (Exception ex)
            { throw new InvalidOperationException("AddOrUpdateGlobalSetting failed", ex); }
        }

        //-----------------------------------------------------------------------------
        private void UpdateContainerLastChange(Guid a_containerID, CCMDbContext a_dbContext, string a_changingUserName)
        {
            // Sets the container's UTC time and user name without saving; the caller's SaveChanges
            // commits them with the change that caused the stamp. An empty container ID throws,
            // and a missing container row is skipped without error.
            if (Guid.Empty.Equals(a_containerID))
                throw new ArgumentNullException(nameof(a_containerID));
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (String.IsNullOrWhiteSpace(a_changingUserName))
                throw new ArgumentNullException(nameof(a_changingUserName));

            // Errors here are wrapped as UpdateContainerLastChange failed and then wrapped again
            // by the caller's catch, so the original cause is two InnerException levels down. The
            // argument checks above are wrapped only once.
            try
            {
                EfCallCenterContainer ec = a_dbContext.DsCallCenterContainers.EmReadFirst(q => q != null && q.ContainerId.Equals(a_containerID));
                if (ec != null)
                {
                    ec.LastModified = System.DateTime.UtcNow;
                    ec.LastModifiedByUser = a_changingUserName;
                }
            }
            catch (Exception ex)
            { throw new InvalidOperationException("UpdateContainerLastChange failed", ex); }
        }

        //-----------------------------------------------------------------------------
        private void UpdateQueueLastChange(Guid a_queueID, CCMDbContext a_dbContext, string a_changingUserName)
        {
            // Finds the queue's container and stamps it through UpdateContainerLastChange; a queue
            // ID with no row stamps nothing. There is no try block here, so a lookup error reaches
            // the caller's catch wrapped only once.
            if (Guid.Empty.Equals(a_queueID))
                throw new ArgumentNullException(nameof(a_queueID));
            if (a_dbContext == null)
                throw new ArgumentNullException(nameof(a_dbContext));
            if (String.IsNullOrWhiteSpace(a_changingUserName))
                throw new ArgumentNullException(nameof(a_changingUserName));

            EfCallCenterQueue ecq = a_dbContext.DsCallCenterQueues.EmReadFirst(q => q != null && q.QueueId.Equals(a_queueID));
            if (ecq != null)
                UpdateContainerLastChange(ecq.ContainerId, a_dbContext, a_changingUserName);
        }
    }
}
