/*
 * Entity Framework 6 context for the call center tables and operation exclusions, built over an
 * ATDataConnection. Initialize must succeed once before Create hands out contexts. It runs the
 * database initializer on a throwaway context and then sets the static _context, which is only
 * ever compared to null and marks that initialization finished. Each context made by Create opens
 * a data access on its connection in its constructor and ends it in Dispose, so callers must
 * dispose the contexts they get.
 */
using System;
using System.Data.Entity;

using CALBEREL.Atlas.Config;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.EfDataModel;
using CALBEREL.Atlas.Log;


namespace CALBEREL.Atlas.TeamDesk.Database
{
    /////////////////////////////////////////////////////////////////////////////////////////////////////// 

    public class CCMDbContext : DbContext
    {
        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        private static readonly object Sync = new object();

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        private static CCMDbContext _context;
        /// <summary>
        /// Handle returned by StartDataAccess and held for the context's lifetime; it is null for
        /// the parameterless instance.
        /// </summary>
        private readonly ATDataConnection.ATDataRunningAccess m_runningAccess;

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        private CCMDbContext()
        {
            // With lazy loading off, navigation properties are not loaded on access, so related
            // rows must be loaded explicitly.
            base.Configuration.LazyLoadingEnabled = false;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        private CCMDbContext(ATDataConnection aDbConnection, bool aContextOwnsDbConnection)
            : base(aDbConnection.SqlConnection, aContextOwnsDbConnection)
        {
            base.Configuration.LazyLoadingEnabled = false;
            // The access started here ends only in Dispose, so every context from Create must be
            // disposed.
            m_runningAccess = aDbConnection.StartDataAccess(true);
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public static CCMDbContext Create(ATDataConnection aDbConnection, bool aContextOwnsDbConnection = true)
        {
            // The static is read again under the lock, where Initialize may have just set it.
            if (CCMDbContext._context != null)
            {
                return new CCMDbContext(aDbConnection, aContextOwnsDbConnection);
            }
            lock (Sync)
            {
                if (CCMDbContext._context != null)
                {
                    return new CCMDbContext(aDbConnection, aContextOwnsDbConnection);
                }
                // Without a prior successful Initialize every call ends here; Create never
                // initializes the model itself.
                throw new NotSupportedException("EF model is not initialized.");
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        public static bool Initialize(ATDataConnection aDbConnection)
        {
            if (aDbConnection == null)
            {
                // A null connection reports failure instead of throwing.
                return false;
            }
            if (CCMDbContext._context != null)
            {
                return true;
            }
            try
            {
                lock (Sync)
                {
                    if (CCMDbContext._context != null)
                    {
                        return true;
                    }
                    Log.Config.INFO(() => String.Format("Initializing CCM DB-Model. This may take some time.\n" +
                                                        "DatabaseMigrationSQLTimeOut: {0} seconds", ATConfigFile.DatabaseMigrationSQLTimeOut));

                    // initialize models
                    using (CCMDbContext context = new CCMDbContext(aDbConnection, false))
                    {
                        // The temporary context does not own the connection, so disposing it
                        // leaves the caller's connection open. Initialize(false) runs the
                        // configured database initializer only if it has not yet run for this
                        // context type in the process.
                        context.Database.Initialize(false);
                    }

                    // This log line and the marker below come only after the initializer returned,
                    // so a failure leaves _context null and a later call tries again.
                    Log.Config.INFO(() => "Initializing EF DB-Model. Initialized.");

                    // create global model
                    CCMDbContext._context = new CCMDbContext();
                    return true;
                }
            }
            catch (System.Data.Entity.Migrations.Infrastructure.AutomaticMigrationsDisabledException aEx)
            {
                // This exception is logged and rethrown, so the caller sees it instead of a false
                // return.
                var exMsg = ATDataServices.GetExceptionMessage(aEx);

                Log.Config.ERROR(() => "Internal Error. Cannot initialize EF DB-Model: " + exMsg);
                throw;                
            }
            catch (Exception aEx)
            {
                var exMsg = ATDataServices.GetExceptionMessage(aEx);

                // Any other failure is logged and swallowed, and the method returns false. The
                // message suggests double the configured timeout, for example 600 when
                // DatabaseMigrationSQLTimeOut is 300.
                Log.Config.LOG_ERROR(ATLogEventType.EXCEPTION, "EfDbContext.Initialize", "Cannot initialize EF DB-Model. " +
                    "Maybe there is a long running migration pending. Try to increase the timeout [seconds] in atlas.xml. \n<Databases databaseMigrationSQLTimeOut=\"" +
                    (2 * ATConfigFile.DatabaseMigrationSQLTimeOut).ToString() + "\">" + "\n\nException: " + exMsg);
            }
            return false;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        protected override void Dispose(bool a_inDispose)
        {
            if (a_inDispose)
            {
                // Contexts made by the parameterless constructor have no access handle, hence the
                // null check.
                if (m_runningAccess != null)
                {
                    m_runningAccess.Dispose();
                }
            }
            // The access ends before the base context releases the connection it may own.
            base.Dispose(a_inDispose);
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////////// 

        protected override void OnModelCreating(DbModelBuilder aModelBuilder)
        {
            // Each entity class adds its own mapping to the builder. EF6 runs this once per
            // context type in the process and caches the resulting model for later contexts.
            EfOperationExclusions.OnModelCreating(aModelBuilder);

            EfCallCenterContainer.OnModelCreating(aModelBuilder);
            EfCallCenterContainerUsers.OnModelCreating(aModelBuilder);
            EfCallCenterQueue.OnModelCreating(aModelBuilder);
            EfCallCenterQueueAgents.OnModelCreating(aModelBuilder);
            EfCallCenterOperationTimes.OnModelCreating(aModelBuilder);
            EfCallCenterOperationExclusions.OnModelCreating(aModelBuilder);
            EfCallCenterSounds.OnModelCreating(aModelBuilder);
            EfCallCenterQueueSounds.OnModelCreating(aModelBuilder);
            EfCallCenterQueueForwardings.OnModelCreating(aModelBuilder);
            EfCallCenterGlobalSettings.OnModelCreating(aModelBuilder);

            base.OnModelCreating(aModelBuilder);
        }

        // public properties //////////////////////////////////////////////////////////////////////////////////// 

        public DbSet<EfOperationExclusions> DsOperationExclusions { get; set; }
        public DbSet<EfCallCenterOperationTimes> DsCallCenterOperationTimes { get; set; }
        public DbSet<EfCallCenterOperationExclusions> DsCallCenterOperationExclusions { get; set; }
        public DbSet<EfCallCenterQueue> DsCallCenterQueues { get; set; }
        public DbSet<EfCallCenterQueueAgents> DsCallCenterQueueAgents { get; set; }
        public DbSet<EfCallCenterContainer> DsCallCenterContainers { get; set; }
        public DbSet<EfCallCenterContainerUsers> DsCallCenterContainerUsers { get; set; }
        public DbSet<EfCallCenterSounds> DsCallCenterSounds { get; set; }
        public DbSet<EfCallCenterQueueSounds> DsCallCenterQueueSounds { get; set; }
        public DbSet<EfCallCenterQueueForwardings> DsCallCenterQueueForwardings { get; set; }
        public DbSet<EfCallCenterGlobalSettings> DsCallCenterGlobalSettings { get; set; }

    }// class 
} // namespace
