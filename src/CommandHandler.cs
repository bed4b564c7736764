using System;
using System.Windows.Input;

namespace Wonderboom_FW_update
{
    /// <summary>
    /// Command over an action. A parameter that is not a T, or none at all, is passed on as
    /// default(T).
    /// </summary>
    public class CommandHandler<T> : ICommand
    {
        private readonly Action<T> action;

        public CommandHandler(Action<T> action)
        {
            this.action = action;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            action(parameter is T value ? value : default(T));
        }
    }
}
