/*
 * Converts database rows for call-center containers, users, queues, agents, forwardings, schedules
 * and global settings into configuration objects. The full path starts at
 * CCMDbContainerToConfigurationContainer, which builds a base container and then calls
 * CCMDbQueueToConfigurationQueue for each queue. That queue mapping in turn builds the weekly
 * schedule, the sounds, the agents and the validated forwardings. Forwarding validation reads
 * other queues and containers through CCMDbAccess and checks gateways through a lazily created
 * telephony config manager. That manager and the default-sound table are static state shared by
 * all calls. Extension strings are parsed into dictionaries, and a parse failure throws everywhere
 * except in operation times, where it is only logged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.TeamDesk.ExtensionMethods;
using Ardalis.GuardClauses;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.ScheduleCollection.Public;
using CALBEREL.Atlas.Telephony.Config;
using CALBEREL.Atlas.TeamDesk.Database;
using CALBEREL.Atlas.TeamDesk.Enums;

namespace CALBEREL.Atlas.TeamDesk.Configuration {
    /// <summary>
    /// Holds extension and helper methods with no instance state. The entity-mapping methods begin
    /// with a Guard that throws ArgumentNullException on null input, so callers get an exception
    /// rather than a null result.
    /// </summary>
    internal static class CCMapper {
        /// <summary>
        /// Key looked up in an operation time's parsed extension dictionary; its value is handed to
        /// TimeZoneInfo.FindSystemTimeZoneById as the schedule's time zone.
        /// </summary>
        private const String TimeZoneInfoID = "TimeZoneInfoID";

        /// <summary>
        /// Builds the lighter container shape: flags, name, description, timestamps, users, and
        /// base queue info with agents. It does not set extensions, sounds, forwardings or
        /// schedules. It is also the seed that CCMDbContainerToConfigurationContainer wraps.
        /// </summary>
        internal static CCConfigurationContainerBase CCMDbContainerToConfigurationContainerBase(this CCMDbContainer a_dbContainer) {
            Guard.Against.NullObjectWithArgumentNullException(a_dbContainer, nameof(a_dbContainer));

            var result = new CCConfigurationContainerBase(a_dbContainer.ID) {
                IsActiveCallCenter = a_dbContainer.IsActiveCallCenter,
                IsActiveAnalytics = a_dbContainer.IsActiveAnalytics,
                IsDirectCallsEnabled = a_dbContainer.IsDirectCallsEnabled,
                Name = a_dbContainer.Name,
                Description = a_dbContainer.Description,
                DataProtectionLevel = a_dbContainer.DataProtectionLevel,
                CreatedUTC = a_dbContainer.CreatedUTC,
                LastModifiedUTC = a_dbContainer.LastModifiedUTC
            };
            
            foreach (var user in a_dbContainer.Users) {
                // Copies the same user fields as CCMDbContainerUserToConfigurationUser, so a field
                // added to one mapping must be added to the other to keep both shapes in step.
                var configUser = new CCConfigurationUser(user.ID) {
                        HasSupervisorRole = user.HasSupervisorRole,
                        HasAnalystRole = user.HasAnalystRole,
                        CanBeAssignedAgentRole = user.CanBeAssignedAgentRole,
                        CreatedUTC = user.CreatedUTC
                    };
                result.AddUser(configUser);
            }

            foreach (var queue in a_dbContainer.Queues) {
                // The queue is labelled with the container ID and name taken from result, not from
                // the queue row. The numeric strategy is cast straight to the enum, and a C# enum
                // cast accepts values outside the defined members.
                var configQueue = new CCConfigurationQueueBase(queue.ID, queue.Name, queue.Description, result.ID, result.Name,
                    (ATCallCenterQueueStrategy)queue.Strategy);
                
                foreach (var queueAgent in queue.Agents) {
                    // An agent whose extension string fails to parse throws
                    // InvalidOperationException here, which aborts the mapping of the whole
                    // container, not just that queue.
                    var queueAgentConfig = CCMDbQueueAgentToConfigurationAgent(queueAgent);
                    if (!ReferenceEquals(queueAgentConfig, null)) {
                        configQueue.AddAgent(queueAgentConfig);    
                    }
                }
                
                result.AddQueueInfo(configQueue);
            }

            return result;
        }

        /// <summary>
        /// Agent identity comes from user ID and queue ID, plus level and priority. Extensions are
        /// assigned only when the string has non-whitespace content, so an empty or null string
        /// leaves the constructor's value in place.
        /// </summary>
        internal static CCConfigurationAgent CCMDbQueueAgentToConfigurationAgent(CCMDbQueueAgent a_dbQueueAgent) {
            Guard.Against.NullObjectWithArgumentNullException(a_dbQueueAgent, nameof(a_dbQueueAgent));
            
            var result = new CCConfigurationAgent(a_dbQueueAgent.UserID, a_dbQueueAgent.QueueID, a_dbQueueAgent.AgentLevel,
                a_dbQueueAgent.AgentPriority);

            if (!String.IsNullOrWhiteSpace(a_dbQueueAgent.Extensions)) {
                // A malformed extension string is treated as fatal: the helper's error message
                // becomes the exception text instead of the agent being skipped.
                if (!CCHelper.TryGetDictionaryFromString(a_dbQueueAgent.Extensions, out var extensions, out var errorMsg)) {
                    throw new InvalidOperationException(errorMsg);
                }
                result.Extensions = extensions;
            }
            
            return result;
        }
        
        /// <summary>
        /// Builds the queue's weekly schedule from operation-time rows and operation exclusions.
        /// Each row adds one start/end interval for its day of week. The time zone comes from the
        /// first row whose extensions parse and contain the time-zone key. Each exclusion is loaded
        /// from the database by ID. Any exception yields an empty fallback schedule rather than
        /// propagating.
        /// </summary>
        internal static IATScheduledWeekConfig CCMDbQueueToScheduledWeek(this CCMDbQueue a_dbQueue) {
            Guard.Against.NullObjectWithArgumentNullException(a_dbQueue, nameof(a_dbQueue));
            try {
                var result = ATScheduledWeekConfigFactory.GetAnInstance(Log.Config);
                
                // Null means no zone found yet; once it is set, later rows are not parsed for a
                // zone. Example: rows Mon (no key), Tue (key X), Wed (key Y) give zone X. If no
                // row carries the key, SetTimeZone is never called.
                TimeZoneInfo timeZone = null;
            
                foreach (var op in a_dbQueue.OperationTimes) {
                    if (timeZone == null) {
                        // Unlike the other extension parses in this class, a failure here only
                        // logs a warning. The row still contributes its interval at the AddDays
                        // step below.
                        if (!CCHelper.TryGetDictionaryFromString(op.Extensions, out var ext, out var errorMsg)) {
                            Log.Config.WARNING(() => errorMsg, ATLogLevel.Warning);
                        }
                        else {
                            if (ext.TryGetValue(TimeZoneInfoID, out var tziID)) {
                                // FindSystemTimeZoneById throws for an ID the system does not
                                // know. That exception lands in the catch below and discards the
                                // whole schedule, including intervals already added.
                                result.SetTimeZone(timeZone = TimeZoneInfo.FindSystemTimeZoneById(tziID));
                            }
                        }
                    }
                    
                    // Each row produces its own single-interval list, so two rows for the same day
                    // make two AddDays calls for that day.
                    result.AddDays(op.DayOfWeek, 
                        new List<(DateTime startLocalTime, DateTime endLocalTime)>{(op.StartTime, op.EndTime)});
                }

                foreach (var opex in a_dbQueue.OperationExclusions) {
                    // Each exclusion link is resolved by its ID. A missing record makes the guard
                    // throw ArgumentOutOfRangeException naming OperationExclusionID, which the
                    // catch turns into the empty fallback schedule.
                    var dbExclusion = CCMDbAccess.Instance.GetOperationExclusion(opex.OperationExclusionID);
                    Guard.Against.NullObjectWithArgumentOutOfRangeException(dbExclusion, "OperationExclusionID");
                    result.AddExclusion(dbExclusion.ID, dbExclusion.Name, dbExclusion.Description, dbExclusion.Annual, dbExclusion.Start, dbExclusion.End);
                }

                return result;
            }
            catch (Exception e) {
                // Any failure is logged at error level, and the partly built result is dropped.
                Log.Config.ERROR(() => e,ATLogLevel.Error);
            }

            // Returning a fresh instance, created with null where Log.Config was passed above,
            // lets the queue mapping continue with an empty schedule instead of failing.
            return ATScheduledWeekConfigFactory.GetAnInstance(null);
        }

        /// <summary>
        /// Standalone user conversion with the same fields as the inline copy in
        /// CCMDbContainerToConfigurationContainerBase.
        /// </summary>
        internal static CCConfigurationUser CCMDbContainerUserToConfigurationUser(this CCMDbContainerUser a_dbContainerUser) {
            Guard.Against.NullObjectWithArgumentNullException(a_dbContainerUser, nameof(a_dbContainerUser));
            var result = new CCConfigurationUser(a_dbContainerUser.ID) {
                HasSupervisorRole = a_dbContainerUser.HasSupervisorRole,
                HasAnalystRole = a_dbContainerUser.HasAnalystRole,
                CanBeAssignedAgentRole = a_dbContainerUser.CanBeAssignedAgentRole,
                CreatedUTC = a_dbContainerUser.CreatedUTC
            };
            
            Guard.Against.NullObjectWithArgumentOutOfRangeException(result, "ID");
            
            return result;
        }
        
        /// <summary>
        /// Default sound table, built once when the type is initialized and searched by
        /// GetDefaultSoundID (usage and language to ID) and Check4DefaultSound (ID to language).
        /// </summary>
        internal static List<SoundMapping> Sounds = InitializeSoundMappings();

        /// <summary>
        /// Telephony configuration manager, created on the first gateway check in the forwarding
        /// mapping and reused by every later call.
        /// </summary>
        private static ATTConfigManager m_telConfigManager = null;

        /// <summary>
        /// Each usage/language pair appears at most once, which the Single calls in the lookups
        /// depend on; a duplicate pair would make them throw InvalidOperationException. The
        /// Unknown/Unknown entry is the fallback that GetDefaultSoundID reads with First, so
        /// removing it would make that lookup throw.
        /// </summary>
        private static List<SoundMapping> InitializeSoundMappings() {
            return new List<SoundMapping> {
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000000"), Usage = ATCallCenterSoundUsage.Unknown, Language = ATCallCenterSoundLanguage.Unknown },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000002"), Usage = ATCallCenterSoundUsage.Ringin, Language = ATCallCenterSoundLanguage.English },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000001"), Usage = ATCallCenterSoundUsage.MainWelcome, Language = ATCallCenterSoundLanguage.German },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000003"), Usage = ATCallCenterSoundUsage.SupAnnouncement, Language = ATCallCenterSoundLanguage.German },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000004"), Usage = ATCallCenterSoundUsage.Secondary, Language = ATCallCenterSoundLanguage.German },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000005"), Usage = ATCallCenterSoundUsage.Main, Language = ATCallCenterSoundLanguage.German },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000006"), Usage = ATCallCenterSoundUsage.Post, Language = ATCallCenterSoundLanguage.German },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000007"), Usage = ATCallCenterSoundUsage.Ringout, Language = ATCallCenterSoundLanguage.German },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000008"), Usage = ATCallCenterSoundUsage.Hold, Language = ATCallCenterSoundLanguage.German },

                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000011"), Usage = ATCallCenterSoundUsage.MainWelcome, Language = ATCallCenterSoundLanguage.German2 },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000013"), Usage = ATCallCenterSoundUsage.SupAnnouncement, Language = ATCallCenterSoundLanguage.German2 },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000014"), Usage = ATCallCenterSoundUsage.Secondary, Language = ATCallCenterSoundLanguage.German2 },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000015"), Usage = ATCallCenterSoundUsage.Main, Language = ATCallCenterSoundLanguage.German2 },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000016"), Usage = ATCallCenterSoundUsage.Post, Language = ATCallCenterSoundLanguage.German2 },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000017"), Usage = ATCallCenterSoundUsage.Ringout, Language = ATCallCenterSoundLanguage.German2 },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000018"), Usage = ATCallCenterSoundUsage.Hold, Language = ATCallCenterSoundLanguage.German2 },

                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000021"), Usage = ATCallCenterSoundUsage.MainWelcome, Language = ATCallCenterSoundLanguage.GermanAustria },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000023"), Usage = ATCallCenterSoundUsage.SupAnnouncement, Language = ATCallCenterSoundLanguage.GermanAustria },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000024"), Usage = ATCallCenterSoundUsage.Secondary, Language = ATCallCenterSoundLanguage.GermanAustria },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000025"), Usage = ATCallCenterSoundUsage.Main, Language = ATCallCenterSoundLanguage.GermanAustria },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000026"), Usage = ATCallCenterSoundUsage.Post, Language = ATCallCenterSoundLanguage.GermanAustria },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000027"), Usage = ATCallCenterSoundUsage.Ringout, Language = ATCallCenterSoundLanguage.GermanAustria },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000028"), Usage = ATCallCenterSoundUsage.Hold, Language = ATCallCenterSoundLanguage.GermanAustria },

                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000031"), Usage = ATCallCenterSoundUsage.MainWelcome, Language = ATCallCenterSoundLanguage.GermanSwiss },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000033"), Usage = ATCallCenterSoundUsage.SupAnnouncement, Language = ATCallCenterSoundLanguage.GermanSwiss },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000034"), Usage = ATCallCenterSoundUsage.Secondary, Language = ATCallCenterSoundLanguage.GermanSwiss },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000035"), Usage = ATCallCenterSoundUsage.Main, Language = ATCallCenterSoundLanguage.GermanSwiss },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000036"), Usage = ATCallCenterSoundUsage.Post, Language = ATCallCenterSoundLanguage.GermanSwiss },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000037"), Usage = ATCallCenterSoundUsage.Ringout, Language = ATCallCenterSoundLanguage.GermanSwiss },
                new SoundMapping { SoundId = Guid.Parse("00000000-0000-0000-0000-000000000038"), Usage = ATCallCenterSoundUsage.Hold, Language = ATCallCenterSoundLanguage.GermanSwiss },
            };
        }
        
        /// <summary>
        /// Maps a forwarding, then validates it in two independent stages: the queue target, only
        /// for queue-type targets, and the gateway, always. Every failed check sets IsActive to
        /// false, ORs a flag into ForwardingInvalid and logs a warning, so one forwarding can carry
        /// both QueueInvalid and GatewayInvalid. Nothing is thrown for an invalid target.
        /// </summary>
        internal static CCConfigurationForwarding CCMDbQueueForwardingToConfigurationForwarding(
            CCMDbQueueForwarding a_dbQueueForwarding) {
            Guard.Against.NullObjectWithArgumentNullException(a_dbQueueForwarding, nameof(a_dbQueueForwarding));

            // TargetContainerID starts as Guid.Empty and is filled only once the target queue
            // resolves.
            var result = new CCConfigurationForwarding(a_dbQueueForwarding.ID, a_dbQueueForwarding.TimeType) {
                IsActive = a_dbQueueForwarding.IsActive,
                Duration = a_dbQueueForwarding.Duration,
                Order = a_dbQueueForwarding.Order,
                TargetNumber = a_dbQueueForwarding.TargetNumber,
                TargetQueue = a_dbQueueForwarding.TargetQueueID,
                TargetGateway = a_dbQueueForwarding.TargetGatewayID,
                TargetType = a_dbQueueForwarding.TargetType,
                TargetContainerID = Guid.Empty
            };

            // Queue checks run as a chain, and the first failure stops the deeper ones: empty
            // queue ID, queue not found, owning container not found, container not an active call
            // center.
            if (result.TargetType == ATCallCenterForwardingTargetType.ATCallCenterForwardingTargetTypeQueue) {
                if (result.TargetQueue == Guid.Empty) {
                    result.IsActive = false;
                    result.ForwardingInvalid |= ATCallCenterForwardingInvalid.QueueInvalid;
                    
                    Log.Config.WARNING(() => $"Queue-Forwarding {result.ID} has no target queue",
                        ATLogLevel.Warning);
                }
                else {
                    var dbQueue = CCMDbAccess.Instance.GetQueue(result.TargetQueue, false);
                    
                    if (dbQueue == null) {
                        result.IsActive = false;
                        result.ForwardingInvalid |= ATCallCenterForwardingInvalid.QueueInvalid;
                        Log.Config.WARNING(() => $"Queue-Forwarding {result.ID} has invalid target queue {result.TargetQueue}",
                            ATLogLevel.Warning);
                    }
                    else {
                        // The container is read from the target queue's row, so a forwarding can
                        // point into a different container than its own.
                        result.TargetContainerID = dbQueue.ContainerID;
                        
                        var dbContainer = CCMDbAccess.Instance.GetContainer(result.TargetContainerID, false, false);
                        
                        if (dbContainer == null) {
                            result.IsActive = false;
                            result.ForwardingInvalid |= ATCallCenterForwardingInvalid.QueueInvalid;
                            Log.Config.WARNING(() => $"Queue-Forwarding {result.ID} has invalid target container {result.TargetContainerID}",
                                ATLogLevel.Warning);
                        }
                        else {
                            // A container that exists but has its call center switched off still
                            // counts as an invalid queue target.
                            if (!dbContainer.IsActiveCallCenter) {
                                result.IsActive = false;
                                result.ForwardingInvalid |= ATCallCenterForwardingInvalid.QueueInvalid;
                                Log.Config.WARNING(() => $"Queue-Forwarding {result.ID} has inactive target container {result.TargetContainerID}",
                                    ATLogLevel.Warning);
                            }
                        }
                    }
                }
            }
            
            // The gateway check runs for every target type, including queue targets that already
            // failed above.
            if (result.TargetGateway == Guid.Empty) {
                result.IsActive = false;
                result.ForwardingInvalid |= ATCallCenterForwardingInvalid.GatewayInvalid;
                Log.Config.WARNING(() => $"Queue-Forwarding {result.ID} has no target gatweay",
                    ATLogLevel.Warning);
            }
            else {
                // Created lazily here and kept in the static field for later forwardings.
                if (ReferenceEquals(m_telConfigManager, null)) {
                    m_telConfigManager = new ATTConfigManager(false);
                }
                // The gateway is queried by the string form of its GUID. Exactly one result is
                // required, and zero or several matches are both treated as invalid.
                var gatewayData = 
                    m_telConfigManager?.PBXManager.Query(ATTPBXQueryParam.Gateway, result.TargetGateway.ToString());
                
                if (ReferenceEquals(gatewayData, null) || gatewayData.Count != 1) {
                    result.IsActive = false;
                    result.ForwardingInvalid |= ATCallCenterForwardingInvalid.GatewayInvalid;
                    Log.Config.WARNING(() => $"Queue-Forwarding {result.ID} has invalid target gateway {result.TargetGateway}",
                        ATLogLevel.Warning);
                }
                else {
                    // The single entry is cast to ATTPBXObjectSerial before being wrapped. An
                    // entry of another type throws InvalidCastException, which this method does
                    // not catch.
                    var gateway = new ATTConfigPBX.FreeSwitchGateway((ATTPBXObjectSerial)gatewayData[0]);

                    if (ReferenceEquals(gateway, null)) {
                        result.IsActive = false;
                        result.ForwardingInvalid |= ATCallCenterForwardingInvalid.GatewayInvalid;
                        Log.Config.WARNING(() => $"Queue-Forwarding {result.ID} has invalid target gateway configuration {result.TargetGateway}",
                            ATLogLevel.Warning);
                    }
                    else {
                        // The gateway must be both enabled and permitted for call-center use;
                        // either one missing marks it invalid.
                        if (!gateway.IsCallCenterPermitted || !gateway.Enabled) {
                            result.IsActive = false;
                            result.ForwardingInvalid |= ATCallCenterForwardingInvalid.GatewayInvalid;
                            Log.Config.WARNING(() => $"Queue-Forwarding {result.ID} has inactive target gateway {result.TargetGateway}",
                                ATLogLevel.Warning);
                        }
                        else {
                            // For a queue target, the gateway must also have a dial-in entry for
                            // that queue. Example: entries for queues A and B with target B
                            // passes; target C gets GatewayInvalid even though the gateway is
                            // enabled.
                            if (result.TargetType ==
                                ATCallCenterForwardingTargetType.ATCallCenterForwardingTargetTypeQueue &&
                                result.TargetQueue != Guid.Empty) {
                                bool targetQueueFound = false;

                                // The loop keeps scanning after a match, and the outcome is the
                                // same either way.
                                foreach (var dialInEntry in gateway.CallCenterDialInEntries) {
                                    if (dialInEntry.QueueID == result.TargetQueue) {
                                        targetQueueFound = true;
                                    }
                                }

                                if (!targetQueueFound) {
                                    result.IsActive = false;
                                    result.ForwardingInvalid |= ATCallCenterForwardingInvalid.GatewayInvalid;
                                    Log.Config.WARNING(
                                        () => $"Queue-Forwarding {result.ID} has target gateway {result.TargetGateway} without dial in entry for target queue {result.TargetQueue}",
                                        ATLogLevel.Warning);
                                }
                            }
                        }
                    }
                    // Detach runs on every path that built the wrapper, whether or not the later
                    // checks passed.
                    gateway.Detach();
                }
            }
            
            // The forwarding is returned even when invalid, so it stays in the queue configuration
            // as inactive with its flags set.
            return result;
        }
        
        /// <summary>
        /// An exact language/usage match returns that entry's ID; otherwise the Unknown/Unknown
        /// entry's ID is returned. Example: GermanSwiss with Hold finds its own entry, while
        /// English with Hold has no entry (English only has Ringin) and gets the fallback.
        /// </summary>
        internal static Guid GetDefaultSoundID(ATCallCenterSoundLanguage a_soundLanguage, ATCallCenterSoundUsage a_soundUsage) {
            var result = Sounds.Where(s => s.Language == a_soundLanguage && s.Usage == a_soundUsage).ToList();
            if (result.Count !=0)
                return result.Single().SoundId;
            else
                return  Sounds.First(s => s.Language == ATCallCenterSoundLanguage.Unknown  
                                                  && s.Usage == ATCallCenterSoundUsage.Unknown ).SoundId;
        }

        /// <summary>
        /// Reverse lookup from sound ID to language. IDs absent from the table return Unknown, and
        /// an empty GUID is rejected by the guard with an exception.
        /// </summary>
        internal static ATCallCenterSoundLanguage Check4DefaultSound(Guid a_soundId) {
            Guard.Against.EmptyGuid(a_soundId, nameof(a_soundId));
            var result = Sounds.Where(s => s.SoundId == a_soundId).ToList();
            if (result.Count != 0)
                return result.Single().Language;
            else
                return ATCallCenterSoundLanguage.Unknown;
        }

        /// <summary>
        /// Full queue mapping. The container name is passed in and used as the queue's label. Steps
        /// run in this order: scalar fields, extensions, schedule, exclusion sound map, sounds,
        /// agents, forwardings.
        /// </summary>
        internal static CCConfigurationQueue CCMDbQueueToConfigurationQueue(this CCMDbQueue a_dbQueue, String
                                                                                a_containerName) {
            Guard.Against.NullObjectWithArgumentNullException(a_dbQueue, nameof(a_dbQueue));
            
            // Inside this initializer, MaxMissedCalls is forced to 0 when the strategy, compared
            // as an int, is CircularRingingAllInLevel; every other strategy copies the database
            // value. The enum casts here are unchecked, like the strategy cast.
            var result = new CCConfigurationQueue(a_dbQueue.ID, a_dbQueue.Name, a_dbQueue.Description, a_dbQueue.ContainerID, a_containerName) {
                DistributionStrategy = (ATCallCenterQueueStrategy)a_dbQueue.Strategy,
                NotificationRecipients = a_dbQueue.NotificationRecipients,
                PostProcessingTime = (ATCallCenterPostProcessingTime)a_dbQueue.PostProcessingTime,
                ContainerUserAsAgent = a_dbQueue.ContainerUserAsAgent,
                CnoServiceGuid = a_dbQueue.CnoServiceGuid,
                AnnouncementFrequency = a_dbQueue.AnnouncementFrequency,
                MaxWaitTime = a_dbQueue.MaxWaitTime,
                TierRuleWaitSeconds = a_dbQueue.TierRuleWaitSeconds,
                DiscardAbandonedAfter = a_dbQueue.DiscardAbandonedAfter,
                TimeBaseScore = a_dbQueue.TimeBaseScore,
                RecordTemplate = a_dbQueue.RecordTemplate,
                TierRulesApply = a_dbQueue.TierRulesApply,
                TierRuleWaitMultiplyLevel = a_dbQueue.TierRuleWaitMultiplyLevel,
                TierRuleNoAgentNoWait = a_dbQueue.TierRuleNoAgentNoWait,
                AbandonedResumeAllowed = a_dbQueue.AbandonedResumeAllowed,
                ForwardingOutsideBusinessActive = a_dbQueue.ForwardingOutsideBusinessActive,
                ForwardingInsideBusinessActive = a_dbQueue.ForwardingInsideBusinessActive,
                KPIQueueCaller = a_dbQueue.KPIQueueCaller,
                KPILongestWaitingCaller = a_dbQueue.KPILongestWaitingCaller,
                KPIAvailableAgent = a_dbQueue.KPIAvailableAgent,
                MaxWaitTimeNoAgent = a_dbQueue.MaxWaitTimeNoAgent,
                MaxWaitTimeNoAgentTimeReached = a_dbQueue.MaxWaitTimeNoAgentTimeReached,
                MaxMissedCalls = (int)a_dbQueue.Strategy == (int)ATCallCenterQueueStrategy.CircularRingingAllInLevel ? 0 : a_dbQueue.MaxMissedCalls,
                AgentCallTimeout = a_dbQueue.AgentCallTimeout,
                AgentBusy = a_dbQueue.AgentBusy,
                AgentNoAnswer = a_dbQueue.AgentNoAnswer,
                AgentRejectTheCall = a_dbQueue.AgentRejectTheCall,
                JournalDetails = (CCConfigurationQueueJournalDetails)a_dbQueue.JournalDetails
            };

            if (!String.IsNullOrWhiteSpace(a_dbQueue.Extensions)) {
                if (!CCHelper.TryGetDictionaryFromString(a_dbQueue.Extensions, out var extensions, out var errorMsg)) {
                    // Bad queue extensions abort the mapping of this queue and of the container
                    // calling it.
                    throw new InvalidOperationException(errorMsg);
                }
                result.Extensions = extensions;
            }
            
            // The schedule step never throws here, because CCMDbQueueToScheduledWeek catches its
            // own errors and returns an empty fallback.
            result.ScheduledWeek = CCMDbQueueToScheduledWeek(a_dbQueue);

            foreach (var opex in a_dbQueue.OperationExclusions) {
                // TryAdd keeps the first sound for a given exclusion ID; a second link to the same
                // exclusion does not overwrite it.
                result.ScheduledExclusionsSoundMap.TryAdd(opex.OperationExclusionID, opex.SoundID);
            }
            
            foreach (var sound in a_dbQueue.Sounds) {
                // The language is not read from the database row but derived from the default
                // table, so sounds outside that table get Unknown. File name and description are
                // read through sound.DbSound, which must be loaded.
                var configSound = new CCConfigurationSoundBase(sound.SoundID) {
                    FileName = sound.DbSound.FileName,
                    Description = sound.DbSound.Description,
                    SoundUsage = (ATCallCenterSoundUsage)sound.Usage,
                    SoundLanguage = Check4DefaultSound(sound.SoundID)
                };
                result.AddSound(configSound);
            }
            
            foreach (var queueAgent in a_dbQueue.Agents) {
                var configQueueAgent = CCMDbQueueAgentToConfigurationAgent(queueAgent);
                if (!ReferenceEquals(configQueueAgent, null))  {
                    result.AddAgent(configQueueAgent);    
                }
            }
                    
            // Forwardings are added in ascending Order, and OrderBy is stable, so ties keep their
            // source order. Each one may trigger database reads and a gateway query during
            // validation.
            foreach (var queueForwarding in a_dbQueue.Forwardings.OrderBy(x=>x.Order)) {
                var configForwarding = CCMDbQueueForwardingToConfigurationForwarding(queueForwarding);
                if (!ReferenceEquals(configForwarding, null)) {
                    result.AddForwarding(configForwarding);    
                }
            }
                    
            return result;
            
        }

        /// <summary>
        /// Builds the full container by wrapping the base shape, then adding extensions and full
        /// queues. The base step already converts every queue's agents, so each queue and agent is
        /// mapped twice, once for each shape.
        /// </summary>
        internal static CCConfigurationContainer CCMDbContainerToConfigurationContainer(this CCMDbContainer a_dbContainer) {
            Guard.Against.NullObjectWithArgumentNullException(a_dbContainer, nameof(a_dbContainer));

            var result = new CCConfigurationContainer(CCMDbContainerToConfigurationContainerBase(a_dbContainer));

            if (!String.IsNullOrWhiteSpace(a_dbContainer.Extensions)) {
                if (!CCHelper.TryGetDictionaryFromString(a_dbContainer.Extensions, out var extensions, out var errorMsg)) {
                    throw new InvalidOperationException(errorMsg);
                }
                result.Extensions = extensions;
            }
            
            foreach (var queue in a_dbContainer.Queues) {
                // The database container name is passed so every full queue carries its container
                // label.
                var configQueue = CCMDbQueueToConfigurationQueue(queue, a_dbContainer.Name);
                if (!ReferenceEquals(configQueue, null)) {
                    result.AddQueue(configQueue);    
                }
            }

            return result;
        }

        /// <summary>
        /// Copies ID, name and value as they are; the value is not parsed or validated.
        /// </summary>
        internal static CCConfigurationGlobalSetting CCMDbGlobalSettingToConfigurationGlobalSetting(this CCMDbGlobalSetting a_dbGlobalSetting) {
            Guard.Against.NullObjectWithArgumentNullException(a_dbGlobalSetting, nameof(a_dbGlobalSetting));

            return new CCConfigurationGlobalSetting(a_dbGlobalSetting.SettingID, a_dbGlobalSetting.SettingName,
                                                    a_dbGlobalSetting.SettingValue);
        }
    }
}
