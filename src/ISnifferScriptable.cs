/*
 * An object with a Script flag that can be read and set.
 */
namespace Calmelia.CanSnifferModel
{
    public  interface ISnifferScriptable
    {
        bool Script { get; set; }
    }
}
