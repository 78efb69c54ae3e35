/*
 * Read-side counterpart of CCConfigurationCommandManager: one shared instance that loads TeamDesk
 * configuration through CCMDbAccess and, for most queries, maps the rows to configuration objects
 * with CCMapper or ATScheduledExclusionFactory. GetContainer, GetSound and GetOperationExclusion
 * pass the loaded row to a Guard before use, while the FromDb methods hand back database objects
 * unchanged. GetContainers2 lists containers shallowly and then builds each one in full through
 * GetContainer, so a container that fails is logged and left out instead of failing the whole
 * list. GetSounds mixes stored sounds with a synthetic none or default entry, depending on the
 * usage requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ardalis.GuardClauses;
using CALBEREL.Atlas.ScheduleCollection.Public;
using CALBEREL.Atlas.TeamDesk.Database;
using CALBEREL.Atlas.TeamDesk.ExtensionMethods;

namespace CALBEREL.Atlas.TeamDesk.Configuration
{
    internal class CCConfigurationQueryManager
    {
        internal static readonly CCConfigurationQueryManager Instance = new CCConfigurationQueryManager();
        #region Construction
        private CCConfigurationQueryManager()
        {
        }
        #endregion

        #region Container Query Member
        /// <summary>
        /// Determines if a container is configured with a given id
        /// </summary>
        /// <param name="a_containerID">Id of container to be checked</param>
        /// <returns>True if it has been configured, else False</returns>
        internal bool ExistsContainer(Guid a_containerID)
        {
            return CCMDbAccess.Instance.ExistsContainer(a_containerID);
        }
        internal List<CCConfigurationContainerBase> GetContainers()
        {
            // All three flags are false here. The third is the isDeleted argument seen in
            // GetContainersFromDb, so only containers not flagged as deleted are requested.
            return CCMDbAccess.Instance.GetContainers(false, false, false).Select(CCMapper.CCMDbContainerToConfigurationContainerBase).ToList();
            
        }
        internal List<CCConfigurationContainer> GetContainers2()
        {
            var configurationContainers = new List<CCConfigurationContainer>();

            try
            {
                // Only the IDs from this shallow list are used, and each container is reloaded
                // deep by GetContainer. That means one query for the list plus one per container.
                foreach (var dbContainer in CCMDbAccess.Instance.GetContainers(false, false, false))
                {
                    if (dbContainer == null) // this can be null in certain cases
                    {
                        // A null entry is logged and skipped rather than dereferenced.
                        Log.Config.ERROR(() => "GetContainers return an empty element!");
                        continue;
                    }
                        
                    try
                    {
                        Log.Config.TRACE(() => $"Get container for the ID:{dbContainer.ID}");
                        var cc = GetContainer(dbContainer.ID);
                        configurationContainers.Add(cc);
                    }
                    catch (Exception ex)
                    {
                        // A failure for one container, such as a missing row or unparsable
                        // Extensions text, is logged and the loop moves on, so the result can be
                        // shorter than the database list.
                        Log.Config.ERROR(() => ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // If the list itself cannot be read, the error is only logged and the method
                // returns whatever was collected so far, possibly nothing, instead of rethrowing.
                Log.Config.ERROR(() => ex);
            }

            return configurationContainers;
        }

        internal CCConfigurationContainerBase GetContainer0(Guid a_containerID)
        {           
            // This is a shallow load with no guard, so the result of an unknown ID goes straight
            // to the mapper.
            return CCMapper.CCMDbContainerToConfigurationContainerBase(CCMDbAccess.Instance.GetContainer(a_containerID, false, false));
        }


        internal CCConfigurationContainer GetContainer(Guid a_containerID)
        {
            CCMDbContainer dbContainer = CCMDbAccess.Instance.GetContainer(a_containerID, true, true);
            // The loaded container is checked here before any of its members is read, and
            // a_containerID is named in the report.
            Guard.Against.NullObjectWithArgumentOutOfRangeException(dbContainer, nameof(a_containerID));

            CCConfigurationContainer cc = new CCConfigurationContainer(dbContainer.ID)
                                          {
                                              IsActiveCallCenter= dbContainer.IsActiveCallCenter,
                                              IsActiveAnalytics = dbContainer.IsActiveAnalytics,
                                              IsDirectCallsEnabled = dbContainer.IsDirectCallsEnabled,
                                              Name = dbContainer.Name,
                                              Description = dbContainer.Description,
                                              DataProtectionLevel = dbContainer.DataProtectionLevel,
                                              CreatedUTC = dbContainer.CreatedUTC,
                                              LastModifiedUTC = dbContainer.LastModifiedUTC
                                          };
            // Blank or whitespace Extensions leave cc.Extensions as the constructor set it.
            // Otherwise the text must parse into a dictionary, and a parse failure throws with the
            // parser's message, which makes GetContainers2 drop this container.
            if (string.IsNullOrWhiteSpace(dbContainer.Extensions) == false)
            {
                if (CCHelper.TryGetDictionaryFromString(dbContainer.Extensions, out var dictExtensions,
                                                        out string errMsg) == false)
                {
                    throw new InvalidOperationException(errMsg);
                }
                cc.Extensions = dictExtensions;
            }

            // copy all users
            foreach (var dbContainerUser in dbContainer.Users)
            {
                CCConfigurationUser configurationUser = CCMapper.CCMDbContainerUserToConfigurationUser(dbContainerUser);
                cc.AddUser(configurationUser);
            }
            // copy all queues
            foreach (var dbQueue in dbContainer.Queues)
            {
                // Each queue is mapped together with the container name, and queues the mapper
                // returns as null are left out, so cc can hold fewer queues than the database
                // record.
                CCConfigurationQueue configurationQueue = CCMapper.CCMDbQueueToConfigurationQueue(dbQueue, dbContainer.Name);
                if (configurationQueue != null) //NB: if null - a queue is just in pause    
                    cc.AddQueue(configurationQueue);
            }

            return cc;
        }
        #endregion

        #region Sound Query Member
        /// <summary>
        /// Builds the choice list for one usage: an optional synthetic first entry, then every
        /// stored sound whose usage has the same integer value. Example: Ringin gives the default
        /// entry followed by stored Ringin sounds, MainWelcome gives stored sounds only, and any
        /// other usage starts with the no-sound entry.
        /// </summary>
        internal List<CCConfigurationSoundBase> GetSounds(ATCallCenterSoundUsage a_enumSoundUsage)
        {
            var lst = new List<CCConfigurationSoundBase>();

            // The no-sound entry reuses the ID of the one CCMapper.Sounds item whose language and
            // usage are both Unknown. Single throws if there is not exactly one such item.
            if (ATCallCenterSoundUsage.MainWelcome != a_enumSoundUsage
                 && ATCallCenterSoundUsage.Ringin != a_enumSoundUsage)
            {
                // Add NO-SOUND
                CCConfigurationSoundBase noSound
                    = new CCConfigurationSoundBase(CCMapper.Sounds.Single(s => s.Language == ATCallCenterSoundLanguage.Unknown
                                                                        && s.Usage == ATCallCenterSoundUsage.Unknown)
                                                             .SoundId)
                    {
                        FileName = "-",
                        SoundUsage = a_enumSoundUsage,
                        SoundLanguage = ATCallCenterSoundLanguage.Unknown,
                        Description = $"- {ATCallCenterResXHelperSrv.GetSoundNoneString()} -"
                    };

                lst.Add(noSound);
            }

            // Ringin instead gets an entry with that same ID but the default text. Because of the
            // condition above, the two blocks never both apply.
            if (ATCallCenterSoundUsage.Ringin == a_enumSoundUsage)
            {
                // Add default music
                CCConfigurationSoundBase defaultMusic
                    = new CCConfigurationSoundBase(CCMapper.Sounds.Single(s => s.Language == ATCallCenterSoundLanguage.Unknown
                                                                    && s.Usage == ATCallCenterSoundUsage.Unknown)
                                                            .SoundId)
                    {
                        FileName = "-",
                        SoundUsage = a_enumSoundUsage,
                        SoundLanguage = ATCallCenterSoundLanguage.Unknown,
                        Description = ATCallCenterResXHelperSrv.GetSoundDefaultString()
                    };

                lst.Add(defaultMusic);
            }

            
            foreach (var dbSound in CCMDbAccess.Instance.GetSounds())
            {
                // This compares two different enums by their integer values, so SoundUsage and
                // ATCallCenterSoundUsage must keep matching numbers.
                if ((int)dbSound.SoundUsage == (int)a_enumSoundUsage)
                {
                    // The language from Check4DefaultSound decides which description
                    // GetSoundDescription returns.
                    ATCallCenterSoundLanguage soundLanguage = CCMapper.Check4DefaultSound(dbSound.ID);
                    CCConfigurationSoundBase cs 
                        = new CCConfigurationSoundBase(dbSound.ID)
                        {
                            FileName = dbSound.FileName,
                            SoundUsage = a_enumSoundUsage,
                            SoundLanguage = soundLanguage,
                            Description = GetSoundDescription(dbSound, soundLanguage)
                        };
                    lst.Add(cs);   
                }
            }
            return lst;
        }

        internal CCConfigurationSound GetSound(Guid a_soundID)
        {
            CCMDbSound dbSound = CCMDbAccess.Instance.GetSound(a_soundID);
            Guard.Against.NullObjectWithArgumentOutOfRangeException(dbSound, nameof(a_soundID));

            // Unlike the entries from GetSounds, this object also carries Content and the change
            // date, and the usage is converted by integer value.
            CCConfigurationSound cs = new CCConfigurationSound(a_soundID)
                                      {
                                          Content = dbSound.Content,
                                          FileName = dbSound.FileName,
                                          Description = dbSound.Description,
                                          SoundUsage = (ATCallCenterSoundUsage)dbSound.SoundUsage,
                                          SoundLanguage = CCMapper.Check4DefaultSound(dbSound.ID),
                                          ChangeDateUTC = dbSound.ChangeDateUTC
                                      };
            return cs;
        }
        #endregion

        #region TeamDesk Global Setting Query Member
        /// <summary>
        /// Function to query all stored OperationExclusions
        /// </summary>
        /// <returns>A list of IATScheduledExclusion.</returns>
        internal List<IATScheduledExclusion> GetOperationExclusions()
        {
            return CCMDbAccess.Instance.GetOperationExclusions().Select(a_opEx => ATScheduledExclusionFactory.GetAnInstance(a_opEx.ID, a_opEx.Name, a_opEx.Description, a_opEx.Annual, a_opEx.Start, a_opEx.End)).ToList();
        }
        /// <summary>
        /// Gets all a list of CCConfigurationGlobalSetting for TeamDesk.
        /// </summary>
        /// <returns>List<CCConfigurationGlobalSetting></returns>
        internal List<CCConfigurationGlobalSetting> GetGlobalTeamDeskSettings()
        {
            return CCMDbAccess.Instance.GetGlobalTeamDeskSettings().Select(a_gSet => new CCConfigurationGlobalSetting(a_gSet.SettingID, a_gSet.SettingName, a_gSet.SettingValue)).ToList();
        }
        #endregion

        internal Dictionary<string, string> GetQueues(bool a_justActiveQueues = false)
        {
            return CCMDbAccess.Instance.GetQueues(a_justActiveQueues);
        }
        internal IATScheduledExclusion GetOperationExclusion(Guid a_ID)
        {
            Log.Config.TRACE(() => $"Retrieving OperationExclusion {a_ID}");

            var dbOpEx = CCMDbAccess.Instance.GetOperationExclusion(a_ID);
            Guard.Against.NullObjectWithArgumentOutOfRangeException(dbOpEx, nameof(a_ID));

            return ATScheduledExclusionFactory.GetAnInstance(dbOpEx.ID, dbOpEx.Name, dbOpEx.Description, dbOpEx.Annual, dbOpEx.Start, dbOpEx.End);
        }

        /// <summary>
        /// This method and the FromDb getters after it forward to CCMDbAccess and return its
        /// objects with no guard or mapping, so callers must handle whatever comes back for an
        /// unknown ID.
        /// </summary>
        internal CCMDbSound GetSoundFromDbById(Guid a_soundId)
        {
            return CCMDbAccess.Instance.GetSound(a_soundId);
        }

        internal CCMDbGlobalSetting GetGlobalSettingFromDbById(Guid a_settingId)
        {
            return CCMDbAccess.Instance.GetGlobalSetting(a_settingId);
        }

        internal CCMDbContainer GetContainerFromDbById(Guid a_configurationContainerId, bool a_deepCopy, bool a_deeperCopy)
        {
            return CCMDbAccess.Instance.GetContainer(a_configurationContainerId, a_deepCopy, a_deeperCopy);
        }

        internal List<CCMDbContainer> GetContainersFromDb(bool a_deepCopy, bool a_deeperCopy, bool a_isDeleted = false)
        {
            return CCMDbAccess.Instance.GetContainers(a_deepCopy, a_deeperCopy, a_isDeleted);
        }

        internal ATDbOperationExclusion GetOperationExclusionFromDbById(Guid a_Id)
        {
            return CCMDbAccess.Instance.GetOperationExclusion(a_Id);
        }

        internal CCMDbQueue GetQueueFromDbById(Guid a_queueID, bool a_deep)
        {
            return CCMDbAccess.Instance.GetQueue(a_queueID, a_deep);
        }

        internal CCMDbContainerUser GetContainerUserFromDbById(Guid a_containerId, Guid a_userId)
        {
            return CCMDbAccess.Instance.GetContainerUser(a_containerId, a_userId);
        }

        #region Helper
        /// <summary>
        /// Checks run in order. English with Waiting usage gives the ringback string. Any other
        /// known language gives the default string plus the enum name in brackets, so English with
        /// another usage ends in " (English)". Unknown falls back to the stored description.
        /// </summary>
        private string GetSoundDescription(CCMDbSound a_dbSound, ATCallCenterSoundLanguage a_soundLanguage)
        {
            if (ATCallCenterSoundLanguage.English == a_soundLanguage
                 && SoundUsage.Waiting == a_dbSound.SoundUsage)
            {
                return ATCallCenterResXHelperSrv.GetSoundRingbackString();
            }

            if (ATCallCenterSoundLanguage.Unknown != a_soundLanguage )
            {
                // add default prefix
                return ATCallCenterResXHelperSrv.GetSoundDefaultString() + " (" + a_soundLanguage + ")";
            }

            return a_dbSound.Description;
        }

        #endregion
    }
}
