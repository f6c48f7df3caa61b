/*
 * Serializable record linking an AVFId to a DiscAVFEXId, with its own Id.
 */
using System;
namespace BusinessPA.DAL
{
  [Serializable]
  public class RefAVFData
  {
    public string Id;
    public string DiscAVFEXId;
    public string AVFId;
  }
}
