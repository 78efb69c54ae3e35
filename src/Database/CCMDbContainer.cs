/*
 * Holds one call-center container as a serializable object, built either fresh from an id and a
 * name or from an EfCallCenterContainer entity together with its users and queues. Building from
 * an entity creates a CCMDbContainerUser for each user, kept in a dictionary keyed by user id, and
 * a CCMDbQueue for each queue. Convert and Refresh copy the scalar fields back to an entity. Both
 * timestamps are cut to whole seconds and tagged as UTC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.EfDataModel;

namespace CALBEREL.Atlas.TeamDesk.Database
{
  [Serializable]
  internal class CCMDbContainer
  {
    /// <summary>
    /// Keyed by user id so that duplicates are caught. Users returns a new list on each read, so
    /// adding to that list does not change the container.
    /// </summary>
    private readonly Dictionary<Guid, CCMDbContainerUser> m_users = new Dictionary<Guid, CCMDbContainerUser>();
    private string m_name;
    private string m_lastModifiedByUser = "";
    private DateTime m_createdUTC;
    private DateTime m_lastModifiedUTC;
    private string m_description = "";
    private string m_extensions = "";

    public Guid ID { get; private set; }
    public bool IsActiveCallCenter { get; set; }
    public bool IsActiveAnalytics { get; set; }
    public bool IsDirectCallsEnabled { get; set; }

    public DateTime CreatedUTC
    {
      get => m_createdUTC;
      // Rebuilding the value drops the sub-second part and sets the kind to UTC without converting
      // the clock value. For example, 10:15:30.750 becomes 10:15:30 with DateTimeKind.Utc, and a
      // Local value keeps its clock reading but is relabelled as UTC.
      private set => m_createdUTC = new DateTime(
        value.Year,
        value.Month,
        value.Day,
        value.Hour,
        value.Minute,
        value.Second,
        DateTimeKind.Utc
      );
    }


    public bool Deleted { get; private set; }
    public int DataProtectionLevel { get; set; }
    public DateTime LastModifiedUTC
    {
      get => m_lastModifiedUTC;
      private set => m_lastModifiedUTC = new DateTime(
        value.Year,
        value.Month,
        value.Day,
        value.Hour,
        value.Minute,
        value.Second,
        DateTimeKind.Utc
      );
    }

    public string LastModifiedByUser
    {
      get => m_lastModifiedByUser;
      private set => m_lastModifiedByUser = value ?? "";
    }

    public string Name
    {
      get => m_name;
      set
      {
        // Whitespace-only names are rejected the same way as null; for example, "  " throws
        // ArgumentNullException.
        if (string.IsNullOrWhiteSpace(value))
        {
          throw new ArgumentNullException("Name");
        }
        m_name = value;
      }
    }

    public string Description
    {
      get => m_description;
      set => m_description = value ?? "";
    }

    public string Extensions
    {
      get => m_extensions;
      set => m_extensions = value ?? "";
    }

    /// <summary>
    /// Unlike Users, this is the live list, so callers can add or remove queues directly.
    /// </summary>
    public List<CCMDbQueue> Queues { get; } = new List<CCMDbQueue>();
    public List<CCMDbContainerUser> Users => m_users.Values.ToList();

    /// <summary>
    /// A new container starts inactive for the call center but active for analytics, with direct
    /// calls enabled. Its created and modified times come from the same instant.
    /// </summary>
    public CCMDbContainer(Guid a_ID, string a_name)
    {
      if (a_ID.Equals(Guid.Empty))
      {
        throw new ArgumentNullException("a_ID");
      }
      if (string.IsNullOrWhiteSpace(a_name))
      {
        throw new ArgumentNullException("a_name");
      }
      DateTime now = DateTime.UtcNow;
      ID = a_ID;
      IsActiveCallCenter = false;
      IsActiveAnalytics = true;
      IsDirectCallsEnabled = true;
      CreatedUTC = now;
      Deleted = false;
      DataProtectionLevel = 0;
      LastModifiedUTC = now;
      LastModifiedByUser = "";
      Name = a_name;
      Description = "";
      Extensions = "";
    }

    internal CCMDbContainer(EfCallCenterContainer a_src)
    {
      if (a_src == null)
      {
        throw new ArgumentNullException("a_src");
      }
      // Values go through the property setters, so entity timestamps are truncated the same way
      // and a blank entity Name throws here.
      ID = a_src.ContainerId;
      IsActiveCallCenter = a_src.IsActive;
      IsActiveAnalytics = a_src.IsActiveAnalytics;
      IsDirectCallsEnabled = a_src.IsDirectCallsEnabled;
      CreatedUTC = a_src.Created;
      Deleted = a_src.Deleted;
      DataProtectionLevel = a_src.DataProtectionLevel;
      LastModifiedUTC = a_src.LastModified;
      LastModifiedByUser = a_src.LastModifiedByUser;
      Name = a_src.Name;
      Description = a_src.Description;
      Extensions = a_src.Extensions;
      // Users are added before queues. A duplicate user id or any failing queue throws out of the
      // constructor, while a user whose conversion fails is logged and skipped.
      AddUsers(a_src.Users);
      AddQueues(a_src.Queues);
    }

    public EfCallCenterContainer Convert()
    {
      EfCallCenterContainer result = new EfCallCenterContainer();
      Refresh(result, true);
      return result;
    }

    /// <summary>
    /// With a_fullCopy false, only the editable fields are written, which suits updating an entity
    /// already loaded from the database.
    /// </summary>
    public void Refresh(EfCallCenterContainer a_target, bool a_fullCopy = false)
    {
      if (a_target == null)
      {
        throw new ArgumentNullException("a_target");
      }
      // The key and the creation time are written only on a full copy, so an update keeps the
      // target's existing ones.
      if (a_fullCopy)
      {
        a_target.ContainerId = ID;
        a_target.Created = CreatedUTC;
      }
      // Users and queues are not written, so the target keeps its own values for them.
      a_target.Name = Name;
      a_target.Description = Description;
      a_target.IsActive = IsActiveCallCenter;
      a_target.IsActiveAnalytics = IsActiveAnalytics;
      a_target.IsDirectCallsEnabled = IsDirectCallsEnabled;
      a_target.LastModified = LastModifiedUTC;
      a_target.LastModifiedByUser = LastModifiedByUser;
      a_target.Deleted = Deleted;
      a_target.DataProtectionLevel = DataProtectionLevel;
      a_target.Extensions = Extensions;
    }

    private void AddUser(EfCallCenterContainerUsers a_user)
    {
      if (a_user == null)
      {
        throw new ArgumentNullException("a_user");
      }
      if (m_users.ContainsKey(a_user.UserId))
      {
        // Thrown outside the try block, so a duplicate id aborts the whole load instead of being
        // logged.
        throw new ArgumentOutOfRangeException("UserId");
      }
      try
      {
        var user = new CCMDbContainerUser(a_user);
        m_users.Add(a_user.UserId, user);
      }
      catch (Exception x)
      {
        // A user that cannot be converted is left out, so Users can end up with fewer entries than
        // the entity had.
        Log.Config.WARNING(() => $"Failed to add user {a_user.UserId} to container {ID}: {x}");
      }
    }

    private void AddUsers(List<EfCallCenterContainerUsers> a_users)
    {
      if (a_users == null)
      {
        throw new ArgumentNullException("a_users");
      }
      foreach (EfCallCenterContainerUsers user in a_users)
      {
        AddUser(user);
      }
    }

    private void AddQueue(EfCallCenterQueue a_queue)
    {
      if (a_queue == null)
      {
        throw new ArgumentNullException("a_queue");
      }
      if (a_queue.QueueId.Equals(Guid.Empty))
      {
        throw new ArgumentNullException("QueueId");
      }
      // Duplicate queue ids are found by scanning the list, so each add takes time linear in the
      // number of queues already added.
      if (Queues.Exists((CCMDbQueue q) => q.ID.Equals(a_queue.QueueId)))
      {
        throw new ArgumentOutOfRangeException("QueueId");
      }
      CCMDbQueue item = new CCMDbQueue(a_queue);
      Queues.Add(item);
    }

    private void AddQueues(List<EfCallCenterQueue> a_queues)
    {
      if (a_queues == null)
      {
        throw new ArgumentNullException("a_queues");
      }
      foreach (EfCallCenterQueue queue in a_queues)
      {
        AddQueue(queue);
      }
    }
  }
}
