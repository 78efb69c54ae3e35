using System;
using System.Collections.Generic;
using CALBEREL.Atlas.TeamDesk.License;
using Xunit;

namespace CALBEREL.Atlas.TeamDesk.Tests
{
    /// <summary>
    /// The licence manager behind the licence server's stand-in, which always refuses: every user
    /// of a container lacks both the analytics and the branch licence. The manager's cache holds
    /// all containers of the shared database, so the tests look at their own containers and users.
    /// </summary>
    public class LicenseTests
    {
        [Fact]
        public void ReloadAndForcedCheckListOnlyAgentsAndSupervisorsKnownToTheServer()
        {
            CCConfigurationUser agent = Server.NewUser();
            CCConfigurationUser supervisor = Server.NewUser(a_agent: false, a_supervisor: true);
            CCConfigurationUser analyst = Server.NewUser(a_agent: false);
            analyst.HasAnalystRole = true;
            // Never added to the server's user directory.
            var stranger = new CCConfigurationUser(Guid.NewGuid()) { CanBeAssignedAgentRole = true };
            CCConfigurationContainer container = Server.NewContainer(agent, supervisor, analyst, stranger);

            using var checks = CheckRecorder();
            try
            {
                // Adding the container reloads the licences (Init subscribed the manager).
                AddContainer(container);
                AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfUser(agent.ID, container.ID), 1, 1);
                AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfUser(analyst.ID, container.ID), 0, 0);

                // The reload flushes its checks at once; then ForceCheckLicense lists the cache again.
                AssertCheckedUsers(checks.Next(e => e.Users.Contains(Id(agent))), supervisor, analyst, stranger);
                Server.Licenses.ForceCheckLicense();
                AssertCheckedUsers(checks.Next(e => e.Users.Contains(Id(agent))), supervisor, analyst, stranger);
            }
            finally
            {
                // The stranger would break the locked-user counts of every later test.
                RemoveContainer(container.ID);
            }
        }

        [Fact]
        public void ContainerEventsReloadWhenTheirUsersChange()
        {
            CCConfigurationUser agent = Server.NewUser();
            CCConfigurationUser supervisor = Server.NewUser(a_agent: false, a_supervisor: true);
            CCConfigurationContainer container = Server.NewContainer(agent, supervisor);
            AddContainer(container);
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfContainer(container.ID), 2, 2);

            // A dropped branch licence takes the agent out until a reload puts it back.
            Server.Licenses.OnBranchLicenseDeleted(Id(agent));
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfContainer(container.ID), 1, 1);

            // A rename changes no user: no reload.
            UpdateContainer(container.ID, c => c.Name += " renamed");
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfContainer(container.ID), 1, 1);

            // An added user reloads: the agent is back and the new user counts.
            CCConfigurationUser added = Server.NewUser();
            UpdateContainer(container.ID, c => c.AddUser(added));
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfContainer(container.ID), 3, 3);

            // Disabling reloads too, and a container off for analytics still counts its users.
            Server.Licenses.OnBranchLicenseDeleted(Id(added));
            using (var disabled = new Recorder<ATEventArg<CCConfigurationContainerBase>>(
                h => Server.Configuration.AnalyticsContainerDisabled += h, h => Server.Configuration.AnalyticsContainerDisabled -= h))
            {
                CCConfigurationContainer stored = Server.Configuration.GetContainer(container.ID);
                stored.IsActiveAnalytics = false;
                Server.Configuration.AddOrUpdateContainer(stored);
                Assert.NotNull(disabled.Next(e => e.Data.ID == container.ID));
            }
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfContainer(container.ID), 3, 3);

            // A removed container is gone from the counts.
            RemoveContainer(container.ID);
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfContainer(container.ID), 0, 0);
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfUser(agent.ID, container.ID), 0, 0);
        }

        [Fact]
        public void ReloadLicenseRebuildsAtOnceAndOnReloadAfterItsDelay()
        {
            CCConfigurationUser agent = Server.NewUser();
            CCConfigurationContainer container = Server.NewContainer(agent);
            AddContainer(container);

            Server.Licenses.OnBranchLicenseDeleted(Id(agent));
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfUser(agent.ID, container.ID), 0, 0);
            Server.Licenses.ReloadLicense();
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfUser(agent.ID, container.ID), 1, 1);

            Server.Licenses.OnBranchLicenseDeleted(Id(agent));
            Server.Licenses.OnReload();
            // The reload request is collected for 3 s before it runs.
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfUser(agent.ID, container.ID), 0, 0);
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (Server.Licenses.GetMissingTeamDeskLicenseCountOfUser(agent.ID, container.ID)[TeamDeskUserLicenseInfoEnum.HasTeamDeskAnalyticsLicense] == 0
                && DateTime.UtcNow < end)
            {
                System.Threading.Thread.Sleep(100);
            }
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfUser(agent.ID, container.ID), 1, 1);
        }

        [Fact]
        public void RefusedLicenceServerLeavesEveryUserWithoutALicence()
        {
            CCConfigurationUser agent = Server.NewUser();
            CCConfigurationUser supervisor = Server.NewUser(a_agent: false, a_supervisor: true);
            CCConfigurationUser outsider = Server.NewUser();
            AddContainer(Server.NewContainer(agent, supervisor));

            foreach (CCConfigurationUser user in new[] { agent, supervisor, outsider })
            {
                Assert.False(Server.Licenses.HasValidLicense(Id(user)));
                Assert.False(Server.Licenses.HasValidTeamDeskLicense(Id(user)));
            }
        }

        [Fact]
        public void MissingLicencesCountEachUnlockedUserOnceAndLockedUsersApart()
        {
            // Starts from a rebuilt cache, so a branch deletion left by another test does not skew the differences.
            Server.Licenses.ReloadLicense();
            Dictionary<TeamDeskUserLicenseInfoEnum, int> missingBefore = Server.Licenses.GetMissingTeamDeskLicenseCount();
            int lockedBefore = Server.Licenses.GetLockedUsersCount();

            CCConfigurationUser agent = Server.NewUser();
            CCConfigurationUser supervisor = Server.NewUser(a_agent: false, a_supervisor: true);
            CCConfigurationUser locked = Server.NewUser(a_locked: true);
            CCConfigurationContainer first = Server.NewContainer(agent, supervisor, locked);
            AddContainer(first);
            // A second container with the same agent and locked user adds no one to the totals.
            CCConfigurationContainer second = Server.NewContainer(agent, locked);
            AddContainer(second);

            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfContainer(first.ID), 2, 2);
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfContainer(second.ID), 1, 1);
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfUser(agent.ID, first.ID), 1, 1);
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfUser(locked.ID, first.ID), 0, 0);
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfUser(supervisor.ID, second.ID), 0, 0);
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfUser(agent.ID, Guid.NewGuid()), 0, 0);
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfContainer(Guid.NewGuid()), 0, 0);

            Dictionary<TeamDeskUserLicenseInfoEnum, int> missingAfter = Server.Licenses.GetMissingTeamDeskLicenseCount();
            Assert.Equal(2, missingAfter[TeamDeskUserLicenseInfoEnum.HasTeamDeskAnalyticsLicense] - missingBefore[TeamDeskUserLicenseInfoEnum.HasTeamDeskAnalyticsLicense]);
            Assert.Equal(2, missingAfter[TeamDeskUserLicenseInfoEnum.HasTeamDeskBranchLicense] - missingBefore[TeamDeskUserLicenseInfoEnum.HasTeamDeskBranchLicense]);

            Assert.Equal(1, Server.Licenses.GetLockedUsersCountOfGroup(first.ID));
            Assert.Equal(1, Server.Licenses.GetLockedUsersCountOfGroup(second.ID));
            Assert.Equal(0, Server.Licenses.GetLockedUsersCountOfGroup(Guid.NewGuid()));
            Assert.Equal(1, Server.Licenses.GetLockedUsersCount() - lockedBefore);
        }

        [Fact]
        public void BranchLicenceEventsQueueChecksOnlyForCachedUsers()
        {
            CCConfigurationUser kept = Server.NewUser();
            CCConfigurationUser dropped = Server.NewUser();
            CCConfigurationUser outsider = Server.NewUser();
            CCConfigurationContainer container = Server.NewContainer(kept, dropped);
            using var checks = CheckRecorder();
            AddContainer(container);
            // The reload's own check comes first (checks are delivered in order); the ones below
            // are this test's.
            Assert.NotNull(checks.Next(e => e.Users.Contains(Id(dropped))));

            Server.Licenses.OnBranchLicenseDeleted(Id(dropped));
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfUser(dropped.ID, container.ID), 0, 0);
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfUser(kept.ID, container.ID), 1, 1);
            AssertMissing(Server.Licenses.GetMissingTeamDeskLicenseCountOfContainer(container.ID), 1, 1);
            // No longer cached, so only the check queued by the deletion can list it.
            Server.Licenses.ForceCheckLicense();
            Assert.NotNull(checks.Next(e => e.Users.Contains(Id(dropped))));

            // Neither a second deletion nor a change queues a user that is not cached.
            Server.Licenses.OnBranchLicenseDeleted(Id(dropped));
            Server.Licenses.OnBranchLicenseChanged(new HashSet<ATGuid> { Id(kept), Id(dropped), Id(outsider) });
            Server.Licenses.ForceCheckLicense();
            ATTeamDeskOnCheckLicenseEventArgs check = checks.Next(e => e.Users.Contains(Id(kept)));
            Assert.NotNull(check);
            Assert.DoesNotContain(Id(dropped), check.Users);
            Assert.DoesNotContain(Id(outsider), check.Users);
        }

        [Fact]
        public void BranchLicenceChangeOfACachedUserIsCheckedAfterTheCollectionTime()
        {
            CCConfigurationUser agent = Server.NewUser();
            using var checks = CheckRecorder();
            // The reload after the container's Added event empties the check queue and drops a
            // reload still pending from the start; once its check has arrived (checks are delivered
            // in order) the change below opens a fresh 30 s window.
            AddContainer(Server.NewContainer(agent));
            Assert.NotNull(checks.Next(e => e.Users.Contains(Id(agent))));

            Server.Licenses.OnBranchLicenseChanged(Id(agent));
            Assert.Null(checks.Next(e => e.Users.Contains(Id(agent)), 3000));
            Assert.NotNull(checks.Next(e => e.Users.Contains(Id(agent)), 40000));
        }

        private static ATGuid Id(CCConfigurationUser a_user) => new ATGuid(a_user.ID);

        private static Recorder<ATTeamDeskOnCheckLicenseEventArgs> CheckRecorder() =>
            new Recorder<ATTeamDeskOnCheckLicenseEventArgs>(h => Server.Licenses.OnCheckLicense += h, h => Server.Licenses.OnCheckLicense -= h);

        /// <summary>
        /// Adds the container and waits for its Added event: the licence manager, subscribed first,
        /// has reloaded by the time this test's handler sees it.
        /// </summary>
        private static void AddContainer(CCConfigurationContainer a_container)
        {
            using var added = new Recorder<ATEventArg<CCConfigurationContainerBase>>(
                h => Server.Configuration.AnalyticsContainerAdded += h, h => Server.Configuration.AnalyticsContainerAdded -= h);
            Server.Configuration.AddOrUpdateContainer(a_container);
            Assert.NotNull(added.Next(e => e.Data.ID == a_container.ID));
        }

        private static void RemoveContainer(Guid a_containerId)
        {
            using var removed = new Recorder<ATEventArg<CCConfigurationContainerBase>>(
                h => Server.Configuration.AnalyticsContainerRemoved += h, h => Server.Configuration.AnalyticsContainerRemoved -= h);
            Server.Configuration.RemoveContainer(a_containerId);
            Assert.NotNull(removed.Next(e => e.Data.ID == a_containerId));
        }

        /// <summary>
        /// Changes the stored container and waits for its analytics Updated event.
        /// </summary>
        private static void UpdateContainer(Guid a_containerId, Action<CCConfigurationContainer> a_change)
        {
            using var updated = new Recorder<CCConfigurationEventArgsBase>(
                h => Server.Configuration.AnalyticsContainerUpdated += h, h => Server.Configuration.AnalyticsContainerUpdated -= h);
            CCConfigurationContainer stored = Server.Configuration.GetContainer(a_containerId);
            a_change(stored);
            Server.Configuration.AddOrUpdateContainer(stored);
            Assert.NotNull(updated.Next(e => e.ContainerAfter.ID == a_containerId));
        }

        /// <summary>
        /// The check was matched by the agent; the supervisor is in it, the others are not.
        /// </summary>
        private static void AssertCheckedUsers(ATTeamDeskOnCheckLicenseEventArgs a_check, CCConfigurationUser a_supervisor,
            CCConfigurationUser a_analyst, CCConfigurationUser a_stranger)
        {
            Assert.NotNull(a_check);
            Assert.Contains(Id(a_supervisor), a_check.Users);
            Assert.DoesNotContain(Id(a_analyst), a_check.Users);
            Assert.DoesNotContain(Id(a_stranger), a_check.Users);
        }

        private static void AssertMissing(Dictionary<TeamDeskUserLicenseInfoEnum, int> a_counts, int a_analytics, int a_branch)
        {
            Assert.Equal(a_analytics, a_counts[TeamDeskUserLicenseInfoEnum.HasTeamDeskAnalyticsLicense]);
            Assert.Equal(a_branch, a_counts[TeamDeskUserLicenseInfoEnum.HasTeamDeskBranchLicense]);
            // Nobody is reported under the other keys.
            Assert.Equal(0, a_counts[TeamDeskUserLicenseInfoEnum.None]);
            Assert.Equal(0, a_counts[TeamDeskUserLicenseInfoEnum.HasTeamDeskOrBranchLicense]);
        }
    }
}
