// Stand-in for the hosting server's core library: its GUID wrapper, generic event payload,
// safe event raising and the IEnumerable ForEach helper.
using System;
using System.Collections.Generic;

using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas
{
    /// <summary>
    /// Immutable GUID wrapper with value equality, so it works as a dictionary or set key.
    /// </summary>
    public sealed class ATGuid : IEquatable<ATGuid>
    {
        private readonly Guid m_guid;

        public ATGuid(Guid a_guid)
        {
            m_guid = a_guid;
        }

        public Guid Guid => m_guid;

        /// <summary>A new wrapper around Guid.Empty; a method because every caller gets its own instance.</summary>
        public static ATGuid EmptyGuid()
        {
            return new ATGuid(Guid.Empty);
        }

        /// <summary>On failure the result is EmptyGuid, never null.</summary>
        public static bool TryParse(string a_text, out ATGuid a_result)
        {
            if (Guid.TryParse(a_text, out var guid))
            {
                a_result = new ATGuid(guid);
                return true;
            }
            a_result = EmptyGuid();
            return false;
        }

        #region equality

        public bool Equals(ATGuid a_other) => a_other is not null && m_guid == a_other.m_guid;

        public override bool Equals(object a_other) => Equals(a_other as ATGuid);

        public override int GetHashCode() => m_guid.GetHashCode();

        public static bool operator ==(ATGuid a_left, ATGuid a_right) =>
            a_left is null ? a_right is null : a_left.Equals(a_right);

        public static bool operator !=(ATGuid a_left, ATGuid a_right) => !(a_left == a_right);

        #endregion

        public override string ToString() => m_guid.ToString("D");
    }

    /// <summary>
    /// Event payload that carries one value.
    /// </summary>
    public class ATEventArg<T> : EventArgs
    {
        public ATEventArg(T a_data)
        {
            Data = a_data;
        }

        public T Data { get; }
    }

    /// <summary>
    /// Raises events so that one failing subscriber neither stops the others nor reaches the raiser.
    /// </summary>
    public static class ATCSServices
    {
        public static void SaveInvoke<T>(EventHandler<T> a_handler, object a_sender, T a_args)
        {
            // No subscribers: nothing to do.
            if (a_handler == null)
            {
                return;
            }

            foreach (EventHandler<T> subscriber in a_handler.GetInvocationList())
            {
                try
                {
                    subscriber(a_sender, a_args);
                }
                catch (Exception ex)
                {
                    ATPlatformLog.Instance.ERROR(() =>
                        $"Subscriber {subscriber.Method.DeclaringType?.FullName}.{subscriber.Method.Name} of an event with {typeof(T)} failed: {ATLoggingEx.Describe(ex)}");
                }
            }
        }
    }

    /// <summary>
    /// ForEach for any sequence (List&lt;T&gt; has its own, which wins where it applies).
    /// </summary>
    public static class ATEnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> a_source, Action<T> a_action)
        {
            if (a_source == null) throw new ArgumentNullException(nameof(a_source));
            if (a_action == null) throw new ArgumentNullException(nameof(a_action));

            foreach (var item in a_source)
            {
                a_action(item);
            }
        }
    }

    /// <summary>
    /// The platform's own log, for failures its helpers catch (subscribers, queued actions).
    /// </summary>
    internal static class ATPlatformLog
    {
        internal static readonly IATLoggingEx Instance = new ATLoggingEx("Atlas", "Atlas.LogCategory.Platform");
    }
}
