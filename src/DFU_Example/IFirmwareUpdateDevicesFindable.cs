/*
 * Finds attached DFU devices, either all of them or only those matching a vid and pid.
 */
using System.Collections.Generic;

namespace DFU_Example
{
    public interface IFirmwareUpdateDevicesFindable
    {
        List<DFUDevice> FindDFU_Devices();
        List<DFUDevice> FindDFU_Devices(ushort vid, ushort pid); 
    }
}
