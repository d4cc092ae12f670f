// Stands in for the agent SDK's metadata: diagnostic methods, their result items and the datatypes of results.
namespace Torritix.TechHub.Metadata
{
    using System;

    /// <summary>Marks the method that the agent calls to run a plug-in's diagnostic.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DiagnosticMethodAttribute : Attribute
    {
    }

    /// <summary>One item's result of a diagnostic.</summary>
    public record DiagnosticsDatatypeItem<T>(T Data, string ItemId, DateTimeOffset Time);
}

namespace Torritix.TechHub.Sdk.Metadata
{
    using System;

    public interface IDatatypeMetadata
    {
        Guid DatatypeId { get; }
    }

    public enum CommodityType
    {
        USB,
    }
}

namespace Torritix.TechHub.Common.Utilities.Extensions
{
    using System;
    using Torritix.TechHub.Sdk.Metadata;

    public static class MetadataExtensions
    {
        public static Guid GetDatatypeGuid(this IDatatypeMetadata metadata) => metadata.DatatypeId;
    }
}
