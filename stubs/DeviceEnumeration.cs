// Stands in for SetupAPI's device enumeration: the device rows of the machine's device tree.
namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    using System;
    using System.Collections.Generic;

    public static class DeviceEnumeration
    {
        /// <summary>Adds each device of the given enumerator, by its instance id.</summary>
        public static void GetAllDevInfoForEnumerator(string enumerator, Dictionary<string, DeviceInformation> devices)
        {
            foreach (var device in DeviceTree.Load().Devices)
            {
                if (string.Equals(device.Enumerator, enumerator, StringComparison.OrdinalIgnoreCase))
                {
                    devices[device.InstanceId] = device;
                }
            }
        }

        public class DeviceInformation
        {
            public string InstanceId { get; set; }

            public string Name { get; set; }

            public string FriendlyName { get; set; }

            public string Manufacturer { get; set; }

            public string DriverProvider { get; set; }

            public string DriverVersion { get; set; }

            public DateTime DriverDate { get; set; }

            public string Service { get; set; }

            public string InfFile { get; set; }

            public string Location { get; set; }

            public string PDO { get; set; }

            public string Enumerator { get; set; }

            public string PnPClass { get; set; }

            public string ClassGuid { get; set; }

            public List<string> HardwareIds { get; set; }

            public List<string> CompatibleIds { get; set; }
        }
    }
}
