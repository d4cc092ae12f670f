namespace Torritix.TechHub.Plugins
{
    using System.Collections.Generic;
    using System.Threading;
    using Torritix.TechHub.Common;

    /// <summary>
    /// The USB information retriever interface.
    /// </summary>
    public interface IUsbInfoRetriever
    {
        /// <summary>
        /// Collects the USB detailed information.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// A list of <see cref="CommodityDataCommonFormat"/> representing the USB telemetry information.
        /// </returns>
        List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);
    }
}
