/*
 * Carries one firmware update progress report to event handlers. The report is a completion
 * percentage, a message and a failure flag, held in public fields that the constructor sets.
 */
using System;

namespace DFU_Example
{
    public class FirmwareUpdateProgressEventArgs : EventArgs
    {
        public float Percentage;
        public String Message;
        public bool Failed;

        public FirmwareUpdateProgressEventArgs(float Percentage, String Message, bool Failed)
        {
            this.Percentage = Percentage;
            this.Message = Message;
            this.Failed = Failed;
        }
    }
}
