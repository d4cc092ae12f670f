// Stands in for the USB IOCTLs that walk the host controllers, their hubs and ports: the controllers of the machine's
// device tree.
namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    using System.Collections.Generic;

    public static class USBEnumerationHelper
    {
        public static List<USBHostController> GetHostControllers() => DeviceTree.Load().Controllers;

        public class USBHostController
        {
            public USBHub RootHub { get; set; }

            public USBHub GetRootHub() => RootHub;
        }

        public class USBHub
        {
            /// <summary>Gets or sets the hub's instance id: its device's instance id, a backslash and the hub interface Guid.</summary>
            public string InstanceID { get; set; }

            public int PortCount { get; set; }

            public List<USBPort> Ports { get; set; } = new List<USBPort>();

            public List<USBPort> GetPorts() => Ports;
        }

        public class USBPort
        {
            public int PortNumber { get; set; }

            public bool IsHub { get; set; }

            public string Status { get; set; }

            public string Speed { get; set; }

            public USBHub Hub { get; set; }

            public USBDevice Device { get; set; }

            public USBHub GetUsbHub() => Hub;

            public USBDevice GetDevice() => Device;
        }

        public class USBDevice
        {
            public string DevInstanceID { get; set; }

            public int PortNumber { get; set; }

            public ushort VendorId { get; set; }

            public ushort ProductId { get; set; }

            public string Product { get; set; }

            public string Manufacturer { get; set; }

            public string SerialNumber { get; set; }

            /// <summary>Gets or sets bcdDevice as four digits.</summary>
            public string DevVersion { get; set; }

            /// <summary>Gets or sets bcdUSB as three digits.</summary>
            public string UsbSpecVersion { get; set; }
        }
    }
}
