/*
 * Serializable row for a user group, with active and admin flags, a child indicator and a
 * concurrency counter.
 */
using System;

namespace BusinessPA.DAL
{
  [Serializable]
  public class USERGROUPData
  {
    public string Id;
    public string Name;
    public bool Active;
    public bool IsAdmin;
    public bool HasChildren;
    public int ConcurrencyId;

  }
}
