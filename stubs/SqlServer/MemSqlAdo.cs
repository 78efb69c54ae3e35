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

        public override DbCommand CreateCommand() { return new MemSqlCommand(); }
    }

    /// <summary>
    /// A connection to one named in-memory database. Like SqlConnection it allows one pending local
    /// transaction; the statements run on it belong to that transaction.
    /// </summary>
    public sealed class MemSqlConnection : DbConnection
    {
        private string m_database;
        private ConnectionState m_state = ConnectionState.Closed;
        internal MemSqlTransaction m_transaction;

        public MemSqlConnection(string a_database)
        {
            m_database = a_database;
            ConnectionString = "Data Source=(in-memory);Initial Catalog=" + a_database;
        }

        public override string ConnectionString { get; set; }
        public override string Database { get { return m_database; } }
        public override string DataSource { get { return "(in-memory)"; } }
        public override string ServerVersion { get { return "10.00.0000"; } }
        public override ConnectionState State { get { return m_state; } }
        protected override DbProviderFactory DbProviderFactory { get { return MemSqlProviderFactory.Instance; } }

        internal MemSqlStore Store { get { return MemSqlStore.Get(m_database); } }

        public override void Open()
        {
            SetState(ConnectionState.Open);
        }

        public override void Close()
        {
            // As with SQL Server, closing drops whatever the pending transaction did.
            if (m_transaction != null)
                m_transaction.Rollback();
            SetState(ConnectionState.Closed);
        }

        public override void ChangeDatabase(string a_database)
        {
            m_database = a_database;
        }

        /// <summary>SqlConnection's named form; the name only labels the transaction.</summary>
        public DbTransaction BeginTransaction(string a_name)
        {
            return BeginDbTransaction(IsolationLevel.ReadCommitted);
        }

        /// <summary>The isolation level is ignored: connections are not isolated from each other.</summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel a_isolationLevel)
        {
            m_transaction = new MemSqlTransaction(this);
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
        internal readonly List<Action> m_undo = new List<Action>();

        internal MemSqlTransaction(MemSqlConnection a_connection)
        {
            m_connection = a_connection;
            m_store = a_connection.Store;
        }

        public override IsolationLevel IsolationLevel { get { throw new NotSupportedException(); } }

        // Null once finished, as SqlTransaction does; EF reads that as "completed".
        protected override DbConnection DbConnection { get { return m_connection; } }

        public override void Commit() { Finish(false); }

        public override void Rollback() { Finish(true); }

        private void Finish(bool a_undo)
        {
            if (a_undo)
                m_store.Undo(m_undo);
            m_undo.Clear();
            m_connection.m_transaction = null;
            m_connection = null;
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

        public override object ExecuteScalar() { throw new NotSupportedException(); }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior a_behavior)
        {
            return Run();
        }

        private MemSqlDataReader Run()
        {
            var connection = (MemSqlConnection)DbConnection;
            // As SqlClient does: a connection with a pending local transaction takes only commands
            // that carry it, so a context the module forgot to enlist fails here too.
            if (connection.m_transaction != null && DbTransaction != connection.m_transaction)
                throw new InvalidOperationException("The command must carry the connection's pending transaction.");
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
        public override void RemoveAt(string a_name) { m_items.RemoveAt(IndexOf(a_name)); }
        protected override DbParameter GetParameter(int a_index) { return m_items[a_index]; }
        protected override DbParameter GetParameter(string a_name) { return m_items[IndexOf(a_name)]; }
        protected override void SetParameter(int a_index, DbParameter a_value) { m_items[a_index] = a_value; }
        protected override void SetParameter(string a_name, DbParameter a_value) { m_items[IndexOf(a_name)] = a_value; }

        internal static string Bare(string a_name) { return (a_name ?? "").TrimStart('@'); }

        internal Dictionary<string, object> ToValues()
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (DbParameter parameter in m_items)
                values[Bare(parameter.ParameterName)] = parameter.Value;
            return values;
        }
    }

    /// <summary>
    /// A reader over a result computed in full before it is handed out. EF reads it by ordinal with IsDBNull
    /// and the typed getters; the members it never calls throw NotSupportedException.
    /// </summary>
    public sealed class MemSqlDataReader : DbDataReader
    {
        private readonly List<object[]> m_rows;
        private readonly int m_recordsAffected;
        private int m_position = -1;
        private bool m_closed;

        internal MemSqlDataReader(List<object[]> a_rows, int a_recordsAffected)
        {
            m_rows = a_rows;
            m_recordsAffected = a_recordsAffected;
        }

        public override int Depth { get { return 0; } }
        public override int FieldCount { get { throw new NotSupportedException(); } }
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

        public override object GetValue(int a_ordinal)
        {
            object value = m_rows[m_position][a_ordinal];
            if (value == null)
                return DBNull.Value;    // EF's materializer reads a NULL it cannot take this way, for its error message
            // A copy, so a caller changing its array cannot change the stored row.
            var bytes = value as byte[];
            return bytes != null ? bytes.Clone() : value;
        }

        public override int GetValues(object[] a_values) { throw new NotSupportedException(); }
        public override bool IsDBNull(int a_ordinal) { return m_rows[m_position][a_ordinal] == null; }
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
        public override long GetBytes(int a_ordinal, long a_dataOffset, byte[] a_buffer, int a_bufferOffset, int a_length) { throw new NotSupportedException(); }
        public override long GetChars(int a_ordinal, long a_dataOffset, char[] a_buffer, int a_bufferOffset, int a_length) { throw new NotSupportedException(); }
        public override string GetName(int a_ordinal) { throw new NotSupportedException(); }
        public override Type GetFieldType(int a_ordinal) { throw new NotSupportedException(); }
        public override string GetDataTypeName(int a_ordinal) { throw new NotSupportedException(); }
        public override int GetOrdinal(string a_name) { throw new NotSupportedException(); }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
    }

    /// <summary>A database error with SQL Server's message wording (the module looks for the index name in it).</summary>
    public sealed class MemSqlException : DbException
    {
        public MemSqlException(string a_message)
            : base(a_message)
        {
        }
    }
}
