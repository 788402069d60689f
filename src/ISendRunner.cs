/*
 * Run fits EventHandler<TimeEventArgs>, so it can subscribe directly to ITimeManagable.Elapsed.
 */
namespace Calmelia.CanSnifferModel
{
    public interface ISendRunner
    {
        void Run(object sender, TimeEventArgs e);
        int SendingNumber {get;}
        bool IsRunning { get; set;}
    }
}
