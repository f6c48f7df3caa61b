/*
 * A control with no code of its own, styled by a type-keyed default style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MineRex;
using Csla;
namespace ClientPA.Views
{
  using System.Windows;
  
  public class UserGroupsVw : Csla.ViewControlBase
  {
    public UserGroupsVw()
        : base()
    {
    }
    static UserGroupsVw()
    {
      // The override applies to this type and its subclasses.
      DefaultStyleKeyProperty.OverrideMetadata(
      typeof(UserGroupsVw),
      new FrameworkPropertyMetadata(typeof(UserGroupsVw)));
    }
  }
}
