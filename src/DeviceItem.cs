namespace Wonderboom_FW_update
{
    /// <summary>
    /// A device found by a scan, with its config and what was read from it.
    /// </summary>
    public class DeviceItem
    {
        public BtDevice BtDevice { get; set; }
        public DeviceInfo DeviceInfo { get; set; }
        /// <summary>
        /// Folder of the device's files below the project, such as Assets/Speaker.
        /// </summary>
        public string DataPath { get; set; }
        public string CurrentVersion { get; set; }
        public BatteryInfo BatteryInfo { get; set; }
        public int BatteryLevel => BatteryInfo.level;

        /// <summary>
        /// Manifest resource name of the firmware file DataPath/Firmware embedded in this assembly.
        /// </summary>
        public string FirmwareSource =>
            $"{typeof(DeviceItem).Namespace}.{DataPath.Replace('/', '.')}.{DeviceInfo.Firmware}";
    }
}
