// Stands in for SQL Server: the in-memory database itself. Tables with keys, unique indexes and foreign keys
// (cascading or not), SQL Server's error messages, case-insensitive string comparison, one statement at a
// time and each statement all or nothing. It runs the DDL script that MemSqlProviderServices writes and the
// one raw statement form the module sends: DELETE FROM <schema>.<table> WHERE <column>=@<param>.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CALBEREL.Atlas.SqlServer
{
    internal sealed class MemSqlTable
    {
        public string FullName;            // "dbo.Name", as SQL Server prints it
        public string[] Columns;
        public string KeyName;
        public int[] Key;
        public readonly List<KeyValuePair<string, int[]>> UniqueIndexes = new List<KeyValuePair<string, int[]>>();
        public readonly List<object[]> Rows = new List<object[]>();

        public int Column(string a_name)
        {
            // An unknown name gives -1, not SQL Server's "Invalid column name" error, so the
            // failure shows up later as an index error when a row is read with it.
            return Array.FindIndex(Columns, c => string.Equals(c, a_name, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal sealed class MemSqlForeignKey
    {
        public string Name;
        public MemSqlTable Dependent;
        public int[] DependentColumns;
        public MemSqlTable Principal;
        public int[] PrincipalColumns;
        public bool Cascade;
    }

    internal sealed class MemSqlStore
    {
        private static readonly Dictionary<string, MemSqlStore> s_stores = new Dictionary<string, MemSqlStore>(StringComparer.OrdinalIgnoreCase);

        private readonly object m_sync = new object();
        private readonly string m_name;
        private readonly Dictionary<string, MemSqlTable> m_tables = new Dictionary<string, MemSqlTable>(StringComparer.OrdinalIgnoreCase);
        private readonly List<MemSqlForeignKey> m_foreignKeys = new List<MemSqlForeignKey>();

        private MemSqlStore(string a_name)
        {
            m_name = a_name;
        }

        /// <summary>Set once the schema has been created; EF's "database exists" reads it.</summary>
        public bool Created { get; private set; }

        public static MemSqlStore Get(string a_name)
        {
            lock (s_stores)
            {
                MemSqlStore store;
                if (!s_stores.TryGetValue(a_name, out store))
                    s_stores[a_name] = store = new MemSqlStore(a_name);
                return store;
            }
        }

        // statements ///////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Runs one statement under the store lock. Its changes are undone if it fails, and handed to the
        /// pending transaction (if any) so a rollback can undo them later.
        /// </summary>
        public MemSqlDataReader Execute(DbCommandTree a_tree, string a_text, Dictionary<string, object> a_parameters, MemSqlTransaction a_transaction)
        {
            lock (m_sync)
            {
                var undo = new List<Action>();
                try
                {
                    MemSqlDataReader result = a_tree != null
                        ? new MemSqlEvaluator(this, a_parameters, undo).Run(a_tree)
                        : RunText(a_text, a_parameters, undo);
                    // Changes go straight into the shared tables, so other connections see a
                    // transaction's uncommitted rows. SQL Server under its default READ COMMITTED
                    // level does not show them.
                    if (a_transaction != null)
                        a_transaction.m_undo.AddRange(undo);
                    return result;
                }
                catch
                {
                    Undo(undo);
                    throw;
                }
            }
        }

        public void Undo(List<Action> a_undo)
        {
            lock (m_sync)
            {
                for (int i = a_undo.Count - 1; i >= 0; i--)
                    a_undo[i]();
                a_undo.Clear();
            }
        }

        /// <summary>
        /// Runs the schema script. EF also calls this for a database it takes to exist but hold none of the
        /// model's tables (an open connection always counts as existing), so an existing store is no error.
        /// </summary>
        public void CreateDatabase(string a_script)
        {
            lock (m_sync)
            {
                Execute(null, a_script, new Dictionary<string, object>(), null);
                Created = true;
            }
        }

        public bool HasTable(string a_fullName)
        {
            lock (m_sync)
                return m_tables.ContainsKey(a_fullName);
        }

        public MemSqlTable Table(EntitySetBase a_set)
        {
            var set = (EntitySet)a_set;
            return Table((set.Schema ?? "dbo") + "." + (set.Table ?? set.Name));
        }

        private MemSqlTable Table(string a_fullName)
        {
            MemSqlTable table;
            if (!m_tables.TryGetValue(a_fullName, out table))
                throw new MemSqlException("Invalid object name '" + a_fullName + "'.");
            return table;
        }

        // text: the DDL script and the one raw DELETE ///////////////////////////////////////////////

        private static readonly Regex s_createTable = new Regex(@"^CREATE TABLE (?<t>\S+) \((?<body>.*)\)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// The column's type, its length and NOT NULL are matched but not kept. So no value is
        /// checked against its type or length, and NULL is accepted in any column, key columns
        /// included. SQL Server rejects NULL in a NOT NULL or key column and fails when a value is
        /// too long for its column.
        /// </summary>
        private static readonly Regex s_column = new Regex(@"^(?<n>\S+) \w+(\([^)]*\))?( NOT)? NULL$", RegexOptions.IgnoreCase);
        private static readonly Regex s_primaryKey = new Regex(@"^CONSTRAINT (?<n>\S+) PRIMARY KEY \((?<c>[^)]*)\)$", RegexOptions.IgnoreCase);
        private static readonly Regex s_index = new Regex(@"^CREATE UNIQUE INDEX (?<n>\S+) ON (?<t>\S+) \((?<c>[^)]*)\)$", RegexOptions.IgnoreCase);
        private static readonly Regex s_foreignKey = new Regex(@"^ALTER TABLE (?<t>\S+) ADD CONSTRAINT (?<n>\S+) FOREIGN KEY \((?<c>[^)]*)\) REFERENCES (?<pt>\S+) \((?<pc>[^)]*)\)(?<cascade> ON DELETE CASCADE)?$", RegexOptions.IgnoreCase);
        private static readonly Regex s_delete = new Regex(@"^DELETE FROM (?<t>\S+) WHERE (?<c>[^\s=]+) ?= ?@(?<p>\w+)$", RegexOptions.IgnoreCase);

        private MemSqlDataReader RunText(string a_text, Dictionary<string, object> a_parameters, List<Action> a_undo)
        {
            int affected = 0;
            foreach (string line in a_text.Split('\n'))
            {
                string statement = Regex.Replace(line, @"\s+", " ").Trim().TrimEnd(';').Trim();
                if (statement.Length == 0)
                    continue;
                Match match;
                if ((match = s_createTable.Match(statement)).Success)
                    CreateTable(Name(match.Groups["t"].Value), match.Groups["body"].Value, a_undo);
                else if ((match = s_index.Match(statement)).Success)
                {
                    MemSqlTable table = Table(Name(match.Groups["t"].Value));
                    var index = new KeyValuePair<string, int[]>(Unquote(match.Groups["n"].Value), Columns(table, match.Groups["c"].Value));
                    table.UniqueIndexes.Add(index);
                    a_undo.Add(() => table.UniqueIndexes.Remove(index));
                }
                else if ((match = s_foreignKey.Match(statement)).Success)
                {
                    MemSqlTable dependent = Table(Name(match.Groups["t"].Value));
                    MemSqlTable principal = Table(Name(match.Groups["pt"].Value));
                    var foreignKey = new MemSqlForeignKey
                    {
                        Name = Unquote(match.Groups["n"].Value), Dependent = dependent, DependentColumns = Columns(dependent, match.Groups["c"].Value),
                        Principal = principal, PrincipalColumns = Columns(principal, match.Groups["pc"].Value), Cascade = match.Groups["cascade"].Success,
                    };
                    m_foreignKeys.Add(foreignKey);
                    a_undo.Add(() => m_foreignKeys.Remove(foreignKey));
                }
                else if ((match = s_delete.Match(statement)).Success)
                {
                    MemSqlTable table = Table(Name(match.Groups["t"].Value));
                    int column = table.Column(Unquote(match.Groups["c"].Value));
                    object value = a_parameters[match.Groups["p"].Value];
                    foreach (object[] row in table.Rows.Where(r => MemSqlValues.SqlEquals(r[column], value) == true).ToList())
                    {
                        Delete(table, row, a_undo);
                        affected++;
                    }
                }
                else
                    throw new MemSqlException("The in-memory SQL Server stand-in does not run this statement: " + statement);
            }
            return new MemSqlDataReader(new List<object[]>(), affected);
        }

        private void CreateTable(string a_fullName, string a_body, List<Action> a_undo)
        {
            var table = new MemSqlTable { FullName = a_fullName };
            var names = new List<string>();
            string key = null;
            foreach (string part in SplitTopLevel(a_body))
            {
                Match match;
                if ((match = s_primaryKey.Match(part)).Success)
                {
                    table.KeyName = Unquote(match.Groups["n"].Value);
                    key = match.Groups["c"].Value;
                }
                else if ((match = s_column.Match(part)).Success)
                    names.Add(Unquote(match.Groups["n"].Value));
                else
                    throw new MemSqlException("Incorrect syntax near '" + part + "'.");
            }
            table.Columns = names.ToArray();
            // A table with no PRIMARY KEY constraint leaves key null and fails here, while SQL
            // Server allows tables without one.
            table.Key = Columns(table, key);
            // A second CREATE TABLE with the same name throws the dictionary's ArgumentException
            // here. SQL Server instead reports that there is already an object of that name in the
            // database.
            m_tables.Add(a_fullName, table);
            a_undo.Add(() => m_tables.Remove(a_fullName));
        }

        private static IEnumerable<string> SplitTopLevel(string a_text)
        {
            int depth = 0, start = 0;
            for (int i = 0; i <= a_text.Length; i++)
            {
                if (i == a_text.Length || (a_text[i] == ',' && depth == 0))
                {
                    yield return a_text.Substring(start, i - start).Trim();
                    start = i + 1;
                }
                else if (a_text[i] == '(')
                    depth++;
                else if (a_text[i] == ')')
                    depth--;
            }
        }

        private static int[] Columns(MemSqlTable a_table, string a_list)
        {
            return a_list.Split(',').Select(c => a_table.Column(Unquote(c.Trim()))).ToArray();
        }

        private static string Unquote(string a_name)
        {
            return a_name.Trim().TrimStart('[').TrimEnd(']');
        }

        /// <summary>"[dbo].[X]" (the script) or "dbo.X" (the raw DELETE) to "dbo.X".</summary>
        private static string Name(string a_name)
        {
            string[] parts = a_name.Split('.');
            return Unquote(parts[0]) + "." + Unquote(parts[1]);
        }

        // rows /////////////////////////////////////////////////////////////////////////////////////

        public void Insert(MemSqlTable a_table, object[] a_row, List<Action> a_undo)
        {
            Normalize(a_row);
            Check(a_table, a_row, null, "INSERT");
            a_table.Rows.Add(a_row);
            a_undo.Add(() => a_table.Rows.Remove(a_row));
        }

        public void Update(MemSqlTable a_table, object[] a_old, object[] a_row, List<Action> a_undo)
        {
            Normalize(a_row);
            // Only foreign keys where this table is the dependent are checked. Changing a key
            // value that other rows still reference therefore succeeds and leaves them without a
            // principal, where SQL Server rejects the UPDATE with a REFERENCE constraint conflict.
            Check(a_table, a_row, a_old, "UPDATE");
            int index = a_table.Rows.IndexOf(a_old);
            a_table.Rows[index] = a_row;
            a_undo.Add(() =>
            {
                int at = a_table.Rows.IndexOf(a_row);
                if (at >= 0)
                    a_table.Rows[at] = a_old;
            });
        }

        /// <summary>Deletes a row and, through cascading keys, its dependents; a non-cascading key with dependents fails.</summary>
        public void Delete(MemSqlTable a_table, object[] a_row, List<Action> a_undo)
        {
            int index = a_table.Rows.IndexOf(a_row);
            a_table.Rows.RemoveAt(index);
            a_undo.Add(() => a_table.Rows.Insert(Math.Min(index, a_table.Rows.Count), a_row));
            foreach (MemSqlForeignKey foreignKey in m_foreignKeys.Where(f => f.Principal == a_table).ToList())
            {
                List<object[]> dependents = Referencing(foreignKey, a_row).ToList();
                if (dependents.Count == 0)
                    continue;
                if (!foreignKey.Cascade)
                    throw new MemSqlException("The DELETE statement conflicted with the REFERENCE constraint \"" + foreignKey.Name + "\". The conflict occurred in database \"" +
                                              m_name + "\", table \"" + foreignKey.Dependent.FullName + "\", column '" + foreignKey.Dependent.Columns[foreignKey.DependentColumns[0]] +
                                              "'.\r\nThe statement has been terminated.");
                foreach (object[] dependent in dependents)
                    Delete(foreignKey.Dependent, dependent, a_undo);
            }
        }

        private static void Normalize(object[] a_row)
        {
            for (int i = 0; i < a_row.Length; i++)
                a_row[i] = MemSqlValues.Normalize(a_row[i]);
        }

        private void Check(MemSqlTable a_table, object[] a_row, object[] a_self, string a_verb)
        {
            if (a_table.Rows.Any(r => r != a_self && Same(r, a_table.Key, a_row, a_table.Key)))
                throw new MemSqlException("Violation of PRIMARY KEY constraint '" + a_table.KeyName + "'. Cannot insert duplicate key in object '" + a_table.FullName +
                                           "'. The duplicate key value is (" + Values(a_row, a_table.Key) + ").\r\nThe statement has been terminated.");
            foreach (KeyValuePair<string, int[]> index in a_table.UniqueIndexes)
            {
                if (a_table.Rows.Any(r => r != a_self && Same(r, index.Value, a_row, index.Value)))
                    throw new MemSqlException("Cannot insert duplicate key row in object '" + a_table.FullName + "' with unique index '" + index.Key +
                                               "'. The duplicate key value is (" + Values(a_row, index.Value) + ").\r\nThe statement has been terminated.");
            }
            foreach (MemSqlForeignKey foreignKey in m_foreignKeys.Where(f => f.Dependent == a_table))
            {
                if (foreignKey.DependentColumns.Any(c => a_row[c] == null) || (a_self != null && Same(a_self, foreignKey.DependentColumns, a_row, foreignKey.DependentColumns)))
                    continue;
                if (!foreignKey.Principal.Rows.Any(p => Same(p, foreignKey.PrincipalColumns, a_row, foreignKey.DependentColumns)))
                    throw new MemSqlException("The " + a_verb + " statement conflicted with the FOREIGN KEY constraint \"" + foreignKey.Name + "\". The conflict occurred in database \"" +
                                              m_name + "\", table \"" + foreignKey.Principal.FullName + "\", column '" + foreignKey.Principal.Columns[foreignKey.PrincipalColumns[0]] +
                                              "'.\r\nThe statement has been terminated.");
            }
        }

        private static IEnumerable<object[]> Referencing(MemSqlForeignKey a_foreignKey, object[] a_principalRow)
        {
            return a_foreignKey.Dependent.Rows.Where(d => a_foreignKey.DependentColumns.All(c => d[c] != null) &&
                                                          Same(d, a_foreignKey.DependentColumns, a_principalRow, a_foreignKey.PrincipalColumns));
        }

        // Key comparison: case-insensitive like the default collation; two NULLs count as equal, as in a unique index.
        private static bool Same(object[] a_left, int[] a_leftColumns, object[] a_right, int[] a_rightColumns)
        {
            for (int i = 0; i < a_leftColumns.Length; i++)
            {
                if (MemSqlValues.Compare(a_left[a_leftColumns[i]], a_right[a_rightColumns[i]]) != 0)
                    return false;
            }
            return true;
        }

        private static string Values(object[] a_row, int[] a_columns)
        {
            return string.Join(", ", a_columns.Select(c => a_row[c] == null ? "<NULL>" : Convert.ToString(a_row[c], CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>Value rules of the stand-in: how values are stored, and SQL Server-like comparison.</summary>
    internal static class MemSqlValues
    {
        /// <summary>
        /// A value as the store keeps it. Values arrive in their columns' CLR types already; SQL Server keeps no
        /// DateTimeKind (values come back Unspecified), and a byte array is copied so no caller shares it.
        /// </summary>
        public static object Normalize(object a_value)
        {
            if (a_value is DateTime)
                return DateTime.SpecifyKind((DateTime)a_value, DateTimeKind.Unspecified);
            var bytes = a_value as byte[];
            return bytes != null ? bytes.Clone() : a_value;
        }

        /// <summary>Orders values; NULL first, strings case-insensitive with trailing blanks ignored.</summary>
        public static int Compare(object a_left, object a_right)
        {
            if (a_left == null || a_right == null)
                return a_left == null ? (a_right == null ? 0 : -1) : 1;
            if (a_left is string && a_right is string)
                return string.Compare(((string)a_left).TrimEnd(' '), ((string)a_right).TrimEnd(' '), StringComparison.OrdinalIgnoreCase);
            // Values of different CLR types, such as an int and a long, make CompareTo throw,
            // where SQL Server converts one side implicitly.
            return ((IComparable)a_left).CompareTo(a_right);
        }

        /// <summary>SQL's '=': unknown (null) when either side is NULL.</summary>
        public static bool? SqlEquals(object a_left, object a_right)
        {
            if (a_left == null || a_right == null)
                return null;
            return Compare(a_left, a_right) == 0;
        }

        /// <summary>A text that is equal for values that GROUP BY treats as equal.</summary>
        public static string Key(object a_value)
        {
            if (a_value == null)
                return "\u0000";
            if (a_value is string)
                return "s" + ((string)a_value).TrimEnd(' ').ToUpperInvariant();
            return a_value.GetType().Name + Convert.ToString(a_value, CultureInfo.InvariantCulture);
        }
    }
}
