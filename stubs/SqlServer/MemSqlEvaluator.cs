// Stands in for SQL Server: evaluates the command trees EF6 hands to its provider (queries, inserts, updates,
// deletes) over the in-memory tables, with SQL's rules for NULL (unknown in comparisons, first in sorts).
// Every collection is computed in full before the next step, so variable bindings never go stale.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CALBEREL.Atlas.SqlServer
{
    /// <summary>A row while a tree is evaluated: member names from the tree's row type, values by position.</summary>
    internal sealed class MemSqlRecord
    {
        public readonly string[] Names;
        public readonly object[] Values;

        public MemSqlRecord(string[] a_names, object[] a_values)
        {
            Names = a_names;
            Values = a_values;
        }

        public object Get(string a_name)
        {
            int index = Array.IndexOf(Names, a_name);
            if (index < 0)
                index = Array.FindIndex(Names, n => string.Equals(n, a_name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                throw new InvalidOperationException("The row has no member '" + a_name + "'.");
            return Values[index];
        }
    }

    internal sealed class MemSqlEvaluator
    {
        private readonly MemSqlStore m_store;
        private readonly Dictionary<string, object> m_parameters;
        private readonly List<Action> m_undo;
        private readonly Dictionary<string, object> m_variables = new Dictionary<string, object>(StringComparer.Ordinal);

        public MemSqlEvaluator(MemSqlStore a_store, Dictionary<string, object> a_parameters, List<Action> a_undo)
        {
            m_store = a_store;
            m_parameters = a_parameters;
            m_undo = a_undo;
        }

        public MemSqlDataReader Run(DbCommandTree a_tree)
        {
            var query = a_tree as DbQueryCommandTree;
            if (query != null)
                return Reader(((CollectionType)query.Query.ResultType.EdmType).TypeUsage, List(query.Query), -1);

            var insert = a_tree as DbInsertCommandTree;
            if (insert != null)
            {
                MemSqlTable table = m_store.Table(((DbScanExpression)insert.Target.Expression).Target);
                var row = new object[table.Columns.Length];
                Assign(table, insert.SetClauses, row);
                m_store.Insert(table, row, m_undo);
                return Returning(insert.Returning, insert.Target.VariableName, table, new List<object[]> { row });
            }

            var update = a_tree as DbUpdateCommandTree;
            if (update != null)
            {
                MemSqlTable table = m_store.Table(((DbScanExpression)update.Target.Expression).Target);
                var changed = new List<object[]>();
                foreach (object[] old in Matching(table, update.Target.VariableName, update.Predicate))
                {
                    Bind(update.Target.VariableName, new MemSqlRecord(table.Columns, old));
                    var row = (object[])old.Clone();
                    Assign(table, update.SetClauses, row);
                    m_store.Update(table, old, row, m_undo);
                    changed.Add(row);
                }
                // EF compares this count with what it expected, to detect concurrent changes.
                return Returning(update.Returning, update.Target.VariableName, table, changed);
            }

            var delete = a_tree as DbDeleteCommandTree;
            if (delete != null)
            {
                MemSqlTable table = m_store.Table(((DbScanExpression)delete.Target.Expression).Target);
                List<object[]> rows = Matching(table, delete.Target.VariableName, delete.Predicate);
                foreach (object[] row in rows)
                    m_store.Delete(table, row, m_undo);
                return new MemSqlDataReader(new string[0], new Type[0], new List<object[]>(), rows.Count);
            }
            throw new NotSupportedException("The in-memory SQL Server stand-in does not run " + a_tree.CommandTreeKind + " command trees.");
        }

        private void Assign(MemSqlTable a_table, IList<DbModificationClause> a_clauses, object[] a_row)
        {
            foreach (DbSetClause clause in a_clauses)
                a_row[a_table.Column(((DbPropertyExpression)clause.Property).Property.Name)] = Eval(clause.Value);
        }

        private List<object[]> Matching(MemSqlTable a_table, string a_variable, DbExpression a_predicate)
        {
            var rows = new List<object[]>();
            foreach (object[] row in a_table.Rows)
            {
                Bind(a_variable, new MemSqlRecord(a_table.Columns, row));
                if (IsTrue(Eval(a_predicate)))
                    rows.Add(row);
            }
            return rows;
        }

        private MemSqlDataReader Returning(DbExpression a_returning, string a_variable, MemSqlTable a_table, List<object[]> a_rows)
        {
            if (a_returning == null)
                return new MemSqlDataReader(new string[0], new Type[0], new List<object[]>(), a_rows.Count);
            var values = new List<object>();
            foreach (object[] row in a_rows)
            {
                Bind(a_variable, new MemSqlRecord(a_table.Columns, row));
                values.Add(Eval(a_returning));
            }
            return Reader(a_returning.ResultType, values, a_rows.Count);
        }

        /// <summary>Columns follow the row type's member order; each value gets the column's exact CLR type.</summary>
        private static MemSqlDataReader Reader(TypeUsage a_elementType, List<object> a_items, int a_recordsAffected)
        {
            var structural = a_elementType.EdmType as StructuralType;
            EdmProperty[] members = structural != null ? structural.Members.OfType<EdmProperty>().ToArray() : null;
            string[] names = members != null ? members.Select(m => m.Name).ToArray() : new[] { "C1" };
            Type[] types = members != null ? members.Select(m => ClrType(m.TypeUsage)).ToArray() : new[] { ClrType(a_elementType) };
            var rows = new List<object[]>();
            foreach (object item in a_items)
            {
                var record = item as MemSqlRecord;
                rows.Add(members == null
                    ? new[] { MemSqlValues.ToType(item, types[0]) }
                    : names.Select((n, i) => MemSqlValues.ToType(record == null ? null : record.Get(n), types[i])).ToArray());
            }
            return new MemSqlDataReader(names, types, rows, a_recordsAffected);
        }

        // expressions //////////////////////////////////////////////////////////////////////////////

        private object Eval(DbExpression a_expression)
        {
            switch (a_expression.ExpressionKind)
            {
                case DbExpressionKind.Constant:
                    return ((DbConstantExpression)a_expression).Value;
                case DbExpressionKind.Null:
                    return null;
                case DbExpressionKind.ParameterReference:
                    {
                        string name = ((DbParameterReferenceExpression)a_expression).ParameterName;
                        object value;
                        if (!m_parameters.TryGetValue(name, out value))
                            throw new MemSqlException(137, "Must declare the scalar variable \"@" + name + "\".");
                        return MemSqlValues.ToType(value, ClrType(a_expression.ResultType));
                    }
                case DbExpressionKind.VariableReference:
                    return m_variables[((DbVariableReferenceExpression)a_expression).VariableName];
                case DbExpressionKind.Property:
                    {
                        var property = (DbPropertyExpression)a_expression;
                        var instance = (MemSqlRecord)Eval(property.Instance);
                        return instance == null ? null : instance.Get(property.Property.Name);
                    }
                case DbExpressionKind.Scan:
                    {
                        MemSqlTable table = m_store.Table(((DbScanExpression)a_expression).Target);
                        return table.Rows.Select(r => (object)new MemSqlRecord(table.Columns, r)).ToList();
                    }
                case DbExpressionKind.Filter:
                    {
                        var filter = (DbFilterExpression)a_expression;
                        var result = new List<object>();
                        foreach (object item in List(filter.Input.Expression))
                        {
                            Bind(filter.Input.VariableName, item);
                            if (IsTrue(Eval(filter.Predicate)))
                                result.Add(item);
                        }
                        return result;
                    }
                case DbExpressionKind.Project:
                    {
                        var project = (DbProjectExpression)a_expression;
                        var result = new List<object>();
                        foreach (object item in List(project.Input.Expression))
                        {
                            Bind(project.Input.VariableName, item);
                            result.Add(Eval(project.Projection));
                        }
                        return result;
                    }
                case DbExpressionKind.Sort:
                    {
                        var sort = (DbSortExpression)a_expression;
                        return Sort(sort.Input, sort.SortOrder);
                    }
                case DbExpressionKind.Skip:
                    {
                        var skip = (DbSkipExpression)a_expression;
                        return Sort(skip.Input, skip.SortOrder).Skip(Convert.ToInt32(Eval(skip.Count))).ToList();
                    }
                case DbExpressionKind.Limit:
                    {
                        var limit = (DbLimitExpression)a_expression;
                        return List(limit.Argument).Take(Convert.ToInt32(Eval(limit.Limit))).ToList();
                    }
                case DbExpressionKind.Distinct:
                    {
                        var seen = new HashSet<string>();
                        return List(((DbUnaryExpression)a_expression).Argument).Where(x => seen.Add(MemSqlValues.Key(x))).ToList();
                    }
                case DbExpressionKind.UnionAll:
                    {
                        // The right branch's rows take the union's member names, so later lookups by name work.
                        var union = (DbBinaryExpression)a_expression;
                        string[] names = RowNames(a_expression.ResultType);
                        return List(union.Left).Concat(List(union.Right))
                            .Select(x => x is MemSqlRecord && names != null ? new MemSqlRecord(names, ((MemSqlRecord)x).Values) : x).ToList();
                    }
                case DbExpressionKind.Element:
                    {
                        object first = List(((DbUnaryExpression)a_expression).Argument).FirstOrDefault();
                        var record = first as MemSqlRecord;
                        return record != null && !(a_expression.ResultType.EdmType is StructuralType) && record.Values.Length == 1 ? record.Values[0] : first;
                    }
                case DbExpressionKind.IsEmpty:
                    return List(((DbUnaryExpression)a_expression).Argument).Count == 0;
                case DbExpressionKind.IsNull:
                    return Eval(((DbUnaryExpression)a_expression).Argument) == null;
                case DbExpressionKind.Not:
                    {
                        var value = (bool?)Eval(((DbUnaryExpression)a_expression).Argument);
                        return value.HasValue ? (object)!value.Value : null;
                    }
                case DbExpressionKind.And:
                case DbExpressionKind.Or:
                    {
                        var binary = (DbBinaryExpression)a_expression;
                        var left = (bool?)Eval(binary.Left);
                        var right = (bool?)Eval(binary.Right);
                        bool decisive = a_expression.ExpressionKind == DbExpressionKind.Or;  // true decides OR, false decides AND
                        if (left == decisive || right == decisive)
                            return decisive;
                        return left == null || right == null ? null : (object)!decisive;
                    }
                case DbExpressionKind.Equals: return Comparison(a_expression, c => c == 0);
                case DbExpressionKind.NotEquals: return Comparison(a_expression, c => c != 0);
                case DbExpressionKind.LessThan: return Comparison(a_expression, c => c < 0);
                case DbExpressionKind.LessThanOrEquals: return Comparison(a_expression, c => c <= 0);
                case DbExpressionKind.GreaterThan: return Comparison(a_expression, c => c > 0);
                case DbExpressionKind.GreaterThanOrEquals: return Comparison(a_expression, c => c >= 0);
                case DbExpressionKind.Like:
                    return Like((DbLikeExpression)a_expression);
                case DbExpressionKind.Case:
                    {
                        var @case = (DbCaseExpression)a_expression;
                        for (int i = 0; i < @case.When.Count; i++)
                        {
                            if (IsTrue(Eval(@case.When[i])))
                                return Eval(@case.Then[i]);
                        }
                        return Eval(@case.Else);
                    }
                case DbExpressionKind.Cast:
                    return MemSqlValues.ToType(Eval(((DbUnaryExpression)a_expression).Argument), ClrType(a_expression.ResultType));
                case DbExpressionKind.NewInstance:
                    {
                        object[] values = ((DbNewInstanceExpression)a_expression).Arguments.Select(Eval).ToArray();
                        if (a_expression.ResultType.EdmType is CollectionType)
                            return values.ToList();
                        return new MemSqlRecord(((StructuralType)a_expression.ResultType.EdmType).Members.OfType<EdmProperty>().Select(m => m.Name).ToArray(), values);
                    }
                case DbExpressionKind.InnerJoin:
                case DbExpressionKind.LeftOuterJoin:
                case DbExpressionKind.FullOuterJoin:
                    return Join((DbJoinExpression)a_expression);
                case DbExpressionKind.CrossJoin:
                    {
                        var join = (DbCrossJoinExpression)a_expression;
                        IEnumerable<object[]> combinations = new[] { new object[0] };
                        foreach (DbExpressionBinding input in join.Inputs)
                        {
                            List<object> items = List(input.Expression);
                            combinations = combinations.SelectMany(c => items.Select(x => c.Concat(new[] { x }).ToArray())).ToList();
                        }
                        string[] names = join.Inputs.Select(i => i.VariableName).ToArray();
                        return combinations.Select(c => (object)new MemSqlRecord(names, c)).ToList();
                    }
                case DbExpressionKind.CrossApply:
                case DbExpressionKind.OuterApply:
                    {
                        var apply = (DbApplyExpression)a_expression;
                        var names = new[] { apply.Input.VariableName, apply.Apply.VariableName };
                        var result = new List<object>();
                        foreach (object item in List(apply.Input.Expression))
                        {
                            Bind(apply.Input.VariableName, item);
                            List<object> applied = List(apply.Apply.Expression);
                            if (applied.Count == 0 && a_expression.ExpressionKind == DbExpressionKind.OuterApply)
                                result.Add(new MemSqlRecord(names, new[] { item, null }));
                            foreach (object other in applied)
                                result.Add(new MemSqlRecord(names, new[] { item, other }));
                        }
                        return result;
                    }
                case DbExpressionKind.GroupBy:
                    return GroupBy((DbGroupByExpression)a_expression);
                case DbExpressionKind.Function:
                    return Function((DbFunctionExpression)a_expression);
                case DbExpressionKind.Plus:
                case DbExpressionKind.Minus:
                case DbExpressionKind.Multiply:
                case DbExpressionKind.Divide:
                case DbExpressionKind.Modulo:
                case DbExpressionKind.UnaryMinus:
                    return Arithmetic((DbArithmeticExpression)a_expression);
                default:
                    throw new NotSupportedException("The in-memory SQL Server stand-in does not evaluate " + a_expression.ExpressionKind + " expressions.");
            }
        }

        private void Bind(string a_variable, object a_value)
        {
            m_variables[a_variable] = a_value;
        }

        private List<object> List(DbExpression a_expression)
        {
            var list = Eval(a_expression) as List<object>;
            if (list == null)
                throw new NotSupportedException("Expected a collection from " + a_expression.ExpressionKind + ".");
            return list;
        }

        private static bool IsTrue(object a_value)
        {
            return a_value is bool && (bool)a_value;
        }

        private static Type ClrType(TypeUsage a_type)
        {
            var primitive = a_type.EdmType as PrimitiveType;
            return primitive != null ? primitive.ClrEquivalentType : typeof(object);
        }

        private static string[] RowNames(TypeUsage a_collectionType)
        {
            var collection = a_collectionType.EdmType as CollectionType;
            var structural = collection != null ? collection.TypeUsage.EdmType as StructuralType : null;
            return structural != null ? structural.Members.OfType<EdmProperty>().Select(m => m.Name).ToArray() : null;
        }

        private object Comparison(DbExpression a_expression, Func<int, bool> a_test)
        {
            var binary = (DbBinaryExpression)a_expression;
            object left = Eval(binary.Left);
            object right = Eval(binary.Right);
            if (left == null || right == null)
                return null;
            return a_test(MemSqlValues.Compare(left, right));
        }

        private object Like(DbLikeExpression a_like)
        {
            var input = (string)Eval(a_like.Argument);
            var pattern = (string)Eval(a_like.Pattern);
            var escape = (string)Eval(a_like.Escape);
            if (input == null || pattern == null)
                return null;
            var regex = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (!string.IsNullOrEmpty(escape) && c == escape[0] && i + 1 < pattern.Length)
                    regex.Append(Regex.Escape(pattern[++i].ToString()));
                else
                    regex.Append(c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()));
            }
            return Regex.IsMatch(input.TrimEnd(' '), regex.Append("$").ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>A stable sort: rows with equal keys keep their order.</summary>
        private List<object> Sort(DbExpressionBinding a_input, IList<DbSortClause> a_order)
        {
            List<object> items = List(a_input.Expression);
            var keys = new List<object[]>();
            foreach (object item in items)
            {
                Bind(a_input.VariableName, item);
                keys.Add(a_order.Select(c => Eval(c.Expression)).ToArray());
            }
            List<int> order = Enumerable.Range(0, items.Count).ToList();
            order.Sort((a, b) =>
            {
                for (int i = 0; i < a_order.Count; i++)
                {
                    int compared = MemSqlValues.Compare(keys[a][i], keys[b][i]);
                    if (compared != 0)
                        return a_order[i].Ascending ? compared : -compared;
                }
                return a.CompareTo(b);
            });
            return order.Select(i => items[i]).ToList();
        }

        private List<object> Join(DbJoinExpression a_join)
        {
            var names = new[] { a_join.Left.VariableName, a_join.Right.VariableName };
            List<object> left = List(a_join.Left.Expression);
            List<object> right = List(a_join.Right.Expression);
            var matched = new bool[right.Count];
            var result = new List<object>();
            foreach (object leftItem in left)
            {
                bool any = false;
                Bind(a_join.Left.VariableName, leftItem);
                for (int i = 0; i < right.Count; i++)
                {
                    Bind(a_join.Right.VariableName, right[i]);
                    if (IsTrue(Eval(a_join.JoinCondition)))
                    {
                        result.Add(new MemSqlRecord(names, new[] { leftItem, right[i] }));
                        any = matched[i] = true;
                    }
                }
                if (!any && a_join.ExpressionKind != DbExpressionKind.InnerJoin)
                    result.Add(new MemSqlRecord(names, new[] { leftItem, null }));
            }
            if (a_join.ExpressionKind == DbExpressionKind.FullOuterJoin)
            {
                for (int i = 0; i < right.Count; i++)
                {
                    if (!matched[i])
                        result.Add(new MemSqlRecord(names, new[] { null, right[i] }));
                }
            }
            return result;
        }

        private List<object> GroupBy(DbGroupByExpression a_groupBy)
        {
            var groups = new List<KeyValuePair<object[], List<object>>>();
            var index = new Dictionary<string, int>();
            foreach (object item in List(a_groupBy.Input.Expression))
            {
                Bind(a_groupBy.Input.VariableName, item);
                object[] keys = a_groupBy.Keys.Select(Eval).ToArray();
                string key = string.Join("\u0002", keys.Select(MemSqlValues.Key));
                int at;
                if (!index.TryGetValue(key, out at))
                {
                    index[key] = at = groups.Count;
                    groups.Add(new KeyValuePair<object[], List<object>>(keys, new List<object>()));
                }
                groups[at].Value.Add(item);
            }
            // Without keys there is always one group, so COUNT over no rows gives 0.
            if (a_groupBy.Keys.Count == 0 && groups.Count == 0)
                groups.Add(new KeyValuePair<object[], List<object>>(new object[0], new List<object>()));

            string[] names = RowNames(a_groupBy.ResultType);
            var result = new List<object>();
            foreach (KeyValuePair<object[], List<object>> group in groups)
            {
                List<object> values = group.Key.ToList();
                foreach (DbAggregate aggregate in a_groupBy.Aggregates)
                    values.Add(Aggregate(aggregate, a_groupBy.Input, group.Value));
                result.Add(new MemSqlRecord(names, values.ToArray()));
            }
            return result;
        }

        private object Aggregate(DbAggregate a_aggregate, DbGroupExpressionBinding a_input, List<object> a_items)
        {
            var arguments = new List<object>();
            foreach (object item in a_items)
            {
                Bind(a_input.VariableName, item);
                Bind(a_input.GroupVariableName, item);
                arguments.Add(Eval(a_aggregate.Arguments[0]));
            }
            var function = a_aggregate as DbFunctionAggregate;
            if (function == null)
                return arguments;       // a group aggregate: the group's elements
            if (function.Distinct)
            {
                var seen = new HashSet<string>();
                arguments = arguments.Where(a => seen.Add(MemSqlValues.Key(a))).ToList();
            }
            List<object> present = arguments.Where(a => a != null).ToList();
            object value;
            switch (function.Function.Name.ToUpperInvariant())
            {
                case "COUNT":
                case "BIGCOUNT":
                case "COUNT_BIG":
                    value = present.Count;
                    break;
                case "MAX":
                    value = present.Count == 0 ? null : present.Aggregate((a, b) => MemSqlValues.Compare(a, b) >= 0 ? a : b);
                    break;
                case "MIN":
                    value = present.Count == 0 ? null : present.Aggregate((a, b) => MemSqlValues.Compare(a, b) <= 0 ? a : b);
                    break;
                case "SUM":
                    value = present.Count == 0 ? null : (object)present.Sum(a => Convert.ToDecimal(a));
                    break;
                case "AVG":
                    value = present.Count == 0 ? null : (object)present.Average(a => Convert.ToDecimal(a));
                    break;
                default:
                    throw new NotSupportedException("The in-memory SQL Server stand-in has no aggregate " + function.Function.FullName + ".");
            }
            return MemSqlValues.ToType(value, ClrType(a_aggregate.ResultType));
        }

        private object Function(DbFunctionExpression a_function)
        {
            List<object> arguments = a_function.Arguments.Select(Eval).ToList();
            if (arguments.Any(a => a == null))
                return null;
            object value;
            var text = arguments.Count > 0 ? arguments[0] as string : null;
            var other = arguments.Count > 1 ? arguments[1] as string : null;
            const StringComparison collation = StringComparison.OrdinalIgnoreCase;
            // EF's canonical string functions; positions are 1-based, as in SQL.
            switch (a_function.Function.Name.ToUpperInvariant())
            {
                case "TOLOWER": case "LOWER": value = text.ToLowerInvariant(); break;
                case "TOUPPER": case "UPPER": value = text.ToUpperInvariant(); break;
                case "TRIM": value = text.Trim(); break;
                case "LTRIM": value = text.TrimStart(); break;
                case "RTRIM": value = text.TrimEnd(); break;
                case "LENGTH": case "LEN": value = text.TrimEnd(' ').Length; break;
                case "CONCAT": value = string.Concat(arguments); break;
                case "CONTAINS": value = text.IndexOf(other, collation) >= 0; break;
                case "STARTSWITH": value = text.StartsWith(other, collation); break;
                case "ENDSWITH": value = text.EndsWith(other, collation); break;
                case "INDEXOF": value = ((string)arguments[1]).IndexOf((string)arguments[0], collation) + 1; break;
                case "REPLACE": value = text.Replace(other, (string)arguments[2], collation); break;
                case "SUBSTRING":
                    {
                        int start = Math.Max(0, Convert.ToInt32(arguments[1]) - 1);
                        value = start >= text.Length ? "" : text.Substring(start, Math.Min(Convert.ToInt32(arguments[2]), text.Length - start));
                        break;
                    }
                case "LEFT": value = text.Substring(0, Math.Min(Convert.ToInt32(arguments[1]), text.Length)); break;
                case "RIGHT": value = text.Substring(Math.Max(0, text.Length - Convert.ToInt32(arguments[1]))); break;
                default:
                    throw new NotSupportedException("The in-memory SQL Server stand-in has no function " + a_function.Function.FullName + ".");
            }
            return MemSqlValues.ToType(value, ClrType(a_function.ResultType));
        }

        private object Arithmetic(DbArithmeticExpression a_arithmetic)
        {
            List<object> arguments = a_arithmetic.Arguments.Select(Eval).ToList();
            if (arguments.Any(a => a == null))
                return null;
            Type type = ClrType(a_arithmetic.ResultType);
            decimal left = Convert.ToDecimal(arguments[0]);
            decimal right = arguments.Count > 1 ? Convert.ToDecimal(arguments[1]) : 0;
            bool integral = type != typeof(decimal) && type != typeof(double) && type != typeof(float);
            decimal result;
            switch (a_arithmetic.ExpressionKind)
            {
                case DbExpressionKind.Plus: result = left + right; break;
                case DbExpressionKind.Minus: result = left - right; break;
                case DbExpressionKind.Multiply: result = left * right; break;
                case DbExpressionKind.Divide: result = integral ? decimal.Truncate(left / right) : left / right; break;
                case DbExpressionKind.Modulo: result = left % right; break;
                default: result = -left; break;
            }
            return MemSqlValues.ToType(result, type);
        }
    }
}
