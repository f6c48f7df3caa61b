// MineRex.Commands.RelayCommand, written from its callers: an ICommand over an Action<object> and an optional
// Predicate<object>; WPF asks CanExecute again when CommandManager suggests it.
using System;
using System.Windows.Input;

namespace MineRex.Commands
{
  public class RelayCommand : ICommand
  {
    readonly Action<object> m_Execute;
    readonly Predicate<object> m_CanExecute;

    public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
    {
      if (execute == null)
        throw new ArgumentNullException("execute");
      m_Execute = execute;
      m_CanExecute = canExecute;
    }

    public event EventHandler CanExecuteChanged
    {
      add { CommandManager.RequerySuggested += value; }
      remove { CommandManager.RequerySuggested -= value; }
    }

    public bool CanExecute(object parameter)
    {
      return m_CanExecute == null || m_CanExecute(parameter);
    }

    public void Execute(object parameter)
    {
      m_Execute(parameter);
    }
  }
}
