/*
 * Holds one user's membership in a container, with its role flags and extension text, and converts
 * to and from an EfCallCenterContainerUsers entity. ReloadFromDB overwrites the editable fields
 * from CCMDbAccess.Instance, looked up by the container and user ids.
 */
using System;
using CALBEREL.Atlas.EfDataModel;

namespace CALBEREL.Atlas.TeamDesk.Database
{
  [Serializable]
  internal class CCMDbContainerUser
  {
    private DateTime m_createdUTC;
    private string m_extensions = "";

    public Guid ContainerID { get; private set; }
    public Guid ID { get; private set; }
    public bool HasSupervisorRole { get; set; }
    public bool HasAnalystRole { get; set; }
    public bool CanBeAssignedAgentRole { get; set; }
    /// <summary>
    /// Unlike in CCMDbContainer, the setter is public here, but it still truncates to whole seconds
    /// and tags the value as UTC.
    /// </summary>
    public DateTime CreatedUTC
    {
      get => m_createdUTC;
      set => m_createdUTC = new DateTime(
            value.Year,
            value.Month,
            value.Day,
            value.Hour,
            value.Minute,
            value.Second,
            DateTimeKind.Utc
          );
    }
    public string Extensions
    {
      get => m_extensions;
      set => m_extensions = value ?? "";
    }

    public CCMDbContainerUser(Guid a_ID, Guid a_containerID)
    {
      // The container id is checked first, so when both ids are empty the error names
      // a_containerID.
      if (a_containerID.Equals(Guid.Empty))
      {
        throw new ArgumentNullException("a_containerID");
      }
      if (a_ID.Equals(Guid.Empty))
      {
        throw new ArgumentNullException("a_ID");
      }
      ContainerID = a_containerID;
      ID = a_ID;
      HasSupervisorRole = false;
      HasAnalystRole = false;
      CanBeAssignedAgentRole = true;
      CreatedUTC = DateTime.UtcNow;
      Extensions = "";
    }


    internal CCMDbContainerUser(EfCallCenterContainerUsers a_src)
    {
      if (a_src == null)
      {
        throw new ArgumentNullException("a_src");
      }
      ContainerID = a_src.ContainerId;
      ID = a_src.UserId;
      HasSupervisorRole = a_src.HasSupervisorRole;
      HasAnalystRole = a_src.HasAnalystRole;
      CanBeAssignedAgentRole = a_src.CanBeAssignedAgentRole;
      CreatedUTC = a_src.DtCreated;
      Extensions = a_src.Extensions;
    }

    public EfCallCenterContainerUsers Convert()
    {
      EfCallCenterContainerUsers result = new EfCallCenterContainerUsers();
      Refresh(result, true);
      return result;
    }

    public void ReloadFromDB()
    {
      // Only the role flags, the creation time and the extensions are copied back; the two ids
      // stay as they are.
      CCMDbContainerUser result = CCMDbAccess.Instance.GetContainerUser(ContainerID, ID);
      if (result == null)
      {
        // A missing row throws instead of leaving the old values silently in place.
        throw new ArgumentOutOfRangeException("ID");
      }
      HasSupervisorRole = result.HasSupervisorRole;
      HasAnalystRole = result.HasAnalystRole;
      CanBeAssignedAgentRole = result.CanBeAssignedAgentRole;
      CreatedUTC = result.CreatedUTC;
      Extensions = result.Extensions;
    }

    public void Refresh(EfCallCenterContainerUsers a_target, bool a_fullCopy = false)
    {
      if (a_target == null)
      {
        throw new ArgumentNullException("a_target");
      }
      // Unlike CCMDbContainer, the creation time is written on every refresh, not only on a full
      // copy.
      if (a_fullCopy)
      {
        a_target.ContainerId = ContainerID;
        a_target.UserId = ID;
      }
      a_target.HasSupervisorRole = HasSupervisorRole;
      a_target.HasAnalystRole = HasAnalystRole;
      a_target.CanBeAssignedAgentRole = CanBeAssignedAgentRole;
      a_target.DtCreated = CreatedUTC;
      a_target.Extensions = Extensions;
    }
  }
}
