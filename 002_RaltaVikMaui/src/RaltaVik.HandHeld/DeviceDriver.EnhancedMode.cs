namespace RaltaVik.HandHeld
{
    public partial class DeviceDriver
    {
        public partial class EnhancedModeComms
        {
            /// <summary>
            /// Class holding status of handshake between handheld & phone
            /// </summary>
            public class HandshakeStatus
            {
                /// <summary>
                /// The message buffer starts empty rather than null, and Reset restores that same
                /// state.
                /// </summary>
                public byte[] handshakeMsg = new byte[0];
                public bool handshaking = false;
                public bool handshakeDone = false;
                /// <summary>
                /// Puts every field back to its initial value, including an empty (not null)
                /// message buffer.
                /// </summary>
                public void Reset()
                {
                    handshakeMsg = new byte[0];
                    handshaking = false;
                    handshakeDone = false;
                }
            }

            #region Firmware update
            /// <summary>
            /// The trailing newline and, for ValidScan, the null character are part of each value.
            /// </summary>
            public static class ScanStatusMessage
            {
                public static string None = string.Empty;
                public static string Processing = "Processing\n";
                public static string ValidScan = "Valid Scan\n\0";
                public static string InvalidScanTooQuick = "Invalid Scan. Too quick!";
                public static string InvalidScanTooShort = "Invalid Scan. Too short!";
                public static string InvalidScanErrorUndetermined = "Invalid Scan. Error undetermined!";
            }

            /// <summary>
            /// Builds a buffer for the header, command & firmware
            /// It is storage for command: extended command + firmware data
            /// Each frame has a 16-byte header, extended command params of length 10 bytes and the remainder is firmware data
            /// Sets the array TxFramesBuf[] = extended command code, <number of command bytes in frame> + extended command + firmware (in that order)
            /// </summary>
            /// <param name="firmware">image of the firmware file <.s19></param>
            /// <param name="firmwareSize"></param>
            private bool SetupFirmwareUpdateData(byte[] firmware, ref int firmwareSize)
            {
                int bytesToTransfer;
                int nBytesTransferred = 0;
                int i = 0;
                // This is the number of firmware bytes per frame: the MTU less the 16 header bytes
                // and the 10 parameter bytes written below, so both constants must match that
                // layout. For example, with an MTU of 1024 each frame carries 998 firmware bytes.
                int frameDataTxLen = TX_MTU_SIZE - frameHeaderSize - EXT_CMD_PARAMS_SIZE;
                   //16 bytes are reserved for the packet header // extended command params will find their way in
                ResetFirmwareUpdateData();

                // Empty firmware gives zero frames, an empty buffer and a loop that never runs,
                // and the method still returns true.
                firmwareSize = firmware.Length;

                // Calculate total frames for the MTU size: each frame holds a 16-byte header, the extended command params and the firmware data
                totalFramesToTx = firmware.Length / frameDataTxLen;

                // Every full frame is exactly TX_MTU_SIZE bytes. Example with 998 data bytes per
                // frame and 2500 bytes of firmware: 2 full frames make 2048 bytes, the remainder
                // of 504 adds a third frame of 530 bytes, and the buffer is 2578 bytes in all.
                long txFramesBytes = totalFramesToTx * (frameDataTxLen + frameHeaderSize + EXT_CMD_PARAMS_SIZE); // total length of command bytes

                // Last frame holds the remaining firmware bytes
                if ((firmware.Length % frameDataTxLen) > 0)
                {
                    txFramesBytes += frameHeaderSize + EXT_CMD_PARAMS_SIZE + (firmware.Length % frameDataTxLen); // remaining bytes + header + extended command params;
                    totalFramesToTx++;
                }

                txFramesBuf = new byte[txFramesBytes];

                int remainingLen = firmware.Length;

                while (remainingLen > 0)
                {
                    if (remainingLen > frameDataTxLen)
                    {
                        bytesToTransfer = frameDataTxLen;
                    }
                    else
                    {
                        bytesToTransfer = remainingLen;
                    }

                    // Marks the frame as still to be sent. i indexes the per-frame tables
                    // directly, so the frame count must stay within their size.
                    missingFramesTable[i] = 1;
                    frameSizes[i] = (short)(bytesToTransfer + frameHeaderSize + EXT_CMD_PARAMS_SIZE);
                    dataSizes[i] = bytesToTransfer;
                    // Offsets are running sums. In the example, the frames start at 0, 1024 and
                    // 2048 in txFramesBuf, and their firmware starts at 0, 998 and 1996.
                    if (i == 0)
                    {
                        frameOffsets[i] = 0; dataOffsets[i] = 0;
                    }
                    else
                    {
                        frameOffsets[i] = frameOffsets[i - 1] + frameSizes[i - 1];
                        dataOffsets[i] = dataOffsets[i - 1] + dataSizes[i - 1];
                    }

                    // Copy Frame header Bytes
                    int frameOffset = frameOffsets[i];
                    // The size field counts the parameters and the firmware but not the 16-byte
                    // header, e.g. 1008 for a full frame in the example.
                    int frameDataLength = frameSizes[i] - frameHeaderSize;
                    int index = frameOffset;
                    System.Buffer.BlockCopy(CMD_EXTENDED_CMD, 0, txFramesBuf, index, 4); //Extended Command code
                    index += 4;
                    // BitConverter writes in host byte order, so multi-byte fields follow the
                    // platform's endianness.
                    System.Buffer.BlockCopy(BitConverter.GetBytes(frameDataLength), 0, txFramesBuf, index, 4); // size of command to be transmitted in the buffer
                    index += 4;
                    System.Buffer.BlockCopy(new byte[8] { 0, 0, 0, 0, 0, 0, 0, 0 }, 0, txFramesBuf, index, 8); // additional 8 bytes (reserved for future use)
                    index += 8;
                    // Copy Frame Command Bytes -extended command and frame data
                    txFramesBuf[index] = (byte)ExtendedCommandCode.FWUpdateCompressed;// external flash command N25 is a 1s4s4s command so the command itself takes a single byte whereas the rest of the data are quad bytes
                    // Uses the sequence number the receive side compares against, tying this
                    // transfer to the current command sequence.
                    txFramesBuf[index + 1] = frames.expectedCmdSequenceNum;
                    // Frame numbers are 1-based and, like the total, stored in two bytes. The
                    // address field is the offset within the firmware, not within txFramesBuf.
                    System.Buffer.BlockCopy(BitConverter.GetBytes((short)(i + 1)), 0, txFramesBuf, index + 2, 2); //frame number
                    //Total frames
                    System.Buffer.BlockCopy(BitConverter.GetBytes((short)totalFramesToTx), 0, txFramesBuf, index + 4, 2);
                    //Extended command - Data transfer address
                    System.Buffer.BlockCopy(BitConverter.GetBytes(dataOffsets[i]), 0, txFramesBuf, index + 6, 4);
                    // Copy actual frame data from firmware file
                    System.Buffer.BlockCopy(firmware, nBytesTransferred, txFramesBuf, index + 10, bytesToTransfer);
                    nBytesTransferred += bytesToTransfer;

                    // Runs after every byte of the frame is in place, so any later change to a
                    // frame's bytes has to come before this call.
                    frames.crc.Set(txFramesBuf, frameOffset, frameSizes[i]);

                    ++i;
                    remainingLen -= bytesToTransfer;
                }

                return true;
            }
            /// <summary>
            /// missingFramesTable is not cleared here; SetupFirmwareUpdateData sets every entry it
            /// later reads.
            /// </summary>
            private void ResetFirmwareUpdateData()
            {
                totalFramesToTx = 0;
                for (int i = 0; i < MAX_TX_FRAMES; i++)
                {
                    frameSizes[i] = 0;
                    frameOffsets[i] = 0;
                    dataSizes[i] = 0;
                    dataOffsets[i] = 0;
                }
            }

            /// <summary>
            /// Sends missing frames to the handheld
            /// Loops through up to MAX_CONSECUTIVE_TX_FRAMES frames, starting from the first frame to be sent
            /// </summary>
            /// <returns>TRUE if a frame was sent; otherwise FALSE</returns>
            private bool SendMissingFramedData()
            {
                // Sends one burst and leaves missingFramesTable untouched, so the same frames go
                // out again on the next call until their entries are cleared.
                int framesSent = 0;
                bool bSent = false;
                int frameToSend = GetFirstFrameIndexToSend();
                if (frameToSend == -1)
                {
                    Logger.AddLog("SendMissingFramedData: nothing to send", true);
                    return false;
                }
                if ((debugVerbosity & (uint)DebugVerbositySettings.DebugBasic) != 0)
                {
                    Logger.AddLog("SendMissingFramedData", true);
                }

                DeviceCommunication.ResetTx();

                elapsedWatch.Restart();

                do
                {
                    // Failed writes count too, so a burst never makes more than
                    // MAX_CONSECUTIVE_TX_FRAMES attempts.
                    ++framesSent;
                    try
                    {
                        if ((debugVerbosity & (uint)DebugVerbositySettings.DebugBasic) != 0) Logger.AddLog(GetElapsedMSeconds() + "Send frame " + (frameToSend + 1).ToString(), true);

                        DeviceCommunication.Write(txFramesBuf, frameOffsets[frameToSend], frameSizes[frameToSend]);
                        // True if any write in the burst succeeded. A frame whose write throws
                        // stays pending and the loop moves on to the next one.
                        bSent = true;
                    }
                    catch (IOException ioEx)
                    {
                        if ((debugVerbosity & (uint)DebugVerbositySettings.DebugVerbose) != 0)
                        {
                            Logger.AddLog("SendToHandheld failed: " + ioEx.Message, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        if ((debugVerbosity & (uint)DebugVerbositySettings.DebugCritical) != 0)
                        {
                            Logger.AddLog("SendToHandheld failed : " + ex.ToString(), true);
                        }
                    }

                    frameToSend = GetNextFrameIndexToSend(frameToSend);

                } while (frameToSend != -1 && framesSent < MAX_CONSECUTIVE_TX_FRAMES);

                return bSent;
            }
            
            private int CountFramesSent()
            {
                int nSent = 0;
                for (int i = 0; i < totalFramesToTx; ++i)
                {
                    if (missingFramesTable[i] == 0) ++nSent;
                }
                return nSent;
            }
            // Returns -1 if not found, otherwise index of the first missing frame
            private int GetFirstFrameIndexToSend()
            {
                int foundIndex = -1;
                for (int i = 0; i < totalFramesToTx; ++i)
                {
                    if (missingFramesTable[i] != 0)
                    {
                        foundIndex = i;
                        break;
                    }
                    // A zero frame size marks a slot that SetupFirmwareUpdateData did not fill, so
                    // the scan stops there.
                    if (frameSizes[i] == 0)
                    {
                        break;
                    }
                }
                return foundIndex;
            }
            // Returns -1 if not found, otherwise index of the next missing frame
            private int GetNextFrameIndexToSend(int currentFrameIndex)
            {
                int foundIndex = -1;
                for (int i = currentFrameIndex + 1; i < totalFramesToTx; ++i)
                {
                    if (missingFramesTable[i] != 0)
                    {
                        foundIndex = i;
                        break;
                    }
                    if (frameSizes[i] == 0)
                    {
                        break;
                    }
                }
                return foundIndex;
            }

            private void UpdatePercentageSent()
            {
                int nSent = CountFramesSent();
                // Integer division happens before the value becomes a double, so the percentage is
                // always whole: 7 of 30 frames gives 23. A totalFramesToTx of zero throws
                // DivideByZeroException.
                double newfwUpdPercent = nSent * 100 / totalFramesToTx;

                // Logs only when the whole-number percentage changes.
                if (fwUpdPercent != newfwUpdPercent)
                {
                    fwUpdPercent = newfwUpdPercent;
                    if ((debugVerbosity & (uint)DebugVerbositySettings.DebugBasic) != 0) Logger.AddLog("fw update, percentage=" + fwUpdPercent.ToString() + ", sent " + nSent.ToString() + " / " + totalFramesToTx.ToString(), true);

                    // Exact comparison works because the value is whole; it reaches 100 only when
                    // every frame is marked sent.
                    if (fwUpdPercent == 100.0)
                    {
                        fwUpdateWatch.Stop();
                        Logger.AddLog("fw update complete, time " + fwUpdateWatch.Elapsed.ToString(@"m\:ss"), true);
                    }
                }
            }
            #endregion // Firmware update
            /// <summary>
            /// Indexing of last-posted commands, responses, and other facts relavant to the
            /// the state of the handheld. Used to ensure that the driver can sequence its
            /// commands, responses and keep track of things like battery life status 
            /// </summary>
            private enum LastCompletedState
            {
                ReceiveIdle,
                ReceiveBegin,
                ReceivedStartCmdAck,
                ReceivedProcessing,
                ReceivedValidScan,
                ReceivedResults,
                ReceivedDepthsString,
                ReceiveRawFileHeader,
                ReceivedRawFilename,
                ReceivedSizeRawFile,
                ReceivedFramedData,
                ReceiveStartCmdComplete,
                ReceiveComplete,
                ReceivedInvalidScan,
                ReceiveInvalidScanRawFileHeader,
                ReceivedInvalidScanRawFilename,
                ReceivePause
            }
            /// <summary>
            /// Values are sent to the handheld as a single byte, so they must not be renumbered.
            /// </summary>
            private enum ExtendedCommandCode
            {
                None = 0,
                Invalid = 1,
                Sensor = 2,
                StartScan = 3,
                GetBatteryStatus = 4,
                ShutDown = 5,
                Reboot = 6,
                BuzzMotor = 7,
                SetWifiSettings = 8,
                GetFirmwareVersion = 9,
                GetScanInfo = 10,
                SetScanInfo = 11,
                GetRespStrings = 12,
                Stop = 13,
                SendSnapImg = 14,
                SendLutZ = 15,
                ResendData = 16,
                GetCamSettings = 17,
                SetCamSettings = 18,
                FWUpdate = 19,
                GetButtonBoardInfo = 20,
                GetSensorSerial = 21,
                ExtendedCmd = 22,
                Nak = 23,
                /// <summary>
                /// An alias of Nak; both names carry the value 23.
                /// </summary>
                CmdProcessingCode = Nak,
                GetTimings = 24,
                SetFeatures = 25,
                GetFeatures = 26,
                Connect = 27,
                GetMWVersion = 28,
                WriteWifiSettings = 29,
                StartScanNoAnalysis = 30,
                WifiReset = 31,
                FWUpdateCompressed = 32,
                StartScanNoAnalysisWithSpeedInfo = 33,
            }
        }

    }
}
