/*
 * Holds one nullable float, so a missing value stays null rather than zero.
 */
namespace BusinessPA.DAL
{
  public class ValueData
  {
    public float? Value { get; set; }
  }
}
