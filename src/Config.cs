using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Wonderboom_FW_update
{
    /// <summary>
    /// Application settings and the supported devices, read from Assets/config.json.
    /// </summary>
    public class Config
    {
        public string AppTitle { get; set; }
        public string AppVersion { get; set; }
        public string SupportLink { get; set; }
        public string EulaLink { get; set; }
        public string PolicyLink { get; set; }
        public string FAQLink { get; set; }
        public string LocalizationPath { get; set; }
        /// <summary>
        /// Data folder of devices that have no config of their own.
        /// </summary>
        public string CommonPath { get; set; }
        public bool IsMultiDevice { get; set; }
        /// <summary>
        /// Project names offered in single-device mode.
        /// </summary>
        public List<string> SupportedDeviceConfigs { get; } = new List<string>();
        public int ScanRepeats { get; set; }
        /// <summary>
        /// Pause between two scan rounds, in seconds.
        /// </summary>
        public int ScanTimeout { get; set; }
        public byte TimeoutMultiplier { get; set; }
        public List<Device> Devices { get; } = new List<Device>();

        public DeviceInfo UnknownDevice { get; } = new DeviceInfo() { Name = "Unknown" };

        /// <summary>
        /// In single-device mode the first supported device, otherwise null.
        /// </summary>
        public Device DefaultConfig =>
            IsMultiDevice
            ? null
            : Devices.FirstOrDefault(d => SupportedDeviceConfigs.Contains(d.DeviceInfo.ProjectName));

        /// <summary>
        /// Fills this instance from Assets/config.json beside the executable; without that file
        /// nothing is loaded and Devices stays empty.
        /// </summary>
        public void Load()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "config.json");
            if (File.Exists(path))
            {
                JsonConvert.PopulateObject(File.ReadAllText(path), this);
            }
        }

        /// <summary>
        /// The device one of whose address prefixes begins the 12-digit hex form of the address.
        /// </summary>
        public Device GetConfig(ulong address)
        {
            string hex = address.ToString("X12");
            return Devices.FirstOrDefault(d => d.Addresses.Any(a => hex.StartsWith(a, StringComparison.OrdinalIgnoreCase)));
        }

        public Device FindConfigByVersion(string version)
        {
            return Devices.FirstOrDefault(d => d.DeviceInfo.Versions.Contains(version));
        }
    }

    public class Device
    {
        /// <summary>
        /// Data folder of the device, such as Assets/Speaker.
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// Hex prefixes of the device's Bluetooth addresses.
        /// </summary>
        public List<string> Addresses { get; } = new List<string>();
        public DeviceInfo DeviceInfo { get; set; }
    }

    public class DeviceInfo
    {
        public string Name { get; set; }
        public string ProjectName { get; set; }
        public string HwVersion { get; set; }
        /// <summary>
        /// The latest firmware version, the one that Firmware holds.
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Versions by which a device is recognised as this one.
        /// </summary>
        public List<string> Versions { get; } = new List<string>();
        /// <summary>
        /// File name of the firmware in the device's data folder.
        /// </summary>
        public string Firmware { get; set; }
        public bool CleanNV { get; set; }
        public bool NoBattery { get; set; }
    }
}
