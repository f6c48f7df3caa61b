using System;


using BusinessPA.BusObjects;

namespace BusinessPA.DAL
{
  /// <summary>
  /// Public fields with no logic: the DAL sets and reads the values as they are.
  /// </summary>
  [Serializable]
  public class PermissionData
  {
    public string Id;
    /// <summary>
    /// If <see cref="EntityName">is User</see> or <see cref="EntityName">is UserGroup</see>, stores it's Id
    /// </summary>
    public string GI;
    /// <summary>
    /// Stores the UserGroup name for this permission.
    /// </summary>
    public string GroupName;
    /// <summary>
    /// ConcurrencyId is carried unchanged with each row; nothing in this class reads or changes it.
    /// </summary>
    public int ConcurrencyId;
    public EntityTypes EntityType;
    public string EntityName;
    /// <summary>
    /// Could be the user code (for EntityName = USERDATA) or UserGroup Id (for EntityName = USERGROUP)
    /// </summary>
    public string MemberName;
    public PermissionTypes PermissionTypes;
    /// <summary>
    /// File identifier, if EntityType is <see cref="EntityTypes.SCHAData"/>.
    /// </summary>
    public string InstanceId;

  }
}
