/*
 * A logic-free control whose visual tree comes from a style found by its type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MineRex;
using Csla;
namespace ClientPA.Views
{
  using System.Windows;
  
  public class UnidadesAdministrativasVw : Csla.ViewControlBase
  {
    public UnidadesAdministrativasVw()
        : base()
    {
    }
    static UnidadesAdministrativasVw()
    {
      // Without it, the key inherited from the base class would be used.
      DefaultStyleKeyProperty.OverrideMetadata(
      typeof(UnidadesAdministrativasVw),
      new FrameworkPropertyMetadata(typeof(UnidadesAdministrativasVw)));
    }
  }
}
