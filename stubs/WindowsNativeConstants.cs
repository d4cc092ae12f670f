// Stands in for the agent SDK's Windows constants.
namespace Torritix.TechHub.Common.Utilities.WindowsPlatform
{
    using System;

    public static class WindowsNativeConstants
    {
        /// <summary>The device setup class of USB controllers, hubs and devices.</summary>
        public static readonly Guid GUID_DEVCLASS_USB = new Guid("36fc9e60-c465-11cf-8056-444553540000");
    }
}
