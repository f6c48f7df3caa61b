/*
 * An empty control whose markup lives in a type-keyed default style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MineRex;
using Csla;
namespace ClientPA.Views
{
  using System.Windows;
  
  public class UAMemberVw : Csla.ViewControlBase
  {
    public UAMemberVw()
        : base()
    {
    }
    static UAMemberVw()
    {
      // Runs once, registering this type as its own style key.
      DefaultStyleKeyProperty.OverrideMetadata(
      typeof(UAMemberVw),
      new FrameworkPropertyMetadata(typeof(UAMemberVw)));
    }
  }
}
