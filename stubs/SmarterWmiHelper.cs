// Stands in for WMI queries: the rows of a WMI class in the machine's device tree, or null for a class it lacks.
namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;

    public class SmarterWmiHelper
    {
        private readonly string className;

        public SmarterWmiHelper(string className) => this.className = className;

        public WmiRows Get() => DeviceTree.Load().Wmi.GetValueOrDefault(className);
    }

    public class WmiRows : List<Dictionary<string, JsonElement>>, IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    using System.Collections.Generic;
    using System.Text.Json;

    public static class WmiExtensions
    {
        public static T GetValueOrDefault<T>(this Dictionary<string, JsonElement> row, string name)
        {
            return row.TryGetValue(name, out var value) ? value.Deserialize<T>() : default;
        }
    }
}
