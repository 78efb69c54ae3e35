/*
 * Tests the container operations of the call-center configuration: saving with
 * AddOrUpdateContainer, the reads, RemoveContainer, and the Analytics, CallCenter and Any events
 * each one raises. Every test makes its own users, containers and queues with new GUIDs, and names
 * derived from them, so tests can share one configuration and the process-wide gateway list
 * without colliding. Event recorders are subscribed before the operation they watch, and each Next
 * call picks the next event for the test's own container. The Plan class builds one full container
 * repeatedly, so a second save differs from the first only in the arguments passed to Build.
 */
using System;
using System.Linq;
using CALBEREL.Atlas.ResX;
using CALBEREL.Atlas.ScheduleCollection.Public;
using CALBEREL.Atlas.TeamDesk.Enums;
using CALBEREL.Atlas.Telephony.Config;
using Xunit;
using Target = CALBEREL.Atlas.TeamDesk.ATCallCenterForwardingTargetType;
using Time = CALBEREL.Atlas.TeamDesk.ATCallCenterForwardingTimeType;

namespace CALBEREL.Atlas.TeamDesk.Tests
{
    /// <summary>
    /// Containers as the admin client writes and reads them: AddOrUpdateContainer with everything a
    /// queue holds, the reads, RemoveContainer, and their events with the change lists.
    /// </summary>
    public class ContainerTests
    {
        /// <summary>
        /// Every test reaches the same configuration manager through Server.Configuration, which is
        /// why each test filters events and lists by its own ids.
        /// </summary>
        private static CCConfigurationManager Cfg => Server.Configuration;

        /// <summary>
        /// The ids of one full container, so that every save sends the same queues, forwardings and
        /// exclusion and only the intended changes differ.
        /// </summary>
        private sealed class Plan
        {
            /// <summary>
            /// Fresh ids for each Plan instance, so the container, its queues, forwardings and
            /// exclusion never clash with those of another test.
            /// </summary>
            public readonly Guid Id = Guid.NewGuid(), Q1 = Guid.NewGuid(), Q2 = Guid.NewGuid(), Q3 = Guid.NewGuid(), Exclusion = Guid.NewGuid();
            public readonly Guid ToNumber = Guid.NewGuid(), ToQueue = Guid.NewGuid(), ViaDisabled = Guid.NewGuid(), Gateway = Guid.NewGuid(), Disabled = Guid.NewGuid();
            /// <summary>
            /// U2 is created with the supervisor flag; the read-back later checks HasSupervisorRole
            /// for U2.
            /// </summary>
            public readonly CCConfigurationUser U1 = Server.NewUser(), U2 = Server.NewUser(a_supervisor: true), U3 = Server.NewUser();
            /// <summary>
            /// Both sounds are the configuration's German defaults: Welcome is attached to Q1 as
            /// its MainWelcome sound, and Post is mapped to the holiday exclusion.
            /// </summary>
            public readonly Guid Welcome = Cfg.GetDefaultSoundID(ATCallCenterSoundLanguage.German, ATCallCenterSoundUsage.MainWelcome);
            public readonly Guid Post = Cfg.GetDefaultSoundID(ATCallCenterSoundLanguage.German, ATCallCenterSoundUsage.Post);

            /// <summary>
            /// The constructor writes to shared state: two gateways go into the process-wide list
            /// and an operation exclusion into the configuration. So one Plan is made per test,
            /// before the first Build.
            /// </summary>
            public Plan()
            {
                // The valid gateway has a dial-in entry for Q2, the target of the queue forwarding.
                ATTConfigManager.AddGateway(Gateway, true, true, new[] { Q2 });
                // This gateway is disabled but still permits the call center, and it has no
                // dial-in entries. The ViaDisabled forwarding uses it and is expected to read back
                // as GatewayInvalid.
                ATTConfigManager.AddGateway(Disabled, false, true);
                // The exclusion is registered under the same id and data that Build later adds to
                // Q1's week, Tuesday 24 to Friday 27 December 2030.
                Cfg.AddOrUpdateOperationExclusion(ATScheduledExclusionFactory.GetAnInstance(Exclusion, "Holiday", "closed", true, new DateTime(2030, 12, 24), new DateTime(2030, 12, 27)));
            }

            /// <summary>
            /// Only five things vary between calls: name, U1's level in Q1, whether U3 is a member,
            /// whether Q3 exists, and the stamp. For example, Build(name, 1, true, false, default)
            /// gives 3 users and 2 queues; Build(renamed, 5, false, true, stamp) gives 2 users and
            /// 3 queues.
            /// </summary>
            public CCConfigurationContainer Build(string a_name, int a_levelU1, bool a_withU3, bool a_withQ3, DateTime a_lastModified)
            {
                // LastModifiedUTC is the stamp a save is checked against: default for the first
                // save of a new container, the value from the last read for an update.
                var c = new CCConfigurationContainer(Id) { Name = a_name, IsActiveCallCenter = true, LastModifiedUTC = a_lastModified };
                foreach (CCConfigurationUser user in a_withU3 ? new[] { U1, U2, U3 } : new[] { U1, U2 })
                {
                    c.AddUser(user);
                }

                // With ContainerUserAsAgent false, Q1 has only its two explicit agents. Q2 is
                // built without setting it, and the test expects Q2 to take every container user
                // as an agent.
                var q1 = new CCConfigurationQueue(Q1, "Sales", "sales", Id, a_name) { ContainerUserAsAgent = false };
                // The agent values are read back as AgentLevel and AgentPriority, so U2 here has
                // level 2 and priority 3.
                q1.AddAgent(new CCConfigurationAgent(U1.ID, Q1, a_levelU1, 1));
                q1.AddAgent(new CCConfigurationAgent(U2.ID, Q1, 2, 3));
                // Order 1 to 3 fixes the read-back order checked later. Only this number
                // forwarding carries a Duration, 20, which is read back unchanged.
                q1.AddForwarding(new CCConfigurationForwarding(ToNumber, Time.ATCallCenterForwardingTimeTypeOutsideBusiness)
                    { IsActive = true, Order = 1, Duration = 20, TargetType = Target.ATCallCenterForwardingTargetTypeNumber, TargetNumber = "+4930123", TargetGateway = Gateway });
                // A queue forwarding to Q2 through the gateway whose dial-in entry is Q2. It is
                // expected to read back valid, with TargetContainerID set to this container.
                q1.AddForwarding(new CCConfigurationForwarding(ToQueue, Time.ATCallCenterForwardingTimeTypeInsideBusiness)
                    { IsActive = true, Order = 2, TargetType = Target.ATCallCenterForwardingTargetTypeQueue, TargetQueue = Q2, TargetGateway = Gateway });
                // Same shape as the number forwarding, but through the disabled gateway. It is
                // saved active and expected to come back inactive.
                q1.AddForwarding(new CCConfigurationForwarding(ViaDisabled, Time.ATCallCenterForwardingTimeTypeInsideBusiness)
                    { IsActive = true, Order = 3, TargetType = Target.ATCallCenterForwardingTargetTypeNumber, TargetNumber = "110", TargetGateway = Disabled });
                q1.ScheduledWeek.SetTimeZone(TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin"));
                // Monday and Friday each get two ranges, 8 to 12 and 13 to 17; after the round
                // trip the days are compared with DaysAreEqual.
                q1.ScheduledWeek.AddDays(ATScheduledDaysOfWeek.Monday | ATScheduledDaysOfWeek.Friday,
                    new[] { (new DateTime(2000, 1, 1, 8, 0, 0), new DateTime(2000, 1, 1, 12, 0, 0)), (new DateTime(2000, 1, 1, 13, 0, 0), new DateTime(2000, 1, 1, 17, 0, 0)) });
                q1.ScheduledWeek.AddExclusion(Exclusion, "Holiday", "closed", true, new DateTime(2030, 12, 24), new DateTime(2030, 12, 27));
                // The sound map is keyed by the exclusion's id, so the exclusion added on the line
                // before and the registered one must share that id.
                q1.ScheduledExclusionsSoundMap[Exclusion] = Post;
                q1.AddSound(new CCConfigurationSoundBase(Welcome) { SoundUsage = ATCallCenterSoundUsage.MainWelcome });
                c.AddQueue(q1);

                // Q2 and Q3 are plain queues; only Q1 carries agents, forwardings, schedule and
                // sound.
                c.AddQueue(new CCConfigurationQueue(Q2, "Support", "support", Id, a_name));
                if (a_withQ3)
                {
                    c.AddQueue(new CCConfigurationQueue(Q3, "Billing", "billing", Id, a_name));
                }
                return c;
            }
        }

        [Fact]
        public void AddOrUpdateContainerStoresAFullContainerAndReportsItsChanges()
        {
            var plan = new Plan();
            // The name contains the container id in "N" form, because container names must be
            // unique across every test using the configuration.
            string name = "Full " + plan.Id.ToString("N");
            // Each recorder gets a subscribe and an unsubscribe action. The using declarations end
            // the recording when the test returns, so later tests receive no handlers from this
            // one.
            using var anaAdded = new Recorder<ATEventArg<CCConfigurationContainerBase>>(h => Cfg.AnalyticsContainerAdded += h, h => Cfg.AnalyticsContainerAdded -= h);
            using var ccAdded = new Recorder<ATEventArg<CCConfigurationContainer>>(h => Cfg.CallCenterConfigurationAdded += h, h => Cfg.CallCenterConfigurationAdded -= h);
            using var anyAdded = new Recorder<ATEventArg<CCConfigurationContainer>>(h => Cfg.AnyConfigurationAdded += h, h => Cfg.AnyConfigurationAdded -= h);
            using var anaUpdated = new Recorder<CCConfigurationEventArgsBase>(h => Cfg.AnalyticsContainerUpdated += h, h => Cfg.AnalyticsContainerUpdated -= h);
            using var ccUpdated = new Recorder<CCConfigurationEventArgs>(h => Cfg.CallCenterConfigurationUpdated += h, h => Cfg.CallCenterConfigurationUpdated -= h);
            using var anyUpdated = new Recorder<CCConfigurationEventArgs>(h => Cfg.AnyConfigurationUpdated += h, h => Cfg.AnyConfigurationUpdated -= h);

            // First save: new container, default stamp, U1 at level 1, U3 included, no Q3.
            CCConfigurationContainer sent = plan.Build(name, 1, true, false, default);
            // Taken before the save, so the stored creation time, rounded to seconds, falls
            // between this minus one second and the time of the check.
            DateTime sentAt = DateTime.UtcNow;
            Cfg.AddOrUpdateContainer(sent);

            // An active container raises an added event on all three channels. The CallCenter
            // event carries both queues and the Any event all three users.
            Assert.NotNull(anaAdded.Next(e => e.Data.ID == plan.Id));
            Assert.Equal(2, ccAdded.Next(e => e.Data.ID == plan.Id)?.Data.Queues.Count());
            Assert.Equal(3, anyAdded.Next(e => e.Data.ID == plan.Id)?.Data.Users.Count());

            CCConfigurationContainer stored = Cfg.GetContainer(plan.Id);
            Assert.Equal(name, stored.Name);
            // The creation time is stored in whole seconds.
            Assert.InRange(stored.CreatedUTC, sentAt.AddSeconds(-1), DateTime.UtcNow);
            // Both id lists are sorted first, so the read order of users does not matter.
            Assert.Equal(new[] { plan.U1.ID, plan.U2.ID, plan.U3.ID }.OrderBy(x => x), stored.Users.Select(u => u.ID).OrderBy(x => x));
            Assert.True(stored.Users.Single(u => u.ID == plan.U2.ID).HasSupervisorRole);
            CCConfigurationQueue q1 = stored.Queues.Single(q => q.ID == plan.Q1);
            Assert.False(q1.ContainerUserAsAgent);
            // Sorted by level, U1 (level 1, priority 1) comes before U2 (level 2, priority 3).
            Assert.Equal(new[] { (plan.U1.ID, 1, 1), (plan.U2.ID, 2, 3) }, q1.Agents.Select(a => (a.ID, a.AgentLevel, a.AgentPriority)).OrderBy(a => a.AgentLevel));
            // Q2 takes the container users as agents: all three are assignable.
            Assert.Equal(3, stored.Queues.Single(q => q.ID == plan.Q2).Agents.Count());

            var fw = q1.Forwardings.ToList();
            // Forwardings come back in their Order values 1, 2, 3.
            Assert.Equal(new[] { plan.ToNumber, plan.ToQueue, plan.ViaDisabled }, fw.Select(f => f.ID));
            Assert.Equal(("+4930123", 20, ATCallCenterForwardingInvalid.None, true), (fw[0].TargetNumber, fw[0].Duration, fw[0].ForwardingInvalid, fw[0].IsActive));
            Assert.Equal((plan.Q2, plan.Id, ATCallCenterForwardingInvalid.None, true), (fw[1].TargetQueue, fw[1].TargetContainerID, fw[1].ForwardingInvalid, fw[1].IsActive));
            // A disabled gateway deactivates its forwarding when read.
            Assert.Equal((ATCallCenterForwardingInvalid.GatewayInvalid, false), (fw[2].ForwardingInvalid, fw[2].IsActive));

            Assert.Equal("Europe/Berlin", q1.ScheduledWeek.GetTimeZoneInfo().Id);
            // Compared with the first queue of the sent container, which is Q1.
            Assert.True(q1.ScheduledWeek.DaysAreEqual(sent.Queues.First().ScheduledWeek));
            Assert.Equal(plan.Exclusion, Assert.Single(q1.ScheduledWeek.GetExclusions()).ID);
            Assert.Equal(plan.Post, q1.ScheduledExclusionsSoundMap[plan.Exclusion]);
            CCConfigurationSoundBase sound = Assert.Single(q1.Sounds);
            Assert.Equal((plan.Welcome, ATCallCenterSoundUsage.MainWelcome), (sound.ID, sound.SoundUsage));

            // The update: rename, drop U3, add Q3 and raise U1's level in Q1.
            string renamed = name + " new";
            // The stamp comes from the stored copy, so this save is current. It renames, drops U3,
            // adds Q3 and raises U1's level in Q1 from 1 to 5.
            Cfg.AddOrUpdateContainer(plan.Build(renamed, 5, false, true, stored.LastModifiedUTC));

            // All three update channels must report the same before and after containers and the
            // same change lists.
            foreach (CCConfigurationEventArgsBase e in new CCConfigurationEventArgsBase[] {
                anaUpdated.Next(a => a.ContainerAfter.ID == plan.Id), ccUpdated.Next(a => a.ContainerAfter.ID == plan.Id), anyUpdated.Next(a => a.ContainerAfter.ID == plan.Id) })
            {
                Assert.Equal((name, renamed), (e.ContainerBefore.Name, e.ContainerAfter.Name));
                // Exactly one user removed (U3) and one queue added (Q3). U1 and U2 stay, so no
                // user is added, and Q1 and Q2 stay, so no queue is removed.
                Assert.Equal(plan.U3.ID, Assert.Single(e.UsersRemoved).ID);
                Assert.Equal(plan.Q3, Assert.Single(e.QueuesAdded).ID);
                Assert.Empty(e.UsersAdded);
                Assert.Empty(e.QueuesRemoved);
            }

            CCConfigurationContainer updated = Cfg.GetContainer(plan.Id);
            // After the update: the new name, U1 and U2 as users, and Q1 to Q3 as queues.
            Assert.Equal((renamed, 2, 3), (updated.Name, updated.Users.Count(), updated.Queues.Count()));
            Assert.Equal(5, updated.Queues.Single(q => q.ID == plan.Q1).Agents.Single(a => a.ID == plan.U1.ID).AgentLevel);
            // Q2 derives its agents from the container users, so the dropped U3 is no longer among
            // them.
            Assert.DoesNotContain(updated.Queues.Single(q => q.ID == plan.Q2).Agents, a => a.ID == plan.U3.ID);

            // A save based on an earlier read is refused and changes nothing. The stamp is kept in
            // whole seconds, so an earlier read is at least one second behind.
            Exception stale = Assert.ThrowsAny<Exception>(() => Cfg.AddOrUpdateContainer(plan.Build(name + " stale", 5, false, true, updated.LastModifiedUTC.AddSeconds(-1))));
            // The refusal carries the server's "configuration modified" resource text.
            Assert.Equal(ATCallCenterResXHelperSrv.GetErrDBConfigModifiedString(), stale.Message);
            // The name is still the one from the accepted update, so the stale save wrote nothing.
            Assert.Equal(renamed, Cfg.GetContainer(plan.Id).Name);

            // A blank name is refused before any database access.
            CCConfigurationContainer blank = Server.NewContainer(Server.NewUser());
            blank.Name = "  ";
            // ThrowsAny also accepts ArgumentException subclasses such as ArgumentNullException.
            Assert.ThrowsAny<ArgumentException>(() => Cfg.AddOrUpdateContainer(blank));
            Assert.False(Cfg.ExistsContainer(blank.ID));
        }

        [Fact]
        public void ContainerNamesAreUniqueWhateverTheirCase()
        {
            CCConfigurationContainer first = Server.NewContainer(Server.NewUser());
            Cfg.AddOrUpdateContainer(first);

            // SQL Server's default collation ignores case, and so does the unique name index.
            CCConfigurationContainer second = Server.NewContainer(Server.NewUser());
            // The second name differs from the first only in letter case.
            second.Name = first.Name.ToUpperInvariant();
            var refused = Assert.Throws<InvalidOperationException>(() => Cfg.AddOrUpdateContainer(second));
            // The expected message is built from the rejected name.
            Assert.Equal(Ids.Ids_ExceptionCallCenterContainerName(second.Name), refused.Message);
            Assert.False(Cfg.ExistsContainer(second.ID));
        }

        [Fact]
        public void AFailedUpdateIsRolledBack()
        {
            CCConfigurationUser user = Server.NewUser();
            CCConfigurationContainer container = Server.NewContainer(user);
            Server.AddQueue(container, "Main");
            // Saved once with one user and one queue "Main"; the read that follows supplies the
            // stamp for the failing update.
            Cfg.AddOrUpdateContainer(container);
            CCConfigurationContainer before = Cfg.GetContainer(container.ID);

            // The rename and the new user are written first; then the queue links a sound that is
            // not stored, and that failure must take both back.
            var failing = new CCConfigurationContainer(container.ID) { Name = container.Name + " x", IsActiveCallCenter = true, LastModifiedUTC = before.LastModifiedUTC };
            // The original user stays and a new one is added, so a rollback must leave exactly the
            // original user.
            failing.AddUser(user);
            failing.AddUser(Server.NewUser());
            // Reuses the stored queue's id, so this updates that queue rather than adding a new
            // one.
            var queue = new CCConfigurationQueue(before.Queues.Single().ID, "Main", "Main queue", container.ID, failing.Name);
            // A new GUID that was never stored as a sound, so linking it fails.
            queue.AddSound(new CCConfigurationSoundBase(Guid.NewGuid()) { SoundUsage = ATCallCenterSoundUsage.Hold });
            failing.AddQueue(queue);
            Assert.ThrowsAny<Exception>(() => Cfg.AddOrUpdateContainer(failing));

            CCConfigurationContainer after = Cfg.GetContainer(container.ID);
            // Name and stamp are both unchanged, so the container row itself was rolled back too.
            Assert.Equal((container.Name, before.LastModifiedUTC), (after.Name, after.LastModifiedUTC));
            Assert.Equal(user.ID, Assert.Single(after.Users).ID);
            Assert.Empty(after.Queues.Single().Sounds);

            // A new container that fails the same way leaves neither its row nor its queue.
            CCConfigurationContainer fresh = Server.NewContainer(Server.NewUser());
            // AddQueue returns the queue it adds, so the failing sound can be attached directly.
            Server.AddQueue(fresh, "Main").AddSound(new CCConfigurationSoundBase(Guid.NewGuid()) { SoundUsage = ATCallCenterSoundUsage.Hold });
            Assert.ThrowsAny<Exception>(() => Cfg.AddOrUpdateContainer(fresh));
            Assert.False(Cfg.ExistsContainer(fresh.ID));
            // GetQueues is keyed by the queue id as a string.
            Assert.DoesNotContain(fresh.Queues.Single().ID.ToString(), Cfg.GetQueues().Keys);
        }

        [Fact]
        public void ContainersAndQueuesAreReadBack()
        {
            CCConfigurationUser user = Server.NewUser(a_supervisor: true);
            CCConfigurationContainer active = Server.NewContainer(user, Server.NewUser());
            // Two queues in the active container, one in the inactive one below.
            Guid q1 = Server.AddQueue(active, "First").ID, q2 = Server.AddQueue(active, "Second").ID;
            Cfg.AddOrUpdateContainer(active);
            CCConfigurationContainer inactive = Server.NewContainer(Server.NewUser());
            inactive.IsActiveCallCenter = false;
            Guid q3 = Server.AddQueue(inactive, "Idle").ID;
            Cfg.AddOrUpdateContainer(inactive);

            Assert.True(Cfg.ExistsContainer(active.ID));
            Assert.False(Cfg.ExistsContainer(Guid.NewGuid()));

            // The list entry from GetContainers and the single read GetContainer0 are checked the
            // same way, through the base type and its QueueInfos.
            foreach (CCConfigurationContainerBase c in new[] { Assert.Single(Cfg.GetContainers(), c => c.ID == active.ID), Cfg.GetContainer0(active.ID) })
            {
                Assert.Equal((active.Name, true, 2), (c.Name, c.IsActiveCallCenter, c.Users.Count()));
                Assert.True(c.Users.Single(u => u.ID == user.ID).HasSupervisorRole);
                Assert.Equal(new[] { q1, q2 }.OrderBy(x => x), c.QueueInfos.Select(q => q.ID).OrderBy(x => x));
            }

            // GetContainers2 returns full queues, so their names can be checked; they are sorted
            // because queue order is not asserted.
            var all = Cfg.GetContainers2();
            Assert.Equal(new[] { "First", "Second" }, Assert.Single(all, c => c.ID == active.ID).Queues.Select(q => q.Name).OrderBy(n => n));
            Assert.Equal(q3, Assert.Single(all, c => c.ID == inactive.ID).Queues.Single().ID);

            // Queue ids with their names; the active-only list leaves out the queues of a
            // container that is not active for the call center.
            var queues = Cfg.GetQueues();
            Assert.Equal(("First", "Second", "Idle"), (queues[q1.ToString()], queues[q2.ToString()], queues[q3.ToString()]));
            // The true argument limits the map to queues of containers active for the call center.
            var activeOnly = Cfg.GetQueues(true);
            Assert.True(activeOnly.ContainsKey(q1.ToString()) && activeOnly.ContainsKey(q2.ToString()));
            Assert.False(activeOnly.ContainsKey(q3.ToString()));
        }

        [Fact]
        public void RemoveContainerDeletesItsQueuesAndFreesItsName()
        {
            CCConfigurationContainer container = Server.NewContainer(Server.NewUser(), Server.NewUser());
            Guid q1 = Server.AddQueue(container, "One").ID, q2 = Server.AddQueue(container, "Two").ID;
            Cfg.AddOrUpdateContainer(container);
            CCConfigurationContainer inactive = Server.NewContainer(Server.NewUser());
            inactive.IsActiveCallCenter = false;
            using (var anyAdded = new Recorder<ATEventArg<CCConfigurationContainer>>(h => Cfg.AnyConfigurationAdded += h, h => Cfg.AnyConfigurationAdded -= h))
            {
                // The container is saved inactive from the start.
                Cfg.AddOrUpdateContainer(inactive);
                // Adding it raises a CallCenterConfigurationRemoved of its own; Any comes last, so
                // waiting for it keeps that one out of the recorders below.
                Assert.NotNull(anyAdded.Next(e => e.Data.ID == inactive.ID));
            }
            using var anaRemoved = new Recorder<ATEventArg<CCConfigurationContainerBase>>(h => Cfg.AnalyticsContainerRemoved += h, h => Cfg.AnalyticsContainerRemoved -= h);
            using var ccRemoved = new Recorder<ATEventArg<CCConfigurationContainer>>(h => Cfg.CallCenterConfigurationRemoved += h, h => Cfg.CallCenterConfigurationRemoved -= h);
            using var anyRemoved = new Recorder<ATEventArg<CCConfigurationContainer>>(h => Cfg.AnyConfigurationRemoved += h, h => Cfg.AnyConfigurationRemoved -= h);

            // The inactive container is removed first. The CallCenter check below relies on that
            // order: if its removal reached that channel, it would be the first event seen.
            Cfg.RemoveContainer(inactive.ID);
            Cfg.RemoveContainer(container.ID);

            // Call-center listeners hear only of the container that was active for them; events
            // come in order, so the first one for either container must be the active one.
            Assert.Equal(container.ID, ccRemoved.Next(e => e.Data.ID == container.ID || e.Data.ID == inactive.ID)?.Data.ID);
            // The analytics event still carries the removed container's data, including its name.
            Assert.Equal(container.Name, anaRemoved.Next(e => e.Data.ID == container.ID)?.Data.Name);
            // The Any channel hears of both removals, inactive or not.
            Assert.NotNull(anyRemoved.Next(e => e.Data.ID == inactive.ID));
            // The removed container's event still lists its two queues.
            Assert.Equal(2, anyRemoved.Next(e => e.Data.ID == container.ID)?.Data.Queues.Count());

            Assert.False(Cfg.ExistsContainer(container.ID));
            Assert.DoesNotContain(Cfg.GetContainers(), c => c.ID == container.ID);
            // GetContainer refuses an unknown id, as it documents, rather than returning null.
            Assert.Throws<ArgumentOutOfRangeException>(() => Cfg.GetContainer(container.ID));
            var queues = Cfg.GetQueues();
            Assert.False(queues.ContainsKey(q1.ToString()) || queues.ContainsKey(q2.ToString()));

            // The removed row gives up its name, so a new container can take it.
            CCConfigurationContainer again = Server.NewContainer(Server.NewUser());
            again.Name = container.Name;
            // Succeeds only because the removal freed the unique name.
            Cfg.AddOrUpdateContainer(again);
            Assert.Equal(container.Name, Cfg.GetContainer(again.ID).Name);

            // A container named after another one's id keeps that one from being renamed on
            // removal; the failed removal leaves it with its queue.
            CCConfigurationContainer blocked = Server.NewContainer(Server.NewUser());
            Guid q3 = Server.AddQueue(blocked, "Three").ID;
            Cfg.AddOrUpdateContainer(blocked);
            CCConfigurationContainer named = Server.NewContainer(Server.NewUser());
            // This name equals the other container's id in string form, which is what blocks the
            // rename on removal.
            named.Name = blocked.ID.ToString();
            Cfg.AddOrUpdateContainer(named);
            Assert.ThrowsAny<Exception>(() => Cfg.RemoveContainer(blocked.ID));
            // The queue is still there, so the failed removal took back its deletions too.
            Assert.Equal(q3, Cfg.GetContainer(blocked.ID).Queues.Single().ID);
        }

        [Fact]
        public void ALoadedContainerSavedBackUnchangedKeepsItsCnoServiceGuid()
        {
            // The CNO service id is an ATGuid wrapped around a new GUID.
            var cno = new ATGuid(Guid.NewGuid());
            CCConfigurationContainer container = Server.NewContainer(Server.NewUser());
            // Set on the queue that AddQueue returns, before the first save.
            Server.AddQueue(container, "Cno").CnoServiceGuid = cno;
            Cfg.AddOrUpdateContainer(container);
            using var anyUpdated = new Recorder<CCConfigurationEventArgs>(h => Cfg.AnyConfigurationUpdated += h, h => Cfg.AnyConfigurationUpdated -= h);

            CCConfigurationContainer loaded = Cfg.GetContainer(container.ID);
            Assert.Equal(cno, loaded.Queues.Single().CnoServiceGuid);
            // Saves the loaded copy back without any change.
            Cfg.AddOrUpdateContainer(loaded);
            Assert.Equal(cno, Cfg.GetContainer(container.ID).Queues.Single().CnoServiceGuid);

            // Then a real change: events come in order, so had the unchanged save raised an
            // update, it would be the first one seen here.
            CCConfigurationContainer renamed = Cfg.GetContainer(container.ID);
            renamed.Name += " renamed";
            Cfg.AddOrUpdateContainer(renamed);
            // The first update seen after subscribing; an update from the unchanged save would
            // have been this one.
            CCConfigurationEventArgs first = anyUpdated.Next(e => e.ContainerAfter.ID == container.ID);
            Assert.Equal(renamed.Name, first?.ContainerAfter.Name);
            // Only the container was renamed, so no queue is reported as updated.
            Assert.Empty(first.QueuesUpdated);
        }
    }
}
