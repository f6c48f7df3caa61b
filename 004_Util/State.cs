/*
 * A name-and-code pair, plus an observable collection type for such pairs that is created empty
 * for binding or filling.
 */
using System.Collections.ObjectModel;

namespace MineRex
{
  public class State
  {
    public string Name { get; set; }
    public string Code { get; set; }
    public State()
    { }
  }

  public class BrazilianStateList : ObservableCollection<State>
  {
    public BrazilianStateList()
      : base()
    {
    }
  }

}
