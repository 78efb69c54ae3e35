// Stands in for the hosting server's data connection: one connection to the SQL Server stand-in plus the
// count of data accesses running on it.
using System;
using System.Data;
using System.Threading;
using CALBEREL.Atlas.SqlServer;

namespace CALBEREL.Atlas.Data
{
    public class ATDataConnection : IDisposable
    {
        private readonly MemSqlConnection m_connection;
        private int m_runningAccesses;

        public ATDataConnection(MemSqlConnection a_connection)
        {
            m_connection = a_connection ?? throw new ArgumentNullException(nameof(a_connection));
        }

        /// <summary>Typed as the stand-in's connection so that BeginTransaction("name") binds as it does on SqlConnection.</summary>
        public MemSqlConnection SqlConnection { get { return m_connection; } }

        /// <summary>Accesses started and not yet disposed.</summary>
        public int RunningAccesses { get { return m_runningAccesses; } }

        /// <summary>Marks the start of a data access; with a_ensureOpen a closed connection is opened again.</summary>
        public ATDataRunningAccess StartDataAccess(bool a_ensureOpen)
        {
            if (a_ensureOpen && m_connection.State != ConnectionState.Open)
                m_connection.Open();
            Interlocked.Increment(ref m_runningAccesses);
            return new ATDataRunningAccess(this);
        }

        /// <summary>Releases the connection (a pending transaction is rolled back); with a_ignoreErrors nothing is thrown.</summary>
        public void SafeDispose(bool a_ignoreErrors)
        {
            try
            {
                Dispose();
            }
            catch (Exception)
            {
                if (!a_ignoreErrors)
                    throw;
            }
        }

        public void Dispose()
        {
            m_connection.Dispose();
        }

        /// <summary>One running data access; Dispose ends it (once).</summary>
        public class ATDataRunningAccess : IDisposable
        {
            private ATDataConnection m_owner;

            internal ATDataRunningAccess(ATDataConnection a_owner)
            {
                m_owner = a_owner;
            }

            public void Dispose()
            {
                ATDataConnection owner = Interlocked.Exchange(ref m_owner, null);
                if (owner != null)
                    Interlocked.Decrement(ref owner.m_runningAccesses);
            }
        }
    }
}
