// Stands in for SQL Server: the ADO.NET side (factory, connection, transaction, command, parameters, reader)
// of a small in-memory database. SQL Server does not run on these machines, so the module's EF6 code talks
// to this instead. The data lives in MemSqlStore for the life of the process, one store per database name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common.CommandTrees;

namespace CALBEREL.Atlas.SqlServer
{
    /// <summary>ADO.NET factory of the stand-in; EF finds it through the connection's DbProviderFactory.</summary>
    public sealed class MemSqlProviderFactory : DbProviderFactory
    {
        public const string InvariantName = "CALBEREL.Atlas.SqlServer";
        public static readonly MemSqlProviderFactory Instance = new MemSqlProviderFactory();

        public override DbConnection CreateConnection() { return new MemSqlConnection(); }
        public override DbCommand CreateCommand() { return new MemSqlCommand(); }
        public override DbParameter CreateParameter() { return new MemSqlParameter(); }
        public override DbConnectionStringBuilder CreateConnectionStringBuilder() { return new DbConnectionStringBuilder(); }
    }

    /// <summary>
    /// A connection to one named in-memory database. Like SqlConnection it allows one pending local
    /// transaction, and a command on it must then carry that transaction.
    /// </summary>
    public sealed class MemSqlConnection : DbConnection
    {
        private string m_connectionString = "";
        private string m_database = "";
        private ConnectionState m_state = ConnectionState.Closed;
        internal MemSqlTransaction m_transaction;

        public MemSqlConnection()
        {
        }

        public MemSqlConnection(string a_database)
        {
            ConnectionString = "Data Source=(in-memory);Initial Catalog=" + a_database;
        }

        public override string ConnectionString
        {
            get { return m_connectionString; }
            set
            {
                m_connectionString = value ?? "";
                // The database name travels in the string, because EF rebuilds connections from it
                // (the migrations history context does).
                var builder = new DbConnectionStringBuilder { ConnectionString = m_connectionString };
                object name;
                m_database = (builder.TryGetValue("Initial Catalog", out name) || builder.TryGetValue("Database", out name)) ? (string)name : "";
            }
        }

        public override string Database { get { return m_database; } }
        public override string DataSource { get { return "(in-memory)"; } }
        public override string ServerVersion { get { return "10.00.0000"; } }
        public override ConnectionState State { get { return m_state; } }
        protected override DbProviderFactory DbProviderFactory { get { return MemSqlProviderFactory.Instance; } }

        internal MemSqlStore Store { get { return MemSqlStore.Get(m_database); } }

        public override void Open()
        {
            if (m_state == ConnectionState.Open)
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            SetState(ConnectionState.Open);
        }

        public override void Close()
        {
            if (m_state == ConnectionState.Closed)
                return;
            // As with SQL Server, closing drops whatever the pending transaction did.
            if (m_transaction != null)
                m_transaction.Rollback();
            SetState(ConnectionState.Closed);
        }

        public override void ChangeDatabase(string a_database)
        {
            m_database = a_database ?? "";
        }

        /// <summary>SqlConnection's named form; the name only labels the transaction.</summary>
        public DbTransaction BeginTransaction(string a_name)
        {
            return BeginDbTransaction(IsolationLevel.ReadCommitted);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel a_isolationLevel)
        {
            if (m_state != ConnectionState.Open)
                throw new InvalidOperationException("BeginTransaction requires an open and available Connection. The connection's current state is closed.");
            if (m_transaction != null)
                throw new InvalidOperationException("SqlConnection does not support parallel transactions.");
            m_transaction = new MemSqlTransaction(this, a_isolationLevel == IsolationLevel.Unspecified ? IsolationLevel.ReadCommitted : a_isolationLevel);
            return m_transaction;
        }

        protected override DbCommand CreateDbCommand()
        {
            return new MemSqlCommand { Connection = this };
        }

        protected override void Dispose(bool a_disposing)
        {
            if (a_disposing)
                Close();
            base.Dispose(a_disposing);
        }

        private void SetState(ConnectionState a_state)
        {
            ConnectionState old = m_state;
            m_state = a_state;
            OnStateChange(new StateChangeEventArgs(old, a_state));
        }
    }

    /// <summary>
    /// A local transaction. Each statement run under it records how to undo its changes; Rollback
    /// replays those in reverse, which brings the store back to the state at Begin, and Commit keeps them.
    /// </summary>
    public sealed class MemSqlTransaction : DbTransaction
    {
        private MemSqlConnection m_connection;
        private readonly MemSqlStore m_store;
        private readonly IsolationLevel m_isolationLevel;
        internal readonly List<Action> m_undo = new List<Action>();

        internal MemSqlTransaction(MemSqlConnection a_connection, IsolationLevel a_isolationLevel)
        {
            m_connection = a_connection;
            m_store = a_connection.Store;
            m_isolationLevel = a_isolationLevel;
        }

        public override IsolationLevel IsolationLevel { get { return m_isolationLevel; } }

        // Null once finished, as SqlTransaction does; EF reads that as "completed".
        protected override DbConnection DbConnection { get { return m_connection; } }

        public override void Commit() { Finish(false); }

        public override void Rollback() { Finish(true); }

        private void Finish(bool a_undo)
        {
            if (m_connection == null)
                throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
            if (a_undo)
                m_store.Undo(m_undo);
            m_undo.Clear();
            m_connection.m_transaction = null;
            m_connection = null;
        }

        protected override void Dispose(bool a_disposing)
        {
            if (a_disposing && m_connection != null)
                Rollback();
            base.Dispose(a_disposing);
        }
    }

    /// <summary>
    /// A command: either an EF command tree (set by the provider) or text (the DDL script and the one
    /// raw DELETE form the module uses).
    /// </summary>
    public sealed class MemSqlCommand : DbCommand, ICloneable
    {
        private readonly MemSqlParameterCollection m_parameters = new MemSqlParameterCollection();
        internal DbCommandTree m_tree;

        public MemSqlCommand()
        {
        }

        internal MemSqlCommand(DbCommandTree a_tree)
        {
            m_tree = a_tree;
            CommandText = "-- in-memory " + a_tree.CommandTreeKind + " command tree";
        }

        public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return m_parameters; } }
        protected override DbTransaction DbTransaction { get; set; }

        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new MemSqlParameter(); }

        public override int ExecuteNonQuery()
        {
            using (MemSqlDataReader reader = Run())
                return reader.RecordsAffected;
        }

        public override object ExecuteScalar()
        {
            using (MemSqlDataReader reader = Run())
                return reader.Read() ? reader.GetValue(0) : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior a_behavior)
        {
            return Run();
        }

        private MemSqlDataReader Run()
        {
            var connection = DbConnection as MemSqlConnection;
            if (connection == null)
                throw new InvalidOperationException("ExecuteReader: Connection property has not been initialized.");
            if (connection.State != ConnectionState.Open)
                throw new InvalidOperationException("ExecuteReader requires an open and available Connection. The connection's current state is closed.");
            // SqlClient's rule, which is why the module hands its transaction to every context.
            if (!ReferenceEquals(DbTransaction, connection.m_transaction))
                throw new InvalidOperationException(connection.m_transaction != null
                    ? "ExecuteReader requires the command to have a transaction when the connection assigned to the command is in a pending local transaction. The Transaction property of the command has not been initialized."
                    : "The transaction is either not associated with the current connection or has been completed.");
            return connection.Store.Execute(m_tree, CommandText, m_parameters.ToValues(), connection.m_transaction);
        }

        public object Clone()
        {
            var clone = new MemSqlCommand { m_tree = m_tree, CommandText = CommandText, CommandTimeout = CommandTimeout, CommandType = CommandType };
            foreach (DbParameter parameter in m_parameters)
                clone.m_parameters.Add(new MemSqlParameter { ParameterName = parameter.ParameterName, DbType = parameter.DbType, Value = parameter.Value, Size = parameter.Size, IsNullable = parameter.IsNullable });
            return clone;
        }
    }

    public sealed class MemSqlParameter : DbParameter
    {
        public override DbType DbType { get; set; } = DbType.Object;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = "";
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = "";
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() { DbType = DbType.Object; }
    }

    /// <summary>
    /// Holds any DbParameter (raw SQL brings SqlParameter) and matches names with or without '@',
    /// ignoring case as SQL Server does.
    /// </summary>
    public sealed class MemSqlParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> m_items = new List<DbParameter>();

        public override int Count { get { return m_items.Count; } }
        public override object SyncRoot { get { return m_items; } }

        public override int Add(object a_value) { m_items.Add((DbParameter)a_value); return m_items.Count - 1; }
        public override void AddRange(Array a_values) { foreach (object value in a_values) Add(value); }
        public override void Clear() { m_items.Clear(); }
        public override bool Contains(object a_value) { return m_items.Contains(a_value as DbParameter); }
        public override bool Contains(string a_name) { return IndexOf(a_name) >= 0; }
        public override void CopyTo(Array a_array, int a_index) { ((ICollection)m_items).CopyTo(a_array, a_index); }
        public override IEnumerator GetEnumerator() { return m_items.GetEnumerator(); }
        public override int IndexOf(object a_value) { return m_items.IndexOf(a_value as DbParameter); }
        public override int IndexOf(string a_name) { return m_items.FindIndex(p => string.Equals(Bare(p.ParameterName), Bare(a_name), StringComparison.OrdinalIgnoreCase)); }
        public override void Insert(int a_index, object a_value) { m_items.Insert(a_index, (DbParameter)a_value); }
        public override void Remove(object a_value) { m_items.Remove(a_value as DbParameter); }
        public override void RemoveAt(int a_index) { m_items.RemoveAt(a_index); }
        public override void RemoveAt(string a_name) { m_items.RemoveAt(Find(a_name)); }
        protected override DbParameter GetParameter(int a_index) { return m_items[a_index]; }
        protected override DbParameter GetParameter(string a_name) { return m_items[Find(a_name)]; }
        protected override void SetParameter(int a_index, DbParameter a_value) { m_items[a_index] = a_value; }
        protected override void SetParameter(string a_name, DbParameter a_value) { m_items[Find(a_name)] = a_value; }

        private int Find(string a_name)
        {
            int index = IndexOf(a_name);
            if (index < 0)
                throw new IndexOutOfRangeException("An SqlParameter with ParameterName '" + a_name + "' is not contained by this SqlParameterCollection.");
            return index;
        }

        internal static string Bare(string a_name) { return (a_name ?? "").TrimStart('@'); }

        internal Dictionary<string, object> ToValues()
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (DbParameter parameter in m_items)
                values[Bare(parameter.ParameterName)] = parameter.Value is DBNull ? null : parameter.Value;
            return values;
        }
    }

    /// <summary>A reader over a result computed in full before it is handed out.</summary>
    public sealed class MemSqlDataReader : DbDataReader
    {
        private readonly string[] m_names;
        private readonly Type[] m_types;
        private readonly List<object[]> m_rows;
        private readonly int m_recordsAffected;
        private int m_position = -1;
        private bool m_closed;

        internal MemSqlDataReader(string[] a_names, Type[] a_types, List<object[]> a_rows, int a_recordsAffected)
        {
            m_names = a_names;
            m_types = a_types;
            m_rows = a_rows;
            m_recordsAffected = a_recordsAffected;
        }

        public override int Depth { get { return 0; } }
        public override int FieldCount { get { return m_names.Length; } }
        public override bool HasRows { get { return m_rows.Count > 0; } }
        public override bool IsClosed { get { return m_closed; } }
        public override int RecordsAffected { get { return m_recordsAffected; } }
        public override object this[int a_ordinal] { get { return GetValue(a_ordinal); } }
        public override object this[string a_name] { get { return GetValue(GetOrdinal(a_name)); } }

        public override bool Read()
        {
            if (m_position < m_rows.Count)
                m_position++;
            return m_position < m_rows.Count;
        }

        public override bool NextResult() { return false; }
        public override void Close() { m_closed = true; }

        private object Raw(int a_ordinal)
        {
            if (m_position < 0 || m_position >= m_rows.Count)
                throw new InvalidOperationException("Invalid attempt to read when no data is present.");
            return m_rows[m_position][a_ordinal];
        }

        public override object GetValue(int a_ordinal)
        {
            object value = Raw(a_ordinal);
            if (value == null)
                return DBNull.Value;
            // A copy, so a caller changing its array cannot change the stored row.
            var bytes = value as byte[];
            return bytes != null ? bytes.Clone() : value;
        }

        public override int GetValues(object[] a_values)
        {
            int count = Math.Min(a_values.Length, m_names.Length);
            for (int i = 0; i < count; i++)
                a_values[i] = GetValue(i);
            return count;
        }

        public override bool IsDBNull(int a_ordinal) { return Raw(a_ordinal) == null; }
        public override T GetFieldValue<T>(int a_ordinal) { return (T)GetValue(a_ordinal); }
        public override bool GetBoolean(int a_ordinal) { return (bool)GetValue(a_ordinal); }
        public override byte GetByte(int a_ordinal) { return (byte)GetValue(a_ordinal); }
        public override char GetChar(int a_ordinal) { return ((string)GetValue(a_ordinal))[0]; }
        public override DateTime GetDateTime(int a_ordinal) { return (DateTime)GetValue(a_ordinal); }
        public override decimal GetDecimal(int a_ordinal) { return (decimal)GetValue(a_ordinal); }
        public override double GetDouble(int a_ordinal) { return (double)GetValue(a_ordinal); }
        public override float GetFloat(int a_ordinal) { return (float)GetValue(a_ordinal); }
        public override Guid GetGuid(int a_ordinal) { return (Guid)GetValue(a_ordinal); }
        public override short GetInt16(int a_ordinal) { return (short)GetValue(a_ordinal); }
        public override int GetInt32(int a_ordinal) { return (int)GetValue(a_ordinal); }
        public override long GetInt64(int a_ordinal) { return (long)GetValue(a_ordinal); }
        public override string GetString(int a_ordinal) { return (string)GetValue(a_ordinal); }

        public override long GetBytes(int a_ordinal, long a_dataOffset, byte[] a_buffer, int a_bufferOffset, int a_length)
        {
            var data = (byte[])Raw(a_ordinal);
            if (a_buffer == null)
                return data.Length;
            int count = (int)Math.Max(0, Math.Min(a_length, data.Length - a_dataOffset));
            Array.Copy(data, a_dataOffset, a_buffer, a_bufferOffset, count);
            return count;
        }

        public override long GetChars(int a_ordinal, long a_dataOffset, char[] a_buffer, int a_bufferOffset, int a_length)
        {
            var data = (string)Raw(a_ordinal);
            if (a_buffer == null)
                return data.Length;
            int count = (int)Math.Max(0, Math.Min(a_length, data.Length - a_dataOffset));
            data.CopyTo((int)a_dataOffset, a_buffer, a_bufferOffset, count);
            return count;
        }

        public override string GetName(int a_ordinal) { return m_names[a_ordinal]; }
        public override Type GetFieldType(int a_ordinal) { return m_types[a_ordinal]; }
        public override string GetDataTypeName(int a_ordinal) { return m_types[a_ordinal].Name; }

        public override int GetOrdinal(string a_name)
        {
            int index = Array.FindIndex(m_names, n => string.Equals(n, a_name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                throw new IndexOutOfRangeException(a_name);
            return index;
        }

        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
    }

    /// <summary>A database error with SQL Server's error number and message wording.</summary>
    public sealed class MemSqlException : DbException
    {
        public MemSqlException(int a_number, string a_message)
            : base(a_message)
        {
            Number = a_number;
        }

        /// <summary>SQL Server's number: 2627 primary key, 2601 unique index, 547 foreign key, 515 null, 208 unknown table.</summary>
        public int Number { get; }
    }
}
