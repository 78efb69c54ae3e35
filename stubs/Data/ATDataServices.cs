// Stands in for the hosting server's data services: it hands out connections to the named database, which
// here is the in-memory SQL Server stand-in (CALBEREL.Atlas.SqlServer).
using System;
using System.Collections.Generic;
using CALBEREL.Atlas.SqlServer;

namespace CALBEREL.Atlas.Data
{
    public static class ATDataServices
    {
        /// <summary>
        /// A new, open connection to database a_name ("Main" for the module). EF is pointed at the stand-in
        /// first, because the module builds its context on this connection right after.
        /// </summary>
        public static ATDataConnection GetDBConnection(string a_name)
        {
            MemSqlDbConfiguration.EnsureSet();
            var connection = new MemSqlConnection(a_name);
            connection.Open();
            return new ATDataConnection(connection);
        }

        /// <summary>The messages of the exception and its inner exceptions, outermost first.</summary>
        public static string GetExceptionMessage(Exception a_ex)
        {
            var messages = new List<string>();
            for (Exception ex = a_ex; ex != null; ex = ex.InnerException)
            {
                if (!string.IsNullOrEmpty(ex.Message) && !messages.Contains(ex.Message))
                    messages.Add(ex.Message);
            }
            return string.Join(" ---> ", messages);
        }
    }
}
