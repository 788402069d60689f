/*
 * Script runner: Start reports success, Stop and Pause control the run, and PrepareNextCommand and
 * StartNextCommand act on single commands, with State readable and PropertyChanged available.
 */
using System.ComponentModel;

namespace Calmelia.CanSnifferModel
{
    public interface IScriptRunner: INotifyPropertyChanged
    {
        bool Start();
        void Stop();
        void Pause();
        void PrepareNextCommand(IScriptCommand scriptCommand);        
        void StartNextCommand(IScriptCommand scriptCommand);
        CommandStates State { get; }
    }
}
