// Stands in for the agent SDK's plug-in attribute, by which the agent finds a plug-in class.
namespace Torritix.Client.Framework.Common.Annotations
{
    using System;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }

        public string Version { get; set; }

        public string Description { get; set; }
    }
}
