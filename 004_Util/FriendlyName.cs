/*
 * Attribute for classes, properties and fields holding one name string, fixed at construction and
 * read through Name.
 */
using System;

namespace MineRex
{
  [AttributeUsage(
      AttributeTargets.Class |
      AttributeTargets.Property |
      AttributeTargets.Field)]
  public class FriendlyNameAttribute : Attribute
  {
    private readonly string _name;

    public FriendlyNameAttribute(string name)
    {
      _name = name;
    }

    public string Name
    {
      get { return _name; }
    }
  }
}
