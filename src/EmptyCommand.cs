/*
 * Stands for a script line that made no command, so that command positions follow script lines.
 * Start hands over at once: the runner starts the next command, which the command before this one
 * has already prepared.
 */
namespace Calmelia.CanSnifferModel
{
    public class EmptyCommand : ScriptCommand
    {
        /// <summary>
        /// True when the line held text that made no command, false for a blank or comment line.
        /// </summary>
        public bool HasUnparsedText { get; private set; }

        public EmptyCommand(IScriptRunner scriptRunner, bool hasUnparsedText)
            : base(scriptRunner)
        {
            HasUnparsedText = hasUnparsedText;
        }

        public override void Start()
        {
            this.scriptRunner.StartNextCommand(this);
        }
    }
}
