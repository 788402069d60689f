namespace DFU_Example
{
    /// <summary>
    /// This is the signature of the event handler when using the FirmwareUpdateProgress event
    /// of the firmware update class.
    /// </summary>
    /// <param name="sender">The instance of firmware update that created the event</param>
    /// <param name="e">The progress event argument</param>
    public delegate void FirmwareUpdateProgressEventHandler(object sender, FirmwareUpdateProgressEventArgs e);
}
