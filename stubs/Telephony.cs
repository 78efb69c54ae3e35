// Stand-in for the hosting server's telephony configuration: its list of PBX (FreeSWITCH) gateways,
// which the host fills with ATTConfigManager.AddGateway.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.Telephony.Config
{
    public enum ATTPBXQueryParam
    {
        /// <summary>Gateways, looked up by their id.</summary>
        Gateway
    }

    /// <summary>A stored PBX object as a query returns it (an immutable copy).</summary>
    public sealed class ATTPBXObjectSerial
    {
        internal ATTPBXObjectSerial(Guid a_id, bool a_enabled, bool a_callCenterPermitted, IReadOnlyList<Guid> a_dialInQueueIds)
        {
            ID = a_id;
            Enabled = a_enabled;
            CallCenterPermitted = a_callCenterPermitted;
            DialInQueueIds = a_dialInQueueIds;
        }

        public Guid ID { get; }
        internal bool Enabled { get; }
        internal bool CallCenterPermitted { get; }
        internal IReadOnlyList<Guid> DialInQueueIds { get; }
    }

    public interface IATTPBXManager
    {
        /// <summary>The objects of the given kind whose id is <paramref name="a_id"/> (empty if none).</summary>
        List<ATTPBXObjectSerial> Query(ATTPBXQueryParam a_param, string a_id);
    }

    public static class ATTConfigPBX
    {
        /// <summary>A call-center dial-in entry of a gateway: calls to it reach this queue.</summary>
        public sealed class CallCenterDialInEntry
        {
            internal CallCenterDialInEntry(Guid a_queueId)
            {
                QueueID = a_queueId;
            }

            public Guid QueueID { get; }
        }

        /// <summary>A gateway object over a query result; after Detach it can no longer be read.</summary>
        public sealed class FreeSwitchGateway
        {
            private ATTPBXObjectSerial m_serial;

            public FreeSwitchGateway(ATTPBXObjectSerial a_serial)
            {
                m_serial = a_serial ?? throw new ArgumentNullException(nameof(a_serial));
            }

            public bool Enabled => Serial.Enabled;

            public bool IsCallCenterPermitted => Serial.CallCenterPermitted;

            public IEnumerable<CallCenterDialInEntry> CallCenterDialInEntries =>
                Serial.DialInQueueIds.Select(id => new CallCenterDialInEntry(id)).ToList();

            /// <summary>Releases the gateway's configuration data.</summary>
            public void Detach()
            {
                m_serial = null;
            }

            private ATTPBXObjectSerial Serial =>
                m_serial ?? throw new InvalidOperationException("The gateway object has been detached.");
        }
    }

    /// <summary>
    /// Access to the telephony configuration. The gateway list is process-wide and filled by the host.
    /// </summary>
    public class ATTConfigManager
    {
        private static readonly object m_gatewayLock = new object();
        private static readonly Dictionary<Guid, ATTPBXObjectSerial> m_gateways = new Dictionary<Guid, ATTPBXObjectSerial>();

        /// <summary>
        /// The flag of the server's constructor is accepted; every query reads the current list, so
        /// a manager kept in a static field sees gateways the host adds later.
        /// </summary>
        public ATTConfigManager(bool a_unused)
        {
        }

        public IATTPBXManager PBXManager { get; } = new PBXManagerImpl();

        #region host API

        /// <summary>Adds a gateway or replaces the one with the same id.</summary>
        public static void AddGateway(Guid a_id, bool a_enabled, bool a_callCenterPermitted, IEnumerable<Guid> a_dialInQueueIds = null)
        {
            if (a_id == Guid.Empty) throw new ArgumentException("A gateway needs an id.", nameof(a_id));
            var serial = new ATTPBXObjectSerial(a_id, a_enabled, a_callCenterPermitted,
                (a_dialInQueueIds ?? Enumerable.Empty<Guid>()).ToArray());
            lock (m_gatewayLock)
            {
                m_gateways[a_id] = serial;
            }
        }

        #endregion

        private sealed class PBXManagerImpl : IATTPBXManager
        {
            public List<ATTPBXObjectSerial> Query(ATTPBXQueryParam a_param, string a_id)
            {
                if (a_param != ATTPBXQueryParam.Gateway) throw new ArgumentOutOfRangeException(nameof(a_param));

                var result = new List<ATTPBXObjectSerial>();
                // Ids are compared as GUIDs, so case and braces do not matter.
                lock (m_gatewayLock)
                {
                    if (Guid.TryParse(a_id, out var id) && m_gateways.TryGetValue(id, out var gateway))
                    {
                        result.Add(gateway);
                    }
                }
                return result;
            }
        }
    }
}
