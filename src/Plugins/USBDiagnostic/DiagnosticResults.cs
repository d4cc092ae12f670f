namespace Torritix.TechHub.DiagnosticResults
{
    using System;
    using Torritix.TechHub.Sdk.Metadata;

    /// <summary>
    /// The identity of the USB diagnostic.
    /// </summary>
    public static class USBDiagnosticInfo
    {
        /// <summary>
        /// The USB diagnostic's id.
        /// </summary>
        public static readonly Guid Guid = new Guid("5d3b8a61-0f0e-4a8e-9c53-8f6b2b0c4e71");
    }

    /// <summary>
    /// The kinds of USB diagnostic.
    /// </summary>
    public enum UsbDiagnosticType
    {
        /// <summary>
        /// The functional test of the USB ports.
        /// </summary>
        Functional,
    }

    /// <summary>
    /// The result of one diagnostic run.
    /// </summary>
    public class DiagnosticResult
    {
        public int Iteration { get; set; }

        public int TotalIterations { get; set; }

        public bool Result { get; set; }

        public string ResultString { get; set; }
    }

    /// <summary>
    /// The result of the USB diagnostic for one item.
    /// </summary>
    public class UsbDiagnosticResult
    {
        public UsbDiagnosticType DiagnosticType { get; set; }

        public DiagnosticResult OverallResult { get; set; }

        /// <summary>
        /// Gets the datatype of the USB diagnostic's results and telemetry.
        /// </summary>
        public UsbDiagnosticResultMetadata Metadata { get; } = new UsbDiagnosticResultMetadata();
    }

    /// <summary>
    /// The datatype of <see cref="UsbDiagnosticResult"/>.
    /// </summary>
    public class UsbDiagnosticResultMetadata : IDatatypeMetadata
    {
        private static readonly Guid DatatypeId = new Guid("b7e4f0c2-3a51-4d9e-8f26-6c1d2e9a0b43");

        Guid IDatatypeMetadata.DatatypeId => DatatypeId;
    }

    /// <summary>
    /// The arguments that the agent hands to the USB diagnostic.
    /// </summary>
    public class UsbDiagnosticArguments
    {
        /// <summary>
        /// Gets or sets the id of the process of the application that asked for the diagnostic.
        /// </summary>
        public int AppProcessId { get; set; }

        /// <summary>
        /// Gets or sets the UI engine that shows the test's dialog.
        /// </summary>
        public UIEngine.uiEngineServerInterfaces UiEngineInterfaceProxy { get; set; }

        /// <summary>
        /// Gets the kind of USB diagnostic to run.
        /// </summary>
        /// <returns>The diagnostic type.</returns>
        public UsbDiagnosticType GetDiagnosticType()
        {
            return UsbDiagnosticType.Functional;
        }
    }
}
