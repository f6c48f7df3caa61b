// Stand-in for DataTypeEnum of the DAO COM library (Interop.DAO), which cannot be had here.
// Written from the callers (Util.CreateDaoField and its two call sites); only the members they use,
// with DAO's own numeric values.
namespace dao
{
  public enum DataTypeEnum
  {
    dbBoolean = 1
  }
}
