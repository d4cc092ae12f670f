// The start: a short host that does the agent's part. It finds the [Plugin] class in the plug-in's assembly,
// constructs it, asks the support check for its own process, prints the telemetry and, where supported, runs the
// USB diagnostic with a UI engine on the console.
namespace Torritix.TechHub.Example
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using Torritix.Client.Framework.Common.Annotations;
    using Torritix.Client.Framework.Interfaces;
    using Torritix.TechHub.Common;
    using Torritix.TechHub.Common.Utilities.BaseClasses;
    using Torritix.TechHub.DiagnosticResults;
    using UIEngine;

    public static class Program
    {
        public static async Task Main()
        {
            // Single throws unless exactly one type in the assembly that holds UsbDiagnosticResult
            // carries PluginAttribute, so zero or several plug-in classes stop the host here.
            var type = typeof(UsbDiagnosticResult).Assembly.GetTypes().Single(t => t.GetCustomAttribute<PluginAttribute>() != null);
            var attribute = type.GetCustomAttribute<PluginAttribute>();
            // CreateInstance needs a constructor that accepts the Agent as its one argument, and
            // the cast throws if the created object is not a BaseDiagnosticPlugin.
            var plugin = (BaseDiagnosticPlugin)Activator.CreateInstance(type, new Agent());
            Console.WriteLine($"Loaded {attribute.Name} {attribute.Version}");

            // The host passes its own process id, so the support check is made for this console
            // process.
            var supported = plugin.IsCommodityDiagnosticsSupported(Environment.ProcessId);
            Console.WriteLine(supported ? "USB diagnostics supported" : "USB diagnostics not supported");

            foreach (var entry in plugin.CollectData(CancellationToken.None))
            {
                Console.WriteLine($"{entry.DeviceItemId}: {entry.Name}, {entry.Description} [{string.Join(", ", entry.Capability)}] {entry.DeviceType}, datatype {entry.MetadataId}, testable {entry.IsTestable}");
                // Data is optional per entry; without this check an entry with no data would print
                // a blank indented line.
                if (entry.Data != null)
                {
                    Console.WriteLine($"  {entry.Data}");
                }
            }

            // The ids are looked up by the USB diagnostic's Guid and are passed unchanged to
            // RunDiagnosticAsync.
            var itemIds = plugin.GetItemIds(USBDiagnosticInfo.Guid);
            Console.WriteLine($"Item ids: {string.Join(", ", itemIds)}");
            // Telemetry and item ids are printed even when unsupported; only the diagnostic run is
            // skipped.
            if (!supported)
            {
                return;
            }

            // The UI engine is built over Console.In, so the test's dialog takes its input from
            // the console.
            var arguments = new UsbDiagnosticArguments { AppProcessId = Environment.ProcessId, UiEngineInterfaceProxy = new uiEngineServerInterfaces(Console.In) };
            var results = await plugin.RunDiagnosticAsync<UsbDiagnosticResult>(itemIds, arguments, new ConsoleProgress(), CancellationToken.None);
            foreach (var item in results)
            {
                var result = item.Data.OverallResult;
                Console.WriteLine($"Result {item.ItemId}: {result.Result} ({result.ResultString}), {item.Data.DiagnosticType}, iteration {result.Iteration} of {result.TotalIterations}");
            }
        }

        /// <summary>
        /// An empty IAgent that exists only to fill the plug-in constructor's agent argument.
        /// </summary>
        private sealed class Agent : IAgent
        {
        }

        /// <summary>
        /// Writes each progress update to the console as its own line, as the plug-in reports it.
        /// </summary>
        private sealed class ConsoleProgress : IProgress<ProgressUpdate>
        {
            public void Report(ProgressUpdate update)
            {
                Console.WriteLine($"Progress {update.TestName} {update.DeviceId}: {update.Progress}%, overall {update.OverallProgress}%, {update.Result} ({update.ResultKey}), completed {update.IsDiagnosticCompleted}");
            }
        }
    }
}
