using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace CALBEREL.Atlas.EfDataModel
{
    /// <summary>
    /// Read helpers on <see cref="DbSet{TEntity}"/> used by the module's data access. Predicates and
    /// include paths stay expressions on the <see cref="IQueryable{T}"/>, so EF translates them to
    /// SQL instead of filtering in memory.
    /// </summary>
    public static class EfDbSetExtensions
    {
        #region Public methods

        /// <summary>
        /// Returns the first entity matching <paramref name="a_where"/>, tracked by the context so that
        /// changes to it are saved by SaveChanges, or null when none matches.
        /// </summary>
        /// <param name="a_dbSet">The set to read.</param>
        /// <param name="a_where">Filter, translated to SQL.</param>
        /// <param name="a_includes">Navigation paths to load with the entity (EF6 Include syntax).</param>
        public static TEntity EmReadFirst<TEntity>(this DbSet<TEntity> a_dbSet,
                                                   Expression<Func<TEntity, bool>> a_where,
                                                   params Expression<Func<TEntity, object>>[] a_includes)
            where TEntity : class
        {
            if (a_where == null)
                throw new ArgumentNullException(nameof(a_where));

            return ApplyIncludes(Source(a_dbSet), a_includes).FirstOrDefault(a_where);
        }

        /// <summary>
        /// Returns the first entity matching <paramref name="a_where"/> without tracking it, or null.
        /// Callers attach the result when they load more of it.
        /// </summary>
        /// <param name="a_dbSet">The set to read.</param>
        /// <param name="a_where">Filter, translated to SQL.</param>
        /// <param name="a_includes">Navigation paths to load with the entity (EF6 Include syntax).</param>
        public static TEntity EmReadFirstNoTracking<TEntity>(this DbSet<TEntity> a_dbSet,
                                                             Expression<Func<TEntity, bool>> a_where,
                                                             params Expression<Func<TEntity, object>>[] a_includes)
            where TEntity : class
        {
            if (a_where == null)
                throw new ArgumentNullException(nameof(a_where));

            return ApplyIncludes(Source(a_dbSet).AsNoTracking(), a_includes).FirstOrDefault(a_where);
        }

        /// <summary>
        /// Returns all entities matching <paramref name="a_where"/> without tracking them.
        /// </summary>
        /// <param name="a_dbSet">The set to read.</param>
        /// <param name="a_where">Filter, translated to SQL.</param>
        /// <param name="a_includes">Navigation paths to load with the entities (EF6 Include syntax).</param>
        /// <returns>A new list; empty when nothing matches.</returns>
        public static List<TEntity> EmQueryNoTracking<TEntity>(this DbSet<TEntity> a_dbSet,
                                                               Expression<Func<TEntity, bool>> a_where,
                                                               params Expression<Func<TEntity, object>>[] a_includes)
            where TEntity : class
        {
            if (a_where == null)
                throw new ArgumentNullException(nameof(a_where));

            return ApplyIncludes(Source(a_dbSet).AsNoTracking(), a_includes).Where(a_where).ToList();
        }

        /// <summary>
        /// Returns the whole table without tracking, with the given navigation paths loaded, e.g.
        /// <c>d =&gt; d.Queues.Select(q =&gt; q.OperationTimes)</c>.
        /// </summary>
        /// <param name="a_dbSet">The set to read.</param>
        /// <param name="a_includes">Navigation paths to load with the entities (EF6 Include syntax).</param>
        /// <returns>A new list, which callers may shorten (RemoveAll).</returns>
        public static List<TEntity> EmQueryAllNoTracking<TEntity>(this DbSet<TEntity> a_dbSet,
                                                                  params Expression<Func<TEntity, object>>[] a_includes)
            where TEntity : class
        {
            return ApplyIncludes(Source(a_dbSet).AsNoTracking(), a_includes).ToList();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The set as a query, checked for null.
        /// </summary>
        private static IQueryable<TEntity> Source<TEntity>(DbSet<TEntity> a_dbSet)
            where TEntity : class
        {
            if (a_dbSet == null)
                throw new ArgumentNullException(nameof(a_dbSet));
            return a_dbSet;
        }

        /// <summary>
        /// Adds each include path to the query through EF6's Include, which also accepts nested
        /// paths written with Select.
        /// </summary>
        private static IQueryable<TEntity> ApplyIncludes<TEntity>(IQueryable<TEntity> a_query,
                                                                  Expression<Func<TEntity, object>>[] a_includes)
            where TEntity : class
        {
            if (a_includes == null)
                return a_query;

            IQueryable<TEntity> query = a_query;
            foreach (Expression<Func<TEntity, object>> include in a_includes)
            {
                if (include == null)
                    throw new ArgumentNullException(nameof(a_includes));
                query = query.Include(include);
            }
            return query;
        }

        #endregion
    }
}
