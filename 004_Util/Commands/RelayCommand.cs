using System;
using System.Windows.Input;

namespace MineRex.Commands
{
  /// <summary>An ICommand over an action and an optional predicate on the command's parameter; WPF asks CanExecute
  /// again when CommandManager suggests it.</summary>
  public class RelayCommand : ICommand
  {
    readonly Action<object> m_Execute;
    readonly Predicate<object> m_CanExecute;

    public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
    {
      // A command must always have an action. The predicate may be null.
      if (execute == null)
        throw new ArgumentNullException("execute");
      m_Execute = execute;
      m_CanExecute = canExecute;
    }

    /// <summary>
    /// Hooks CommandManager.RequerySuggested, so bound controls re-ask CanExecute when WPF suggests
    /// a requery, such as after input or focus changes.
    /// </summary>
    public event EventHandler CanExecuteChanged
    {
      add { CommandManager.RequerySuggested += value; }
      remove { CommandManager.RequerySuggested -= value; }
    }

    public bool CanExecute(object parameter)
    {
      // With no predicate, the command can always execute.
      return m_CanExecute == null || m_CanExecute(parameter);
    }

    public void Execute(object parameter)
    {
      m_Execute(parameter);
    }
  }
}
