/*
 * Drives CCConfigurationManager through the shared Server fixture. The default WAV files found
 * under Callcenter are matched against the default-sound table, and removing a user from the
 * server is followed into every container that held it. Queue agents, strategy and add-agents
 * behaviour are changed through the manager's queue methods. Sounds are stored, refused,
 * converted, updated and removed. Each test makes its own users, containers and sounds with fresh
 * Guids so that all tests can share one manager, and events are caught with Recorder objects whose
 * Next returns null when nothing matched in time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CALBEREL.Atlas.ScheduleCollection.Public;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Xunit;

namespace CALBEREL.Atlas.TeamDesk.Tests
{
    /// <summary>
    /// The default sounds of the start, users removed from the server, the queue shortcuts and the
    /// sound jobs, through CCConfigurationManager as the server calls it.
    /// </summary>
    public class QueueAndSoundTests
    {
        /// <summary>
        /// Every test here works on this one manager, so data left by one test is visible to the
        /// others; only fresh IDs keep them apart.
        /// </summary>
        private static readonly CCConfigurationManager m_config = Server.Configuration;

        [Fact]
        public void StartStoresEveryShippedDefaultSoundUnderItsTableId()
        {
            // NotEmpty makes sure the loop below does not pass without checking a single file.
            string[] files = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Callcenter"), "*.wav");
            Assert.NotEmpty(files);

            foreach (string file in files)
            {
                // <language>default<usage>.wav
                string name = Path.GetFileNameWithoutExtension(file);
                // Splits the name at the first "default": the part before it is parsed as the
                // language and the part after it as the usage, so a name GermandefaultPost would
                // give German and Post. A name without "default" makes IndexOf return -1, and
                // Substring then throws, as does Enum.Parse on an unknown part.
                int split = name.IndexOf("default", StringComparison.Ordinal);
                var language = Enum.Parse<ATCallCenterSoundLanguage>(name.Substring(0, split));
                var usage = Enum.Parse<ATCallCenterSoundUsage>(name.Substring(split + "default".Length));
                // A non-empty ID shows that the start registered this language and usage pair in
                // the default-sound table.
                Guid id = m_config.GetDefaultSoundID(language, usage);
                Assert.NotEqual(Guid.Empty, id);

                // The stored row must carry the same usage and language that the file name gives.
                CCConfigurationSound sound = m_config.GetSound(id);
                Assert.Equal(usage, sound.SoundUsage);
                Assert.Equal(language, sound.SoundLanguage);
                // Already 8 kHz 8-bit mono, so stored as shipped.
                Assert.Equal(File.ReadAllBytes(file), sound.Content);

                // The default must appear among the choices for its usage, with its own language.
                List<CCConfigurationSoundBase> choices = m_config.GetSounds(usage);
                Assert.Contains(choices, s => s.ID == id && s.SoundLanguage == language);
                // The query manager puts its own "none" or "default" choice first, except for the greeting.
                if (usage == ATCallCenterSoundUsage.MainWelcome)
                {
                    Assert.DoesNotContain(choices, s => s.ID == Guid.Empty);
                }
                else
                {
                    // For Ringin the leading choice is labelled with the localized default string.
                    // For every other usage except the greeting, it is the localized none string
                    // framed as "- ... -". In both cases its ID is Guid.Empty.
                    string label = usage == ATCallCenterSoundUsage.Ringin
                        ? ATCallCenterResXHelperSrv.GetSoundDefaultString()
                        : $"- {ATCallCenterResXHelperSrv.GetSoundNoneString()} -";
                    Assert.Equal(Guid.Empty, choices[0].ID);
                    Assert.Equal(label, choices[0].Description);
                }

                // A default sound cannot be removed: RemoveSound throws InvalidOperationException,
                // and the row can still be read afterwards.
                Assert.Throws<InvalidOperationException>(() => m_config.RemoveSound(id));
                Assert.NotNull(m_config.GetSound(id));
            }

            // A pair the table does not hold (no German ringback tone) falls back to the catch-all.
            Assert.Equal(Guid.Empty, m_config.GetDefaultSoundID(ATCallCenterSoundLanguage.German, ATCallCenterSoundUsage.Ringin));
        }

        [Fact]
        public void UserRemovedFromTheServerLeavesEveryContainer()
        {
            CCConfigurationUser user = Server.NewUser();
            user.HasAnalystRole = true;
            CCConfigurationContainer first = Server.NewContainer(user, Server.NewUser());
            // The assertion after the adds shows that with this queue's settings the user is one
            // of its agents, so the removal must also reach the queue's agent list.
            Server.AddQueue(first, "Sales");
            CCConfigurationContainer second = Server.NewContainer(user);
            // A soft-deleted container keeps its user rows until the next start.
            CCConfigurationContainer deleted = Server.NewContainer(user);
            foreach (CCConfigurationContainer container in new[] { first, second, deleted })
            {
                m_config.AddOrUpdateContainer(container);
            }
            // The third container is removed before the user goes, so no update event is expected
            // for it and only the first two containers are in the expected set.
            m_config.RemoveContainer(deleted.ID);
            Assert.Contains(m_config.GetContainer(first.ID).Queues.Single().Agents, a => a.ID == user.ID);

            // All three recorders are subscribed before OnUserRemoved. Each of them must name
            // exactly the first and the second container.
            using var analytics = new Recorder<CCConfigurationEventArgsBase>(h => m_config.AnalyticsContainerUpdated += h, h => m_config.AnalyticsContainerUpdated -= h);
            using var callCenter = new Recorder<CCConfigurationEventArgs>(h => m_config.CallCenterConfigurationUpdated += h, h => m_config.CallCenterConfigurationUpdated -= h);
            using var any = new Recorder<CCConfigurationEventArgs>(h => m_config.AnyConfigurationUpdated += h, h => m_config.AnyConfigurationUpdated -= h);

            m_config.OnUserRemoved(user.ID);

            var expected = new HashSet<Guid> { first.ID, second.ID };
            Assert.Equal(expected, Containers(analytics, user.ID));
            Assert.Equal(expected, Containers(callCenter, user.ID));
            Assert.Equal(expected, Containers(any, user.ID));
            Assert.DoesNotContain(m_config.GetContainer(first.ID).Users, u => u.ID == user.ID);
            // The second user created for the first container stays, so exactly one user is left
            // there. The second container held only this user and ends up empty.
            Assert.Single(m_config.GetContainer(first.ID).Users);
            Assert.DoesNotContain(m_config.GetContainer(first.ID).Queues.Single().Agents, a => a.ID == user.ID);
            Assert.Empty(m_config.GetContainer(second.ID).Users);
        }

        [Fact]
        public void QueueAgentsAreAddedUpdatedAndRemoved()
        {
            CCConfigurationUser anna = Server.NewUser(), ben = Server.NewUser();
            CCConfigurationContainer container = Server.NewContainer(anna, ben);
            CCConfigurationQueue queue = Server.AddQueue(container, "Support");
            // With ContainerUserAsAgent off, the agent list holds only what the calls below put
            // there, as the expected arrays show.
            queue.ContainerUserAsAgent = false;
            m_config.AddOrUpdateContainer(container);

            // The constructor takes user ID, queue ID, level and priority, in the order the Agents
            // helper reads them back.
            m_config.QueueAddAgent(container.ID, queue.ID, new CCConfigurationAgent(anna.ID, queue.ID, 1, 2));
            m_config.QueueAddAgent(container.ID, queue.ID, new CCConfigurationAgent(ben.ID, queue.ID, 3, 4));
            m_config.QueueUpdateAgent(container.ID, queue.ID, new CCConfigurationAgent(anna.ID, queue.ID, 5, 6));
            // Agents sorts by level, so after the update ben (level 3) comes before anna (level
            // 5).
            Assert.Equal(new[] { (ben.ID, 3, 4), (anna.ID, 5, 6) }, Agents(container.ID));

            m_config.QueueRemoveAgent(container.ID, queue.ID, ben.ID);
            Assert.Equal(new[] { (anna.ID, 5, 6) }, Agents(container.ID));

            // An empty container ID throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => m_config.QueueAddAgent(Guid.Empty, queue.ID, new CCConfigurationAgent(ben.ID, queue.ID, 1, 1)));
        }

        [Fact]
        public void QueueStrategyChangeKeepsMaxMissedCallsExceptForRingAll()
        {
            CCConfigurationContainer container = Server.NewContainer(Server.NewUser());
            CCConfigurationQueue queue = Server.AddQueue(container, "Hotline");
            // A non-zero limit shows whether a strategy change keeps the value or clears it.
            queue.MaxMissedCalls = 5;
            m_config.AddOrUpdateContainer(container);

            m_config.QueueChangeStrategy(container.ID, queue.ID, ATCallCenterQueueStrategy.RoundRobin);
            CCConfigurationQueue read = m_config.GetContainer(container.ID).Queues.Single();
            Assert.Equal(ATCallCenterQueueStrategy.RoundRobin, read.DistributionStrategy);
            Assert.Equal(5, read.MaxMissedCalls);

            // All agents of a level ring at once, so no missed call is held against one.
            m_config.QueueChangeStrategy(container.ID, queue.ID, ATCallCenterQueueStrategy.CircularRingingAllInLevel);
            read = m_config.GetContainer(container.ID).Queues.Single();
            Assert.Equal(ATCallCenterQueueStrategy.CircularRingingAllInLevel, read.DistributionStrategy);
            Assert.Equal(0, read.MaxMissedCalls);

            // An unknown queue ID inside a known container throws ApplicationException.
            Assert.Throws<ApplicationException>(() => m_config.QueueChangeStrategy(container.ID, Guid.NewGuid(), ATCallCenterQueueStrategy.Random));
        }

        [Fact]
        public void AddAgentsBehaviourMakesAssignableUsersAgents()
        {
            CCConfigurationUser agent = Server.NewUser(), newcomer = Server.NewUser();
            // The supervisor is created with a_agent false, so it is the user that must stay out
            // of the queue.
            CCConfigurationUser supervisor = Server.NewUser(a_agent: false, a_supervisor: true);
            CCConfigurationContainer container = Server.NewContainer(agent, newcomer, supervisor);
            CCConfigurationQueue queue = Server.AddQueue(container, "Billing");
            queue.ContainerUserAsAgent = false;
            queue.AddAgent(new CCConfigurationAgent(agent.ID, queue.ID, 1, 1));
            m_config.AddOrUpdateContainer(container);

            // Turning the behaviour on with level 3 and priority 7 adds the newcomer as (3, 7).
            // The existing agent keeps (1, 1), and because Agents sorts by level it comes first.
            m_config.QueueChangeAddAgentsBehaviour(container.ID, queue.ID, true, 3, 7);
            Assert.True(m_config.GetContainer(container.ID).Queues.Single().ContainerUserAsAgent);
            // An existing agent keeps its place; a user who cannot be an agent is left out.
            var expected = new[] { (agent.ID, 1, 1), (newcomer.ID, 3, 7) };
            Assert.Equal(expected, Agents(container.ID));

            // Turning the behaviour off, even with other numbers, only clears the flag; the agents
            // added earlier stay.
            m_config.QueueChangeAddAgentsBehaviour(container.ID, queue.ID, false, 9, 9);
            Assert.False(m_config.GetContainer(container.ID).Queues.Single().ContainerUserAsAgent);
            Assert.Equal(expected, Agents(container.ID));
        }

        [Fact]
        public void SoundIsStoredAndOversizedOrOverlongContentRefused()
        {
            // 4000 one-byte samples at 8000 per second make half a second, well inside both
            // limits.
            CCConfigurationSound sound = NewSound(ATCallCenterSoundUsage.SupAnnouncement, Wav(4000, 7));
            m_config.AddOrUpdateSound(sound);

            CCConfigurationSound read = m_config.GetSound(sound.ID);
            Assert.Equal(sound.Content, read.Content);
            Assert.Equal(ATCallCenterSoundUsage.SupAnnouncement, read.SoundUsage);
            Assert.Equal(sound.FileName, read.FileName);
            Assert.Contains(m_config.GetSounds(ATCallCenterSoundUsage.SupAnnouncement), s => s.ID == sound.ID && s.Description == sound.Description);

            CCConfigurationSound large = NewSound(ATCallCenterSoundUsage.SupAnnouncement, Wav(5 * 1024 * 1024, 1));
            // The 5 MiB sound is also too long (5,242,880 samples / 8000 ≈ 655 s), yet the size
            // message is expected, so the size refusal is the one reported.
            Assert.Equal(ATCallCenterResXHelperSrv.GetExceptionCallCenterSoundSize(), Assert.Throws<Exception>(() => m_config.AddOrUpdateSound(large)).Message);
            // 301 × 8000 samples make 301 s at 8 kHz, and only the length check refuses them.
            CCConfigurationSound longer = NewSound(ATCallCenterSoundUsage.SupAnnouncement, Wav(301 * 8000, 1));
            Assert.Equal(ATCallCenterResXHelperSrv.GetExceptionCallCenterSoundLength(), Assert.Throws<Exception>(() => m_config.AddOrUpdateSound(longer)).Message);
            // Neither refused sound shows up in the list for its usage.
            Assert.DoesNotContain(m_config.GetSounds(ATCallCenterSoundUsage.SupAnnouncement), s => s.ID == large.ID || s.ID == longer.ID);
        }

        [Fact]
        public void UploadedWavAndMp3AreStoredAs8kHz8BitMonoWav()
        {
            // 1.5 s of a 440 Hz tone as 44.1 kHz, 16 bit, stereo WAV.
            using var upload = new MemoryStream();
            // SignalGenerator yields float samples at 44100 Hz on 2 channels. Take cuts 1.5 s, and
            // ToWaveProvider16 turns the floats into 16-bit PCM for the writer.
            var tone = new SignalGenerator(44100, 2) { Frequency = 440, Gain = 0.5 }.Take(TimeSpan.FromSeconds(1.5));
            WaveFileWriter.WriteWavFileToStream(upload, tone.ToWaveProvider16());
            // A tolerance of 0.005 s equals 40 samples at 8 kHz, which leaves room for rounding in
            // the conversion.
            AssertStoredAsTelephoneWav(upload.ToArray(), 1.5, 0.005);

            // 1 s of the same tone as 22.05 kHz mono MP3; the decoder adds the encoder's delay and frame padding.
            AssertStoredAsTelephoneWav(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "tone.mp3")), 1.0, 0.1);
        }

        [Fact]
        public void ChangedSoundOfAQueueRaisesSoundUpdated()
        {
            CCConfigurationSound sound = NewSound(ATCallCenterSoundUsage.Secondary, Wav(800, 3));
            m_config.AddOrUpdateSound(sound);
            CCConfigurationContainer container = Server.NewContainer(Server.NewUser());
            CCConfigurationQueue queue = Server.AddQueue(container, "Fallback");
            // The queue refers to the sound only by its ID, so a later content change has to reach
            // it through SoundUpdated.
            queue.AddSound(new CCConfigurationSoundBase(sound.ID) { SoundUsage = ATCallCenterSoundUsage.Secondary });
            m_config.AddOrUpdateContainer(container);

            using var updated = new Recorder<ATEventArg<CCConfigurationQueue>>(h => m_config.SoundUpdated += h, h => m_config.SoundUpdated -= h);
            // A new content with a later change date, as an upload sends it.
            var changed = new CCConfigurationSound(sound.ID)
            {
                FileName = sound.FileName,
                Description = sound.Description,
                SoundUsage = sound.SoundUsage,
                Content = Wav(1600, 9),
                ChangeDateUTC = sound.ChangeDateUTC.AddMinutes(1),
            };
            // The sound keeps its ID but gets new content and a later ChangeDateUTC. The test then
            // waits for the SoundUpdated event of its own queue and checks that the stored content
            // was replaced.
            m_config.AddOrUpdateSound(changed);

            ATEventArg<CCConfigurationQueue> raised = updated.Next(e => e.Data.ID == queue.ID);
            Assert.NotNull(raised);
            Assert.Contains(raised.Data.Sounds, s => s.ID == sound.ID);
            Assert.Equal(changed.Content, m_config.GetSound(sound.ID).Content);
        }

        [Fact]
        public void RemovedSoundLeavesItsQueuesAndAnExclusionGetsTheGermanDefault()
        {
            CCConfigurationSound jingle = NewSound(ATCallCenterSoundUsage.SupAnnouncement, Wav(800, 5));
            CCConfigurationSound closed = NewSound(ATCallCenterSoundUsage.Post, Wav(800, 6));
            m_config.AddOrUpdateSound(jingle);
            m_config.AddOrUpdateSound(closed);
            // An annual exclusion is stored with the manager, then added to the queue's week with
            // the same data and mapped to the closed sound.
            IATScheduledExclusion holiday = ATScheduledExclusionFactory.GetAnInstance(Guid.NewGuid(), "Holiday", "closed", true,
                new DateTime(2030, 12, 24, 0, 0, 0, DateTimeKind.Utc), new DateTime(2030, 12, 27, 0, 0, 0, DateTimeKind.Utc));
            m_config.AddOrUpdateOperationExclusion(holiday);

            CCConfigurationContainer container = Server.NewContainer(Server.NewUser());
            CCConfigurationQueue queue = Server.AddQueue(container, "Shop");
            queue.AddSound(new CCConfigurationSoundBase(jingle.ID) { SoundUsage = ATCallCenterSoundUsage.SupAnnouncement });
            queue.ScheduledWeek.AddExclusion(holiday.ID, holiday.Name, holiday.Description, holiday.Annual, holiday.Start, holiday.End);
            queue.ScheduledExclusionsSoundMap[holiday.ID] = closed.ID;
            m_config.AddOrUpdateContainer(container);

            using var removed = new Recorder<ATEventArg<CCConfigurationQueue>>(h => m_config.SoundRemoved += h, h => m_config.SoundRemoved -= h);

            // Removing a sound that is in use raises SoundRemoved carrying the changed queue. The
            // sound must be gone from that queue, from the stored queue and from the list for its
            // usage.
            m_config.RemoveSound(jingle.ID);
            ATEventArg<CCConfigurationQueue> raised = removed.Next(e => e.Data.ID == queue.ID);
            Assert.NotNull(raised);
            Assert.DoesNotContain(raised.Data.Sounds, s => s.ID == jingle.ID);
            Assert.DoesNotContain(m_config.GetContainer(container.ID).Queues.Single().Sounds, s => s.ID == jingle.ID);
            Assert.DoesNotContain(m_config.GetSounds(ATCallCenterSoundUsage.SupAnnouncement), s => s.ID == jingle.ID);

            m_config.RemoveSound(closed.ID);
            // Removing the sound mapped to an exclusion does not drop the map entry: the entry now
            // points to the German default for the Post usage.
            Guid germanDefault = m_config.GetDefaultSoundID(ATCallCenterSoundLanguage.German, ATCallCenterSoundUsage.Post);
            raised = removed.Next(e => e.Data.ID == queue.ID);
            Assert.NotNull(raised);
            Assert.Equal(germanDefault, raised.Data.ScheduledExclusionsSoundMap[holiday.ID]);
            Assert.Equal(germanDefault, m_config.GetContainer(container.ID).Queues.Single().ScheduledExclusionsSoundMap[holiday.ID]);
        }

        #region Helper

        /// <summary>
        /// Collects the IDs of containers whose event lists the user among UsersRemoved.
        /// </summary>
        private static HashSet<Guid> Containers<T>(Recorder<T> a_recorder, Guid a_userId) where T : CCConfigurationEventArgsBase
        {
            // Both containers' events come, in either order; a third would be one too many.
            var ids = new HashSet<Guid>();
            T args;
            // Waits up to 10 s while fewer than two containers are found, then only 500 ms. An
            // event for a third container would still be caught and make the sets unequal, and the
            // normal case does not wait long.
            while ((args = a_recorder.Next(e => e.UsersRemoved.Any(u => u.ID == a_userId), ids.Count < 2 ? 10000 : 500)) != null)
            {
                ids.Add(args.ContainerAfter.ID);
            }
            return ids;
        }

        private static (Guid, int, int)[] Agents(Guid a_containerId)
        {
            // Single fails unless the container has exactly one queue. Sorting by level gives
            // tests a fixed order to compare against.
            return m_config.GetContainer(a_containerId).Queues.Single().Agents
                .Select(a => (a.ID, a.AgentLevel, a.AgentPriority)).OrderBy(a => a.Item2).ToArray();
        }

        private static CCConfigurationSound NewSound(ATCallCenterSoundUsage a_usage, byte[] a_content)
        {
            Guid id = Guid.NewGuid();
            return new CCConfigurationSound(id) { FileName = id + ".wav", Description = "sound " + id, SoundUsage = a_usage, Content = a_content };
        }

        /// <summary>
        /// Stores the upload as a sound and checks what the manager kept: chunk sizes, format,
        /// duration and the tone itself.
        /// </summary>
        private static void AssertStoredAsTelephoneWav(byte[] a_upload, double a_seconds, double a_tolerance)
        {
            CCConfigurationSound sound = NewSound(ATCallCenterSoundUsage.SupAnnouncement, a_upload);
            m_config.AddOrUpdateSound(sound);
            byte[] stored = m_config.GetSound(sound.ID).Content;

            // The RIFF and data chunk lengths match the stored bytes.
            int data = Encoding.ASCII.GetString(stored).IndexOf("data", StringComparison.Ordinal);
            // Bytes 4 to 7 hold the RIFF size, which is the file length minus the 8 bytes of RIFF
            // id and size field. The data size is everything after its own 8-byte header.
            Assert.Equal(stored.Length - 8, BitConverter.ToInt32(stored, 4));
            Assert.Equal(stored.Length - data - 8, BitConverter.ToInt32(stored, data + 4));

            using var reader = new WaveFileReader(new MemoryStream(stored));
            Assert.Equal((8000, 8, 1), (reader.WaveFormat.SampleRate, reader.WaveFormat.BitsPerSample, reader.WaveFormat.Channels));
            Assert.InRange(reader.TotalTime.TotalSeconds, a_seconds - a_tolerance, a_seconds + a_tolerance);
            // The tone is still there (8-bit silence is 128) and has no click: a 440 Hz tone at half
            // scale moves at most 22 steps from one sample to the next.
            byte[] samples = stored.Skip(data + 8).ToArray();
            // Half scale of 8-bit audio is about 64 steps. A 440 Hz sine at that amplitude changes
            // by at most 64 × 2π × 440 / 8000 ≈ 22 per sample, so the bound of 30 leaves a margin.
            Assert.True(samples.Max(b => Math.Abs(b - 128)) > 40);
            Assert.True(samples.Zip(samples.Skip(1), (a, b) => Math.Abs(a - b)).Max() < 30);
        }

        /// <summary>
        /// A PCM WAV of 8 kHz, 8 bit, mono (the module keeps that format as it is) holding one byte value.
        /// </summary>
        private static byte[] Wav(int a_samples, byte a_value)
        {
            // Writes a 44-byte header followed by n sample bytes. The RIFF size 36 + n is the file
            // length 44 + n minus 8, the fmt chunk is 16 bytes, and with 8000 Hz mono 8-bit both
            // sample rate and byte rate are 8000 with block align 1. So n samples last n / 8000
            // seconds; for example, 800 samples make 0.1 s.
            using var stream = new MemoryStream();
            // Disposing the writer flushes it, and leaveOpen keeps the stream usable for the
            // ToArray after the block.
            using (var writer = new BinaryWriter(stream, Encoding.ASCII, true))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + a_samples);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // PCM, mono, samples and bytes per second, block align, bits per sample
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(8000);
                writer.Write(8000);
                writer.Write((short)1);
                writer.Write((short)8);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(a_samples);
                writer.Write(Enumerable.Repeat(a_value, a_samples).ToArray());
            }
            return stream.ToArray();
        }

        #endregion
    }
}
