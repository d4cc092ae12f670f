/*
 * These tests build the plug-in the way the agent does and then drive it. The variable
 * USB_DEVICE_TREE names a JSON device tree, and every stub reads that file again at each call, so
 * the value that LoadPlugin sets has to stay in place until the plug-in has finished. The tests
 * cover CollectData, the remote-session check and the diagnostic run. In the diagnostic run, a
 * StringReader feeds the UI engine its verdicts, and an in-memory sink records every progress
 * update.
 */
namespace Torritix.TechHub.Plugins.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using Torritix.Client.Framework.Common.Annotations;
    using Torritix.Client.Framework.Interfaces;
    using Torritix.TechHub.Common;
    using Torritix.TechHub.Common.Utilities.BaseClasses;
    using Torritix.TechHub.DiagnosticResults;
    using Torritix.TechHub.TelemetryData;
    using Xunit;
    using static Torritix.TechHub.TelemetryData.UsbInfo.Types;

    /// <summary>
    /// The plug-in's jobs, run as the agent runs them. One class: the device tree is named by a process-wide variable.
    /// </summary>
    public class UsbDiagnosticTests
    {
        /// <summary>
        /// This path is beside the test binaries, and the expected ids, counts and values below
        /// come from this tree.
        /// </summary>
        private static readonly string SampleTree = Path.Combine(AppContext.BaseDirectory, "usb-devices.json");

        [Fact]
        public void AgentFindsAndConstructsThePluginClass()
        {
            // Passing null clears the variable, so the plug-in sees a machine with no USB devices;
            // this test checks only discovery and construction.
            var plugin = LoadPlugin(null);

            Assert.IsType<UsbDiagnostic>(plugin);
            Assert.Equal("USB Diagnostics Plugin", plugin.GetType().GetCustomAttribute<PluginAttribute>().Name);
        }

        [Fact]
        public void CollectDataReturnsEachControllerHubAndDeviceThenTheOverallEntry()
        {
            var entries = LoadPlugin(SampleTree).CollectData(CancellationToken.None);
            // Only entries that carry a telemetry message are keyed by item id. ToDictionary
            // throws on a duplicate id, so this line also checks that those ids are unique.
            var info = entries.Where(e => e.Data != null).ToDictionary(e => e.DeviceItemId, e => (UsbInfo)e.Data);

            Assert.Equal(6, entries.Count);
            // Item ids are "UsbPort_" followed by the instance id. The root hub is expected to be
            // typed as a Controller and to report 4 ports.
            var rootHub = info[@"UsbPort_USB\ROOT_HUB30\4&2A4F1C3&0&0"];
            Assert.Equal((UsbDeviceType.Controller, 4, "8086", "9D2F", "0.2.1"), (rootHub.DeviceType, rootHub.PortCount, rootHub.VendorId, rootHub.ProductId, rootHub.DeviceVersion));
            Assert.Contains("UsbHub", info[@"UsbPort_USB\VID_05E3&PID_0610\5&1A2B3C4D&0&1"].Capability);

            var receiver = info[@"UsbPort_USB\VID_046D&PID_C52B\6&3B5F0A1&0&1"];
            Assert.Equal(new[] { "USB", "USBComposite", "HID", "USB2" }, receiver.Capability);
            Assert.Equal(("046D", "C52B", "12.0.1", "2.00", DeviceSpeed.FullSpeed, 500), (receiver.VendorId, receiver.ProductId, receiver.DeviceVersion, receiver.UsbSpecVersion, receiver.UsbDeviceSpeed, receiver.USBMaxBusPowerConsumptionInmA));
            Assert.Equal((UsbConnectionStatus.DeviceConnected, @"C:\Windows\system32\drivers\hidusb.sys"), (receiver.Status, receiver.DriverName));

            var storage = info[@"UsbPort_USB\VID_0781&PID_5583\4C530001230616116354"];
            Assert.Equal(("4C530001230616116354", DeviceSpeed.SuperSpeed, 900), (storage.SerialNumber, storage.UsbDeviceSpeed, storage.USBMaxBusPowerConsumptionInmA));

            // A driver row named in other letter case serves its device; a service without a row leaves only the driver name empty.
            Assert.Equal(("USB Mass Storage Device", "USBSTOR", null), (storage.Name, storage.Service, storage.DriverName));

            // A device that the device rows lack keeps what its port tells.
            var unlisted = info[@"UsbPort_USB\VID_0E8F&PID_0022\7&1C0FFEE&0&4"];
            // This device has no name, because there is no device row to supply one. Its
            // DeviceName, speed, power and version come from what its port reports.
            Assert.Equal((null, "Gamepad", DeviceSpeed.LowSpeed, 100, "A.1.0"), (unlisted.Name, unlisted.DeviceName, unlisted.UsbDeviceSpeed, unlisted.USBMaxBusPowerConsumptionInmA, unlisted.DeviceVersion));

            // The overall entry comes last. It is the single item that the diagnostic tests, as
            // RunAsync shows through GetItemIds.
            Assert.Equal(("UsbPort_0", "USB Ports", true), (entries.Last().DeviceItemId, entries.Last().Description, entries.Last().IsTestable));
        }

        [Fact]
        public void SupportCheckRefusesAProcessInARemoteSession()
        {
            var plugin = LoadPlugin(null);
            // The stub treats a process as remote when SSH_CONNECTION is in /proc/<pid>/environ.
            // It checks the environment the process started with, so that variable is set on a
            // child process that stays alive long enough to be read. The test process itself must
            // not have been started from an SSH login.
            var start = new ProcessStartInfo("sleep", "30") { Environment = { ["SSH_CONNECTION"] = "::1 50000 ::1 22" } };
            using var remote = Process.Start(start);
            try
            {
                Assert.True(plugin.IsCommodityDiagnosticsSupported(Environment.ProcessId));
                Assert.False(plugin.IsCommodityDiagnosticsSupported(remote.Id));
            }
            finally
            {
                // The child is killed in finally, so a failed assertion does not leave the
                // 30-second child running.
                remote.Kill();
            }
        }

        [Fact]
        public async Task DiagnosticTestsEachItemThroughTheUiEngine()
        {
            var plugin = LoadPlugin(SampleTree);
            var progress = new Updates();

            // An empty line: the test is not finished yet.
            var results = await RunAsync(plugin, "\nPass\n", progress);

            // There is one result for the one item, with 1 of 1 iterations.
            var result = Assert.Single(results);
            Assert.Equal(("UsbPort_0", true, "Passed", 1, 1), (result.ItemId, result.Data.OverallResult.Result, result.Data.OverallResult.ResultString, result.Data.OverallResult.Iteration, result.Data.OverallResult.TotalIterations));
            // The empty answer gives an empty status. GetMappedResultType finds no ResultType with
            // that name and returns Error, and that first update is expected before the test
            // completes.
            Assert.Equal((ResultType.Error, false), (progress[0].Result, progress[0].IsDiagnosticCompleted));
            // The answer "Pass" maps to ResultType.Pass, and GetMappedResultKey turns that into
            // "idiag.result.pass".
            Assert.Equal((ResultType.Pass, "idiag.result.pass", 100, 100, true), (progress[^1].Result, progress[^1].ResultKey, progress[^1].Progress, progress[^1].OverallProgress, progress[^1].IsDiagnosticCompleted));
        }

        [Theory]
        [InlineData(null, ResultType.NoDevice)]
        [InlineData(@"{""Devices"": [{""InstanceId"": ""USB\\X"", ""Enumerator"": ""USB"", ""ClassGuid"": ""{36fc9e60-c465-11cf-8056-444553540000}""}]}", ResultType.DriverError)]
        public async Task DiagnosticReportsAnItemThatCannotBeTested(string tree, ResultType expected)
        {
            // With null, the variable is unset and the plug-in sees no devices, so the item is
            // expected to be NoDevice. With the JSON tree, there is one device of the USB setup
            // class, and Guid.TryParse accepts its braces. That device has no Service, so
            // GetDeviceStatus reports it as present with a driver error.
            var path = tree == null ? null : Path.Combine(AppContext.BaseDirectory, "no-driver.json");
            if (path != null)
            {
                File.WriteAllText(path, tree);
            }

            var progress = new Updates();
            var results = await RunAsync(LoadPlugin(path), "Pass\n", progress);

            // An item that cannot be tested gives no result. It produces only a single completed
            // progress update that carries the reason.
            Assert.Empty(results);
            var update = Assert.Single(progress);
            Assert.Equal(("UsbPort_0", expected, true), (update.DeviceId, update.Result, update.IsDiagnosticCompleted));
        }

        private static BaseDiagnosticPlugin LoadPlugin(string deviceTree)
        {
            Environment.SetEnvironmentVariable("USB_DEVICE_TREE", deviceTree);
            // Single throws unless exactly one type in the assembly that holds UsbDiagnosticResult
            // has the Plugin attribute.
            var type = typeof(UsbDiagnosticResult).Assembly.GetTypes().Single(t => t.GetCustomAttribute<PluginAttribute>() != null);
            // The plug-in needs a constructor that takes an IAgent as its only argument.
            return (BaseDiagnosticPlugin)Activator.CreateInstance(type, new Agent());
        }

        private static Task<List<Metadata.DiagnosticsDatatypeItem<UsbDiagnosticResult>>> RunAsync(BaseDiagnosticPlugin plugin, string answers, IProgress<ProgressUpdate> progress)
        {
            // AppProcessId is the test process, so the remote-session check sees a local session.
            // Each line of the answers is one poll of GetTestStatus.
            var arguments = new UsbDiagnosticArguments { AppProcessId = Environment.ProcessId, UiEngineInterfaceProxy = new UIEngine.uiEngineServerInterfaces(new StringReader(answers)) };
            // RunDiagnosticAsync picks the [DiagnosticMethod] whose second parameter accepts
            // UsbDiagnosticArguments.
            return plugin.RunDiagnosticAsync<UsbDiagnosticResult>(plugin.GetItemIds(USBDiagnosticInfo.Guid), arguments, progress, CancellationToken.None);
        }

        private sealed class Agent : IAgent
        {
        }

        /// <summary>
        /// Reports are added at once on the reporting thread. Progress&lt;T&gt; could post them
        /// through a synchronization context, so they might not all be in the list by the time the
        /// assertions run.
        /// </summary>
        private sealed class Updates : List<ProgressUpdate>, IProgress<ProgressUpdate>
        {
            public void Report(ProgressUpdate value) => Add(value);
        }
    }
}
