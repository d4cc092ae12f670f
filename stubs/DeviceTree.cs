// Stands in for the machine's devices as Windows reports them: the JSON file named by USB_DEVICE_TREE, read afresh at
// each call; unset, the machine has no USB devices.
namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text.Json;
    using static Torritix.TechHub.Sdk.Common.Utilities.Helpers.DeviceEnumeration;
    using static Torritix.TechHub.Sdk.Common.Utilities.Helpers.USBEnumerationHelper;

    internal class DeviceTree
    {
        public List<DeviceInformation> Devices { get; set; } = new List<DeviceInformation>();

        public List<USBHostController> Controllers { get; set; } = new List<USBHostController>();

        public Dictionary<string, WmiRows> Wmi { get; set; } = new Dictionary<string, WmiRows>();

        public static DeviceTree Load()
        {
            var path = Environment.GetEnvironmentVariable("USB_DEVICE_TREE");
            return string.IsNullOrEmpty(path) ? new DeviceTree() : JsonSerializer.Deserialize<DeviceTree>(File.ReadAllText(path));
        }
    }
}
