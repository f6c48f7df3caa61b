/*
 * A code-only control whose visuals come wholly from a theme style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MineRex;
using Csla;
namespace ClientPA.Views
{
  using System.Windows;
  
  public class ParticipantsInUATreeVw : Csla.ViewControlBase
  {
    public ParticipantsInUATreeVw()
        : base()
    {
    }
    static ParticipantsInUATreeVw()
    {
      // Makes WPF pick the default style keyed by this class, not the base class's.
      DefaultStyleKeyProperty.OverrideMetadata(
      typeof(ParticipantsInUATreeVw),
      new FrameworkPropertyMetadata(typeof(ParticipantsInUATreeVw)));
    }
  }
}
