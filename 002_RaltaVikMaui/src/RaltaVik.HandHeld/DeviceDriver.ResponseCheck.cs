/*
 * Parses the byte stream returned by the handheld for the most recently sent command code
 * (txCmdCode) as a resumable state machine over LastCompletedState. Each call starts at
 * lastStateByteIndex and checks each frame's header signature and declared payload length, using
 * FrameFits, before consuming the frame. When too few bytes have arrived, the call stops quietly,
 * so a later call with a longer buffer can pick up at the same state and offset, which are carried
 * in the ref parameters. A non-scan command finishes after its first frame. A scan command then
 * moves through the ack, an optional processing message, a results message, a raw-file header and
 * the raw data, updating statusInfo and scanStatus at each step. A protocol mismatch sets
 * statusInfo to Failed with DataError and stops the call without advancing.
 */
using System;
using System.Collections.Concurrent;

namespace RaltaVik.HandHeld
{
    // ##### Device Driver & Comms

    public partial class DeviceDriver
    {
        public partial class EnhancedModeComms
        {
            // true when a frame header plus a payload of the given size lies within the available bytes
            private bool FrameFits(int availableBytes, int payloadSize)
            {
                // The payload size arrives as a UInt32 that callers cast to int, so a value of
                // 2^31 or more shows up here as negative and is rejected. The sum is done in long
                // so that a huge payload cannot wrap past int.MaxValue and pass by accident. For
                // example, with a 16-byte header, 20 available bytes and an 8-byte payload, 24 >
                // 20 gives false. A false result is treated by every caller as "wait for more
                // bytes", not as a failure.
                return (payloadSize >= 0) && (availableBytes >= ((long)frameHeaderSize + payloadSize));
            }

            // check received data to determine if all expected responses for the most recent txCmdCode have been received
            private bool AllDataReceived(byte[] srcBuff, int srcBuffBytes, ref LastCompletedState lastState, ref int lastStateByteIndex)
            {
                // rv becomes true in only three places: when the first response frame is taken in
                // the Begin stage, when the invalid-scan raw data has been checked, and when valid
                // raw scan data has been copied into scanRawData.
                bool rv = false;

                // The starting state is read from the lastCompletedState field, while all progress
                // is written through the ref lastState parameter. Within one call, a case that
                // hands over to the next state copies lastState into processState so the following
                // iteration handles the new state.
                LastCompletedState processState = lastCompletedState;
                // Starting true makes the loop run at least once, so the state that was current
                // when the call began is always handled.
                bool processNextState = true;

                // Each iteration handles exactly one state. A break inside the switch only leaves
                // the switch. The loop repeats only when a case has fully consumed a frame and
                // sets processNextState, so several buffered frames can be parsed in one call.
                while (processNextState)
                {
                    // Cleared before each state is handled, so any case that stops, whether
                    // waiting for bytes or after a failure, also ends the call.
                    processNextState = false;

                    switch (processState)
                    {
                        // ### Begin
                        case LastCompletedState.ReceiveBegin:

                            // With frame numbers off, the reply to GetButtonBoardInfo is taken as
                            // a fixed-size block, with no header signature or payload-length
                            // check.
                            if (!frames.bUsingFrameNumbers && (txCmdCode == ExtendedCommandCode.GetButtonBoardInfo))
                            {
                                // The 80-byte payload size is fixed here and is never read from
                                // the header.
                                int devInfoPayloadSize = 80;
                                // The whole block, header, 80-byte payload and trailer, must be
                                // present past lastStateByteIndex. If frameHeaderSize were 16 and
                                // TrailerSize 4, that would be 100 bytes.
                                if ((srcBuffBytes - lastStateByteIndex) >= (devInfoPayloadSize + frameHeaderSize + (int)frameTrailerIndicies.TrailerSize))
                                {
                                    // This path reports the response as complete directly, and it
                                    // does not advance lastStateByteIndex.
                                    lastState = LastCompletedState.ReceiveComplete;

                                    rv = true;
                                    hhResponseRxd = true;
                                    // Unlike the regular path below, the start index points at the
                                    // header itself, and the size counts header, payload and
                                    // trailer together, so a consumer of hhResponseStartIndex and
                                    // hhResponseSize sees a different layout for this command.
                                    hhResponseStartIndex = lastStateByteIndex;
                                    hhResponseSize = devInfoPayloadSize + frameHeaderSize + (int)frameTrailerIndicies.TrailerSize;
                                }
                                // Too few bytes leaves the state and the index unchanged, and rv
                                // stays false, so a later call re-tests the same block.
                                break;
                            }

                            // check we have the wifi frame header
                            if ((srcBuffBytes - lastStateByteIndex) < frameHeaderSize)
                            {
                                // bytes to process: →'Insufficient bytes for wifi header: 11

                                if (((debugVerbosity & DebugVerbosityDetailed) != 0) && ((srcBuffBytes - lastStateByteIndex) != 0))
                                {
                                    // The zero-byte case is not logged, because an empty remainder
                                    // is the normal idle condition between frames.
                                    Logger.AddLog("Begin: Insufficient bytes for wifi header: " + (srcBuffBytes - lastStateByteIndex).ToString());
                                }
                                // Too few bytes for a header is not an error. lastState and
                                // lastStateByteIndex stay as they are, and the call returns false,
                                // so the next call retries this frame at the same offset once more
                                // bytes have arrived.
                                break;
                            }

                            // byte[] → 57 03 52 54 0A 00 00 00 00 39 00 00 00 00 01 00' 

                            // check header signature
                            if (BitConverter.ToUInt32(srcBuff, lastStateByteIndex) != HeaderSignature)
                            {
                                if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                {
                                    // The signature is read as the first four bytes of the frame
                                    // through BitConverter, so the comparison follows the
                                    // machine's byte order.
                                    Logger.AddLog("Begin: Error invalid header signature: " + BitConverter.ToUInt32(srcBuff, lastStateByteIndex).ToString("X4"));
                                }
                                // A wrong signature marks the command Failed with DataError,
                                // passing Previous for the other fields, and leaves lastState and
                                // the index unchanged. Nothing in this method moves past the bad
                                // bytes.
                                statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                break;
                            }

                            // if enough bytes check payload size
                            int begPayloadSize = (int)BitConverter.ToUInt32(srcBuff, lastStateByteIndex + 4);
                            // The declared payload length is the UInt32 at header offset 4.
                            // FrameFits rejects both a frame that is still arriving and a length
                            // that became negative through the int cast, and both cases simply
                            // wait.
                            if (!FrameFits(srcBuffBytes - lastStateByteIndex, begPayloadSize))
                            {
                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    // bytes to process: → 'Insufficient bytes (65) for expected payload size: 17'

                                    Logger.AddLog("Begin: Insufficient bytes (" + (srcBuffBytes - lastStateByteIndex - frameHeaderSize).ToString() + ") for expected payload size: " + begPayloadSize.ToString());
                                }
                                break;
                            }

                            // have all data
                            rv = true;
                            // rv is true here even for scan commands, whose lastState moves on to
                            // ReceivedStartCmdAck below. A true result from this stage therefore
                            // means only that the first frame is in, not that a scan has finished.
                            hhResponseRxd = true;
                            // On this path the response start skips the header, and the size is
                            // the payload only, without the trailer bytes.
                            hhResponseStartIndex = lastStateByteIndex + frameHeaderSize;
                            hhResponseSize = begPayloadSize;

                            if ((debugVerbosity & DebugVerbosityDebug) != 0)
                            {
                                // bytes to process: 'Begin: response index = 16, size=41'
                                Logger.AddLog("Begin: response index = " + hhResponseStartIndex.ToString() + ", size=" + hhResponseSize.ToString());
                            }

                            // Recomputed from every Begin frame's header, so a device that stops
                            // setting the bit is seen as unsupported on the next command.
                            // bUseEnhancedMode itself is only read here.
                            bEnhancedModeSupported = false;
                            if (frames.IsEnhancedModeBitEnabled(srcBuff, lastStateByteIndex))
                            {
                                bEnhancedModeSupported = true;
                            }

                            // The same message is logged at Debug verbosity when enhanced mode is
                            // both wanted and supported, and at Detailed verbosity otherwise.
                            if (bUseEnhancedMode && bEnhancedModeSupported)
                            {
                                if ((debugVerbosity & DebugVerbosityDebug) != 0)
                                {
                                    Logger.AddLog("Use enhanced mode = " + bUseEnhancedMode.ToString() + ", enhanced mode supported = " + bEnhancedModeSupported.ToString());
                                }
                            }
                            else
                            {
                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    Logger.AddLog("Use enhanced mode = " + bUseEnhancedMode.ToString() + ", enhanced mode supported = " + bEnhancedModeSupported.ToString());
                                }
                            }

                            // setup for receiving ack
                            if (IsTxCmdCodeScan())
                            {
                                // For scan commands, the next frame expected after this first
                                // response is the command ack.
                                lastState = LastCompletedState.ReceivedStartCmdAck;

                                if (txCmdCode == ExtendedCommandCode.StartScan)
                                {
                                    // Only StartScan can be followed by a Processing message, so
                                    // it waits for processing. Other scan command codes wait
                                    // directly for the valid or invalid scan message.
                                    statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingProcessing, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Previous);
                                }
                                else
                                {
                                    statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingValidScan, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Previous);
                                }
                            }
                            else
                            {
                                // Any command for which IsTxCmdCodeScan is false is finished with
                                // this single frame.
                                lastState = LastCompletedState.ReceiveComplete;

                                if ((debugVerbosity & DebugVerbosityDebug) != 0)
                                {
                                    Logger.AddLog("Begin: last state set to complete");
                                }
                            }

                            // The index skips header and payload only. processNextState stays
                            // false on this path, so an ack already in the buffer is examined on a
                            // later call, not in this one.
                            lastStateByteIndex += (frameHeaderSize + begPayloadSize);

                            break;

                        // ### Received start command ack
                        case LastCompletedState.ReceivedStartCmdAck:

                            // check we have the wifi frame header
                            if ((srcBuffBytes - lastStateByteIndex) < frameHeaderSize)
                            {
                                // bytes to process: → 'CmdAck: Insufficient bytes for wifi header: 0'

                                if (((debugVerbosity & DebugVerbosityDetailed) != 0) && ((srcBuffBytes - lastStateByteIndex) != 0))
                                {
                                    // The log is skipped when nothing is left, as in the Begin
                                    // stage.
                                    Logger.AddLog("CmdAck: Insufficient bytes for wifi header: " + (srcBuffBytes - lastStateByteIndex).ToString());
                                }
                                // Waiting here keeps lastState at ReceivedStartCmdAck and the
                                // index at the ack frame for the next call.
                                break;
                            }

                            // byte[] 57 03 52 54 22 00 00 00 00 31 00 00 00 00 01 00'

                            // check header signature
                            if (BitConverter.ToUInt32(srcBuff, lastStateByteIndex) != HeaderSignature)
                            {
                                if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                {
                                    Logger.AddLog("CmdAck: Error invalid header signature: " + BitConverter.ToUInt32(srcBuff, lastStateByteIndex).ToString("X4"));
                                }
                                // A bad signature in the ack position fails the command without
                                // consuming any bytes.
                                statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                break;
                            }

                            // if enough bytes check payload size
                            int cmdAckPayloadSize = (int)BitConverter.ToUInt32(srcBuff, lastStateByteIndex + 4);

                            // The ack's declared length is checked the same way as the first
                            // frame's before any status check reads the payload.
                            if (!FrameFits(srcBuffBytes - lastStateByteIndex, cmdAckPayloadSize))
                            {
                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    Logger.AddLog("CmdAck: Insufficient bytes (" + (srcBuffBytes - lastStateByteIndex - frameHeaderSize).ToString() + ") for expected payload size: " + cmdAckPayloadSize.ToString());
                                }
                                break;
                            }

                            // check status message received a.k.a what was sent

                            // processing status message?
                            if ((txCmdCode == ExtendedCommandCode.StartScan) && ReceivedProcessingMsg(srcBuff, (lastStateByteIndex + frameHeaderSize), cmdAckPayloadSize))
                            {
                                // bytes to process: → 'Received Processing message'

                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    // Each status check below is given the payload start after the
                                    // header and the declared length, and the checks run in a
                                    // fixed order, so the first match wins.
                                    Logger.AddLog("CmdAck: Received Processing message");
                                }
                                // A Processing message is accepted only when txCmdCode is
                                // StartScan. For other scan commands, the same payload falls
                                // through to the scan checks below, and if none of them matches it
                                // ends in the failure branch.
                                lastState = LastCompletedState.ReceivedProcessing;
                                statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingValidScan, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Previous);
                            }
                            // valid scan message?
                            else if (ReceivedValidScanMsg(srcBuff, (lastStateByteIndex + frameHeaderSize), cmdAckPayloadSize))
                            {
                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    Logger.AddLog("CmdAck: Received Valid Scan message");
                                }

                                if (txCmdCode == ExtendedCommandCode.StartScan)
                                {
                                    // StartScan expects a results message before the raw-file
                                    // header, so it moves to ReceivedValidScan. The other scan
                                    // command codes skip the results message and expect the
                                    // raw-file header next.
                                    lastState = LastCompletedState.ReceivedValidScan;
                                    statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingResults, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Previous);
                                }
                                else
                                {
                                    lastState = LastCompletedState.ReceiveRawFileHeader;
                                    statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingRawHeader, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Previous);
                                }
                                // scanStatus records which scan outcome the device reported, apart
                                // from the processing status kept in statusInfo.
                                scanStatus = ScanStatusMessage.ValidScan;
                            }
                            // valid scan: too quickmessage?
                            else if (ReceivedInvalidScanTooQuickMsg(srcBuff, (lastStateByteIndex + frameHeaderSize), cmdAckPayloadSize))
                            {
                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    Logger.AddLog("CmdAck: Received Invalid Scan Too Quick message");
                                }

                                if (txCmdCode == ExtendedCommandCode.StartScan)
                                {
                                    // Each invalid-scan reason is kept in the error status of
                                    // statusInfo, while the command itself is not yet marked
                                    // Failed, because more frames still follow.
                                    lastState = LastCompletedState.ReceivedInvalidScan;
                                    statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingResults, StatusInfo.CmdErrorStatus.InvalidScanTooQuick, StatusInfo.ConnectionStatus.Previous);
                                }
                                else
                                {
                                    // Without StartScan there is no results message, so the
                                    // invalid-scan path continues straight to the raw-file header.
                                    lastState = LastCompletedState.ReceiveInvalidScanRawFileHeader;
                                    statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingRawHeader, StatusInfo.CmdErrorStatus.InvalidScanTooQuick, StatusInfo.ConnectionStatus.Previous);
                                }
                                // The TooShort and ErrorUndetermined branches below mirror this
                                // one and differ only in the error status and the scanStatus value
                                // they record.
                                scanStatus = ScanStatusMessage.InvalidScanTooQuick;
                            }
                            // valid scan: too shortmessage?
                            else if (ReceivedInvalidScanTooShortMsg(srcBuff, (lastStateByteIndex + frameHeaderSize), cmdAckPayloadSize))
                            {
                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    Logger.AddLog("CmdAck: Received Invalid Scan Too short message");
                                }

                                if (txCmdCode == ExtendedCommandCode.StartScan)
                                {
                                    lastState = LastCompletedState.ReceivedInvalidScan;
                                    statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingResults, StatusInfo.CmdErrorStatus.InvalidScanTooShort, StatusInfo.ConnectionStatus.Previous);
                                }
                                else
                                {
                                    lastState = LastCompletedState.ReceiveInvalidScanRawFileHeader;
                                    statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingRawHeader, StatusInfo.CmdErrorStatus.InvalidScanTooShort, StatusInfo.ConnectionStatus.Previous);
                                }
                                scanStatus = ScanStatusMessage.InvalidScanTooShort;
                            }
                            // valid scan: error undetermined message?
                            else if (ReceivedInvalidScanErrorUndeterminedMsg(srcBuff, (lastStateByteIndex + frameHeaderSize), cmdAckPayloadSize))
                            {
                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    Logger.AddLog("CmdAck: Received Invalid Scan Error Undetermined message");
                                }

                                if (txCmdCode == ExtendedCommandCode.StartScan)
                                {
                                    lastState = LastCompletedState.ReceivedInvalidScan;
                                    statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingResults, StatusInfo.CmdErrorStatus.InvalidScanErrorUndetermined, StatusInfo.ConnectionStatus.Previous);
                                }
                                else
                                {
                                    lastState = LastCompletedState.ReceiveInvalidScanRawFileHeader;
                                    statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingRawHeader, StatusInfo.CmdErrorStatus.InvalidScanErrorUndetermined, StatusInfo.ConnectionStatus.Previous);
                                }
                                scanStatus = ScanStatusMessage.InvalidScanErrorUndetermined;
                            }
                            // unexpected response
                            else
                            {
                                if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                {
                                    if (txCmdCode == ExtendedCommandCode.StartScan)
                                    {
                                        Logger.AddLog("CmdAck Error: expected Processing, or Valid Scan, or Invalid Scan message");
                                    }
                                    else
                                    {
                                        Logger.AddLog("CmdAck Error: expected Valid Scan, or Invalid Scan message");
                                    }
                                }
                                // An unrecognised ack payload fails the command, and the index is
                                // not advanced past it.
                                statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                break;
                            }

                            // move past this message
                            lastStateByteIndex += (frameHeaderSize + cmdAckPayloadSize);

                            // check do we need to look for more data - not done yet?
                            if ((lastState == LastCompletedState.ReceivedProcessing) ||
                                (lastState == LastCompletedState.ReceivedValidScan) ||
                                (lastState == LastCompletedState.ReceivedInvalidScan) ||
                                (lastState == LastCompletedState.ReceiveRawFileHeader) ||
                                (lastState == LastCompletedState.ReceiveInvalidScanRawFileHeader))
                            {
                                // Every branch that gets this far has set one of these five
                                // states, so this test always passes here, and the loop goes on to
                                // parse the next buffered frame in the same call.
                                processState = lastState;
                                processNextState = true;
                            }
                            break;

                        // ### Received Processing response
                        case LastCompletedState.ReceivedProcessing:

                            // check we have the wifi frame header
                            if ((srcBuffBytes - lastStateByteIndex) < frameHeaderSize)
                            {
                                // bytes to process: → 'Received Processing response, Insufficient bytes for wifi header: 0'

                                if (((debugVerbosity & DebugVerbosityDetailed) != 0) && ((srcBuffBytes - lastStateByteIndex) != 0))
                                {
                                    Logger.AddLog("Processing: Insufficient bytes for wifi header: " + (srcBuffBytes - lastStateByteIndex).ToString());
                                }
                                // Waiting keeps ReceivedProcessing as the state to resume from,
                                // since lastState was already set to it by the ack stage.
                                break;
                            }

                            // byte[] → 57 03 52 54 24 00 00 00 00 33 00 00 00 00 05 00' ??

                            // check header signature
                            if (BitConverter.ToUInt32(srcBuff, lastStateByteIndex) != HeaderSignature)
                            {
                                if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                {
                                    Logger.AddLog("Processing: Error invalid header signature: " + BitConverter.ToUInt32(srcBuff, lastStateByteIndex).ToString("X4"));
                                }
                                // A bad signature after the Processing message fails the command
                                // without advancing.
                                statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                break;
                            }

                            // if enough bytes check payload size
                            int scaPayloadSize = (int)BitConverter.ToUInt32(srcBuff, lastStateByteIndex + 4);

                            // The scan-outcome frame after Processing is length-checked like the
                            // others before its payload is examined.
                            if (!FrameFits(srcBuffBytes - lastStateByteIndex, scaPayloadSize))
                            {
                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    Logger.AddLog("Processing: Insufficient bytes (" + (srcBuffBytes - lastStateByteIndex - frameHeaderSize).ToString() + ") for expected payload size: " + scaPayloadSize.ToString());
                                }
                                break;
                            }

                            // check status message received
                            if (ReceivedValidScanMsg(srcBuff, (lastStateByteIndex + frameHeaderSize), scaPayloadSize))
                            {
                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    Logger.AddLog("Processing: Received Valid Scan message");
                                }
                                // This state is only entered under StartScan, so both outcomes
                                // below lead to the states that expect a results message next.
                                lastState = LastCompletedState.ReceivedValidScan;
                                statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingResults, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Previous);

                                scanStatus = ScanStatusMessage.ValidScan;
                            }
                            // valid scan: too quickmessage?
                            else if (ReceivedInvalidScanTooQuickMsg(srcBuff, (lastStateByteIndex + frameHeaderSize), scaPayloadSize))
                            {
                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    Logger.AddLog("Processing: Received Invalid Scan Too Quick message");
                                }
                                // Unlike the ack stage, there is no command-code split here: every
                                // invalid outcome goes to ReceivedInvalidScan.
                                lastState = LastCompletedState.ReceivedInvalidScan;
                                statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingResults, StatusInfo.CmdErrorStatus.InvalidScanTooQuick, StatusInfo.ConnectionStatus.Previous);
                                scanStatus = ScanStatusMessage.InvalidScanTooQuick;
                            }
                            // valid scan: too shortmessage?
                            else if (ReceivedInvalidScanTooShortMsg(srcBuff, (lastStateByteIndex + frameHeaderSize), scaPayloadSize))
                            {
                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    // The TooShort branch sets the same state as its neighbours.
                                    // Only its error status and scanStatus value differ.
                                    Logger.AddLog("CmdAck: Received Invalid Scan Too short message");
                                }
                                lastState = LastCompletedState.ReceivedInvalidScan;
                                statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingResults, StatusInfo.CmdErrorStatus.InvalidScanTooShort, StatusInfo.ConnectionStatus.Previous);
                                scanStatus = ScanStatusMessage.InvalidScanTooShort;
                            }
                            // valid scan: error undetermined message?
                            else if (ReceivedInvalidScanErrorUndeterminedMsg(srcBuff, (lastStateByteIndex + frameHeaderSize), scaPayloadSize))
                            {
                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    Logger.AddLog("Processing: Received Invalid Scan Error Undetermined message");
                                }
                                lastState = LastCompletedState.ReceivedInvalidScan;
                                statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingResults, StatusInfo.CmdErrorStatus.InvalidScanErrorUndetermined, StatusInfo.ConnectionStatus.Previous);
                                scanStatus = ScanStatusMessage.InvalidScanErrorUndetermined;
                            }
                            // unexpected response
                            else
                            {
                                if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                {
                                    Logger.AddLog("Processing Error: expected Valid Scan, or Invalid Scan message");
                                }
                                // A Processing message followed by anything other than a scan
                                // outcome fails the command without advancing.
                                statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                break;
                            }

                            // move past this message
                            lastStateByteIndex += (frameHeaderSize + scaPayloadSize);

                            // check do we need to look for more data?
                            if ((lastState == LastCompletedState.ReceivedValidScan) || (lastState == LastCompletedState.ReceivedInvalidScan))
                            {
                                // Both states that can be set above are listed, so after a
                                // recognised outcome the loop always goes on to look for the
                                // results frame.
                                processState = lastState;
                                processNextState = true;
                            }
                            break;

                        // ### Received invalid scan response
                        case LastCompletedState.ReceivedInvalidScan:

                            // check we have the wifi frame header
                            if ((srcBuffBytes - lastStateByteIndex) < frameHeaderSize)
                            {
                                if (((debugVerbosity & DebugVerbosityDetailed) != 0) && ((srcBuffBytes - lastStateByteIndex) != 0))
                                {
                                    // bytes to process: → 'Received invalid scan response, Insufficient bytes for wifi header: 7'
                                    Logger.AddLog("InvalidScan: Insufficient bytes for wifi header: " + (srcBuffBytes - lastStateByteIndex).ToString());
                                }
                                // A partial results frame waits with the state at
                                // ReceivedInvalidScan.
                                break;
                            }

                            // byte[] → 57 03 52 54 24 00 00 00 00 33 00 00 00 00 05 00' ??

                            // check header signature
                            if (BitConverter.ToUInt32(srcBuff, lastStateByteIndex) != HeaderSignature)
                            {
                                if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                {
                                    Logger.AddLog("InvalidScan Error: invalid header signature: " + BitConverter.ToUInt32(srcBuff, lastStateByteIndex).ToString("X4"));
                                }
                                // A bad signature where the results frame should be fails the
                                // command.
                                statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                break;
                            }

                            // if enough bytes check payload size
                            int isaPayloadSize = (int)BitConverter.ToUInt32(srcBuff, lastStateByteIndex + 4);
                            // The results frame must be fully present before its content is tested
                            // or the index moves.
                            if (!FrameFits(srcBuffBytes - lastStateByteIndex, isaPayloadSize))
                            {
                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    Logger.AddLog("InvalidScan: Insufficient bytes (" + (srcBuffBytes - lastStateByteIndex - frameHeaderSize).ToString() + ") for expected payload size: " + isaPayloadSize.ToString());
                                }
                                break;
                            }

                            // check results message received?
                            if ((txCmdCode == ExtendedCommandCode.StartScan) && !ReceivedResultsMsg(srcBuff, (lastStateByteIndex + frameHeaderSize), isaPayloadSize))
                            {
                                if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                {
                                    Logger.AddLog("InvalidScan Error: Expected Results message");
                                }
                                // Only StartScan requires this frame to be a results message. For
                                // any other command code the frame is consumed below without its
                                // payload being examined.
                                statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                break;
                            }

                            // move past this message
                            lastState = LastCompletedState.ReceiveInvalidScanRawFileHeader;
                            // The whole results frame is skipped. Its contents are not kept by
                            // this method.
                            lastStateByteIndex += (frameHeaderSize + isaPayloadSize);
                            // The error status is passed as Previous here, while the invalid-scan
                            // reason was set earlier in the ack or processing stage.
                            statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingRawHeader, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Previous);

                            processState = lastState;
                            // The loop continues straight to the raw-file header in case it has
                            // already arrived.
                            processNextState = true;
                            break;

                        // This frame describes the raw file that follows the invalid scan, and its
                        // reported size is checked against bounds that depend on the command code.
                        case LastCompletedState.ReceiveInvalidScanRawFileHeader:

                            // check we have the wifi frame header
                            if ((srcBuffBytes - lastStateByteIndex) < frameHeaderSize)
                            {
                                if (((debugVerbosity & DebugVerbosityDetailed) != 0) && ((srcBuffBytes - lastStateByteIndex) != 0))
                                {
                                    // bytes to process: → 'Invalid Scan. Insufficient bytes for wifi header: 0'
                                    Logger.AddLog("GetInvalidRawHeader: Insufficient bytes for wifi header: " + (srcBuffBytes - lastStateByteIndex).ToString());
                                }
                                // Waiting leaves the state at ReceiveInvalidScanRawFileHeader, so
                                // the header frame is re-read from its start next time.
                                break;
                            }

                            // byte[] → 57 03 52 54 34 00 00 00 00 3A 00 00 00 00 05 00' 09 00 00 00 → 57 23 00 00

                            // check header signature
                            if (BitConverter.ToUInt32(srcBuff, lastStateByteIndex) != HeaderSignature)
                            {
                                if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                {
                                    Logger.AddLog("GetInvalidRawHeader Error: invalid header signature: " + BitConverter.ToUInt32(srcBuff, lastStateByteIndex).ToString("X4"));
                                }
                                statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                // A bad signature here fails the command with DataError.
                                break;
                            }

                            // if enough bytes check payload size
                            int israPayloadSize = (int)BitConverter.ToUInt32(srcBuff, lastStateByteIndex + 4);
                            // The raw-file header frame is length-checked before
                            // GetRawFileMsgBytes reads its payload.
                            if (!FrameFits(srcBuffBytes - lastStateByteIndex, israPayloadSize))
                            {
                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    Logger.AddLog("GetInvalidRawHeader: Insufficient bytes (" + (srcBuffBytes - lastStateByteIndex - frameHeaderSize).ToString() + ") for expected payload size: " + israPayloadSize.ToString());
                                }
                                break;
                            }

                            // get raw filename facts
                            int israRawFileSize = GetRawFileMsgBytes(srcBuff, (lastStateByteIndex + frameHeaderSize), israPayloadSize);
                            // GetRawFileMsgBytes returning zero is treated as a malformed raw-file
                            // header message and fails the command.
                            if (israRawFileSize == 0)
                            {
                                if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                {
                                    Logger.AddLog("GetInvalidRawHeader Error: invalid raw file heder message");
                                }
                                statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                break;
                            }
                            // The bounds apply only to positive sizes, so a negative value skips
                            // them. StartScan needs at least 300000 bytes, and the two
                            // StartScanNoAnalysis codes need at least 12. Other command codes have
                            // no bound. For example, StartScan reporting 8580 fails here.
                            if (israRawFileSize > 0)
                            {
                                if (((txCmdCode == ExtendedCommandCode.StartScan) && ((israRawFileSize < 300000))) ||
                                        (((txCmdCode == ExtendedCommandCode.StartScanNoAnalysis) || (txCmdCode == ExtendedCommandCode.StartScanNoAnalysisWithSpeedInfo)) && (israRawFileSize < 12)))
                                {
                                    if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                    {
                                        // bytes to process: → 'GetInvalidRawHeader Error: unexpected raw file size (8580)'
                                        Logger.AddLog("GetInvalidRawHeader Error: unexpected raw file size (" + israRawFileSize.ToString() + ")");
                                    }
                                    statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                    break;
                                }
                            }

                            // The reported raw file size is used only for the checks above. The
                            // raw data stage below works out its own sizes from the data itself.
                            lastState = LastCompletedState.ReceivedInvalidScanRawFilename;
                            // Only the raw-file header frame is skipped. The raw data that follows
                            // has no frame header of its own.
                            lastStateByteIndex += (frameHeaderSize + israPayloadSize);
                            statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingRawData, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Previous);

                            processState = lastState;
                            // The loop continues at once, since the raw data often arrives in the
                            // same buffer as its header.
                            processNextState = true;
                            break;

                        // The raw data is read directly at lastStateByteIndex with no frame
                        // header: a 4-byte ID comes first, and its value decides the layout that
                        // follows.
                        case LastCompletedState.ReceivedInvalidScanRawFilename:

                            // byte[] 01 00 00 01 14 00 00 01 18 00 00 00 00 00 00 0C00 00 00 00 00 00 00 0C 00 00 00  → 57 2300 

                            // check we have the raw data ID
                            if ((srcBuffBytes - lastStateByteIndex) < sizeof(UInt32))
                            {
                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    Logger.AddLog("InvalidScanRawFilename: Insufficient bytes for raw data ID: " + (srcBuffBytes - lastStateByteIndex).ToString());
                                }
                                // Fewer than four bytes means the ID has not arrived yet, so the
                                // state and the index stay unchanged.
                                break;
                            }

                            // check invalid raw data ID
                            UInt32 isrRawDataId = BitConverter.ToUInt32(srcBuff, lastStateByteIndex);
                            // After an invalid scan, only the two invalid raw data IDs are
                            // accepted. Any other ID fails the command.
                            if (isrRawDataId != RawDataIdInvalid && isrRawDataId != RawDataIdInvalidNonProcessed)
                            {
                                if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                {
                                    Logger.AddLog("InvalidScanRawFilename Error: invalid raw data ID: " + isrRawDataId.ToString("X4"));
                                }
                                statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                break;
                            }

                            // check if all invalid values set
                            int isrNRows = 0;
                            int isrNCols = 0;

                            // The full-layout invalid ID waits until at least 14436 bytes are
                            // present from the ID onward, although only the row and column counts
                            // are read.
                            if (isrRawDataId == RawDataIdInvalid)
                            {
                                // invalid raw data
                                if ((srcBuffBytes - lastStateByteIndex) < 14436)
                                {
                                    if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                    {
                                        Logger.AddLog("InvalidScanRawFilename: Insufficient bytes for raw data payload: " + (srcBuffBytes - lastStateByteIndex).ToString());
                                    }
                                    break;
                                }

                                // The rows and columns sit after the ID, three doubles and
                                // ReceiveAllDepthsSize bytes, which are the same offsets the
                                // uncompressed valid layout uses further down.
                                isrNRows = BitConverter.ToInt32(srcBuff, lastStateByteIndex + 4 + (3 * sizeof(Double)) + ReceiveAllDepthsSize);
                                isrNCols = BitConverter.ToInt32(srcBuff, lastStateByteIndex + 4 + (3 * sizeof(Double)) + ReceiveAllDepthsSize + sizeof(Int32));
                            }
                            // The non-processed invalid layout is just the ID followed by the row
                            // and column counts, 12 bytes in all.
                            if (isrRawDataId == RawDataIdInvalidNonProcessed)
                            {
                                // invalid raw data
                                if ((srcBuffBytes - lastStateByteIndex) < (sizeof(UInt32) + sizeof(Int32) + sizeof(Int32)))
                                {
                                    if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                    {
                                        Logger.AddLog("InvalidScanRawFilename: Insufficient bytes for raw data payload: " + (srcBuffBytes - lastStateByteIndex).ToString());
                                    }
                                    break;
                                }

                                isrNRows = BitConverter.ToInt32(srcBuff, lastStateByteIndex + 4);
                                isrNCols = BitConverter.ToInt32(srcBuff, lastStateByteIndex + 4 + sizeof(Int32));
                            }

                            // Invalid-scan data must report zero rows and zero columns. Since the
                            // ID check above lets only the two invalid IDs through, exactly one of
                            // the two reads above has run.
                            if ((isrNRows != 0) || (isrNCols != 0))
                            {
                                if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                {
                                    Logger.AddLog("InvalidScanRawFilename Error: Unexpected values for invalid scan raw data, nRows = " + isrNRows.ToString() + ", nCols = " + isrNCols.ToString());
                                }
                                statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                break;
                            }

                            // it's all received in one chunk!

                            statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.AllDataReceived, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Previous);

                            if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                            {
                                Logger.AddLog("InvalidScanRawFilename: All invalid scan data received");
                            }
                            // The command is marked Failed together with AllDataReceived just
                            // above, so receipt is complete even though the scan was invalid. This
                            // path neither advances lastStateByteIndex nor fills scanRawData, and
                            // it returns true.
                            lastState = LastCompletedState.ReceiveStartCmdComplete;
                            rv = true;
                            break;

                        // ### Received valid scan response
                        case LastCompletedState.ReceivedValidScan:

                            // check we have the wifi frame header
                            if ((srcBuffBytes - lastStateByteIndex) < frameHeaderSize)
                            {
                                if (((debugVerbosity & DebugVerbosityDetailed) != 0) && ((srcBuffBytes - lastStateByteIndex) != 0))
                                {
                                    // bytes to process: → 'Received valid scan response, Insufficient bytes for wifi header: 3'
                                    Logger.AddLog("ValidScan: Insufficient bytes for wifi header: " + (srcBuffBytes - lastStateByteIndex).ToString());
                                }
                                // A partial results frame after a valid scan waits with the state
                                // at ReceivedValidScan.
                                break;
                            }

                            // byte[] → 57 03 52 54 24 00 00 00 00 33 00 00 00 00 05 00' ??

                            // check header signature
                            if (BitConverter.ToUInt32(srcBuff, lastStateByteIndex) != HeaderSignature)
                            {
                                if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                {
                                    Logger.AddLog("ValidScan: Error invalid header signature: " + BitConverter.ToUInt32(srcBuff, lastStateByteIndex).ToString("X4"));
                                }
                                // A bad signature where the results frame should be fails the
                                // command.
                                statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                break;
                            }

                            // if enough bytes check payload size
                            int vsaPayloadSize = (int)BitConverter.ToUInt32(srcBuff, lastStateByteIndex + 4);

                            // The results frame must be fully present before its content is
                            // tested.
                            if (!FrameFits(srcBuffBytes - lastStateByteIndex, vsaPayloadSize))
                            {
                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    Logger.AddLog("ValidScan: Insufficient bytes (" + (srcBuffBytes - lastStateByteIndex - frameHeaderSize).ToString() + ") for expected payload size: " + vsaPayloadSize.ToString());
                                }
                                break;
                            }

                            // check results message received?
                            if ((txCmdCode == ExtendedCommandCode.StartScan) && !ReceivedResultsMsg(srcBuff, (lastStateByteIndex + frameHeaderSize), vsaPayloadSize))
                            {
                                if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                {
                                    Logger.AddLog("ValidScan Error: Expected Results message");
                                }
                                // As on the invalid path, only StartScan checks that this frame is
                                // a results message. For other command codes, whatever frame
                                // arrives is skipped below.
                                statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                break;
                            }

                            // move past this message
                            lastState = LastCompletedState.ReceiveRawFileHeader;
                            // The results frame is skipped, and its payload is not kept here.
                            lastStateByteIndex += (frameHeaderSize + vsaPayloadSize);
                            statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingRawHeader, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Previous);

                            processState = lastState;
                            // The loop goes on to the raw-file header in the same call if it is
                            // already buffered.
                            processNextState = true;
                            break;

                        // This is the raw-file header for a valid scan. Unlike the invalid-scan
                        // path, no size bounds are checked here.
                        case LastCompletedState.ReceiveRawFileHeader:

                            // check we have the wifi frame header
                            if ((srcBuffBytes - lastStateByteIndex) < frameHeaderSize)
                            {
                                if (((debugVerbosity & DebugVerbosityDetailed) != 0) && ((srcBuffBytes - lastStateByteIndex) != 0))
                                {
                                    // bytes to process: → 'Received valid scan response, Insufficient bytes for wifi header: 0'
                                    Logger.AddLog("ReceiveRawFileHeader: Insufficient bytes for wifi header: " + (srcBuffBytes - lastStateByteIndex).ToString());
                                }
                                // Waiting leaves the state at ReceiveRawFileHeader for the next
                                // call.
                                break;
                            }

                            // byte[] 57 03 52 54 34 00 00 00 00 39 00 00 00 00 05 00' 08 00 00 00 → 57 2300 

                            // check header signature
                            if (BitConverter.ToUInt32(srcBuff, lastStateByteIndex) != HeaderSignature)
                            {
                                if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                {
                                    Logger.AddLog("ReceiveRawFileHeader Error: invalid header signature: " + BitConverter.ToUInt32(srcBuff, lastStateByteIndex).ToString("X4"));
                                }
                                // A bad signature on the raw-file header fails the command.
                                statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                break;
                            }

                            // if enough bytes check payload size
                            int rfhPayloadSize = (int)BitConverter.ToUInt32(srcBuff, lastStateByteIndex + 4);
                            // The header frame is length-checked before GetRawFileMsgBytes reads
                            // it.
                            if (!FrameFits(srcBuffBytes - lastStateByteIndex, rfhPayloadSize))
                            {
                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    Logger.AddLog("ReceiveRawFileHeader: Insufficient bytes (" + (srcBuffBytes - lastStateByteIndex - frameHeaderSize).ToString() + ") for expected payload size: " + rfhPayloadSize.ToString());
                                }
                                break;
                            }

                            // get raw filename facts
                            int rfhRawFileSize = GetRawFileMsgBytes(srcBuff, (lastStateByteIndex + frameHeaderSize), rfhPayloadSize);
                            // Zero means a malformed raw-file header. Any other value, including a
                            // negative one, is accepted and not used further by this method.
                            if (rfhRawFileSize == 0)
                            {
                                if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                {
                                    Logger.AddLog("ReceiveRawFileHeader Error: invalid raw file heder message");
                                }
                                statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                break;
                            }

                            lastState = LastCompletedState.ReceivedRawFilename;
                            // Only the framed header is skipped. The index then points at the raw
                            // data ID.
                            lastStateByteIndex += (frameHeaderSize + rfhPayloadSize);
                            statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.AwaitingRawData, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Previous);

                            processState = lastState;
                            // The loop continues at once to the raw data, which may already be in
                            // the buffer.
                            processNextState = true;
                            break;

                        // After a valid scan, the raw data starts directly with a 4-byte ID at
                        // lastStateByteIndex, with no frame header.
                        case LastCompletedState.ReceivedRawFilename:

                            // byte[] 01 00 00 01 14 00 00 01 18 00 00 00 00 00 00 0C00 00 00 00 00 00 00 0C 00 00 00  → 57 2300 

                            // check we have the raw data ID
                            if ((srcBuffBytes - lastStateByteIndex) < sizeof(UInt32))
                            {
                                if (((debugVerbosity & DebugVerbosityDetailed) != 0) && ((srcBuffBytes - lastStateByteIndex) != 0))
                                {
                                    Logger.AddLog("ReceivedRawFilename: Insufficient bytes for raw data ID: " + (srcBuffBytes - lastStateByteIndex).ToString());
                                }
                                // Fewer than four bytes leaves the state at ReceivedRawFilename
                                // and waits.
                                break;
                            }

                            // check invalid raw data ID
                            UInt32 rfrRawDataId = BitConverter.ToUInt32(srcBuff, lastStateByteIndex);
                            // An invalid-data ID after the device reported a valid scan is a
                            // mismatch, and it gets its own error message before the general check
                            // below.
                            if (rfrRawDataId == RawDataIdInvalid || rfrRawDataId == RawDataIdInvalidNonProcessed)
                            {
                                if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                {
                                    Logger.AddLog("ReceivedRawFilename: Error unexpected raw data ID: " + rfrRawDataId.ToString("X4"));
                                }
                                statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                break;
                            }

                            // check raw data ID values
                            if ((rfrRawDataId != RawDataIdValidNonProcessed) &&
                                (rfrRawDataId != RawDataIdValidCompressedWithSpeed) &&
                                (rfrRawDataId != RawDataIdValidCompressed) &&
                                (rfrRawDataId != RawDataIdValidUncompressed))
                            {
                                if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                {
                                    Logger.AddLog("ReceivedRawFilename: Error invalid raw data ID: " + rfrRawDataId.ToString("X4"));
                                }
                                // IDs outside the four valid ones fail as well, so only those four
                                // reach the layout branches below.
                                statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                break;
                            }

                            // check requirements for compressed, non-compressed data
                            if (IsRawDataIdForCompressedData(rfrRawDataId))
                            {
                                // compressed data raw data ID: 4 bytes, speed info, compressed data length: 4 bytes, compressed data length bytes
                                int cdHeaderSize = 8;
                                // The compressed header is 8 bytes, the ID and then the compressed
                                // length. The speed variant adds two more UInt32 words after them.
                                if (rfrRawDataId == RawDataIdValidCompressedWithSpeed)
                                {
                                    cdHeaderSize += (2 * sizeof(UInt32));
                                }

                                // The fixed header must be present before the length or the speed
                                // words are read.
                                if ((srcBuffBytes - lastStateByteIndex) < cdHeaderSize)
                                {
                                    if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                    {
                                        Logger.AddLog("ReceivedRawFilename: Insufficient bytes for compressed raw data header: " + (srcBuffBytes - lastStateByteIndex).ToString());
                                    }
                                    break;
                                }

                                // For both compressed variants the compressed length is the UInt32
                                // at offset 4, and the speed words, when present, come after it at
                                // offsets 8 and 12.
                                UInt32 rfrDataCompLength = BitConverter.ToUInt32(srcBuff, lastStateByteIndex + sizeof(UInt32));

                                // byte[] 05 00 00 01 14 00 00 01 18 00 00 00 5C F8 00 00 

                                // get speed info
                                if (rfrRawDataId == RawDataIdValidCompressedWithSpeed)
                                {
                                    UInt32 rfrSpeedValue = BitConverter.ToUInt32(srcBuff, lastStateByteIndex + (2 * sizeof(UInt32)));
                                    UInt32 rfrSpeedX100 = BitConverter.ToUInt32(srcBuff, lastStateByteIndex + (3 * sizeof(UInt32)));
                                    // The speed is logged whatever the verbosity, computed in
                                    // float as value times 100 divided by the second word. For
                                    // example, 250 and 1000 give 25000 / 1000 = 25.0. A zero
                                    // divisor gives infinity or NaN, not an exception.
                                    Logger.AddLog("ReceivedRawFilename: speed = " + (((float)rfrSpeedValue * 100) / rfrSpeedX100).ToString("0.0") + "mm/s");
                                }

                                // An int plus a UInt32 is evaluated in long, so a huge compressed
                                // length cannot wrap. For example, an 8-byte header and a length
                                // of 1000 need 1008 bytes from the ID onward.
                                if ((srcBuffBytes - lastStateByteIndex) < (cdHeaderSize + rfrDataCompLength))
                                {
                                    if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                    {
                                        Logger.AddLog("ReceivedRawFilename: Insufficient bytes for compressed data: " + (srcBuffBytes - lastStateByteIndex - (2 * sizeof(UInt32))).ToString());
                                    }
                                    break;
                                }

                                // get all data
                                int rfThisMsgSize = cdHeaderSize + (int)rfrDataCompLength;
                                // The check above bounds the length by the bytes actually present,
                                // so the int cast cannot overflow. The copy starts at the ID, so
                                // scanRawData holds the header as well as the compressed bytes.
                                scanRawData = new byte[rfThisMsgSize];
                                Buffer.BlockCopy(srcBuff, lastStateByteIndex, scanRawData, 0, rfThisMsgSize);

                                if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                {
                                    Logger.AddLog("Alldatareceived: scanRawData len = " + scanRawData.Length);
                                }
                            }
                            else
                            {
                                // uncompressed data: row count, col count, row count x col count x float
                                int udmmHeaderSize = (3 * sizeof(Double)) + ReceiveAllDepthsSize;
                                // The uncompressed layout is the ID, three doubles plus
                                // ReceiveAllDepthsSize bytes, the row and column counts, then rows
                                // × columns floats. The header is 4 + 24 + ReceiveAllDepthsSize +
                                // 8 bytes.
                                int udHeaderSize = (1 * sizeof(UInt32)) + udmmHeaderSize + (2 * sizeof(Int32));

                                if ((srcBuffBytes - lastStateByteIndex) < udHeaderSize)
                                {
                                    if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                    {
                                        Logger.AddLog("ReceivedRawFilename: Insufficient bytes for row col values: " + (srcBuffBytes - lastStateByteIndex).ToString());
                                    }
                                    break;
                                }

                                // The counts are read as UInt32 and cast, so a value of 2^31 or
                                // more becomes negative and is caught by the check below.
                                int udNRows = (int)BitConverter.ToUInt32(srcBuff, lastStateByteIndex + sizeof(UInt32) + udmmHeaderSize);
                                int udNCols = (int)BitConverter.ToUInt32(srcBuff, lastStateByteIndex + sizeof(UInt32) + udmmHeaderSize + sizeof(Int32));

                                // Negative counts mean the data is corrupt, so this is a failure
                                // rather than a wait.
                                if ((udNRows < 0) || (udNCols < 0))
                                {
                                    if ((debugVerbosity & DebugVerbosityErrors) != 0)
                                    {
                                        Logger.AddLog("ReceivedRawFilename: Error invalid row col values, nRows=" + udNRows.ToString() + ", nCols=" + udNCols.ToString());
                                    }
                                    statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
                                    break;
                                }

                                // The product is formed in long and compared with how many whole
                                // floats fit after the header. For example, 3 rows and 4 columns
                                // need 12 floats. With 47 bytes past the header, 47 / 4 = 11, so
                                // the call waits. Zero rows or columns pass with the header alone.
                                if (((long)udNRows * udNCols) > ((srcBuffBytes - lastStateByteIndex - udHeaderSize) / sizeof(float)))
                                {
                                    if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                    {
                                        Logger.AddLog("ReceivedRawFilename: Insufficient bytes for mm + bin data: " + (srcBuffBytes - lastStateByteIndex).ToString());
                                    }
                                    break;
                                }

                                // The check above keeps rows × columns × 4 within the bytes
                                // present, so this int arithmetic cannot overflow.
                                int udMeasureSize = udHeaderSize + (udNRows * udNCols * sizeof(float));

                                // get all data
                                scanRawData = new byte[udMeasureSize];
                                // As in the compressed branch, the copy starts at the ID, so
                                // consumers of scanRawData see the full header.
                                Buffer.BlockCopy(srcBuff, lastStateByteIndex, scanRawData, 0, udMeasureSize);

                                if ((debugVerbosity & DebugVerbosityDetailed) != 0)
                                {
                                    Logger.AddLog("ReceivedRawFilename: All data received, nRows=" + udNRows.ToString() + ", nCols=" + udNCols.ToString());
                                }
                            }

                            // This is the successful end of a scan: the command is marked Complete
                            // with ScanComplete. lastStateByteIndex is not advanced past the raw
                            // data.
                            lastState = LastCompletedState.ReceiveStartCmdComplete;
                            statusInfo.Set(StatusInfo.CmdStatus.Complete, StatusInfo.CmdProcessingStatus.ScanComplete, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Previous);
                            rv = true;
                            break;
                    }
                }

                // False means either that more bytes are needed or that a failure was recorded in
                // statusInfo. Callers tell these apart through statusInfo, not through the return
                // value.
                return rv;
            }
        }
    }
}
