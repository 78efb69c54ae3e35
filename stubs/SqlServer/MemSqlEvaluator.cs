// Stands in for SQL Server: evaluates the command trees EF6 hands to its provider (queries, inserts, updates,
// deletes) over the in-memory tables, with SQL's rules for NULL (unknown in comparisons, first in sorts).
// Every collection is computed in full before the next step, so variable bindings never go stale.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;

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
            return Values[Array.IndexOf(Names, a_name)];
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
                return Reader(query.Query.ResultType, List(query.Query));

            var insert = a_tree as DbInsertCommandTree;
            if (insert != null)
            {
                MemSqlTable table = m_store.Table(((DbScanExpression)insert.Target.Expression).Target);
                var row = new object[table.Columns.Length];
                Assign(table, insert.SetClauses, row);
                m_store.Insert(table, row, m_undo);
                return Affected(insert.Returning, 1);
            }

            var update = a_tree as DbUpdateCommandTree;
            if (update != null)
            {
                MemSqlTable table = m_store.Table(((DbScanExpression)update.Target.Expression).Target);
                List<object[]> rows = Matching(table, update.Target.VariableName, update.Predicate);
                foreach (object[] old in rows)
                {
                    Bind(update.Target.VariableName, new MemSqlRecord(table.Columns, old));
                    var row = (object[])old.Clone();
                    Assign(table, update.SetClauses, row);
                    m_store.Update(table, old, row, m_undo);
                }
                return Affected(update.Returning, rows.Count);
            }

            var delete = a_tree as DbDeleteCommandTree;
            if (delete != null)
            {
                MemSqlTable table = m_store.Table(((DbScanExpression)delete.Target.Expression).Target);
                List<object[]> rows = Matching(table, delete.Target.VariableName, delete.Predicate);
                foreach (object[] row in rows)
                    m_store.Delete(table, row, m_undo);
                return Affected(null, rows.Count);
            }
            // Other command tree kinds, including the function command trees that SQL Server runs
            // as stored procedure calls, throw in this stub.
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

        /// <summary>
        /// The affected count, which EF compares with what it expected to detect concurrent changes. The model's
        /// keys are all set by the module, so no statement has store-generated values to return.
        /// </summary>
        private static MemSqlDataReader Affected(DbExpression a_returning, int a_count)
        {
            // In this stub a Returning clause always throws, while SQL Server returns the
            // store-generated column values that the clause asks for.
            if (a_returning != null)
                throw new NotSupportedException("The in-memory SQL Server stand-in returns no store-generated values.");
            return new MemSqlDataReader(new List<object[]>(), a_count);
        }

        /// <summary>Columns follow the row type's member order; the values already have their columns' CLR types.</summary>
        private static MemSqlDataReader Reader(TypeUsage a_collectionType, List<object> a_items)
        {
            string[] names = RowNames(a_collectionType);
            return new MemSqlDataReader(a_items.Select(r => names.Select(((MemSqlRecord)r).Get).ToArray()).ToList(), -1);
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
                    return m_parameters[((DbParameterReferenceExpression)a_expression).ParameterName];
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
                case DbExpressionKind.Limit:
                    {
                        var limit = (DbLimitExpression)a_expression;
                        return List(limit.Argument).Take(Convert.ToInt32(Eval(limit.Limit))).ToList();
                    }
                case DbExpressionKind.UnionAll:
                    {
                        // The right branch's rows take the union's member names, so later lookups by name work.
                        var union = (DbBinaryExpression)a_expression;
                        string[] names = RowNames(a_expression.ResultType);
                        return List(union.Left).Concat(List(union.Right)).Select(x => (object)new MemSqlRecord(names, ((MemSqlRecord)x).Values)).ToList();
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
                case DbExpressionKind.Equals:
                    {
                        var binary = (DbBinaryExpression)a_expression;
                        return MemSqlValues.SqlEquals(Eval(binary.Left), Eval(binary.Right));
                    }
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
                case DbExpressionKind.NewInstance:
                    {
                        object[] values = ((DbNewInstanceExpression)a_expression).Arguments.Select(Eval).ToArray();
                        return new MemSqlRecord(((StructuralType)a_expression.ResultType.EdmType).Members.OfType<EdmProperty>().Select(m => m.Name).ToArray(), values);
                    }
                case DbExpressionKind.InnerJoin:
                case DbExpressionKind.LeftOuterJoin:
                    return Join((DbJoinExpression)a_expression);
                case DbExpressionKind.OuterApply:
                    {
                        var apply = (DbApplyExpression)a_expression;
                        var names = new[] { apply.Input.VariableName, apply.Apply.VariableName };
                        var result = new List<object>();
                        foreach (object item in List(apply.Input.Expression))
                        {
                            Bind(apply.Input.VariableName, item);
                            List<object> applied = List(apply.Apply.Expression);
                            if (applied.Count == 0)
                                result.Add(new MemSqlRecord(names, new[] { item, null }));
                            foreach (object other in applied)
                                result.Add(new MemSqlRecord(names, new[] { item, other }));
                        }
                        return result;
                    }
                case DbExpressionKind.GroupBy:
                    return GroupBy((DbGroupByExpression)a_expression);
                // Every expression kind missing from this switch throws in this stub, among them
                // comparisons other than Equals (LessThan, GreaterThan), Like, arithmetic, casts,
                // CrossJoin, FullOuterJoin and CrossApply; SQL Server evaluates all of these.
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
            return (List<object>)Eval(a_expression);
        }

        private static bool IsTrue(object a_value)
        {
            return a_value is bool && (bool)a_value;
        }

        /// <summary>The member names of a collection's row type.</summary>
        private static string[] RowNames(TypeUsage a_collectionType)
        {
            var structural = (StructuralType)((CollectionType)a_collectionType.EdmType).TypeUsage.EdmType;
            return structural.Members.OfType<EdmProperty>().Select(m => m.Name).ToArray();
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
                // In this stub, rows with equal sort keys keep their input order; SQL Server does
                // not guarantee any order among rows whose sort keys are equal.
                return a.CompareTo(b);
            });
            return order.Select(i => items[i]).ToList();
        }

        private List<object> Join(DbJoinExpression a_join)
        {
            var names = new[] { a_join.Left.VariableName, a_join.Right.VariableName };
            List<object> left = List(a_join.Left.Expression);
            List<object> right = List(a_join.Right.Expression);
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
                        any = true;
                    }
                }
                if (!any && a_join.ExpressionKind != DbExpressionKind.InnerJoin)
                    result.Add(new MemSqlRecord(names, new[] { leftItem, null }));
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

        /// <summary>COUNT of the non-NULL values, as SQL counts: the one aggregate that EF's Count() produces.</summary>
        private object Aggregate(DbAggregate a_aggregate, DbGroupExpressionBinding a_input, List<object> a_items)
        {
            var function = a_aggregate as DbFunctionAggregate;
            // Only COUNT without DISTINCT is computed in this stub; SUM, MIN, MAX, AVG,
            // COUNT(DISTINCT ...) and aggregates over group elements throw here, while SQL Server
            // computes them.
            if (function == null || function.Distinct || !function.Function.Name.Equals("Count", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("The in-memory SQL Server stand-in has no aggregate " +
                                                (function == null ? "of group elements" : function.Function.FullName + (function.Distinct ? " DISTINCT" : "")) + ".");
            int count = 0;
            foreach (object item in a_items)
            {
                Bind(a_input.VariableName, item);
                Bind(a_input.GroupVariableName, item);
                if (Eval(a_aggregate.Arguments[0]) != null)
                    count++;
            }
            return count;
        }
    }
}
