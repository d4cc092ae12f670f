/*
 * Runs a USB functional test on each USB-class device found by the base class's device status
 * check, and reports progress for each device as it goes. RunUsbDiagAsync walks the device list.
 * For devices that are absent or flagged with a driver problem it only sends a progress update;
 * for the rest it awaits RunTestAsync. RunTestAsync starts the test through the UI engine proxy
 * and polls that proxy until a final status arrives. The proxy field is shared state:
 * RunUsbDiagAsync sets it before any RunTestAsync call. Data collection is handed to a retriever
 * built in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Common.Utilities.WindowsPlatform;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Google.Protobuf.WellKnownTypes;
using Utilities;
namespace Torritix.TechHub.Plugins
{
    [Plugin(Id, Name, Version = Version, Description = Description)]
    public class UsbDiagnostic : BaseDiagnosticPlugin
    {
        private const string Id = "{1ba228a4-dcc5-4f61-8546-737c7e9c6740}";
        private const string Name = "USB Diagnostics Plugin";
        private const string LogId = "UsbDiag";
        private const string Version = "1.0.0.0";
        private const string Description = "Run USB diagnostic test";
        /// <summary>
        /// Assigned from the arguments in RunUsbDiagAsync and read inside RunTestAsync. When it is
        /// null, no test is invoked and the status string stays empty.
        /// </summary>
        private UIEngine.uiEngineServerInterfaces UiEngineInterfaceProxy;
        private IUsbInfoRetriever _retriever;
        internal const string IdmName = "USBPortIDM";
        internal const string ErrorMessage = "Failure during USB diagnostics";
        internal const string CollectErrorMessage = "Failure executing the USB Telemetry Data Collection.";
        public UsbDiagnostic(IAgent agent)
            : base(LogId, USBDiagnosticInfo.Guid)
        {
            
            // _log is set up by the base constructor, which runs before this body, so the
            // retriever gets a usable logger.
            _retriever = new UsbInfoRetriever(_log);
            _log.Verbose($"Constructed {nameof(UsbDiagnostic)}");
        }

        public override List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            // Delegates entirely to the retriever, passing the cancellation token through.
            return _retriever.CollectData(cancellationToken);
        }

        /// <inheritdoc />
        public override List<string> GetItemIds(Guid diagnosticId)
        {
            // Returns one fixed item id whatever diagnosticId is passed.
            return new List<string>() {"UsbPort_0"};
        }

        /// <inheritdoc />
        public override bool IsCommodityDiagnosticsSupported(int ProcessID)
        {
            // The check is made against the given process id, so support depends on the caller's
            // session, not this process's.
            if (RDPHelper.IsRemoteSession(ProcessID) == true)
            {
                _log.Verbose("Cannot run USB test in Remote session");
                return false;
            }

            return true;
        }

        [DiagnosticMethod]
        private async Task<List<DiagnosticsDatatypeItem<UsbDiagnosticResult>>> RunUsbDiagAsync(List<string> itemIDs, UsbDiagnosticArguments arguments, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
        {
            // A throwaway result instance is created only to read its metadata's datatype guid.
            var datatypeGuid = new UsbDiagnosticResult().Metadata.GetDatatypeGuid();

            // Restricts the lookup to the USB device class. Each returned tuple is read below as
            // (item id, present flag, driver-problem flag).
            var deviceStatus = GetDeviceStatus(datatypeGuid, itemIDs, progress, GetTestName(), GetTestKey(),
                arguments.AppProcessId, WindowsNativeConstants.GUID_DEVCLASS_USB, false);

            // With no devices, nothing is tested, no per-device progress is sent, and the UI proxy
            // is not stored.
            if (!deviceStatus.Any())
            {
                // return empty result if no device is found
                return new List<DiagnosticsDatatypeItem<UsbDiagnosticResult>>();
            }

            int deviceIndex = 1;
            int totalDeviceCount = deviceStatus.Count();
            UiEngineInterfaceProxy = arguments.UiEngineInterfaceProxy;
            var results = new List<DiagnosticsDatatypeItem<UsbDiagnosticResult>>();
            foreach (var itemData in deviceStatus)
            {
                // Percentage of devices reached so far, truncated. For example, device 2 of 3
                // gives 200.0 / 3 = 66.67, which becomes 66.
                int deviceProgress = (int)((deviceIndex * 100.0) / totalDeviceCount);
                if (!itemData.Item2)
                {
                    // Not Present
                    SendNoDeviceProgressUpdate(progress, GetTestName(), GetTestKey(), itemData.Item1, deviceProgress);
                }
                else if(itemData.Item3)
                {
                    // present but driver issue : cannot proceed
                    SendDeviceDriverErrorProgressUpdate(progress, GetTestName(), GetTestKey(), deviceProgress, itemData.Item1);
                }
                else
                {
                    // Send run test
                    var result = await RunTestAsync(arguments.GetDiagnosticType(), itemData.Item1, progress, deviceIndex, totalDeviceCount, cancellationToken);
                    // Only tested devices add a result, so the list can be shorter than the device
                    // list. Absent and driver-error devices appear only in progress updates.
                    results.Add(new DiagnosticsDatatypeItem<UsbDiagnosticResult>(result, itemData.Item1, DateTimeOffset.UtcNow));
                }

                // The index advances for skipped devices too, so progress counts every device.
                ++deviceIndex;
            }

            return results;
        }

        private string GetTestName()
        {
            return "USB - Functional Tests";
        }

        private string GetTestKey()
        {
            return "idiag.usb.test";
        }

        private async Task<UsbDiagnosticResult> RunTestAsync(UsbDiagnosticType diagnosticType, string itemId,
            IProgress<ProgressUpdate> progress, int deviceIndex, int totalDeviceCount, CancellationToken cancellationToken)
        {
            // Starts as a failed single-iteration result. Both the success path and the error path
            // below overwrite Result and ResultString.
            var result = new UsbDiagnosticResult
            {
                DiagnosticType = diagnosticType,
                OverallResult = new DiagnosticResult
                {
                    Iteration = 1,
                    TotalIterations = 1,
                    Result = false,
                    ResultString = string.Empty
                }
            };
            // The initial snapshot reports Error with its status code. Any progress report sent
            // before completion therefore reads as not passed.
            var progressData = new ProgressUpdate
            {
                OverallProgress = 0,
                TestName = GetTestName(),
                TestKey = GetTestKey(),
                Progress = 0,
                ErrorCodeDescription = String.Empty,
                StartTime = DateTimeOffset.UtcNow.ToTimestamp(),
                Duration = null,
                Result = ResultType.Error,
                ResultKey = GetMappedResultKey(ResultType.Error),
                DeviceId = itemId,
                StatusCode = "D0601",
                REKey = "USB_D0601"
            };

            // Passing the token to Task.Run means the work never starts if cancellation was
            // already requested.
            return await Task.Run(async () =>
                       {
                           float previousOverallProgress = 0;

                           try
                           {
                               // Each report sends a clone, so receivers do not see later changes
                               // made to progressData.
                               progress?.Report(progressData.Clone());
                               _log.Debug($"{nameof(UsbDiagnostic)}: Starting execution of {nameof(RunTestAsync)}: {previousOverallProgress}% done");

                               var callback = new RunTestCallback((callbackData) =>
                               {
                                    HandleDiagnosticProgressUpdate(callbackData, progressData);
                                    progress?.Report(progressData.Clone());
                                });

                               // An empty string means "no status yet". The loop below keeps
                               // polling until the proxy returns a non-empty status.
                               var testFinalResult = "";

                               if(UiEngineInterfaceProxy != null)
                               {
                                    // Starts the test identified by IdmName through the UI engine,
                                    // passing the cancellation token.
                                    await UiEngineInterfaceProxy.InvokeUI(IdmName,0 ,"0", null, cancellationToken);

                                    while (testFinalResult == "")
                                    {
                                        testFinalResult = await UiEngineInterfaceProxy.GetTestStatus();
                                    }

                                    var testErrorCodeList = await UiEngineInterfaceProxy.GetTestErrorCodes();
                               }

                               // Subtracting two protobuf Timestamps yields a protobuf Duration.
                               progressData.Duration = DateTimeOffset.UtcNow.ToTimestamp() - progressData.StartTime;
                               progressData.Progress = 100;
                               // The raw status string is mapped to a result type, and that type
                               // to a result key. The overall result is then derived from this
                               // single key.
                               progressData.Result = GetMappedResultType(testFinalResult);
                               progressData.ResultKey = GetMappedResultKey(progressData.Result);
                               (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new List<string> { progressData.ResultKey });
                           }
                           catch (Exception ex)
                           {
                               // Any exception lands here, including a cancellation thrown by the
                               // awaited proxy calls, and is reported as a runtime error with the
                               // exception message.
                               progressData.Result = ResultType.RuntimeError;
                               progressData.ResultKey = GetMappedResultKey(progressData.Result);
                               (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new List<string> { progressData.ResultKey });
                               progressData.ErrorCodeDescription = $"USB Diagnostic Failed: {ex.Message}";
                               _log.Error(ErrorMessage).Debug(progressData.ErrorCodeDescription);
                           }
                           finally
                           {
                               // Overall progress truncates like the per-device value, so device 1
                               // of 3 reports 33. The check below makes sure the last device
                               // always reports 100.
                               progressData.OverallProgress = (int)((deviceIndex * 1.0) / totalDeviceCount * 100);
                               // Set on both success and failure, so the final report always marks
                               // this device finished.
                               progressData.IsDiagnosticCompleted = true;
                               if (deviceIndex == totalDeviceCount && progressData.OverallProgress != 100)
                               {
                                   progressData.OverallProgress = 100;
                               }

                               // The final report is sent from finally, so the caller gets a
                               // completion update even when the test threw.
                               progress?.Report(progressData.Clone());
                               _log.Info($"{nameof(UsbDiagnostic)}: Completed execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done with result {result.OverallResult.ResultString}");
                           }
                           
                           // The result is returned in every outcome, with failures expressed
                           // through the evaluated result rather than by throwing.
                           return result;
                       }, cancellationToken);
        }
    }
}
