/*
 * Base of every script command. It keeps the runner that moves the script on, the command's state
 * and the script line it came from, and raises an event for each step of the command's life. The
 * subclasses decide when a command is finished and hand over to the runner.
 */
using System;
using System.ComponentModel;

namespace Calmelia.CanSnifferModel
{
    public abstract class ScriptCommand : IScriptCommand, INotifyPropertyChanged
    {
        protected enum Events { Start, Stop, Pause, Finish, Prepare }

        protected IScriptRunner scriptRunner;

        private CommandStates commandState;

        public CommandStates CommandState
        {
            get
            {
                return commandState;
            }
            protected set
            {
                commandState = value;
                NotifyPropertyChange("CommandState");
            }
        }

        /// <summary>
        /// The script line the command was made from, as the user wrote it.
        /// </summary>
        public string UserEntry { get; set; }

        public ScriptCommand(IScriptRunner scriptRunner)
        {
            this.scriptRunner = scriptRunner;
        }

        public virtual void Start()
        {
            CommandState = CommandStates.Executing;
            NotifyAction(Events.Start);
        }

        public virtual void Stop()
        {
            CommandState = CommandStates.None;
            NotifyAction(Events.Stop);
        }

        public virtual void Pause()
        {
            CommandState = CommandStates.Pausing;
            NotifyAction(Events.Pause);
        }

        public virtual void Prepare()
        {
            NotifyAction(Events.Prepare);
        }

        public event EventHandler Started;
        public event EventHandler Stoppped;
        public event EventHandler Paused;
        public event EventHandler Finished;
        public event EventHandler Prepared;

        protected void NotifyAction(Events action)
        {
            EventHandler handler;
            switch (action)
            {
                case Events.Start:
                    handler = Started;
                    break;
                case Events.Stop:
                    handler = Stoppped;
                    break;
                case Events.Pause:
                    handler = Paused;
                    break;
                case Events.Finish:
                    handler = Finished;
                    break;
                default:
                    handler = Prepared;
                    break;
            }

            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChange(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
