namespace Torritix.TechHub.Plugins
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Management;
    using System.Text;
    using System.Threading;
    using Torritix.TechHub.Common;
    using Torritix.TechHub.DiagnosticResults;
    using Torritix.TechHub.Sdk.Common;
    using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
    using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
    using Torritix.TechHub.Sdk.Common.Utilities.Logging;
    using Torritix.TechHub.Sdk.Metadata;
    using Torritix.TechHub.TelemetryData;
    using Google.Protobuf.WellKnownTypes;
    using static Torritix.TechHub.TelemetryData.UsbInfo.Types;
    using static Torritix.TechHub.Sdk.Common.Utilities.Helpers.DeviceEnumeration;
    using static Torritix.TechHub.Sdk.Common.Utilities.Helpers.USBEnumerationHelper;

    /// <summary>
    /// The USB Information Retriever.
    /// </summary>
    public class UsbInfoRetriever : DebugExProperty, IUsbInfoRetriever
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private readonly IDtpLog log;

        /// <summary>
        /// The USB connection status.
        /// </summary>
        private readonly IReadOnlyDictionary<string, UsbConnectionStatus> connectionStatus = new Dictionary<string, UsbConnectionStatus>()
        {
            { "NoDeviceConnected", UsbConnectionStatus.NoDeviceConnected },
            { "DeviceConnected", UsbConnectionStatus.DeviceConnected },
            { "DeviceFailedEnumeration", UsbConnectionStatus.DeviceFailedEnumeration },
            { "DeviceGeneralFailure", UsbConnectionStatus.DeviceGeneralFailure },
            { "DeviceCausedOvercurrent", UsbConnectionStatus.DeviceCausedOvercurrent },
            { "DeviceNotEnoughPower", UsbConnectionStatus.DeviceNotEnoughPower },
            { "DeviceNotEnoughBandwidth", UsbConnectionStatus.DeviceNotEnoughBandwidth },
            { "DeviceHubNestedTooDeeply", UsbConnectionStatus.DeviceHubNestedTooDeeply },
            { "DeviceInLegacyHub", UsbConnectionStatus.DeviceInLegacyHub },
        };

        /// <summary>
        /// The USB speed map.
        /// </summary>
        private readonly IReadOnlyDictionary<string, DeviceSpeed> usbSpeed = new Dictionary<string, DeviceSpeed>()
        {
            { "UsbLowSpeed", DeviceSpeed.LowSpeed },
            { "UsbFullSpeed", DeviceSpeed.FullSpeed },
            { "UsbHighSpeed", DeviceSpeed.HighSpeed },
            { "UsbSuperSpeed", DeviceSpeed.SuperSpeed },
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="UsbInfoRetriever"/> class.
        /// </summary>
        /// <param name="log">The log.</param>
        public UsbInfoRetriever(IDtpLog log)
            : base(log)
        {
            this.log = log;
        }

        #region Public Methods

        /// <summary>
        /// Collects the USB detailed information on the USB controllers.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// A list of <see cref="CommodityDataCommonFormat"/> representing the USB telemetry information.
        /// </returns>
        public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            try
            {
                // Cancellation is checked only here. The OperationCanceledException lands in the
                // catch below, so a cancelled call returns an empty list instead of throwing.
                cancellationToken.ThrowIfCancellationRequested();

                var usbDataList = this.GetAllUSBData();
                // With no USB data the overall "UsbPort_0" entry is not added either.
                if (usbDataList == null || usbDataList.Count == 0)
                {
                    return new List<CommodityDataCommonFormat>();
                }

                List<CommodityDataCommonFormat> commodityDataCommonFormat = new List<CommodityDataCommonFormat>(usbDataList.Count);

                // Convert each USB data to the common format
                foreach (var usbData in usbDataList)
                {
                    // A new UsbDiagnosticResult is created for each item only to supply its
                    // Metadata.
                    var commonFormatData = CommodityDataCommonFormat.GetCommonType<UsbInfo>(new UsbDiagnosticResult().Metadata, usbData.Info, usbData.ItemId);

                    commodityDataCommonFormat.Add(commonFormatData);
                }

                // Add overall test data result after enumerating usb devices
                commodityDataCommonFormat.Add(new ()
                {
                    DeviceItemId = "UsbPort_0",
                    Name = "UsbPort",
                    Description = "USB Ports",
                    Capability = { "USB Ports" },
                    DeviceType = Sdk.Metadata.CommodityType.USB,
                    MetadataId = ((IDatatypeMetadata)new UsbDiagnosticResult().Metadata).DatatypeId,
                    IsTestable = true,
                });

                // The overall "UsbPort_0" entry always comes last, after all controllers, hubs and
                // devices.
                return commodityDataCommonFormat;
            }
            catch (Exception ex)
            {
                this.log.Error(UsbDiagnostic.CollectErrorMessage).Debug(ex, nameof(this.CollectData));
                return new List<CommodityDataCommonFormat>();
            }
        }

        /// <summary>
        /// Gets the data of all the USB controllers, hubs and devices.
        /// </summary>
        /// <returns>The USB data list.</returns>
        public List<UsbDataEx> GetAllUSBData()
        {
            // Get All USB Devices Info
            var usbDevices = new Dictionary<string, DeviceInformation>();
            var systemDriverList = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // usbDevices must be filled before the walk, because CreateUSBData consumes its
            // entries as devices are matched.
            DeviceEnumeration.GetAllDevInfoForEnumerator("USB", usbDevices);
            this.GetAllSystemDrivers(systemDriverList);

            // Get USB Controller Info as starting devices
            var usbDataList = new List<UsbDataEx>();
            foreach (var hcd in GetHostControllers())
            {
                var rootHub = hcd.GetRootHub();
                // The key is InstanceID cut before its last backslash and upper-cased, so "A\B\C"
                // gives "A\B". The usbDevices lookup uses the default case-sensitive comparer, so
                // this key must match the casing of those keys. InstanceID needs at least one
                // backslash, or Substring gets a length of -1 and throws.
                var deviceInstanceId = rootHub.InstanceID.Substring(0, rootHub.InstanceID.LastIndexOf("\\")).ToUpper();
                // Unlike devices, controllers and hubs take their vendor, product and version from
                // the hardware ID, because no device descriptor is read for them.
                var usbData = this.CreateUSBData(usbDevices, systemDriverList, deviceInstanceId);
                this.SetUsbIdentificationData(usbData);
                usbData.PortCount = rootHub.PortCount;
                usbData.DeviceType = UsbDeviceType.Controller;
                usbData.Capability.Add("UsbHub");

                // Build USB controller UsbDataEx data
                usbDataList.Add(new UsbDataEx { CollectionTime = DateTime.UtcNow, ItemId = "UsbPort_" + deviceInstanceId, Info = usbData });

                // Recursively add downward devices
                this.AddUsbDevices(usbDevices, systemDriverList, rootHub, usbDataList);
            }

            return usbDataList;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Adds the USB devices down a USB hub.
        /// </summary>
        /// <param name="usbDevices">The list of USB devices.</param>
        /// <param name="systemDriverList">List of system drivers.</param>
        /// <param name="hub">The hub.</param>
        /// <param name="usbDataList">The list of USB data.</param>
        private void AddUsbDevices(Dictionary<string, DeviceInformation> usbDevices, Dictionary<string, string> systemDriverList, USBHub hub, List<UsbDataEx> usbDataList)
        {
            foreach (var port in hub.GetPorts())
            {
                // Recursion depth follows hub nesting. Every hub found adds one more level.
                if (port.IsHub)
                {
                    var hubDevice = port.GetUsbHub();
                    if (hubDevice != null)
                    {
                        var deviceInstanceId = hubDevice.InstanceID.Substring(0, hubDevice.InstanceID.LastIndexOf("\\")).ToUpper();
                        var usbData = this.CreateUSBData(usbDevices, systemDriverList, deviceInstanceId);
                        this.SetUsbIdentificationData(usbData);
                        usbData.PortCount = hubDevice.PortCount;
                        usbData.DeviceType = UsbDeviceType.Controller;
                        usbData.Capability.Add("UsbHub");

                        // Build USB hub UsbDataEx data
                        usbDataList.Add(new UsbDataEx { CollectionTime = DateTime.UtcNow, ItemId = "UsbPort_" + deviceInstanceId, Info = usbData });

                        // Recursively add downward devices
                        this.AddUsbDevices(usbDevices, systemDriverList, hubDevice, usbDataList);
                    }
                    else
                    {
                        // The port is still counted as a hub, so nothing below it is collected.
                        this.log.Error(UsbDiagnostic.ErrorMessage).Debug($"{nameof(this.AddUsbDevices)}: No USB hub found for {port.PortNumber}.");
                    }
                }
                else
                {
                    this.AddDevice(port, usbDevices, systemDriverList, usbDataList);
                }
            }
        }

        /// <summary>
        /// Add a device to the USB devices list.
        /// </summary>
        /// <param name="port">The USB port.</param>
        /// <param name="usbDevices">The list of USB devices.</param>
        /// <param name="systemDriverList">Lis of system drivers.</param>
        /// <param name="usbDataList">The collection of USB devices.</param>
        private void AddDevice(USBPort port, Dictionary<string, DeviceInformation> usbDevices, Dictionary<string, string> systemDriverList, List<UsbDataEx> usbDataList)
        {
            // A port with no device adds nothing and logs nothing.
            var device = port.GetDevice();
            if (device != null)
            {
                // Devices are keyed by the full DevInstanceID, untrimmed, unlike hubs and
                // controllers.
                var usbData = this.CreateUSBData(usbDevices, systemDriverList, device.DevInstanceID);
                // Status strings that are not in the map become Unknown.
                usbData.Status = this.connectionStatus.TryGetValue(port.Status, out var status) ? status : UsbConnectionStatus.Unknown;

                // Set speed
                usbData.UsbDeviceSpeed = this.usbSpeed.TryGetValue(port.Speed, out var deviceSpeed) ? deviceSpeed : DeviceSpeed.UnknownUsbDeviceSpeed;

                // This runs after CreateUSBData so that descriptor values can override the PnP
                // values.
                this.SetAdditionalUsbDeviceData(usbData, device);

                // Build USB device UsbDataEx data.
                usbDataList.Add(new UsbDataEx { CollectionTime = DateTime.UtcNow, ItemId = "UsbPort_" + device.DevInstanceID, Info = usbData });
            }
        }

        /// <summary>
        /// Create USB Data.
        /// </summary>
        /// <param name="usbDevices">The USB device list.</param>
        /// <param name="systemDriver">The system Driver list.</param>
        /// <param name="deviceInstanceId">The device Instance Id..</param>
        /// <returns>USB Data.</returns>
        private UsbInfo CreateUSBData(Dictionary<string, DeviceInformation> usbDevices, Dictionary<string, string> systemDriver, string deviceInstanceId)
        {
            try
            {
                var usbData = new UsbInfo();
                // A missing entry still yields a UsbInfo with only its id. The caller adds it to
                // the list either way.
                if (!usbDevices.TryGetValue(deviceInstanceId, out var usbDevice))
                {
                    this.log.Error(UsbDiagnostic.ErrorMessage).Debug($"{nameof(this.CreateUSBData)}: No USB data found for {deviceInstanceId}.");
                    usbData.DeviceInstanceId = deviceInstanceId;
                    return usbData;
                }

                usbData.DeviceInstanceId = deviceInstanceId;
                usbData.Name = usbDevice.Name;
                usbData.DeviceName = usbDevice.FriendlyName;
                usbData.DriverProvider = usbDevice.DriverProvider;
                usbData.DriverVersion = usbDevice.DriverVersion;
                usbData.Manufacturer = usbDevice.Manufacturer;
                usbData.Description = "Usb";
                usbData.Location = usbDevice.Location;
                usbData.Service = usbDevice.Service;
                // An empty or null service gives a null driver name without a lookup. An unknown
                // service also gives null.
                usbData.DriverName = string.IsNullOrEmpty(usbDevice.Service) ? null : systemDriver.GetValueOrDefault(usbDevice.Service);
                if (usbDevice.HardwareIds != null)
                {
                    usbData.HardwareIds.AddRange(usbDevice.HardwareIds);
                }

                usbData.InfName = usbDevice.InfFile;
                usbData.DeviceBusId = usbDevice.PDO;
                // SpecifyKind relabels the value as UTC without shifting it.
                // Timestamp.FromDateTime rejects any DateTime whose Kind is not Utc.
                usbData.DriverDate = Timestamp.FromDateTime(DateTime.SpecifyKind(usbDevice.DriverDate, DateTimeKind.Utc));
                usbData.Enumerator = usbDevice.Enumerator;
                usbData.PnpClass = usbDevice.PnPClass;
                usbData.ClassGuid = usbDevice.ClassGuid;

                SetCapability(usbData, usbDevice);

                // mark the matching device as consumed
                usbDevices.Remove(deviceInstanceId);
                return usbData;
            }
            catch (Exception ex)
            {
                this.log.Error(UsbDiagnostic.ErrorMessage).Debug($"{nameof(this.CreateUSBData)}: An exception occurred while creating {nameof(deviceInstanceId)} : {ex}");
                // Removal happens on failure as well, so a failing entry is not attempted again
                // for a later hub or device.
                usbDevices.Remove(deviceInstanceId);
                return new UsbInfo { DeviceInstanceId = deviceInstanceId };
            }
        }

        /// <summary>
        /// Generate capability tags for the USB device.
        /// </summary>
        /// <param name="usbData">UsbInfo instance reference that holds the USB device data</param>
        /// <param name="usbDevice">DeviceInformation instance that holds USB device data</param>
        private static void SetCapability(UsbInfo usbData, DeviceInformation usbDevice)
        {
            // add default capability for all USB device
            usbData.Capability.Add("USB");

            // process additional capability from USB device information
            if (usbDevice.CompatibleIds != null)
            {
                // Contains is case-sensitive, so only upper-case "COMPOSITE" adds the tag.
                if (usbDevice.CompatibleIds.Any(s => s.Contains("COMPOSITE")))
                {
                    usbData.Capability.Add("USBComposite");
                }
            }

            // no further capability when the PnP class is empty or "USB"
            if (string.IsNullOrEmpty(usbDevice.PnPClass) || string.Equals(usbDevice.PnPClass, "USB", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            /* The device has a PnP class other than "USB"; add it as a capability. Some PnP class names contain the
             * string "Class", which is removed from the capability value.
             */

            var index = usbDevice.PnPClass.IndexOf("Class");
            // The check is "> 0" rather than ">= 0", so a class name that starts with "Class" is
            // kept whole. Otherwise only the first "Class" is removed, so "FooClass" becomes
            // "Foo".
            if (index > 0)
            {
                usbData.Capability.Add(usbDevice.PnPClass.Remove(index, 5));
            }
            else
            {
                usbData.Capability.Add(usbDevice.PnPClass);
            }
        }

        /// <summary>
        /// Set additional USB Device data.
        /// </summary>
        /// <param name="usbData">The USB Data.</param>
        /// <param name="usbdevice">The USB device.</param>
        private void SetAdditionalUsbDeviceData(UsbInfo usbData, USBDevice usbdevice)
        {
            // Set info
            usbData.DeviceType = UsbDeviceType.Device;
            usbData.PortNumber = usbdevice.PortNumber;
            // Descriptor strings replace the PnP names only when they are non-empty.
            usbData.DeviceName = string.IsNullOrEmpty(usbdevice.Product) ? usbData.DeviceName : usbdevice.Product;
            usbData.Manufacturer = string.IsNullOrEmpty(usbdevice.Manufacturer) ? usbData.Manufacturer : usbdevice.Manufacturer;
            usbData.SerialNumber = usbdevice.SerialNumber;
            // The ID is upper-case hex padded to four digits, so 1118 becomes "045E", the same
            // form Extract pulls from hardware IDs.
            usbData.VendorId = usbdevice.VendorId.ToString("X4");
            usbData.ProductId = usbdevice.ProductId.ToString("X4");
            usbData.DeviceVersion = FormatDeviceVersion(usbdevice.DevVersion);
            usbData.UsbSpecVersion = string.IsNullOrEmpty(usbdevice.UsbSpecVersion) ? null : usbdevice.UsbSpecVersion.Insert(1, ".");
            if (!string.IsNullOrEmpty(usbdevice.UsbSpecVersion))
            {
                usbData.Capability.Add($"USB{usbdevice.UsbSpecVersion[0]}");
            }

            // Note: This is an estimate - real data is unknown on Windows.
            // 100 mA for low speed, 900 mA for high and super speed, 500 mA otherwise.
            usbData.USBMaxBusPowerConsumptionInmA = usbData.UsbDeviceSpeed == DeviceSpeed.LowSpeed ? 100 :
                                                        (usbData.UsbDeviceSpeed == DeviceSpeed.SuperSpeed || usbData.UsbDeviceSpeed == DeviceSpeed.HighSpeed) ? 900 : 500;
        }

        /// <summary>
        /// Set USB identification data.
        /// </summary>
        /// <param name="usbData">USB data.</param>
        private void SetUsbIdentificationData(UsbInfo usbData)
        {
            if (usbData.HardwareIds == null || usbData.HardwareIds.Count == 0)
            {
                return;
            }

            // Only the first hardware ID is parsed. Each field is null when its name is not found.
            var deviceIdString = usbData.HardwareIds.First();

            // Extract vendor ID
            var id = Extract(deviceIdString, "VID_") ?? Extract(deviceIdString, "VID") ?? Extract(deviceIdString, "VEN_");
            usbData.VendorId = id;

            // Extract product ID
            id = Extract(deviceIdString, "PID_") ?? Extract(deviceIdString, "PID");
            usbData.ProductId = id;

            // Extract device version
            id = Extract(deviceIdString, "REV_") ?? Extract(deviceIdString, "REV");
            usbData.DeviceVersion = FormatDeviceVersion(id);
        }

        /// <summary>
        /// Format device version string.
        /// </summary>
        /// <param name="deviceRevision">The device revision.</param>
        /// <returns>Formatted device version string.</returns>
        private static string FormatDeviceVersion(string deviceRevision)
        {
            // Only exactly four hex characters are formatted. "0110" becomes "1.1.0". The major
            // part is printed as hex and the minor and micro parts as decimal, so "10A5" gives
            // "10.10.5". Non-hex characters make int.Parse throw FormatException, which
            // CollectData's catch turns into an empty result.
            if (string.IsNullOrEmpty(deviceRevision) || deviceRevision.Length != 4)
            {
                return null;
            }

            // Major
            var number = int.Parse(deviceRevision.Substring(0, 2), NumberStyles.HexNumber);
            var version = new StringBuilder(number.ToString("X") + ".");

            // Minor
            number = int.Parse(deviceRevision.Substring(2, 1), NumberStyles.HexNumber);
            version.Append(number.ToString() + ".");

            // Micro or Sub-Minor
            number = int.Parse(deviceRevision.Substring(3, 1), NumberStyles.HexNumber);
            version.Append(number);

            return version.ToString();
        }

        /// <summary>
        /// Extract a value portion from the string that follows the info name given.
        /// </summary>
        /// <param name="source">The source hardware id string.</param>
        /// <param name="infoName">The name expected in the source string.</param>
        /// <returns>The stored value or null if not found.</returns>
        private static string Extract(string source, string infoName)
        {
            var index = source.IndexOf(infoName);
            if (index < 0)
            {
                return null;
            }

            // Exactly four characters must follow the name. From "USB\VID_045E&PID_0040", "VID_"
            // yields "045E"; a shorter tail yields null.
            if (index + infoName.Length + 4 > source.Length)
            {
                return null;
            }

            return source.Substring(index + infoName.Length, 4);
        }

        /// <summary>
        /// Gets all system drivers.
        /// </summary>
        /// <param name="systemDriverList">List of system drivers.</param>
        private void GetAllSystemDrivers(Dictionary<string, string> systemDriverList)
        {
            using (var driverCollection = new SmarterWmiHelper("Win32_SystemDriver").Get())
            {
                // With no WMI result the driver map stays empty, and every DriverName becomes
                // null.
                if (driverCollection == null)
                {
                    this.log.Error(UsbDiagnostic.ErrorMessage).Debug("Unknown error during SystemDriver WMI query");
                    return;
                }

                foreach (var driver in driverCollection)
                {
                    // Names must be unique regardless of case, because of the comparer. A
                    // duplicate or null name throws out of GetAllUSBData, and CollectData then
                    // returns an empty list.
                    systemDriverList.Add(driver.GetValueOrDefault<string>("Name"), driver.GetValueOrDefault<string>("PathName"));
                }
            }
        }
        #endregion
    }
}
