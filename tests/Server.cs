using System;
using System.Collections.Concurrent;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.TeamDesk.License;
using CALBEREL.Atlas.User;
using Xunit;

// The module is a set of process-wide singletons over one in-memory database, as in the server,
// so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CALBEREL.Atlas.TeamDesk.Tests
{
    /// <summary>
    /// Does the server's part once per test run, the way examples/Host does: it registers the
    /// user directory, starts the module with Init and asks for the licence reload.
    /// </summary>
    internal static class Server
    {
        private static readonly object m_lock = new object();
        private static ATUserDirectory m_users;

        public static CCConfigurationManager Configuration
        {
            get { Start(); return CCConfigurationManager.Instance; }
        }

        public static TeamDeskLicenseManager Licenses
        {
            get { Start(); return TeamDeskLicenseManager.Instance; }
        }

        public static void Start()
        {
            lock (m_lock)
            {
                if (m_users != null)
                {
                    return;
                }
                m_users = new ATUserDirectory();
                ATLoaderServices.RegisterObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager, m_users);
                TeamDeskLicenseManager.Instance.Init();
                TeamDeskLicenseManager.Instance.OnReload();
            }
        }

        /// <summary>
        /// Adds a user to the server's directory and returns a container user for it.
        /// </summary>
        public static CCConfigurationUser NewUser(bool a_agent = true, bool a_supervisor = false, bool a_locked = false)
        {
            Start();
            var id = Guid.NewGuid();
            m_users.AddUser(new ATGuid(id), "CN=" + id, a_interlock: a_locked);
            return new CCConfigurationUser(id) { CanBeAssignedAgentRole = a_agent, HasSupervisorRole = a_supervisor };
        }

        /// <summary>
        /// A new container, active for the call center and for analytics, with a unique name.
        /// </summary>
        public static CCConfigurationContainer NewContainer(params CCConfigurationUser[] a_users)
        {
            var container = new CCConfigurationContainer(Guid.NewGuid())
            {
                Name = "Container " + Guid.NewGuid().ToString("N").Substring(0, 8),
                IsActiveCallCenter = true,
                IsActiveAnalytics = true,
            };
            foreach (CCConfigurationUser user in a_users)
            {
                container.AddUser(user);
            }
            return container;
        }

        /// <summary>
        /// A queue with default values, added to the container.
        /// </summary>
        public static CCConfigurationQueue AddQueue(CCConfigurationContainer a_container, string a_name)
        {
            var queue = new CCConfigurationQueue(Guid.NewGuid(), a_name, a_name + " queue", a_container.ID, a_container.Name);
            a_container.AddQueue(queue);
            return queue;
        }
    }

    /// <summary>
    /// Collects the events of one kind that the manager raises on its task queue, so that a test
    /// can wait for the one it caused.
    /// </summary>
    internal sealed class Recorder<T> : IDisposable
    {
        private readonly BlockingCollection<T> m_events = new BlockingCollection<T>();
        private readonly EventHandler<T> m_handler;
        private readonly Action<EventHandler<T>> m_unsubscribe;

        public Recorder(Action<EventHandler<T>> a_subscribe, Action<EventHandler<T>> a_unsubscribe)
        {
            m_handler = (a_sender, a_args) => m_events.Add(a_args);
            m_unsubscribe = a_unsubscribe;
            a_subscribe(m_handler);
        }

        /// <summary>
        /// Waits for the next event that matches; null when none came within the time.
        /// </summary>
        public T Next(Func<T, bool> a_match, int a_milliseconds = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(a_milliseconds);
            while (true)
            {
                TimeSpan left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !m_events.TryTake(out T item, left))
                {
                    return default;
                }
                if (a_match(item))
                {
                    return item;
                }
            }
        }

        public void Dispose()
        {
            m_unsubscribe(m_handler);
        }
    }
}
