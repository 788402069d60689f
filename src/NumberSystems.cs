/*
 * Selectable number bases: none, binary or hexadecimal.
 */
namespace Calmelia.CanSnifferModel
{
    public enum NumberSystems
    {
        None,
        Binary,
        Hexadecimal
    }
}
