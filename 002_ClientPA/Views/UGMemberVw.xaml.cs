/*
 * A control class with no logic; its template comes from a default style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MineRex;
using Csla;
namespace ClientPA.Views
{
  using System.Windows;
  
  public class UGMemberVw : Csla.ViewControlBase
  {
    public UGMemberVw()
        : base()
    {
    }
    static UGMemberVw()
    {
      // Style lookup then uses this exact type rather than ViewControlBase's.
      DefaultStyleKeyProperty.OverrideMetadata(
      typeof(UGMemberVw),
      new FrameworkPropertyMetadata(typeof(UGMemberVw)));
    }
  }
}
