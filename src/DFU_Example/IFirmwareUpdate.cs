/*
 * Contract for DFU firmware updating that reports progress through OnFirmwareUpdateProgress.
 * ParseDFU_File returns whether it could read the file's VID, PID and version.
 */
using System;


namespace DFU_Example
{
	/// <summary>
	/// Defines the interface for a class that provides device firmware upgrading
	/// </summary>
	public interface IFirmwareUpdate
	{
		// Signals that that a device firmware progress event has occurred.
		event FirmwareUpdateProgressEventHandler OnFirmwareUpdateProgress; 
		void UpdateFirmware(string devicePath, string DFU_FilePath, bool DoMassErase);
		void MassErase();
		bool ParseDFU_File(string Filepath, out UInt16 VID, out UInt16 PID, out UInt16 Version);	
	}
}
