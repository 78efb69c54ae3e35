// Stands in for the hosting server's data connection: one connection to the SQL Server stand-in. The server
// also counts the data accesses running on it; nothing here reads such a count, so their marks do nothing.
using System;
using System.Data;
using CALBEREL.Atlas.SqlServer;

namespace CALBEREL.Atlas.Data
{
    public class ATDataConnection : IDisposable
    {
        private readonly MemSqlConnection m_connection;

        public ATDataConnection(MemSqlConnection a_connection)
        {
            m_connection = a_connection;
        }

        /// <summary>Typed as the stand-in's connection so that BeginTransaction("name") binds as it does on SqlConnection.</summary>
        public MemSqlConnection SqlConnection { get { return m_connection; } }

        /// <summary>Marks the start of a data access; with a_ensureOpen a closed connection is opened again.</summary>
        public ATDataRunningAccess StartDataAccess(bool a_ensureOpen)
        {
            if (a_ensureOpen && m_connection.State != ConnectionState.Open)
                m_connection.Open();
            return new ATDataRunningAccess();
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

        /// <summary>One running data access; Dispose ends it.</summary>
        public class ATDataRunningAccess : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
