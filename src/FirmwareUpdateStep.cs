namespace Wonderboom_FW_update
{
    /// <summary>
    /// Steps of the update state machine. StartUpdate comes first, so a fresh view model starts on
    /// the neutral step.
    /// </summary>
    public enum FirmwareUpdateStep
    {
        StartUpdate,
        Connecting,
        PrepareUpdate,
        ProcessingUpdate,
        Uploading,
        Validating,
        Competing,
        Reboot,
        UpdateDone,
        UpToDate,
        UpdateLowBattery,
        UpdateCancelled,
        UpdateFailed,
        UnknownVersion,
        UnknownDevice,
        Disconnected
    }
}
