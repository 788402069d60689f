/*
 * Scanner contract whose COMs list and IsScanning flag are announced through PropertyChanged,
 * which the description linker relies on to track devices.
 */
using MPProject.CommunicationClassLibrary;
using System.Collections.Generic;
using System.ComponentModel;

namespace Calmelia.CanSnifferModel
{
    /// <summary>
    /// Вид интерфейса для работы со сканированием устройств.
    /// </summary>
    public interface IATMXDeviceScannner : INotifyPropertyChanged
    {
        IEnumerable<CalmeliaSnifferDeviceSpec> COMs { get; }
        bool IsScanning { get; }
        void Scan();
    }
}
