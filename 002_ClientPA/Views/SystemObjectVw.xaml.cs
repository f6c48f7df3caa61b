/*
 * A behaviour-free control whose whole appearance is supplied by a style keyed by its type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MineRex;
using Csla;
namespace ClientPA.Views
{
  using System.Windows;
  using MineRex.Views;
  
  public class SystemObjectVw : Csla.ViewControlBase
  {
    public SystemObjectVw()
        : base()
    {
    }
    static SystemObjectVw()
    {
      // Without this, the base class's default style would apply.
      DefaultStyleKeyProperty.OverrideMetadata(
      typeof(SystemObjectVw),
      new FrameworkPropertyMetadata(typeof(SystemObjectVw)));
    }
  }
}
