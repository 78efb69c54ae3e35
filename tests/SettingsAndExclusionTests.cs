/*
 * Runs the configuration manager that Server starts once for the whole run, through settings,
 * operation exclusions, operation times and queue defaults. Every test makes its own uniquely
 * named settings, exclusions, containers and queues, and filters read-backs by id, because rows
 * from other tests stay in the shared database. Exclusions are stored through the manager before a
 * queue refers to them and before the container holding that queue is saved. Where a test waits
 * for an event, it subscribes a Recorder before acting and picks out the event by id, since other
 * events of the same kind may arrive in between.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.ScheduleCollection.Public;
using Xunit;

namespace CALBEREL.Atlas.TeamDesk.Tests
{
    /// <summary>
    /// Global settings, operation exclusions, operation times, queue defaults and the enum maps
    /// through the configuration manager as the server calls it.
    /// </summary>
    public class SettingsAndExclusionTests
    {
        /// <summary>
        /// Fixed UTC start shared by every exclusion NewExclusion makes; each one spans two days
        /// from here.
        /// </summary>
        private static readonly DateTime m_start = new DateTime(2030, 12, 24, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Stores two settings, changes one, reads both back, then checks that an empty id is
        /// refused.
        /// </summary>
        [Fact]
        public void GlobalSettingsAreStoredAnnouncedAndReadBack()
        {
            CCConfigurationManager manager = Server.Configuration;
            // The hyphen-free guid suffix makes the names unique, so these rows cannot clash with
            // rows left by earlier tests.
            var first = new CCConfigurationGlobalSetting(Guid.NewGuid(), "First" + Guid.NewGuid().ToString("N"), 10);
            var second = new CCConfigurationGlobalSetting(Guid.NewGuid(), "Second" + Guid.NewGuid().ToString("N"), 20);

            // The recorder subscribes before the first call so that no event is missed, and the
            // using block unsubscribes it at the end.
            using (var updated = new Recorder<ATEventArg<List<CCConfigurationGlobalSetting>>>(
                h => manager.CallCenterGlobalSettingsUpdated += h, h => manager.CallCenterGlobalSettingsUpdated -= h))
            {
                manager.AddOrUpdateGlobalSettings(new List<CCConfigurationGlobalSetting> { first, second });
                // Matching on the first id skips setting events from other tests; Next returns
                // null on timeout, which the following assert turns into a failure.
                var added = updated.Next(e => e.Data.Any(s => s.ID == first.ID));
                Assert.NotNull(added);
                // Compares id, name and value per setting in the order they were passed in, so the
                // event is expected to keep that order.
                Assert.Equal(new[] { (first.ID, first.SettingName, 10), (second.ID, second.SettingName, 20) },
                    added.Data.Select(s => (s.ID, s.SettingName, s.SettingValue)));

                // Only the second value changes; the event still lists both as stored.
                manager.AddOrUpdateGlobalSettings(new List<CCConfigurationGlobalSetting>
                {
                    first, new CCConfigurationGlobalSetting(second.ID, second.SettingName, 21)
                });
                // The add event was already taken by the previous Next, so this returns the next
                // matching event, the one from the update.
                var changed = updated.Next(e => e.Data.Any(s => s.ID == first.ID));
                Assert.NotNull(changed);
                Assert.Equal(new[] { 10, 21 }, changed.Data.Select(s => s.SettingValue));
            }

            // Sorting by value gives a fixed order for the comparison, 10 before 21, whatever
            // order the manager returns them in.
            var stored = manager.GetTeamDeskGlobalSettings().Where(s => s.ID == first.ID || s.ID == second.ID)
                .OrderBy(s => s.SettingValue).Select(s => (s.ID, s.SettingName, s.SettingValue));
            Assert.Equal(new[] { (first.ID, first.SettingName, 10), (second.ID, second.SettingName, 21) }, stored);

            // A setting without an id is refused by the database layer.
            Assert.ThrowsAny<ArgumentException>(() => manager.AddOrUpdateGlobalSettings(
                new List<CCConfigurationGlobalSetting> { new CCConfigurationGlobalSetting(Guid.Empty, "NoId", 1) }));
        }

        /// <summary>
        /// Stores an annual and a one-off exclusion, lists them, removes one, and checks what each
        /// lookup does afterwards.
        /// </summary>
        [Fact]
        public void OperationExclusionsAreStoredListedAndRemoved()
        {
            CCConfigurationManager manager = Server.Configuration;
            IATScheduledExclusion christmas = NewExclusion("Christmas", true);
            IATScheduledExclusion closing = NewExclusion("Closing", false);
            manager.AddOrUpdateOperationExclusion(christmas);
            manager.AddOrUpdateOperationExclusion(closing);

            var listed = manager.GetOperationExclusions().Where(x => x.ID == christmas.ID || x.ID == closing.ID);
            // Sorting by Item2, the name, puts Christmas before Closing, matching the expected
            // array.
            Assert.Equal(new[] { Fields(christmas), Fields(closing) }, listed.Select(Fields).OrderBy(f => f.Item2));
            Assert.Equal(Fields(closing), Fields(manager.GetOperationExclusion(closing.ID)));

            manager.RemoveOperationExclusion(closing.ID);
            Assert.DoesNotContain(manager.GetOperationExclusions(), x => x.ID == closing.ID);
            Assert.Contains(manager.GetOperationExclusions(), x => x.ID == christmas.ID);
            // A lookup of a missing id throws, whereas removing a missing id just below returns
            // quietly.
            Assert.Throws<ArgumentOutOfRangeException>(() => manager.GetOperationExclusion(closing.ID));

            // Removing one that is gone again does nothing; an empty id is refused.
            manager.RemoveOperationExclusion(closing.ID);
            Assert.ThrowsAny<ArgumentException>(() => manager.RemoveOperationExclusion(Guid.Empty));
        }

        /// <summary>
        /// A queue refers to an exclusion; changing and removing that exclusion must raise events
        /// carrying the queue's updated week.
        /// </summary>
        [Fact]
        public void ExclusionInUseAnnouncesItsChangeAndRemovalToTheQueue()
        {
            CCConfigurationManager manager = Server.Configuration;
            IATScheduledExclusion exclusion = NewExclusion("Holiday", false);
            manager.AddOrUpdateOperationExclusion(exclusion);
            CCConfigurationContainer container = Server.NewContainer();
            CCConfigurationQueue queue = Server.AddQueue(container, "Hotline");
            UseExclusion(manager, queue, exclusion);
            // The container is saved after UseExclusion, so the stored queue already refers to the
            // exclusion when the recorders start.
            manager.AddOrUpdateContainer(container);

            using (var updated = new Recorder<ATEventArg<CCConfigurationQueue>>(h => manager.ExclusionUpdated += h, h => manager.ExclusionUpdated -= h))
            using (var removed = new Recorder<ATEventArg<CCConfigurationQueue>>(h => manager.ExclusionRemoved += h, h => manager.ExclusionRemoved -= h))
            {
                // The unchanged re-save comes first: events keep their order, so the first one for
                // the queue must already carry the new name.
                manager.AddOrUpdateOperationExclusion(exclusion);
                // Same id with a new name and dates one day later, so the manager treats it as an
                // update of the stored exclusion.
                IATScheduledExclusion renamed = ATScheduledExclusionFactory.GetAnInstance(exclusion.ID, "Holiday moved", exclusion.Description,
                    exclusion.Annual, exclusion.Start.AddDays(1), exclusion.End.AddDays(1));
                manager.AddOrUpdateOperationExclusion(renamed);
                var change = updated.Next(e => e.Data.ID == queue.ID);
                Assert.NotNull(change);
                // The queue's week must hold exactly one exclusion, equal field by field to the
                // renamed one.
                Assert.Equal(Fields(renamed), Fields(change.Data.ScheduledWeek.GetExclusions().Single()));
                Assert.Equal(Fields(renamed), Fields(manager.GetOperationExclusion(exclusion.ID)));

                manager.RemoveOperationExclusion(exclusion.ID);
                var removal = removed.Next(e => e.Data.ID == queue.ID);
                Assert.NotNull(removal);
                // The removal event already carries the queue with the exclusion taken out of its
                // week.
                Assert.Empty(removal.Data.ScheduledWeek.GetExclusions());
            }

            // Reading back shows the removal was saved too: both the week and the sound map entry
            // keyed by the exclusion id are gone.
            CCConfigurationQueue stored = manager.GetContainer(container.ID).Queues.Single();
            Assert.Empty(stored.ScheduledWeek.GetExclusions());
            Assert.Empty(stored.ScheduledExclusionsSoundMap);
            Assert.DoesNotContain(manager.GetOperationExclusions(), x => x.ID == exclusion.ID);
        }

        /// <summary>
        /// One queue drops two exclusions; the one only it used is deleted, the one another queue
        /// still uses is kept.
        /// </summary>
        [Fact]
        public void ExclusionDroppedFromAQueueIsDeletedOnlyWhenNoOtherQueueUsesIt()
        {
            CCConfigurationManager manager = Server.Configuration;
            IATScheduledExclusion own = NewExclusion("Own", false);
            IATScheduledExclusion shared = NewExclusion("Shared", false);
            manager.AddOrUpdateOperationExclusion(own);
            manager.AddOrUpdateOperationExclusion(shared);
            CCConfigurationContainer container = Server.NewContainer();
            CCConfigurationQueue first = Server.AddQueue(container, "First");
            CCConfigurationQueue second = Server.AddQueue(container, "Second");
            UseExclusion(manager, first, own);
            UseExclusion(manager, first, shared);
            UseExclusion(manager, second, shared);
            manager.AddOrUpdateContainer(container);

            // The first queue drops both exclusions; its week is replaced by an empty one.
            CCConfigurationContainer loaded = manager.GetContainer(container.ID);
            loaded.Queues.Single(q => q.ID == first.ID).ScheduledWeek = ATScheduledWeekConfigFactory.GetAnInstance(null);
            manager.AddOrUpdateContainer(loaded);

            // Own was used by the first queue alone and disappears; shared is still used by the
            // second queue and stays.
            List<Guid> left = manager.GetOperationExclusions().Select(x => x.ID).ToList();
            Assert.DoesNotContain(own.ID, left);
            Assert.Contains(shared.ID, left);
            CCConfigurationContainer back = manager.GetContainer(container.ID);
            Assert.Empty(back.Queues.Single(q => q.ID == first.ID).ScheduledWeek.GetExclusions());
            Assert.Equal(shared.ID, back.Queues.Single(q => q.ID == second.ID).ScheduledWeek.GetExclusions().Single().ID);
        }

        /// <summary>
        /// Stores two days with a lunch gap and one half day in one zone, then changes only the
        /// zone and checks it is saved.
        /// </summary>
        [Fact]
        public void OperationTimesRoundTripWithTheirTimeZone()
        {
            CCConfigurationManager manager = Server.Configuration;
            CCConfigurationContainer container = Server.NewContainer();
            CCConfigurationQueue queue = Server.AddQueue(container, "Office");
            queue.ScheduledWeek.SetTimeZone(TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin"));
            // One call sets Monday and Friday together, each with 8 to 12 and 13 to 17.
            queue.ScheduledWeek.AddDays(ATScheduledDaysOfWeek.Monday | ATScheduledDaysOfWeek.Friday,
                new[] { (At(8), At(12)), (At(13), At(17)) });
            queue.ScheduledWeek.AddDays(ATScheduledDaysOfWeek.Saturday, new[] { (At(9), At(12)) });
            manager.AddOrUpdateContainer(container);

            CCConfigurationContainer loaded = manager.GetContainer(container.ID);
            IATScheduledWeekConfig week = loaded.Queues.Single().ScheduledWeek;
            // DaysAreEqual compares the days and their times, so the zone is checked on its own in
            // the next line.
            Assert.True(queue.ScheduledWeek.DaysAreEqual(week));
            Assert.Equal("Europe/Berlin", week.GetTimeZoneInfo().Id);

            // The zone is kept only in the operation-time rows: a change of zone alone must be saved.
            week.SetTimeZone(TimeZoneInfo.FindSystemTimeZoneById("America/New_York"));
            manager.AddOrUpdateContainer(loaded);
            IATScheduledWeekConfig back = manager.GetContainer(container.ID).Queues.Single().ScheduledWeek;
            Assert.Equal("America/New_York", back.GetTimeZoneInfo().Id);
            Assert.True(week.DaysAreEqual(back));
        }

        /// <summary>
        /// A queue saved without changes must read back with every setting equal to the manager's
        /// defaults.
        /// </summary>
        [Fact]
        public void NewQueueKeepsTheDefaultValuesAndEnumMapsAreComplete()
        {
            CCConfigurationManager manager = Server.Configuration;
            CCConfigurationQueue defaults = manager.GetQueueDefaultValues();
            // The defaults carry an empty id, so they serve as a template rather than a stored
            // queue.
            Assert.Equal(Guid.Empty, defaults.ID);

            CCConfigurationContainer container = Server.NewContainer();
            Server.AddQueue(container, "Defaults");
            manager.AddOrUpdateContainer(container);
            CCConfigurationQueue back = manager.GetContainer(container.ID).Queues.Single();
            // Assert.Equal compares the two arrays element by element, each element with its own
            // Equals.
            Assert.Equal(Settings(defaults), Settings(back));

            // Each map must have a key for every value of its enum and a non-blank text for each
            // key.
            AssertComplete(manager.DistributionStrategyToString);
            AssertComplete(manager.DayOfWeekToString);
            AssertComplete(manager.PostProcessingTimesToString);
            AssertComplete(manager.SoundUsageToString);
            AssertComplete(manager.JournalDetailsToString);
        }

        /// <summary>
        /// Builds an exclusion with a new id and a unique description, running from m_start for two
        /// days.
        /// </summary>
        private static IATScheduledExclusion NewExclusion(string a_name, bool a_annual)
        {
            return ATScheduledExclusionFactory.GetAnInstance(Guid.NewGuid(), a_name, a_name + " " + Guid.NewGuid().ToString("N"),
                a_annual, m_start, m_start.AddDays(2));
        }

        // A queue uses an exclusion through its week plus a sound for it, here a stored default sound.
        private static void UseExclusion(CCConfigurationManager a_manager, CCConfigurationQueue a_queue, IATScheduledExclusion a_exclusion)
        {
            // The week takes the exclusion's fields, so the queue holds its own entry under the
            // same id.
            a_queue.ScheduledWeek.AddExclusion(a_exclusion.ID, a_exclusion.Name, a_exclusion.Description, a_exclusion.Annual,
                a_exclusion.Start, a_exclusion.End);
            // The value comes from the manager, so the sound map refers to a sound the database
            // already stores.
            a_queue.ScheduledExclusionsSoundMap[a_exclusion.ID] =
                a_manager.GetDefaultSoundID(ATCallCenterSoundLanguage.German, ATCallCenterSoundUsage.Post);
        }

        /// <summary>
        /// Comparing these tuples checks the stored values, whichever instance a call returns.
        /// </summary>
        private static (Guid, string, string, bool, DateTime, DateTime) Fields(IATScheduledExclusion a_exclusion)
        {
            return (a_exclusion.ID, a_exclusion.Name, a_exclusion.Description, a_exclusion.Annual, a_exclusion.Start, a_exclusion.End);
        }

        private static DateTime At(int a_hour)
        {
            // Only the hour counts for an operation interval; the date is fixed and DateTimeKind
            // is left unspecified.
            return new DateTime(2000, 1, 1, a_hour, 0, 0);
        }

        // Every value a queue is stored with, apart from its ids and names.
        private static object[] Settings(CCConfigurationQueue a_queue)
        {
            // The collections appear only as counts, so the comparison checks how many entries a
            // queue has, not what they contain.
            return new object[]
            {
                a_queue.DistributionStrategy, a_queue.NotificationRecipients, a_queue.PostProcessingTime, a_queue.ContainerUserAsAgent,
                a_queue.CnoServiceGuid, a_queue.AnnouncementFrequency, a_queue.MaxWaitTime, a_queue.TierRuleWaitSeconds,
                a_queue.DiscardAbandonedAfter, a_queue.TimeBaseScore, a_queue.RecordTemplate, a_queue.TierRulesApply,
                a_queue.TierRuleWaitMultiplyLevel, a_queue.TierRuleNoAgentNoWait, a_queue.AbandonedResumeAllowed,
                a_queue.ForwardingOutsideBusinessActive, a_queue.ForwardingInsideBusinessActive, a_queue.KPIQueueCaller,
                a_queue.KPILongestWaitingCaller, a_queue.KPIAvailableAgent, a_queue.MaxWaitTimeNoAgent,
                a_queue.MaxWaitTimeNoAgentTimeReached, a_queue.MaxMissedCalls, a_queue.AgentCallTimeout, a_queue.AgentBusy,
                a_queue.AgentNoAnswer, a_queue.AgentRejectTheCall, a_queue.JournalDetails, a_queue.Extensions.Count,
                a_queue.Sounds.Count(), a_queue.Forwardings.Count(), a_queue.ScheduledWeek.GetDays().Count(),
            };
        }

        /// <summary>
        /// Both key lists are sorted, so the dictionary's own order does not matter.
        /// </summary>
        private static void AssertComplete<TEnum>(IReadOnlyDictionary<TEnum, string> a_map) where TEnum : struct, Enum
        {
            Assert.Equal(Enum.GetValues<TEnum>().OrderBy(v => v), a_map.Keys.OrderBy(v => v));
            Assert.All(a_map.Values, text => Assert.False(string.IsNullOrWhiteSpace(text)));
        }
    }
}
