/*
 * Serializable pairing of a user and a group, with their names, the user code, a Related flag and
 * a concurrency counter.
 */
using System;
namespace BusinessPA.DAL
{
  [Serializable]
  public class UserXGroupData
  {
    public string Id;
    public string UserId;
    public string UserName;
    public string UserCode;
    public string GroupId;
    public string GroupName;
    public bool Related;
    public int ConcurrencyId;
  }
}
