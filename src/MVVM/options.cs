/*
 * View model whose Commands list raises PropertyChanged when the whole list is replaced; the
 * constructor seeds it with one Command named test with id 1. Adding to or removing from the
 * existing list raises no notification.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace AgentNotifications.MVVM
{
    public class options : INotifyPropertyChanged
    {
        #region Properties
        List<Command> _commands = new List<Command>();

        public List<Command> Commands
        {
            get { return _commands; }
            // Assigning a new list is what notifies bindings.
            set
            {
                _commands = value;
                OnPropertyChanged("Commands");
            }
        }
        #endregion

        public options()
        {
            List<Command> list = new List<Command>();
            var cmd = new Command("test",1);
            list.Add(cmd);
            Commands = list;
        }
        #region OnPropertyChanged Event Handling  
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string info)
        {
            // Copying the delegate first keeps an unsubscribe on another thread from making it
            // null between the check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(info));
            }
        }
        #endregion
    }
    /// <summary>
    /// Plain name and id pair without change notification, so later edits to its properties do not
    /// refresh bound views.
    /// </summary>
    public class Command
    {
        public string Name { get; set; }
        public int Id { get; set; }
        public Command(string name, int id)
        {
            Name = name;
            Id = id;
        }
    }
}
