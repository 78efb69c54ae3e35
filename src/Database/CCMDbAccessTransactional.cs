/*
 * Wraps one database connection and one SQL transaction so that a series of container, queue,
 * user, sound, forwarding and setting operations commit or roll back together. BeginTransaction
 * opens the "Main" connection and starts the transaction. Each data method then builds a
 * short-lived CCMDbContext enlisted in that transaction, hands it to the overload that takes a
 * context, and disposes the context. CommitTransaction or RollbackTransaction ends the work and
 * disposes the instance, after which every public member except Dispose throws. All public members
 * share one lock, so calls on one instance run one at a time.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Data;

// ReSharper disable MemberHidesStaticFromOuterClass
// ReSharper disable InconsistentlySynchronizedField

namespace CALBEREL.Atlas.TeamDesk.Database
{
  internal class CCMDbAccessTransactional : CCMDbAccessBase, IDisposable
  {
    /// <summary>
    /// Guards every public member and Dispose. C# lock is reentrant for the owning thread, which
    /// lets CommitTransaction and RollbackTransaction call Dispose while they already hold it.
    /// </summary>
    private readonly object m_lock = new object();
    /// <summary>
    /// Set by the first Dispose. Later Dispose calls return at once, and every other public member
    /// checks this flag and throws "Disposed".
    /// </summary>
    private bool m_disposed;
    /// <summary>
    /// Null until BeginTransaction gets a connection. A non-null value is what makes a second
    /// BeginTransaction throw.
    /// </summary>
    private ATDataConnection m_connection;
    /// <summary>
    /// Shared by every context that CreateTransactionalDbContext builds. CommitTransaction and
    /// RollbackTransaction require it to be non-null.
    /// </summary>
    private DbTransaction m_transaction;

    /// <summary>
    /// Runs only if Dispose was never called, since explicit disposal suppresses finalization. It
    /// still releases the connection, and passes false so SuppressFinalize is skipped.
    /// </summary>
    ~CCMDbAccessTransactional()
    {
      Dispose(false);
    }


    /// <summary>
    /// Also reached from CommitTransaction and RollbackTransaction, so callers that end the
    /// transaction need not dispose again. Doing so anyway is harmless because the flag turns it
    /// into a no-op.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
    }

    private void Dispose(bool a_isDisposing)
    {
      // The disposed check and the flag change happen under the lock, so two threads disposing at
      // once release the connection only once.
      lock (m_lock)
      {
        if (m_disposed)
        {
          return;
        }
        m_disposed = true;
        if (m_connection != null)
        {
          m_connection.SafeDispose(true);
          // Nulled after release; it is the disposed flag, not this field, that blocks later
          // calls.
          m_connection = null;
        }
      }
      // Only an explicit Dispose suppresses the finalizer; when called from the finalizer there is
      // nothing left to suppress.
      if (a_isDisposing)
      {
        GC.SuppressFinalize(this);
      }
    }


    /// <summary>
    /// Must run once on a fresh instance, before any data method. The transaction it starts is the
    /// one every later context joins.
    /// </summary>
    public void BeginTransaction()
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        // A connection already held means BeginTransaction ran before on this instance, so a
        // second call throws instead of opening a second connection.
        if (m_connection != null)
        {
          throw new InvalidOperationException("DB already Connected");
        }
        try
        {
          // If this throws, m_connection stays null, and the failure is rethrown wrapped with the
          // original as inner exception.
          m_connection = ATDataServices.GetDBConnection("Main");
        }
        catch (Exception ex)
        {
          throw new InvalidOperationException("Get DB connection failed", ex);
        }
        // If this check throws, m_connection stays assigned, so a later BeginTransaction on this
        // instance throws the already-connected error instead of trying again.
        if (m_connection.SqlConnection == null)
        {
          throw new InvalidOperationException("No SQL connection");
        }
        try
        {
          // The SqlTransaction is stored as a DbTransaction, which is the type EF's UseTransaction
          // accepts.
          m_transaction = m_connection.SqlConnection.BeginTransaction("CallCenter");
        }
        catch (Exception ex)
        {
          throw new InvalidOperationException("Begin transaction failed", ex);
        }
      }
    }

    /// <summary>
    /// Commits all work done through the data methods since BeginTransaction, then disposes this
    /// instance, so it cannot carry a second transaction.
    /// </summary>
    public void CommitTransaction()
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        if (m_transaction == null)
        {
          throw new InvalidOperationException("Transaction not started");
        }
        try
        {
          // If Commit throws, the wrapped exception leaves before Dispose runs. The instance then
          // still holds the connection and the transaction until the caller calls
          // RollbackTransaction or Dispose.
          m_transaction.Commit();
        }
        catch (Exception ex)
        {
          throw new InvalidOperationException("Commit transaction failed", ex);
        }
        // Runs while holding m_lock. Dispose takes the same lock again, which is allowed because
        // the lock is reentrant on one thread.
        Dispose();
      }
    }

    public void RollbackTransaction()
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        if (m_transaction == null)
        {
          throw new InvalidOperationException("Transaction not started");
        }
        try
        {
          // Same order as commit: a failing Rollback throws before Dispose, so the connection
          // stays open until the caller disposes.
          m_transaction.Rollback();
        }
        catch (Exception ex)
        {
          throw new InvalidOperationException("Rollback transaction failed", ex);
        }
        Dispose();
      }
    }

    /// <summary>
    /// Every data method below follows this shape: take the lock, reject a disposed instance, build
    /// a context bound to the shared transaction, run the overload that takes that context, and
    /// dispose the context. The changes stay uncommitted until CommitTransaction.
    /// </summary>
    public override void AddOrUpdateContainer(CCMDbContainer a_dbContainer, string a_changingUserName)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          AddOrUpdateContainer(db, a_dbContainer, a_changingUserName);
        }
      }
    }

    public override void RemoveContainer(Guid a_containerID, string a_changingUserName)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          RemoveContainer(db, a_containerID, a_changingUserName);
        }
      }
    }

    /// <summary>
    /// The context is disposed as this returns. Because the read runs inside the shared
    /// transaction, it sees earlier uncommitted writes made through this instance.
    /// </summary>
    public override CCMDbContainer GetContainer(Guid a_containerID, bool a_deep, bool a_deeper)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          return GetContainer(db, a_containerID, a_deep, a_deeper);
        }
      }
    }

    public override void AddOrUpdateQueue(CCMDbQueue a_dbQueue, string a_changingUserName)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          AddOrUpdateQueue(db, a_dbQueue, a_changingUserName);
        }
      }
    }

    public override void RemoveQueue(Guid a_queueId, string a_changingUserName)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          RemoveQueue(db, a_queueId, a_changingUserName);
        }
      }
    }

    public override CCMDbQueue GetQueue(Guid a_queueID, bool a_deep)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          return GetQueue(db, a_queueID, a_deep);
        }
      }
    }

    public override System.Collections.Generic.Dictionary<String, String> GetQueues(bool a_justActiveQueues = false)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          return GetQueues(db, a_justActiveQueues);
        }
      }
    }

    public override void AddOrUpdateOperationTime(CCMDbOperationTime a_dbOperationTime, string a_changingUserName)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          AddOrUpdateOperationTime(db, a_dbOperationTime, a_changingUserName);
        }
      }
    }

    public override void RemoveOperationTime(Guid a_operationTimeID, string a_changingUserName)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          RemoveOperationTime(db, a_operationTimeID, a_changingUserName);
        }
      }
    }

    public override CCMDbOperationTime GetOperationTime(Guid a_operationTimeID)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          return GetOperationTime(db, a_operationTimeID);
        }
      }
    }

    /// <summary>
    /// Unlike most of the add-or-update methods here, this one takes no changing-user name, so none
    /// is passed on.
    /// </summary>
    public override void AddOrUpdateQueueOperationExclusion(CCMDbOperationExclusion a_dbQueueOperationExclusion)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          AddOrUpdateQueueOperationExclusion(db, a_dbQueueOperationExclusion);
        }
      }
    }

    public override void RemoveQueueOperationExclusion(Guid a_queueID, Guid a_queueOperationExclusionID, string a_changingUserName)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          RemoveQueueOperationExclusion(db, a_queueID, a_queueOperationExclusionID, a_changingUserName);
        }
      }
    }

    public override CCMDbOperationExclusion GetQueueOperationExclusion(Guid a_queueID, Guid a_queueOperationExclusionID)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          return GetQueueOperationExclusion(db, a_queueID, a_queueOperationExclusionID);
        }
      }
    }

    public override void AddOrUpdateContainerUser(CCMDbContainerUser a_dbContainerUser, string a_changingUserName)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          AddOrUpdateContainerUser(db, a_dbContainerUser, a_changingUserName);
        }
      }
    }

    public override void RemoveContainerUser(Guid a_containerID, Guid a_userID, string a_changingUserName)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          RemoveContainerUser(db, a_containerID, a_userID, a_changingUserName);
        }
      }
    }

    public override CCMDbContainerUser GetContainerUser(Guid a_containerID, Guid a_userID)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          return GetContainerUser(db, a_containerID, a_userID);
        }
      }
    }

    public override void AddOrUpdateQueueAgent(CCMDbQueueAgent a_dbQueueAgent, string a_changingUserName)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          AddOrUpdateQueueAgent(db, a_dbQueueAgent, a_changingUserName);
        }
      }
    }

    public override void RemoveQueueAgent(Guid a_containerID, Guid a_userID, Guid a_queueID, string a_changingUserName)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          RemoveQueueAgent(db, a_containerID, a_userID, a_queueID, a_changingUserName);
        }
      }
    }

    public override CCMDbQueueAgent GetQueueAgent(Guid a_containerID, Guid a_userID, Guid a_queueID)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          return GetQueueAgent(db, a_containerID, a_userID, a_queueID);
        }
      }
    }

    public override void AddOrUpdateSound(CCMDbSound a_dbSound)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          AddOrUpdateSound(db, a_dbSound);
        }
      }
    }

    public override void RemoveSound(Guid a_soundID)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          RemoveSound(db, a_soundID);
        }
      }
    }

    public override void AddOrUpdateQueueSound(CCMDbQueueSound a_dbQueueSound)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          AddOrUpdateQueueSound(db, a_dbQueueSound);
        }
      }
    }

    public override void RemoveQueueSound(Guid a_queueID, Guid a_soundID, SoundUsage a_usage, string a_changingUserName)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          RemoveQueueSound(db, a_queueID, a_soundID, a_usage, a_changingUserName);
        }
      }
    }

    public override CCMDbQueueSound GetQueueSound(Guid a_queueID, Guid a_soundID, SoundUsage a_usage)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {

          return GetQueueSound(db, a_queueID, a_soundID, a_usage);
        }
      }
    }

    public override void AddOrUpdateQueueForwarding(CCMDbQueueForwarding a_dbQueueForwarding, string a_changingUserName)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          AddOrUpdateQueueForwarding(db, a_dbQueueForwarding, a_changingUserName);
        }
      }
    }

    public override void RemoveQueueForwarding(Guid a_ID, string a_changingUserName)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          RemoveQueueForwarding(db, a_ID, a_changingUserName);
        }
      }
    }

    public override CCMDbQueueForwarding GetQueueForwarding(Guid a_ID)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          return GetQueueForwarding(db, a_ID);
        }
      }
    }

    public override void AddOrUpdateOperationExclusion(ATDbOperationExclusion a_dbOperationExclusion)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          AddOrUpdateOperationExclusion(db, a_dbOperationExclusion);
        }
      }
    }

    public override void AddOrUpdateGlobalSetting(CCMDbGlobalSetting a_dbGlobalSetting)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          AddOrUpdateGlobalSetting(db, a_dbGlobalSetting);
        }
      }
    }

    /// <summary>
    /// a_justIfNotUsed is forwarded as given. Its default of false applies only when the caller's
    /// compile-time type declares that default, since C# binds default arguments statically.
    /// </summary>
    public override void RemoveOperationExclusion(Guid a_ID, bool a_justIfNotUsed = false)
    {
      lock (m_lock)
      {
        if (m_disposed)
        {
          throw new InvalidOperationException("Disposed");
        }
        using (CCMDbContext db = CreateTransactionalDbContext())
        {
          RemoveOperationExclusion(db, a_ID, a_justIfNotUsed);
        }
      }
    }

    /// <summary>
    /// Builds a context on the shared connection and enlists it in the shared transaction, so its
    /// commands run inside the work started by BeginTransaction.
    /// </summary>
    private CCMDbContext CreateTransactionalDbContext()
    {
      try
      {
        CCMDbContext result = CCMDbContext.Create(m_connection, false);
        // Only a context with no current transaction is enlisted; one that already reports a
        // transaction is returned as is.
        if ((result != null) && (result.Database.CurrentTransaction == null))
        {
          // UseTransaction requires the transaction to belong to the connection the context uses.
          // That holds here because both come from m_connection.
          result.Database.UseTransaction(m_transaction);
        }
        return result;
      }
      catch (Exception ex)
      {
        // Any failure, including one from UseTransaction, is rethrown as InvalidOperationException
        // with the original as inner exception, like the other wrappers in this class.
        throw new InvalidOperationException("createTransactionalDbContext failed", ex);
      }
    }
  }
}
