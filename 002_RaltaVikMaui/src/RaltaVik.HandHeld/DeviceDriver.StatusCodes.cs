/*
 * Defines the button-press codes and the four status enums that StatusInfo keeps, plus Set, the
 * method that moves the stored command, processing, error and connection statuses to new values in
 * one call. A Previous argument means keep the stored value for that status, so a caller can
 * change one status and leave the others alone. The error status is protected: once it holds an
 * error it is only replaced when the caller passes the override flag. When the detailed bit of
 * DeviceDriver.debugVerbosity is set, Set writes one log line listing each status that changes as
 * "old to new" before the new values are stored.
 */
using System.Threading;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Net.Http;
using System.IO;
using System.ComponentModel.DataAnnotations;

namespace RaltaVik.HandHeld
{
    public partial class DeviceDriver
    {
        /// <summary>
        /// Button codes: None, the three buttons, and a long-press variant of each.
        /// </summary>
        public enum ButtonPress
        {
            None,
            Power,
            Battery,
            Wifi,
            LongPower,
            LongBattery,
            LongWifi

        }

        public partial class StatusInfo
        {
            /// <summary>
            /// Overall outcome of the current command, moving from Processing to Complete or
            /// Failed.
            /// </summary>
            public enum CmdStatus
            {
                None,
                Processing,
                Complete,
                Failed,

                /// <summary>
                /// Sentinel for Set meaning keep the stored value; Set swaps it for the stored
                /// value before comparing, so it is never stored.
                /// </summary>
                Previous
            }

            /// <summary>
            /// Finer step within a command, from queueing and sending through the awaited replies
            /// and data to completion.
            /// </summary>
            public enum CmdProcessingStatus
            {
                None,
                Queued,
                SendingCmd,
                AwaitingCmdResponse,
                AwaitingProcessing,
                AwaitingValidScan,
                AwaitingResults,
                AwaitingRawHeader,
                AwaitingRawData,
                AllDataReceived,
                WaitingForTreadDepths,
                WaitingForObjFile,
                ScanComplete,
                CmdComplete,
                WaitingForCountdown,

                /// <summary>
                /// Same keep-the-stored-value sentinel as CmdStatus.Previous.
                /// </summary>
                Previous
            }

            /// <summary>
            /// Why a command failed; Set keeps the first error recorded unless told to override it.
            /// </summary>
            public enum CmdErrorStatus
            {
                None,
                Timeout,
                CommsError,
                DataError,
                InvalidScanTooQuick,
                InvalidScanTooShort,
                InvalidScanErrorUndetermined,

                /// <summary>
                /// Same keep-the-stored-value sentinel as CmdStatus.Previous.
                /// </summary>
                Previous
            }

            /// <summary>
            /// State of the link to the device, including the retrying and unknown transmit or
            /// receive problem cases.
            /// </summary>
            public enum ConnectionStatus
            {
                None,
                Connected,
                Disconnected,
                DisconnectedRetryingConnect,
                Reconnected,
                UnknownProblemTx,
                UnknownProblemRx,

                /// <summary>
                /// Same keep-the-stored-value sentinel as CmdStatus.Previous.
                /// </summary>
                Previous
            }

            /// <summary>
            /// Updates all four statuses at once; bOverrideLastError only matters for the error
            /// status, which the other three never depend on.
            /// </summary>
            public void Set(CmdStatus cmdStatus, CmdProcessingStatus cmdProcessingStatus, CmdErrorStatus cmdErrorStatus, ConnectionStatus connectionStatus, bool bOverrideLastError = false)
            {
                bool bChanged = false;
                // Swapping each Previous for the stored value first lets the comparison and the
                // log below treat an unchanged status as equal, and keeps the sentinel out of the
                // stored fields.
                if (cmdStatus == CmdStatus.Previous) cmdStatus = _cmdStatus;
                if (cmdProcessingStatus == CmdProcessingStatus.Previous) cmdProcessingStatus = _cmdProcessingStatus;
                if (cmdErrorStatus == CmdErrorStatus.Previous) cmdErrorStatus = _cmdErrorStatus;
                if (connectionStatus == ConnectionStatus.Previous) connectionStatus = _connectionStatus;

                // If nothing differs, the call does nothing: no log line and no assignment.
                if (cmdStatus != _cmdStatus ||
                    cmdProcessingStatus != _cmdProcessingStatus ||
                    cmdErrorStatus != _cmdErrorStatus ||
                    connectionStatus != _connectionStatus)
                {
                    // never change if original error still there (unless override) - subsequent errors are not necessarily a great descriptor of the problem
                    if (cmdErrorStatus != _cmdErrorStatus)
                    {
                        // Example: stored Timeout, new CommsError, no override: bChanged stays
                        // false and Timeout is kept. This also means moving an error back to None
                        // needs the override, because the stored error is then not None.
                        if (bOverrideLastError || _cmdErrorStatus == CmdErrorStatus.None)
                        {
                            bChanged = true;
                        }
                    }

                    // Logging only happens when the detailed bit is set in the verbosity mask; the
                    // status update below runs either way.
                    if ((DeviceDriver.debugVerbosity & DebugVerbosityDetailed) != 0) {
                        StringBuilder sb = new StringBuilder("Status: ");
                        // Each bracketed section is added only for a status that differs; the
                        // first switch names the stored value and the second the new one.
                        if (cmdStatus != _cmdStatus)
                        {
                            switch (_cmdStatus) {
                                case CmdStatus.None: sb.Append("[Cmd: None to "); break;
                                case CmdStatus.Processing : sb.Append("[Cmd: Processing to "); break;
                                case CmdStatus.Complete : sb.Append("[Cmd: Complete to "); break;
                                case CmdStatus.Failed : sb.Append("[Cmd: Failed to "); break;
                            }
                            switch (cmdStatus)
                            {
                                case CmdStatus.None: sb.Append("None]"); break;
                                case CmdStatus.Processing : sb.Append("Processing]"); break;
                                case CmdStatus.Complete: sb.Append("Complete]"); break;
                                case CmdStatus.Failed : sb.Append("Failed]"); break;
                            }
                        }
                        if (cmdProcessingStatus != _cmdProcessingStatus) 
                        {
                            sb.Append("[State: ");
                            switch (_cmdProcessingStatus)
                            {
                                case CmdProcessingStatus.None: sb.Append("None to "); break;
                                case CmdProcessingStatus.Queued: sb.Append("Queued to "); break;
                                case CmdProcessingStatus.SendingCmd: sb.Append("Sending Cmd to "); break;
                                case CmdProcessingStatus.AwaitingCmdResponse: sb.Append("Awaiting Cmd Response to "); break;
                                case CmdProcessingStatus.AwaitingProcessing: sb.Append("Awaiting Processing to "); break;
                                case CmdProcessingStatus.AwaitingValidScan : sb.Append("Awaiting Valid Scan to "); break;
                                case CmdProcessingStatus.AwaitingResults : sb.Append("Awaiting Results to "); break;
                                case CmdProcessingStatus.AwaitingRawHeader : sb.Append("Awaiting Raw Header to "); break;
                                case CmdProcessingStatus.AwaitingRawData: sb.Append("Awaiting Raw Data to "); break;
                                case CmdProcessingStatus.WaitingForTreadDepths: sb.Append("Waiting For Tread Depths to "); break;
                                case CmdProcessingStatus.AllDataReceived: sb.Append("All Data Received to "); break;
                                case CmdProcessingStatus.WaitingForObjFile : sb.Append("Waiting For Obj File to "); break;
                                case CmdProcessingStatus.ScanComplete: sb.Append("Scan Complete to "); break;
                                case CmdProcessingStatus.CmdComplete : sb.Append("Cmd Complete to "); break;
                                case CmdProcessingStatus.WaitingForCountdown : sb.Append("Waiting For Countdown to "); break;
                            }
                            switch (cmdProcessingStatus)
                            {
                                case CmdProcessingStatus.None: sb.Append("None]"); break;
                                case CmdProcessingStatus.Queued: sb.Append("Queued]"); break;
                                case CmdProcessingStatus.SendingCmd: sb.Append("Sending Cmd]"); break;
                                case CmdProcessingStatus.AwaitingCmdResponse: sb.Append("Awaiting Cmd Response]"); break;
                                case CmdProcessingStatus.AwaitingProcessing: sb.Append("Awaiting Processing]"); break;
                                case CmdProcessingStatus.AwaitingValidScan: sb.Append("Awaiting Valid Scan]"); break;
                                case CmdProcessingStatus.AwaitingResults: sb.Append("Awaiting Results]"); break;
                                case CmdProcessingStatus.AwaitingRawHeader: sb.Append("Awaiting Raw Header]"); break;
                                case CmdProcessingStatus.AwaitingRawData: sb.Append("Awaiting Raw Data]"); break;
                                case CmdProcessingStatus.WaitingForTreadDepths : sb.Append("Waiting For Tread Depths]"); break;
                                case CmdProcessingStatus.AllDataReceived: sb.Append("All Data Received]"); break;
                                case CmdProcessingStatus.WaitingForObjFile: sb.Append("Waiting For Obj File]"); break;
                                case CmdProcessingStatus.ScanComplete: sb.Append("Scan Complete]"); break;
                                case CmdProcessingStatus.CmdComplete : sb.Append("Cmd Complete]"); break;
                                case CmdProcessingStatus.WaitingForCountdown : sb.Append("Waiting For Countdown]"); break;
                            }
                        }
                        if (cmdErrorStatus != _cmdErrorStatus) 
                        {
                            // A refused error change is still logged, under a "Denied" label, so
                            // the log shows the later error that was dropped.
                            if (bChanged)
                                sb.Append("[Error: ");
                            else 
                                sb.Append("[Denied change of Error: ");
                            switch (_cmdErrorStatus)
                            {
                                case CmdErrorStatus.None : sb.Append("None to "); break;
                                case CmdErrorStatus.CommsError : sb.Append("Comms Error to "); break;
                                case CmdErrorStatus.DataError : sb.Append("Data Error to "); break;
                                case CmdErrorStatus.Timeout : sb.Append("Timeout to "); break;
                                case CmdErrorStatus.InvalidScanTooQuick : sb.Append("Invalid Scan Too Quick to "); break; 
                                case CmdErrorStatus.InvalidScanTooShort : sb.Append("Invalid Scan Too Short to "); break;
                                case CmdErrorStatus.InvalidScanErrorUndetermined : sb.Append("Invalid Scan Error Undetermined to "); break;
                            }
                            switch (cmdErrorStatus)
                            {
                                case CmdErrorStatus.None: sb.Append("None]"); break;
                                case CmdErrorStatus.CommsError: sb.Append("Comms Error]"); break;
                                case CmdErrorStatus.DataError: sb.Append("Data Error]"); break;
                                case CmdErrorStatus.Timeout: sb.Append("Timeout]"); break;
                                case CmdErrorStatus.InvalidScanTooQuick: sb.Append("Invaid Scan Too Quick]"); break;
                                case CmdErrorStatus.InvalidScanTooShort: sb.Append("Invalid Scan Too Short]"); break;
                                case CmdErrorStatus.InvalidScanErrorUndetermined: sb.Append("Invalid Scan Error Undetermined]"); break;
                            }
                        }
                        if (connectionStatus != _connectionStatus)
                        {
                            sb.Append("[Conn: ");
                            switch(_connectionStatus)
                            {
                                case ConnectionStatus.None : sb.Append("None to "); break;
                                case ConnectionStatus.Connected : sb.Append("Connected to "); break;
                                case ConnectionStatus.Disconnected : sb.Append("Disconnected to "); break;
                                case ConnectionStatus.DisconnectedRetryingConnect : sb.Append("Disconnected Retrying Connect to "); break;
                                case ConnectionStatus.Reconnected : sb.Append("Reconnected to "); break;
                                case ConnectionStatus.UnknownProblemTx : sb.Append("Unknown Problem Tx to "); break;
                                case ConnectionStatus.UnknownProblemRx : sb.Append("Unknown Problem Rx to "); break;
                            }
                            switch (connectionStatus)
                            {
                                case ConnectionStatus.None: sb.Append("None]"); break;
                                case ConnectionStatus.Connected : sb.Append("Connected]"); break;
                                case ConnectionStatus.Disconnected : sb.Append("Disconnected]"); break;
                                case ConnectionStatus.DisconnectedRetryingConnect : sb.Append("Disconnected Retrying Connect]"); break;
                                case ConnectionStatus.Reconnected : sb.Append("Reconnected]"); break;
                                case ConnectionStatus.UnknownProblemTx : sb.Append("Unknown Problem Tx]"); break;
                                case ConnectionStatus.UnknownProblemRx : sb.Append("Unknown Problem Rx]"); break;
                            }
                        }
                        // Example line: "Status: [Cmd: Processing to Complete][State: Awaiting
                        // Results to Cmd Complete]".
                        Logger.AddLog(sb.ToString());
                    }

                    // The error is stored only when the rule above allowed it; the other three
                    // statuses are stored whenever any status differed, even if only a refused
                    // error change got here.
                    if (bChanged) _cmdErrorStatus = cmdErrorStatus;
                    _cmdStatus = cmdStatus;
                    _cmdProcessingStatus = cmdProcessingStatus;
                    _connectionStatus = connectionStatus;
                }
            }
        }
    }
}
