/*
 * Runs a loaded list of script commands one after another, optionally wrapping back to the first.
 * LoadCommands fills the list and an instance-to-index map. Start launches the first command that
 * is not an EmptyCommand. Each running command reports completion through StartNextCommand, which
 * only queues it; the Run task takes it from the queue and starts the one after.
 * PrepareNextCommand prepares upcoming commands ahead of time. List, index and state changes all
 * happen under synchObject, and LoadCommands must be called before Start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Calmelia.CanSnifferModel
{
    public class StandardScriptRunner : IScriptRunner, INotifyPropertyChanged, ICommandLoadable
    {
        /// <summary>
        /// Stays -1 until a non-empty list is loaded; Start and Stop reset it to 0.
        /// </summary>
        private int commandNumber = -1;
        /// <summary>
        /// Guards the command list, the index map and the state against both callers and the Run
        /// task.
        /// </summary>
        private object synchObject = new object();
        public IScriptCommand CurrentCommand
        {
            get
            {
                return currentCommand;
            }
            set
            {
                currentCommand = value;
                NotifyPropertyChange("CurrentCommand");
            }
        }
        public bool Loop 
        {
            get { return loop; }
            set
            {
                loop = value;
                NotifyPropertyChange("Loop");
            }
        }
        /// <summary>
        /// Hands finished commands from StartNextCommand to Run in arrival order.
        /// </summary>
        private BlockingCollection<object> commandQueue = new BlockingCollection<object>();

        private IScriptCommand currentCommand;
        private List<IScriptCommand> scriptCommands;
        /// <summary>
        /// Gives each command instance its list position, so a finished command can find its
        /// successor.
        /// </summary>
        private Dictionary<IScriptCommand, int> scriptCommandIndexes;
        private bool loop;
        private CommandStates commandState;

        private Task startNextCommandTask;

        public IEnumerable<IScriptCommand> Commands
        {
            get
            {
                return scriptCommands;
            }
        }

        public int CommandNumber 
        {
            get
            {
                return commandNumber;
            }
            set
            {
                commandNumber = value;
                NotifyPropertyChange("CommandNumber");
            }
        }

        public StandardScriptRunner()
        {
            startNextCommandTask = new Task(Run);
            startNextCommandTask.Start();
        }

        /// <summary>
        /// Replaces the list only while idle and returns false when a script is executing. The old
        /// commands are stopped first. Passing the same instance twice makes Dictionary.Add throw.
        /// Notifications are raised after the lock is released.
        /// </summary>
        public bool LoadCommands(IEnumerable<IScriptCommand> commands)
        {
            var ret = false; 
            lock (synchObject)
            {
                if (State == CommandStates.None)
                {
                    if (scriptCommands != null)
                    {
                        foreach (var command in scriptCommands)
                        {
                            command.Stop();
                        }
                    }

                    scriptCommands = new List<IScriptCommand>(commands);
                    if (scriptCommands.Any())
                    {
                        CurrentCommand = scriptCommands[0];
                        commandNumber = 0;
                    }

                    var index = 0;
                    scriptCommandIndexes = new Dictionary<IScriptCommand, int>();
                    foreach (var scriptCommand in scriptCommands)
                    {
                        scriptCommandIndexes.Add(scriptCommand, index++);
                    }

                    ret = true;
                }
            }

            if (ret)
            {
                NotifyPropertyChange("Commands");
                NotifyPropertyChange("CommandNumber");
                NotifyPropertyChange("CurrentCommand");
            }

            return ret;
        }
            
        /// <summary>
        /// Returns true only when some non-empty command exists. It always restarts from the
        /// beginning of the list, also from Pausing. State and CurrentCommand notifications are
        /// raised even when nothing started.
        /// </summary>
        public bool Start()
        {
            bool res = false;
            lock (synchObject)
            {
                if (State == CommandStates.None || State == CommandStates.Pausing)
                {
                    if (scriptCommands.Any(x => !(x is EmptyCommand)))
                        if (commandNumber < scriptCommands.Count)
                        {
                            // A paused command is stopped first, so it no longer waits on the
                            // time manager that the commands share.
                            if (State == CommandStates.Pausing)
                                currentCommand.Stop();
                            commandNumber = 0;
                            // Skips leading EmptyCommand entries, and the Any check above makes
                            // sure it stops inside the list. Example: with [Empty, Empty, A],
                            // commandNumber ends at 2 and A is current.
                            while ((currentCommand = scriptCommands[commandNumber]) is EmptyCommand)
                                ++commandNumber;
                            commandState = CommandStates.Executing;

                            currentCommand.Prepare();
                            currentCommand.Start();
                            res = true;
                        }
                }
            }

            NotifyPropertyChange("State");
            NotifyPropertyChange("CurrentCommand");
            return res;
        }

        /// <summary>
        /// Does nothing if no command was ever current. Otherwise it stops the current command and
        /// rewinds to 0, so the next Start begins again at the first non-empty command.
        /// </summary>
        public void Stop()
        {
            lock (synchObject)
            {
                if (currentCommand != null)
                {
                    currentCommand.Stop();
                    commandNumber = 0;
                    commandState = CommandStates.None;
                }
            }

            NotifyPropertyChange("State");
            NotifyPropertyChange("CommandNumber");
        }

        /// <summary>
        /// Pauses the current command while the script is executing; otherwise it does nothing.
        /// </summary>
        public void Pause()
        {
            var paused = false;
            lock (synchObject)
            {
                if (commandState == CommandStates.Executing)
                {
                    currentCommand.Pause();
                    commandState = CommandStates.Pausing;
                    paused = true;
                }
            }

            if (paused)
                NotifyPropertyChange("State");
        }

        /// <summary>
        /// Prepares the commands after scriptCommand until one that is not an EmptyCommand has been
        /// prepared. Example with [A, Empty, B] and A: offset 1 prepares Empty, then offset 2
        /// prepares B and stops. From the last entry with Loop on, the offset becomes
        /// -commandIndex, so index 0 comes next; with Loop off nothing is prepared. An unknown
        /// command is ignored.
        /// </summary>
        public void PrepareNextCommand(IScriptCommand scriptCommand)
        {
            lock (synchObject)
            {
                int offset = 0;
                if (scriptCommands.Any() && scriptCommandIndexes.TryGetValue(scriptCommand, out int commandIndex))
                    do
                    {
                        if (commandIndex + offset < scriptCommands.Count - 1)
                            ++offset;
                        else if (loop)
                            offset = -commandIndex;
                        else
                            break;
                        scriptCommands[commandIndex + offset].Prepare();
                    } while (scriptCommands[commandIndex + offset] is EmptyCommand);
            }
        }

        /// <summary>
        /// Only queues the command, so its successor starts on the Run task and the caller returns
        /// at once.
        /// </summary>
        public void StartNextCommand(IScriptCommand scriptCommand)
        {
            commandQueue.Add(scriptCommand);
        }


        public CommandStates State
        {
            get
            {
                return commandState;
            }

            private set
            {
                commandState = value;
                NotifyPropertyChange("State");
            }
        }

        /// <summary>
        /// Consumes finished commands for the life of the runner. A finished command at index i
        /// starts i+1. At the last index, CommandNumber goes back to 0, and the runner either
        /// restarts index 0 (Loop on) or stops and returns to None. Example: with three commands
        /// and Loop on, finishing index 2 starts index 0. Completions that arrive while not
        /// Executing are dropped.
        /// </summary>
        private void Run()
        {
            foreach (var commandObj in commandQueue.GetConsumingEnumerable())
            {
                if (commandObj is IScriptCommand && scriptCommandIndexes.TryGetValue(commandObj as ScriptCommand, out var commandIndex))
                {
                    lock (synchObject)
                    {
                        if (scriptCommands.Any() && State == CommandStates.Executing)
                        {
                            if (commandIndex < scriptCommands.Count - 1)
                            {
                                scriptCommands[commandIndex + 1].Start();
                                CommandNumber = commandIndex + 1;
                                CurrentCommand = scriptCommands[commandNumber];
                            }
                            else
                            {
                                CommandNumber = 0;
                                if (loop)
                                {
                                    // Wraps straight to index 0, without the EmptyCommand skipping
                                    // that Start does.
                                    CurrentCommand = scriptCommands[0];
                                    CurrentCommand.Start();
                                }
                                else
                                {
                                    CurrentCommand.Stop();
                                    State = CommandStates.None;
                                }
                            }
                        }
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChange(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
