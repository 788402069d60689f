/*
 * Tests a data byte array and returns whether it matches.
 */
namespace Calmelia.CanSnifferModel
{
    public interface IComparer
    {
        bool Compare(byte[] data);
    }
}
