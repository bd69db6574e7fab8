/*
 * Runs the receive side of the handheld's enhanced-mode link: a background loop polls the device
 * connection, reads responses while a command sequence is active, and turns them into the shared
 * statusInfo, handshake and firmware-update state. The loop is driven by lastCompletedState.
 * ReceiveFromHH is only called while that state is neither idle nor paused. StartCommandSequence
 * arms it, and StopCommandSequence returns it to idle, where PerformIdleProcessing only watches
 * for unsolicited power-button frames. Callers prepare each new command with
 * InitVarsForNewHHCommand, then wait on the status, as CheckForScanFailureOrRawData does for
 * scans. Small matchers compare payload text against the known scan status strings.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.IO.Compression;
using System.Reflection.PortableExecutable;
using RaltaVik.Interfaces;

namespace RaltaVik.HandHeld
{
    public partial class DeviceDriver
    {
        public partial class EnhancedModeComms
        {
            /// <summary>
            /// Blocks the caller, polling statusInfo every 100 ms, and returns only once the
            /// receive side marks the command Complete or Failed. On Complete, response becomes the
            /// collected scanRawData and the result is true. On Failed, response holds the
            /// scanStatus text as UTF-8 bytes and the result is false.
            /// </summary>
            public bool CheckForScanFailureOrRawData(ref byte[] response)
            {
                bool retVal = false;

                // This is the value the caller sees if neither branch below replaces it before the
                // loop exits.
                response = Encoding.UTF8.GetBytes(ScanStatusMessage.InvalidScanErrorUndetermined);

             
                while (true)
                {
                    if (statusInfo.CommandStatus == StatusInfo.CmdStatus.Complete)
                    {
                        if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                        {
                            Logger.AddLog("CheckForScanFailureOrRawData: completed scan, rawDataLen = " + scanRawData.Length, true);
                        }
                        response = scanRawData;
                        retVal = true;
                        break;
                    }
 
                    if (statusInfo.CommandStatus == StatusInfo.CmdStatus.Failed)
                    {
                        response = Encoding.UTF8.GetBytes(scanStatus);

                        if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                        {
                            Logger.AddLog("CheckForScanFailureOrRawData: failed scan with response=" + scanStatus, true);
                        }
                        break;
                    }
                    Thread.Sleep(100);
                }

                return retVal;
            }

            /// <summary>
            /// The length check rejects short payloads cheaply. The string comparison then demands
            /// an exact match of the whole payload, so longer payloads with extra trailing bytes
            /// also return false.
            /// </summary>
            bool ReceivedInvalidScanTooQuickMsg(byte[] data, int payloadOffset, int payloadSize)
            {
                if (payloadSize < ScanStatusMessage.InvalidScanTooQuick.Length)
                {
                    return false;
                }

                // Decodes as ASCII, so any non-ASCII byte turns into '?' and the comparison fails.
                string utf8_string = Encoding.ASCII.GetString(data, payloadOffset, payloadSize);
                if (utf8_string != ScanStatusMessage.InvalidScanTooQuick)
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Same exact-match test as the too-quick check, against the too-short scan status
            /// text.
            /// </summary>
            bool ReceivedInvalidScanTooShortMsg(byte[] data, int payloadOffset, int payloadSize)
            {
                if (payloadSize < ScanStatusMessage.InvalidScanTooShort.Length)
                {
                    return false;
                }

                string utf8_string = Encoding.ASCII.GetString(data, payloadOffset, payloadSize);
                if (utf8_string != ScanStatusMessage.InvalidScanTooShort)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Same exact-match test, against the undetermined-error scan status text.
            /// </summary>
            bool ReceivedInvalidScanErrorUndeterminedMsg(byte[] data, int payloadOffset, int payloadSize)
            {
                if (payloadSize < ScanStatusMessage.InvalidScanErrorUndetermined.Length)
                {
                    return false;
                }

                string utf8_string = Encoding.ASCII.GetString(data, payloadOffset, payloadSize);
                if (utf8_string != ScanStatusMessage.InvalidScanErrorUndetermined)
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Exact whole-payload match against the Processing status text.
            /// </summary>
            bool ReceivedProcessingMsg(byte[] data, int payloadOffset, int payloadSize)
            {
                string match = ScanStatusMessage.Processing;
                if (payloadSize < match.Length)
                {
                    return false;
                }

                string utf8_string = Encoding.ASCII.GetString(data, payloadOffset, payloadSize);
                if (utf8_string != match)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Exact whole-payload match against the valid-scan status text.
            /// </summary>
            bool ReceivedValidScanMsg(byte[] data, int payloadOffset, int payloadSize)
            {
                if (payloadSize < ScanStatusMessage.ValidScan.Length)
                {
                    return false;
                }
                
                string utf8_string = Encoding.ASCII.GetString(data, payloadOffset, payloadSize);
                if (utf8_string != ScanStatusMessage.ValidScan)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Unlike the other matchers, this is a prefix test. For example, a payload of
            /// "Results=12" matches, because only the leading "Results=" has to agree.
            /// </summary>
            bool ReceivedResultsMsg(byte[] data, int payloadOffset, int payloadSize)
            {
                string match = "Results=";
                if (payloadSize < match.Length)
                {
                    return false;
                }

                string utf8_string = Encoding.ASCII.GetString(data, payloadOffset, payloadSize);
                if (!utf8_string.StartsWith(match))
                {
                    return false;
                }

                return true;
            }


            /// <summary>
            /// Extracts the announced raw-file size from a payload shaped as the fixed prefix
            /// followed by a decimal byte count. For example, "RscvFile=tmp.raw,1024" returns 1024.
            /// The method returns 0 if the payload is shorter than the prefix or has a different
            /// prefix.
            /// </summary>
            int GetRawFileMsgBytes(byte[] data, int payloadOffset, int payloadSize)
            {
                string match = "RscvFile=tmp.raw,";
                if (payloadSize < match.Length)
                {
                    if ((debugVerbosity & (uint)DebugBits.Mask.handHeldErrorMessage) != 0)
                    {
                        Logger.AddLog(match + " message (" + match.Length + ") not same length as received message ("
                                + payloadSize + ")", true);
                    }
                    return 0;
                }

                // Only the first match.Length bytes are compared here, so the size digits after
                // the prefix don't affect the test.
                string utf8_string = Encoding.ASCII.GetString(data, payloadOffset, match.Length);
                if (utf8_string != match)
                {
                    if ((debugVerbosity & (uint)DebugBits.Mask.handHeldErrorMessage) != 0)
                    {
                        Logger.AddLog(match + " message not same as received message ("
                                + Encoding.ASCII.GetString(data, payloadOffset, payloadSize) + ")", true);
                    }
                    
                    return 0;
                }

                string rawFileSize = Encoding.ASCII.GetString(data, payloadOffset + match.Length, payloadSize - match.Length);
                // The TryParse result is ignored. Non-numeric or out-of-range text leaves numBytes
                // at 0, which callers see the same as a rejected message.
                Int32.TryParse(rawFileSize, out int numBytes);
                if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                {
                    Logger.AddLog("Handheld reported raw file size = " + numBytes + " bytes", true);
                }

                return numBytes;
            }

            /// <summary>
            /// Only scan commands are treated as producing a response spread over several frames.
            /// </summary>
            bool ExpectingMultipleResponseFrames()
            {
                if (IsTxCmdCodeScan())
                    return true;
                
                return false;
            }

            /// <summary>
            /// Appends newly arrived bytes to netBuffer starting at currentNetRxBytes, limited to
            /// the space left before networkRxBufferSize. For example, with a 4096 buffer already
            /// holding 1000 bytes, at most 3096 are read. A read exception is logged and reported
            /// as 0 bytes, so callers can't tell a failure apart from no data.
            /// </summary>
            int ReadFromNetwork(byte[] netBuffer, int currentNetRxBytes)
            {
                int total = 0;
                bool bExcepted = false;

                try
                {
                    total = DeviceCommunication.ReadCurrent(netBuffer, currentNetRxBytes, networkRxBufferSize - currentNetRxBytes);
                }
                catch(Exception ex)
                {
                    if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                    {
                        Logger.AddLog("Read network ex:" + ex, true);
                    }
                    bExcepted = true;
                }
                

                if (total == 0)
                {
                    if ((debugVerbosity & (uint)DebugBits.Mask.detail) != 0)
                    {
                        Logger.AddLog("Read network returned 0, excepted=" + bExcepted, true);
   
                    }
                }
                else
                {
                    if ((debugVerbosity & (uint)DebugBits.Mask.detail) != 0)
                    {
                        Logger.AddLog("Read network returned " + total + ", excepted=" + bExcepted, true);
                    }
                }

                return total;
            }

            /// <summary>
            /// Arms the receive loop for a new response. ReceiveBegin takes the state out of idle,
            /// so ReceiveThread starts calling ReceiveFromHH. The status moves to
            /// Processing/AwaitingCmdResponse with the error cleared to None.
            /// </summary>
            void StartCommandSequence()
            {
                lastCompletedState = LastCompletedState.ReceiveBegin;
                statusInfo.Set(StatusInfo.CmdStatus.Processing, StatusInfo.CmdProcessingStatus.AwaitingCmdResponse,
                    StatusInfo.CmdErrorStatus.None, StatusInfo.ConnectionStatus.Previous, true);
            }

            /// <summary>
            /// Returns the loop to idle, so only power-button polling runs, and clears the
            /// waiting-for-response flag that InitVarsForNewHHCommand set.
            /// </summary>
            void StopCommandSequence()
            {
                if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                {
                    Logger.AddLog("Stop command sequence", true);
                }
                lastCompletedState = LastCompletedState.ReceiveIdle;
                bWaitingForCmdResponse = false;
            }

            /// <summary>
            /// Reports no data while a reconnect is being retried, or while the outgoing command is
            /// Reboot or ShutDown, so no reads are attempted in those cases. TCP links go through
            /// the reconnecting check. Any other transport asks the communication object directly.
            /// </summary>
            bool IsDataAvailable()
            {
                bool retVal = false;
                if (statusInfo.ConnectedStatus == StatusInfo.ConnectionStatus.DisconnectedRetryingConnect ||
                        txCmdCode == ExtendedCommandCode.Reboot || txCmdCode == ExtendedCommandCode.ShutDown)
                {
                    return false;
                }


                if (DeviceCommunication is TcpDeviceCommunication)
                {

                    retVal = TcpCheckDataAvailableWithReconnection();
                }
                else
                {
                    retVal = DeviceCommunication.DataAvailable();
                }

                return retVal;
            }

            /// <summary>
            /// Returns false without any further check when the TCP stream is null. Otherwise it
            /// reads the client's Connected flag, and if that is false it tries
            /// TcpReconnectedToHandheld(false). A failed reconnect returns false; after a
            /// successful one, availability is queried on the link.
            /// </summary>
            private bool TcpCheckDataAvailableWithReconnection()
            {
                bool retVal = false;
                if (((TcpDeviceCommunication)DeviceCommunication).stream != null)
                {
                    bool b_connected = true;
                    if (b_connected)
                    {
                        // b_connected is always true before this point, so the socket's Connected
                        // flag is always what decides the reconnect below.
                        b_connected = ((TcpDeviceCommunication)DeviceCommunication).tcp.Connected;
                    }

                    try
                    {
                        if (!b_connected)
                        {
                            if ((debugVerbosity & (uint)DebugBits.Mask.detail) != 0)
                            {
                                Logger.AddLog("IsDataAvailable Connected: false", true);
                            }

                            if (!TcpReconnectedToHandheld(false))
                            {
                                return false;
                            }
                        }
                        retVal = DeviceCommunication.DataAvailable();
                    }
                    catch (SocketException e)
                    {
                        if ((debugVerbosity & (uint)DebugBits.Mask.handHeldErrorMessage) != 0)
                        {
                            Logger.AddLog("Network stream check data available exception: " + e.ToString(), true);
                        }
                        // Records a comms error while keeping the other status fields (Previous).
                        // A non-None error makes ReceiveThread's failure branch stop any active
                        // command sequence.
                        statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.CommsError,
                            StatusInfo.ConnectionStatus.Previous, false);
                    }
                }

                if ((debugVerbosity & (uint)DebugBits.Mask.detail) != 0)
                {
                    if (retVal)
                    {
                        Logger.AddLog("Network data available", true);
                    }
                }
                return retVal;
            }

            /// <summary>
            /// Probes the socket with a zero-byte send in non-blocking mode and only logs the
            /// outcome. A WouldBlock error counts as still connected, and any other socket error
            /// counts as a lost connection. The finally block restores the caller's blocking mode
            /// on every path.
            /// </summary>
            void CheckIsConnected()
            {
                bool current_state = ((TcpDeviceCommunication)DeviceCommunication).tcp.Client.Blocking;
                try
                {
                    byte[] tmp = new byte[1];

                    ((TcpDeviceCommunication)DeviceCommunication).tcp.Client.Blocking = false;
                    ((TcpDeviceCommunication)DeviceCommunication).tcp.Client.Send(tmp, 0, SocketFlags.None);
                    return;
                }
                catch (SocketException e)
                {
                    if (e.SocketErrorCode == SocketError.WouldBlock)
                        Logger.AddLog("Still connected, but the send would block", true);
                    else
                    {
                        Logger.AddLog("No longer connected, other:" + e.NativeErrorCode, true);
                    }
                    return;
                }
                finally
                {
                    ((TcpDeviceCommunication)DeviceCommunication).tcp.Client.Blocking = current_state;
                }
            }

            /// <summary>
            /// Main receive loop, running until IsReceiveThreadRunning is cleared. Each pass does
            /// idle processing, reads a response if a sequence is active, and then acts on the
            /// state that ReceiveFromHH left behind. When a pass gets no valid response, it sleeps
            /// 100 ms.
            /// </summary>
            private void ReceiveThread()
            {
                byte[] netBuffer = new byte[0];
                bool bValidResponseReceived = false;
                if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                {
                    Logger.AddLog("Receive thread is running", true);
                }


                while (IsReceiveThreadRunning)
                {
                    bValidResponseReceived = false;

                    PerformIdleProcessing();

                    if (lastCompletedState != LastCompletedState.ReceiveIdle && lastCompletedState != LastCompletedState.ReceivePause)
                    {
                        // A fresh empty buffer each time, so a response from an earlier command
                        // can't leak into this one.
                        netBuffer = new byte[0];
                        bValidResponseReceived=ReceiveFromHH(ref netBuffer);
                    }

                    if (bValidResponseReceived)
                    {

                        if ((debugVerbosity & (uint)DebugBits.Mask.detail) != 0)
                        {
                            if(netBuffer.Length != 0)
                                Logger.AddLog("received length = " + netBuffer.Length, true);
                        }


                        // Handshake responses are only consumed once a full message or a
                        // start-command acknowledgement has been received, and only while the
                        // handshake is in progress and not yet done.
                        if (lastCompletedState == LastCompletedState.ReceiveComplete || lastCompletedState == LastCompletedState.ReceivedStartCmdAck)
                        {
                            // handshake
                            if (handshakeStatus.handshaking && !handshakeStatus.handshakeDone)
                            {
                                bool bSetHandShakeDone = true;
                                // During a compressed firmware update, the reply has the layout:
                                // 4-byte status, 2-byte frame count, then one 2-byte frame number
                                // per counted frame. For example, a count of 3 gives an expected
                                // length of 6 + 3*2 = 12 bytes.
                                if (txCmdCode == ExtendedCommandCode.FWUpdateCompressed)
                                {
                                    int expectedMinimumLength = -1;
                                    // Buffers shorter than 6 bytes leave the expected length at
                                    // -1, which no buffer length can equal. A 4-byte final status
                                    // therefore falls through to the separate check below.
                                    if (netBuffer.Length >= (4 + 2))
                                    {
                                        Int16 framesArrayLength = BitConverter.ToInt16(netBuffer, 4);
                                        
                                        expectedMinimumLength = (4 + 2) + (framesArrayLength * 2);
                                    }
                                        

                                    if (netBuffer.Length == expectedMinimumLength)
                                    {
                                        int rxd_status = BitConverter.ToInt32(netBuffer, 0);
                                        Int16 rxd_frame_count = BitConverter.ToInt16(netBuffer, 4);

                                        // A frame-list reply keeps the handshake open, so later
                                        // replies for further batches are still processed here.
                                        bSetHandShakeDone = false;
                                        if (rxd_status == BitConverter.ToInt32(RESPCMD_ERR, 0))
                                        {
                                            if ((debugVerbosity & (uint)DebugBits.Mask.handHeldErrorMessage) != 0)
                                            {
                                                Logger.AddLog("fw update, rxd ERR status", true);
                                            }
                                        }
                                        else if (rxd_status == BitConverter.ToInt32(RESPCMD_YES, 0))
                                        {
                                            if ((debugVerbosity & (uint)DebugBits.Mask.detail) != 0)
                                            {
                                                Logger.AddLog("fw update, partial rxd", true);
                                            }
                                            bool bUpdateProgressInd = false;
                                            for (short i = 0; i < rxd_frame_count; ++i)
                                            {
                                                Int16 local_frame_idx = BitConverter.ToInt16(netBuffer, 6 + i * 2);
                                                if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                                                {
                                                    Logger.AddLog(GetElapsedMSeconds() + "fw update, partial rxd frame number "
                                                        + local_frame_idx, true);
                                                }
                                                // Frame numbers are 1-based. For example, frame 1
                                                // clears missingFramesTable[0]. Numbers that are 0,
                                                // negative or past the table end are logged and
                                                // skipped.
                                                if (local_frame_idx > 0 && local_frame_idx <= missingFramesTable.Length)
                                                {
                                                    
                                                    short frame_index = (short)(local_frame_idx - 1);
                                                    // Clearing an entry only when it is still 1 means a
                                                    // frame reported twice counts once toward progress.
                                                    if (missingFramesTable[frame_index] == 1)
                                                    {
                                                        bUpdateProgressInd = true;
                                                        missingFramesTable[frame_index] = 0;
                                                    }
                                                }
                                                else
                                                {
                                                    if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                                                    {
                                                        Logger.AddLog("fw update, partial error rxd invalid frame number "
                                                            + local_frame_idx, true);
                                                    }
                                                }                                                        
                                            }
                                            // Progress and the general timeout are only refreshed
                                            // when at least one frame was newly confirmed, so
                                            // repeated replies can't keep a stalled update alive.
                                            if (bUpdateProgressInd)
                                            {
                                                UpdatePercentageSent();
                                                InitGeneralTimeoutInterval();
                                            }
                                        }
                                        else if (rxd_status == BitConverter.ToInt32(RESPCMD_OK, 0))
                                        {
                                            if ((debugVerbosity & (uint)DebugBits.Mask.detail) != 0)
                                            {
                                                Logger.AddLog("fw update, rxd OK status", true);
                                            }

                                            bool bUpdateProgressInd = false;
                                            // Same frame-confirmation handling as the YES branch,
                                            // for a reply carrying OK status.
                                            for (short i = 0; i < rxd_frame_count; ++i)
                                            {
                                                Int16 local_frame_idx = BitConverter.ToInt16(netBuffer, 6 + i * 2);
                                                if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                                                {
                                                    Logger.AddLog(GetElapsedMSeconds() + "fw update, rxd frame number "
                                                        + local_frame_idx, true);
                                                }
                                                if (local_frame_idx > 0 && local_frame_idx <= missingFramesTable.Length)
                                                {
                                                    short frame_index = (short)(local_frame_idx - 1);
                                                    if (missingFramesTable[frame_index] == 1)
                                                    {
                                                        bUpdateProgressInd = true;
                                                        missingFramesTable[frame_index] = 0;
                                                    }
                                                }
                                                else
                                                {
                                                    if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                                                    {
                                                        Logger.AddLog("fw update, error rxd invalid frame number "
                                                            + local_frame_idx, true);
                                                    }
                                                }
                                            }
                                            if (bUpdateProgressInd)
                                            {
                                                UpdatePercentageSent();
                                                InitGeneralTimeoutInterval();
                                            }
                                        }
                                        else
                                        {
                                            if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                                            {
                                                Logger.AddLog("fw update, rxd unknown status=" + rxd_status.ToString("X4"), true);
                                            }
                                        }
                                        // Resets the frame parser and re-arms reception, because
                                        // the device is expected to reply again to the next batch.
                                        // This also keeps the state away from ReceiveComplete, so
                                        // the stop check below doesn't end the sequence.
                                        lastCompletedStateByteIndex = 0;
                                        frames.Initialise();
                                        lastCompletedState = LastCompletedState.ReceiveBegin;

                                        // If any frame is still unconfirmed, those frames are
                                        // resent. Otherwise the update bookkeeping is reset.
                                        if (GetFirstFrameIndexToSend() != -1)
                                        {
                                            SendMissingFramedData();
                                        }
                                        else
                                        {
                                            ResetFirmwareUpdateData();
                                        }
                                        InitNakTimeoutInterval("msg complete, sent next");
                                    }
                                    else if (netBuffer.Length == 4)
                                    {
                                        // A bare 4-byte reply is the final result of the firmware
                                        // update. OK completes the command, while ERR or any other
                                        // value fails it with a data error.
                                        int rxd_status = BitConverter.ToInt32(netBuffer, 0);

                                        if (rxd_status == BitConverter.ToInt32(RESPCMD_OK, 0))
                                        {
                                            if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                                            {
                                                Logger.AddLog("fw update, received OK status", true);
                                            }

                                            statusInfo.Set(StatusInfo.CmdStatus.Complete, StatusInfo.CmdProcessingStatus.CmdComplete, 
                                                StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Previous, false);
                                        }
                                        else if (rxd_status == BitConverter.ToInt32(RESPCMD_ERR, 0))
                                        {
                                            if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                                            {
                                                Logger.AddLog("fw update, received ERR status", true);
                                            }
                                            statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, 
                                                StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous, false);
                                        }
                                        else
                                        {
                                            if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                                            {
                                                Logger.AddLog("fw update, received unknown status (" + rxd_status.ToString("X4") + ")", true);
                                            }

                                            statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, 
                                                StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous, false);
                                        }

                                    }
                                    else
                                    {
                                        if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                                        {
                                            Logger.AddLog("fw update, rxd invalid response length " + netBuffer.Length, true);
                                        }
                                    }
                                }

                                // This is reached for every reply except a frame-list reply. The
                                // raw buffer is kept as the handshake message so waiting code can
                                // inspect it.
                                if (bSetHandShakeDone)
                                {
                                    handshakeStatus.handshakeMsg = netBuffer;
                                    handshakeStatus.handshakeDone = true;
                                    if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                                    {
                                        Logger.AddLog("Setting handshake done", true);
                                    }
                                }
                            }
                        }
                        // A finished start command or a finished message ends the sequence here.
                        // Because a frame-list reply re-armed the state to ReceiveBegin above, it
                        // does not stop.
                        if (lastCompletedState == LastCompletedState.ReceiveStartCmdComplete ||
                                lastCompletedState == LastCompletedState.ReceiveComplete)
                        {
                            if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                            {
                                if (lastCompletedState == LastCompletedState.ReceiveStartCmdComplete)
                                    Logger.AddLog("Stopping due to start cmd completed", true);
                                else
                                    Logger.AddLog("Stopping due to cmd completed", true);
                            }

                            StopCommandSequence();
                            Thread.Sleep(100);
                        }
                    }
                    else
                    {
                        // Stops only if a sequence was active and an error was recorded. A pass
                        // that simply got no data keeps waiting.
                        if (lastCompletedState != LastCompletedState.ReceiveIdle 
                                && lastCompletedState != LastCompletedState.ReceivePause && 
                            statusInfo.CommandErrorStatus != StatusInfo.CmdErrorStatus.None)
                        {
                            if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                            {
                                Logger.AddLog("Stopping due to cmd error", true);
                            }
                            statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Previous); // ends the waits, e.g. an invalid scan whose rest comes in later reads
                            StopCommandSequence();
                        }
                        Thread.Sleep(100);
                    }
                }
                if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                {
                    Logger.AddLog("Receive thread is ending", true);
                }
            }



            /// <summary>
            /// Active only while idle. Any bytes read here are dropped, except that a frame of
            /// exactly the header plus the 16-character "PowerButtonPress" text sets
            /// bReceivedPowerButtonPress. That check is made only when the last command was a scan,
            /// BuzzMotor, GetBatteryStatus or none.
            /// </summary>
            void PerformIdleProcessing()
            {
                // Fixed 5000-byte scratch buffer, allocated on every pass of the receive loop, and
                // matching the read limit below.
                byte[] netBuffer = new byte[5000];
                if (lastCompletedState == LastCompletedState.ReceiveIdle)
                {
                    if (IsDataAvailable())
                    {
                        int bytes_read = DeviceCommunication.ReadCurrent(netBuffer, 0, 5000);
                        if (bytes_read > 0)
                        {
                            if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                            {
                                Logger.AddLog("Idle: received " + bytes_read + " bytes from HH", true);
                            }
                        }

                        if (IsTxCmdCodeScan()
                            || txCmdCode == ExtendedCommandCode.BuzzMotor
                            || txCmdCode == ExtendedCommandCode.GetBatteryStatus
                            || txCmdCode == ExtendedCommandCode.None)
                        {
                            // look for power button press
                            if (bytes_read == (frameHeaderSize + ("PowerButtonPress".Length)))
                            {
                                // The text is read just after the frame header, so a frame with
                                // the right length but other content is ignored.
                                if (Encoding.UTF8.GetString(netBuffer, frameHeaderSize,
                                                "PowerButtonPress".Length) == "PowerButtonPress")
                                {
                                    if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                                    {
                                        Logger.AddLog("Power button press received", true);
                                    }
                                    bReceivedPowerButtonPress = true;
                                }
                            }
                        }
                    }
                }
            }


            /// <summary>
            /// Prepares shared state before a command is sent, and must run before the send so the
            /// receive side matches replies to this command. It restarts the general timeout and
            /// advances the expected sequence number. It also clears the byte count, the handshake,
            /// the frame parser and the resume index.
            /// </summary>
            void InitVarsForNewHHCommand(string cmd)
            {

                prevCmd = cmd;
                SetGeneralTimeout(cmd);
                InitGeneralTimeoutInterval();
                // Incrementing per command means replies carrying the previous command's sequence
                // number no longer match.
                frames.expectedCmdSequenceNum++;
                networkTotalBytes = 0;


                bWaitingForCmdResponse = true;

                handshakeStatus.Reset();

                frames.Initialise();

                lastCompletedStateByteIndex = 0;

                // The error status is kept as Previous rather than cleared. StartCommandSequence
                // is what resets it to None.
                statusInfo.Set(StatusInfo.CmdStatus.Processing, StatusInfo.CmdProcessingStatus.SendingCmd,
                    StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Previous, false);

                if ((debugVerbosity & (uint)DebugBits.Mask.enhancedModeComms) != 0)
                {
                    Logger.AddLog("Send command: " + cmd
                            + ", enh mode (supported=" + bEnhancedModeSupported
                            + ")(used=" + frames.bUsingFrameNumbers + ")"
                            + ", gen tmo=" + generalTimeoutMS
                            + ",seq no=" + frames.expectedCmdSequenceNum
                            ,
                           true);
                }
                else if ((debugVerbosity & (uint)DebugBits.Mask.pageNavigation) != 0)
                {
                    Logger.AddLog("Send command: " + cmd, true);
                }
            }



        }
    }
}
