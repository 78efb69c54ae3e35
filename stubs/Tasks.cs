// Stand-in for the hosting server's task library (ATTaskQueue) and event batching queue (ATEventQueue<T>).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.TPL;

namespace CALBEREL.Atlas.TPL
{
    /// <summary>
    /// Runs queued actions one after another, in the order queued, on a pool thread (never on the
    /// caller's). A failing action is logged and the queue goes on.
    /// </summary>
    public class ATTaskQueue
    {
        private readonly object m_lock = new object();
        private readonly Queue<Action> m_actions = new Queue<Action>();
        private bool m_running;

        public void EnqueueAction(Action a_action)
        {
            if (a_action == null) throw new ArgumentNullException(nameof(a_action));

            lock (m_lock)
            {
                m_actions.Enqueue(a_action);
                // A worker is already draining; it will pick this action up.
                if (m_running) return;
                m_running = true;
            }
            ThreadPool.QueueUserWorkItem(_ => Drain());
        }

        private void Drain()
        {
            while (true)
            {
                Action next;
                lock (m_lock)
                {
                    if (m_actions.Count == 0)
                    {
                        m_running = false;
                        return;
                    }
                    next = m_actions.Dequeue();
                }

                try
                {
                    next();
                }
                catch (Exception ex)
                {
                    ATPlatformLog.Instance.ERROR(() => "Queued action failed: " + ATLoggingEx.Describe(ex));
                }
            }
        }
    }
}

namespace CALBEREL.Atlas.Events
{
    /// <summary>
    /// Batching queue. The first item starts a collection window of <see cref="EventCollectionTime"/> ms;
    /// when it ends, everything collected is handed to <see cref="OnDequeueEvents"/> in one list, on a
    /// background thread. Batches are delivered one after another, in order.
    /// </summary>
    public class ATEventQueue<T>
    {
        public delegate void DequeueEventsDelegate(List<T> a_events);

        public event DequeueEventsDelegate OnDequeueEvents;

        private readonly object m_lock = new object();
        private List<T> m_pending = new List<T>();
        private readonly HashSet<T> m_pendingSet = new HashSet<T>();
        private long m_windowStart;
        private int m_collectionTime = 1000;
        // Bumped by Clear(true): batches handed on earlier but not yet delivered are dropped.
        private int m_generation;
        private readonly Timer m_timer;
        private readonly ATTaskQueue m_delivery = new ATTaskQueue();

        public ATEventQueue()
        {
            m_timer = new Timer(_ => OnWindowElapsed(), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>Length of the collection window in ms (default 1000; 0 hands items on at once).</summary>
        public int EventCollectionTime
        {
            get { lock (m_lock) return m_collectionTime; }
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                lock (m_lock) m_collectionTime = value;
            }
        }

        /// <summary>
        /// Adds an item to the current window. With <paramref name="a_merge"/> true an item equal to one
        /// already waiting in this window is not added again; with false every call adds an entry.
        /// </summary>
        public void Enqueue(T a_item, bool a_merge)
        {
            lock (m_lock)
            {
                if (a_merge && m_pendingSet.Contains(a_item))
                {
                    return;
                }
                m_pending.Add(a_item);
                m_pendingSet.Add(a_item);

                if (m_pending.Count == 1)
                {
                    m_windowStart = Stopwatch.GetTimestamp();
                    m_timer.Change(m_collectionTime, Timeout.Infinite);
                }
            }
        }

        /// <summary>Hands the items collected so far on now, without waiting for the window to end.</summary>
        public void Force()
        {
            lock (m_lock)
            {
                HandOnLocked();
            }
        }

        /// <summary>
        /// Drops the items still being collected. With <paramref name="a_includeHandedOn"/> true,
        /// batches already handed on but not yet delivered are dropped as well.
        /// </summary>
        public void Clear(bool a_includeHandedOn)
        {
            lock (m_lock)
            {
                m_pending = new List<T>();
                m_pendingSet.Clear();
                m_timer.Change(Timeout.Infinite, Timeout.Infinite);
                if (a_includeHandedOn)
                {
                    m_generation++;
                }
            }
        }

        #region delivery

        private void OnWindowElapsed()
        {
            lock (m_lock)
            {
                if (m_pending.Count == 0)
                {
                    return;
                }
                // The timer may belong to an earlier window (Force, then new items); wait out this one.
                var remaining = m_collectionTime - (int)Stopwatch.GetElapsedTime(m_windowStart).TotalMilliseconds;
                if (remaining > 0)
                {
                    m_timer.Change(remaining, Timeout.Infinite);
                    return;
                }
                HandOnLocked();
            }
        }

        private void HandOnLocked()
        {
            if (m_pending.Count == 0)
            {
                return;
            }
            var batch = m_pending;
            var generation = m_generation;
            m_pending = new List<T>();
            m_pendingSet.Clear();
            m_timer.Change(Timeout.Infinite, Timeout.Infinite);

            // The task queue delivers off the caller's thread, in order; a failing handler is logged there.
            m_delivery.EnqueueAction(() =>
            {
                if (Volatile.Read(ref m_generation) != generation)
                {
                    return;
                }
                OnDequeueEvents?.Invoke(batch);
            });
        }

        #endregion
    }
}
