// Stands in for the agent SDK's common format of telemetry: one entry per item, built from its telemetry message.
namespace Torritix.TechHub.Common
{
    using System;
    using System.Collections.Generic;
    using Google.Protobuf;
    using Torritix.TechHub.Sdk.Metadata;

    public class CommodityDataCommonFormat
    {
        public string DeviceItemId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public List<string> Capability { get; } = new List<string>();

        public CommodityType DeviceType { get; set; }

        public Guid MetadataId { get; set; }

        public bool IsTestable { get; set; }

        /// <summary>The telemetry message of the item, if any.</summary>
        public IMessage Data { get; set; }

        /// <summary>Builds the entry of an item from its telemetry message's name, description and capability fields.</summary>
        public static CommodityDataCommonFormat GetCommonType<T>(IDatatypeMetadata metadata, T data, string itemId)
            where T : IMessage
        {
            var entry = new CommodityDataCommonFormat
            {
                DeviceItemId = itemId,
                Name = GetField<string>(data, "name"),
                Description = GetField<string>(data, "description"),
                MetadataId = metadata.DatatypeId,
                Data = data,
            };
            entry.Capability.AddRange(GetField<IEnumerable<string>>(data, "capability") ?? Array.Empty<string>());
            return entry;
        }

        private static TValue GetField<TValue>(IMessage data, string name)
        {
            return data.Descriptor.FindFieldByName(name)?.Accessor.GetValue(data) is TValue value ? value : default;
        }
    }
}
