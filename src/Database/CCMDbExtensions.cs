/*
 * Deletes an entity through a DbSet without loading it first. Attach starts tracking the object as
 * Unchanged and Remove marks it Deleted, so the next SaveChanges deletes the row by its key. aCtx
 * is only checked for null and is not otherwise used.
 */
using System;
using System.Data.Entity;


namespace CALBEREL.Atlas.TeamDesk.Database
{
    /////////////////////////////////////////////////////////////////////////////////////////////////////// 

    public static class CCMDbExtensions
    {
        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public static void EmRemove<TEntity>(this DbSet<TEntity> aDbSet, CCMDbContext aCtx, TEntity aObject)
            where TEntity : class
        {
            if (aCtx == null)
            {
                throw new ArgumentNullException();
            }
            if (aObject == null)
            {
                throw new ArgumentNullException();
            }

            aDbSet.Attach(aObject);
            aDbSet.Remove(aObject);
        }

    } // class

} // ns
