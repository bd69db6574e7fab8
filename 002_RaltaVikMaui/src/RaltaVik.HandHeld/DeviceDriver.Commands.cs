/*
 * Implements the handheld's low-level command protocol: fixed command codes are written under
 * SendLock, and replies are read back as framed messages whose header is found by scanning the
 * byte stream for _SV_ and then reading a little-endian size. ReadWithCancel is the blocking read
 * beneath ReadByte, ReadInt, ReadBytes, ReceiveHeader and ReceiveMessage; it holds ReceiveLock and
 * can be aborted by CancelOtherWaits, which SetNetworkMode, GetWifiNetworks and
 * UpdateFirmwareStandard call before sending. ReceiveScan and ReceiveScanTest loop over incoming
 * messages until the raw scan file arrives or a failure message ends the scan, then drain leftover
 * bytes. Wi-Fi setup and the standard firmware update pause the enhanced-mode receiver around
 * their own traffic, while the enhanced paths hand the exchange to
 * enhancedModeComms.SendCommandHandshake. A nested CRC class computes and checks a 16-bit CRC kept
 * in bytes 14–15 of a 16-byte header.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using RaltaVik.Events;
using System.Linq;
using System.Buffers.Binary;
using RaltaVik.Helpers;
using RaltaVik.TyreAnalysis;
using System.Security.Authentication;
using ComponentAce.Compression.Libs.zlib;

namespace RaltaVik.HandHeld
{
    public partial class DeviceDriver
    {
        /// <summary>
        /// Bit mask read by every CRC instance; CRC logs its length errors only when the
        /// DebugVerbosityErrors bit is set, so the default of zero keeps them silent.
        /// </summary>
        public static uint debugVerbosity = 0;

        /// <summary>
        /// Command and reply codes are sent and matched byte for byte; each is four bytes except
        /// CMD_RETRY_SCAN_DATA_WITH_STRINGS, which is CMD_RETRY_SCAN_DATA followed by four more.
        /// GetCommandResponse treats a reply as success when RESPCMD_OK appears anywhere in it.
        /// </summary>
        private static readonly byte[] RESPCMD_OK = { 0, 160, 0, 160 };
        private static readonly byte[] RESPCMD_ERR = { 0, 240, 0, 240 };
        private static readonly byte[] RESPCMD_YES = { 0x59, 0x65, 0x73, 0x21 };
        private static readonly byte[] CMD_GET_ID = { 0x73, 0x74, 0x72, 0x74 };
        private static readonly byte[] CMD_STOP = { 0, 34, 0, 34 };
        private static readonly byte[] CMD_START = { 0x73, 0x74, 0x72, 0x74 };
        private static readonly byte[] CMD_START_NO_ANALYSIS = { 0x73, 0x74, 0x72, 0x75 };
        private static readonly byte[] CMD_START_NO_ANALYSIS_WITH_SPEED = { 0x73, 0x74, 0x72, 0x76 };
        private static readonly byte[] CMD_EXTENDED_CMD = { 0x73, 0x74, 0x72, 0x77 };
        private static readonly byte[] CMD_START_NO_ANALYSIS_DUMMY_SCAN = { 115, 116, 114, 120 };
        private static readonly byte[] CMD_GET_BATTERY_STATUS = { 0, 170, 0, 170 };
        private static readonly byte[] CMD_SET_WIFI_DEFAULTS = { 17, 170, 17, 170 };
        private static readonly byte[] CMD_GET_WIFI_NETWORKS = { 34, 171, 34, 171 };
        private static readonly byte[] CMD_GET_SENSOR_SERIAL = { 51, 170, 51, 170 };
        private static readonly byte[] CMD_GET_FIRMWARE_VERSION = { 68, 170, 68, 170 };
        private static readonly byte[] CMD_GET_SCAN_INFO = { 85, 170, 85, 170 };
        private static readonly byte[] CMD_SET_SCAN_INFO = { 102, 170, 102, 170 };
        private static readonly byte[] CMD_BUZZ_MOTOR = { 1, 0, 173, 222 };
        private static readonly byte[] CMD_REBOOT = { 239, 190, 173, 222 };
        private static readonly byte[] CMD_SHUTDOWN = { 224, 190, 173, 222 };
        private static readonly byte[] CMD_FW_UPDATE_COMPRESSED = { 0x24, 0xE1, 0x12, 0xE0 };
        private static readonly byte[] CMD_FW_UPDATE_NORMAL = { 0x23, 0xE1, 0x12, 0xE0 };
        private static readonly byte[] NANA = { 110, 97, 110, 97 };// "nana"
        private static readonly byte[] CMD_GET_BUTTON_BOARD_INFO = { 0x4A, 0x4A, 0x4A, 0x4A };
        private static readonly byte[] CMD_RETRY_SCAN_DATA = { 0xDD, 0x17, 0x5E, 0x4E };
        private static readonly byte[] CMD_RETRY_SCAN_DATA_WITH_STRINGS = { 0xDD, 0x17, 0x5E, 0x4E, 0xED, 0xFE, 0xCE, 0xFA };

        /// <summary>
        /// Runs the same message loop as ReceiveScan but only reports whether the scan exchange
        /// completed, without storing raw data or raising events. It returns true when the full raw
        /// file was read or when the handheld sent InvalidScanTooQuick or InvalidScanTooShort, and
        /// false otherwise, for example on a short or zero-size raw file, InvalidScanUndetermined,
        /// InvalidScan or a lost connection.
        /// </summary>
        private bool ReceiveScanTest()
        {
            bool retVal = false;
            Logger.AddLog(this);
            try
            {
                // Apart from the break statements, the loop ends only when both flags are false: a
                // raw-file message clears both, while a Results message clears only scan, so the
                // loop keeps waiting for the raw file after results arrive.
                bool scan = true;
                bool results = true;

                // look for command from Scanner
                while (scan || results)
                {
                    // A zero size means no header arrived within 10 seconds; while the link is
                    // still connected the loop simply waits for another header.
                    int cmdsize = ReceiveHeader(10000);

                    if (cmdsize > 0)
                    {
                        // The body must arrive within 1 second; it is decoded as ASCII and tested
                        // with Contains, so a message containing several of the constants takes
                        // the first matching branch in this order.
                        byte[] response_buf = ReadBytes(cmdsize, 1000);
                        string message = System.Text.Encoding.ASCII.GetString(response_buf);
                        Logger.AddLog(this, "Received: " + message);

                        if (message.Contains(RscvFile)) // Raw Scan File, get the raw scan file
                        {
                            results = false;

                            try
                            {
                                // The size is the text after the first comma: a message ending in
                                // ",4096" parses to 4096. With no comma IndexOf gives -1, so the
                                // whole message is parsed and fails unless it is all digits; a
                                // failed parse or a size of 0 ends the loop after
                                // ClearRawInputData(2000).
                                if (!int.TryParse(message[(1 + message.IndexOf(",", StringComparison.InvariantCulture))..], out int size) || size == 0)
                                {
                                    Logger.AddLog(this, "ReceiveScan Error: raw size is 0");
                                    ClearRawInputData(2000);
                                    break;
                                }

                                byte[] rawbytes = new byte[size];

                                Stopwatch stopWatch = new Stopwatch();
                                stopWatch.Start();
                                int bytesreceived = 0;
                                try
                                {
                                    // After a 400 ms pause, ReadWithCancel cancels any other
                                    // pending read and pulls up to size bytes, waiting 50 ms
                                    // before each chunk. If the read throws, bytesreceived stays 0
                                    // and the size check below reports it.
                                    Thread.Sleep(400);
                                    bytesreceived = ReadWithCancel(rawbytes, cancelOtherWaits: true, readDelay: 50);
                                }
                                catch (IOException)
                                {
                                }
                                catch (Exception ex)
                                {
                                    Logger.AddLog(this, ex);
                                }
                                stopWatch.Stop();

                                Logger.AddLog(this, "Receive time: " + stopWatch.ElapsedMilliseconds + "ms for " + size + " bytes");
                                // A partial file ends the loop with retVal still false; a complete
                                // one sets retVal and the loop ends because scan and results are
                                // both cleared.
                                if (bytesreceived < size)
                                {
                                    Logger.AddLog(this, "ReceiveScan Error: only received " + bytesreceived + "/" + size);
                                    break;
                                } 
                                else
                                {
                                    retVal = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.AddLog(this, ex);
                            }

                            if (scan)
                            {
                                scan = false;
                            }
                        }
                        else if (message.Contains(Results)) // Results, signal end and give results #s
                        {
                            scan = false;
                        }
                        else if (message.Contains(InvalidScanUndetermined))
                        {
                            Logger.AddLog(this, "ReceiveScan Error: InvalidScanUndetermined");
                            break;
                        }
                        else if (message.Contains(InvalidScanTooQuick))
                        {
                            // A too-quick or too-short scan still counts as a completed exchange
                            // here, so the method returns true.
                            retVal = true;
                            break;
                        }
                        else if (message.Contains(InvalidScanTooShort))
                        {
                            retVal = true;
                            break;
                        }
                        else if (message.Contains(InvalidScan))
                        {
                            Logger.AddLog(this, "ReceiveScan Error: InvalidScan");
                            break;
                        }
                    }
                    else if (!DeviceCommunication.Connected)
                    {
                        break; // the handheld is gone: no message will come
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.AddLog(this, ex);
            }

            // Bytes still queued after the loop, such as the tail of an abandoned raw file, are
            // drained so the next command does not read them as its reply.
            if (DeviceCommunication.DataAvailable())
            {
                int cleared = ClearRawInputData();
                Logger.AddLog(this, "ReceiveScan: on exit cleared " + cleared + " bytes");
            }

            return retVal;
        }


        /// <summary>
        /// Waits for the messages that follow a scan start and records the outcome on the given
        /// tyre, which is also returned. A complete raw file sets tyre.Raw and ScanIssue.None; a
        /// zero or unparsable size, a short or over-long file, or one of the specific invalid-scan
        /// messages sets the matching ScanningIssue instead. Results text goes out through
        /// ResultReceived, while InvalidScan and any unmatched message go to ResponseReceived; only
        /// the unmatched ones let the loop continue.
        /// </summary>
        private LanneVia.Tyre ReceiveScan(LanneVia.Tyre tyre)
        {
            Logger.AddLog(this);
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            int cleared;
            try
            {
                bool scan = true;
                bool results = true;

                // look for command from Scanner
                while (scan || results)
                {
                    int cmdsize = ReceiveHeader(10000);

                    if (cmdsize > 0)
                    {
                        // The stopwatch restarts for each message and again before the raw read,
                        // so the logged times cover only the raw file transfer.
                        stopWatch.Restart();
                        byte[] response_buf = ReadBytes(cmdsize, 1000);
                        string message = System.Text.Encoding.ASCII.GetString(response_buf);
                        Logger.AddLog(this, "msg data: " + message);

                        if (message.Contains(RscvFile)) // Raw Scan File, get the raw scan file
                        {
                            results = false;

                            try
                            {
                                // Same size parsing as ReceiveScanTest: the digits after the first
                                // comma. A missing or zero size marks the tyre TooLittleData with
                                // no raw data and ends the loop.
                                if (!int.TryParse(message[(1 + message.IndexOf(",", StringComparison.InvariantCulture))..], out int size) || size == 0)
                                {
                                    tyre.Raw = null;
                                    tyre.ScanningIssue = LanneVia.ScanIssue.TooLittleData;
                                    Logger.AddLog(this, "ReceiveScan Error: header raw size is 0");
                                    ClearRawInputData(2000);
                                    break;
                                }

                                byte[] rawbytes = new byte[size];

                                Logger.AddLog(this, "ReceiveScan: await raw file " + size + " bytes");
                                stopWatch.Restart();
                                int bytesreceived = 0;
                                try
                                {
                                    Thread.Sleep(400);
                                    bytesreceived = ReadWithCancel(rawbytes, cancelOtherWaits: true, readDelay: 50);
                                }
                                catch (IOException ex1)
                                {
                                    Logger.AddLog(this, "ReceiveScan: ioexception awaiting raw file: " + ex1);
                                }
                                catch (Exception ex2)
                                {
                                    Logger.AddLog(this, "ReceiveScan: exception awaiting raw file: " + ex2);
                                }
                                stopWatch.Stop();
                                Logger.AddLog(this, "ReceiveScan: post wait raw file, elapsed time: " + stopWatch.ElapsedMilliseconds + "ms");

                                bool errorreadingstream=false;
                                // Bytes still queued after a full read mean the device sent more
                                // than the header announced; the count is taken now and later used
                                // as the number of bytes to discard.
                                int remaining=DeviceCommunication.DataAvailableCount();

                                // if we received less than expected, that's an error.
                                if (bytesreceived < size)
                                {
                                    Logger.AddLog(this, "ReceiveScan Error: received too little, retrieved=" + bytesreceived + ", in queue=" + remaining + ", expected=" + size);
                                    errorreadingstream = true;
                                }
                                else
                                {
                                    // if its used, but doesn't cause error, remove (drop) it
                                    if (remaining > 0)
                                    {
                                        bool recovered = false;

                                        // check for extra data at start of message
                                        if (!BaseFile.IsValidRawId(rawbytes, 0))
                                        {
                                            // Recovery treats the surplus as junk in front of the
                                            // file: offsets 1 to 149 are searched for a valid raw
                                            // id, the first hit is shifted to the front, and the
                                            // same number of bytes is read from the queue to
                                            // refill the tail. Example: size 1000 with 3 stray
                                            // bytes matches at i = 3, bytesreceived becomes 997,
                                            // and 3 more bytes are read to complete the file.
                                            for (int i = 1; i < 150 && i < bytesreceived - 4; i++)
                                            {
                                                if (BaseFile.IsValidRawId(rawbytes, i)) // yep, drop the bytes
                                                {
                                                    bytesreceived = bytesreceived - i;
                                                    Array.Copy(rawbytes, i, rawbytes, 0, bytesreceived);
                                                    int required = size - bytesreceived;
                                                    if (required > 0)
                                                    {
                                                        // get the rest
                                                        byte[] rest = new byte[required];
                                                        if (ReadWithCancel(rest, cancelOtherWaits: true, readDelay: 50) == required)
                                                        {
                                                            Array.Copy(rest, 0, rawbytes, bytesreceived, required);
                                                            recovered = true;
                                                        }
                                                    }
                                                    break;
                                                }
                                            }
                                        }

                                        // If the buffer already began with a valid id, no id was
                                        // found, or the refill read came up short, the surplus is
                                        // treated as an error.
                                        if(recovered)
                                        {
                                            Logger.AddLog(this, "ReceiveScan: raw file size ok, recovered from retrieved too much error");
                                            tyre.Raw = rawbytes;
                                            tyre.ScanningIssue = LanneVia.ScanIssue.None;
                                        }
                                        else
                                        {
                                            Logger.AddLog(this, "ReceiveScan Error: received too much, retrieved=" + bytesreceived + ", in queue=" + remaining + ", expected=" + size);
                                            errorreadingstream = true;
                                        }
                                    }
                                    else
                                    {   // we received what we expected, all good
                                        Logger.AddLog(this, "Receive time: " + stopWatch.ElapsedMilliseconds + "ms for " + bytesreceived + " / " + size);
                                        tyre.Raw = rawbytes;
                                        tyre.ScanningIssue = LanneVia.ScanIssue.None;
                                    }
                                }

                                // On a stream error the tyre is marked DataProblem_Rescan and the
                                // number of bytes counted in remaining is read off before leaving
                                // the loop.
                                if (errorreadingstream)
                                {
                                    tyre.Raw = null;
                                    tyre.ScanningIssue = LanneVia.ScanIssue.DataProblem_Rescan;

                                    byte[] discardbytes = new byte[remaining];
                                    DeviceCommunication.ReadCurrent(discardbytes, 0, remaining);
                                    break;
                                }
                            }
                            catch (Exception exception)
                            {
                                // An exception while handling the raw file is only logged;
                                // execution falls through to clear scan, so the loop ends with
                                // whatever the tyre already holds.
                                Logger.AddLog(this, exception);
                            }

                            if (scan)
                            {
                                scan = false;
                            }
                        }
                        else if (message.Contains(Results)) // Results, signal end and give results #s
                        {
                            scan = false;
                            // The event receives the text from the Results marker onward, dropping
                            // anything before it; the loop goes on because results stays true
                            // until the raw file arrives.
                            int start = message.IndexOf(Results, StringComparison.InvariantCulture);
                            ResultReceived?.Invoke(this, new ResultReceivedEventArgs(message[start..]));
                        }
                        else if (message.Contains(InvalidScanUndetermined))
                        {
                            tyre.ScanningIssue = LanneVia.ScanIssue.Unknown;
                            break;
                        }
                        else if (message.Contains(InvalidScanTooQuick))
                        {
                            tyre.ScanningIssue = LanneVia.ScanIssue.TooFast;
                            break;
                        }
                        else if (message.Contains(InvalidScanTooShort))
                        {
                            tyre.ScanningIssue = LanneVia.ScanIssue.TooLittleData;
                            break;
                        }
                        else if (message.Contains(InvalidScan))
                        {
                            ResponseReceived?.Invoke(this, new ResponseReceivedEventArgs(message));
                            break;
                        }
                        else
                        {
                            // Messages matching no constant are reported and the loop keeps
                            // waiting.
                            ResponseReceived?.Invoke(this, new ResponseReceivedEventArgs(message));
                        }
                    }
                    else if (!DeviceCommunication.Connected)
                    {
                        break; // the handheld is gone: no message will come
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.AddLog(this, "ReceiveScan exception: " + ex.ToString());
            }

            // Leftover bytes are drained on every exit path, including the early breaks, so they
            // are not taken as the reply to the next command.
            cleared = DeviceCommunication.DataAvailableCount();
            if (cleared > 0)
            {
                Logger.AddLog(this, "ReceiveScan: " + cleared + " bytes in queue on exit " + cleared + " bytes");
                cleared = ClearRawInputData();
                Logger.AddLog(this, "ReceiveScan: error on exit, cleared " + cleared + " bytes");
            }

            return tyre;
        }

        /// <summary>
        /// Stores the SSID and password on the handheld and, once it answers OK within 15 seconds,
        /// sends CMD_REBOOT and returns true. The enhanced-mode receiver is paused for the exchange
        /// and resumed in the finally block, even when an over-long password throws
        /// InvalidCredentialException.
        /// </summary>
        public bool SetNetworkMode(string ssid, string password)
        {
            bool retval = false;
            Logger.AddLog(this);
            if (bUseEnhancedMode) // cancel udp receiver loop
            {
                enhancedModeComms.EnhancedReceivePause();
            }

            try
            {
                CancelOtherWaits();

                // Firmware with a major version of at least FIRMWARE_MAJOR_VERSION_RS9116, or with
                // major version FIRMWARE_MAJOR_VERSION_WIZFI and minor version
                // WIFI_SETTINGS_V2_FW_VER_MINOR or later, gets the longer key limit and the
                // version 2 settings layout; all other firmware gets the legacy limit and version
                // 1.
                int max_sec_key_length = MAX_SECURITY_KEY_LENGTH_LEGACY;
                if (CurrentFirmwareInfo.MajorVersion >= FIRMWARE_MAJOR_VERSION_RS9116 ||
                    (CurrentFirmwareInfo.MajorVersion == FIRMWARE_MAJOR_VERSION_WIZFI &&
                     CurrentFirmwareInfo.MinorVersion >= WIFI_SETTINGS_V2_FW_VER_MINOR))
                {
                    max_sec_key_length = MAX_SECURITY_KEY_LENGTH_ENHANCED;
                }

                if (password.Length > max_sec_key_length)
                {
                    throw new InvalidCredentialException("Max password size is " + max_sec_key_length);
                }

                // The command code and the settings block go out as two separate SendBytes calls,
                // each taking SendLock on its own; the settings object becomes bytes through its
                // user-defined conversion to byte[].
                if (max_sec_key_length == MAX_SECURITY_KEY_LENGTH_ENHANCED)
                {
                    var wifiSettings =
                        new WifiSettingsV2 { version = 2, link_name = ssid, sec_key_v2 = password };
                    SendBytes(CMD_SET_WIFI_DEFAULTS);
                    SendBytes((byte[])wifiSettings);
                }
                else
                {
                    var wifiSettings =
                        new WifiSettings { version = 1, link_name = ssid, sec_key = password };
                    SendBytes(CMD_SET_WIFI_DEFAULTS);
                    SendBytes((byte[])wifiSettings);
                }

                // Without an OK reply within 15 seconds no reboot is sent and false is returned.
                if (GetCommandResponse(15000))
                {
                    SendBytes(CMD_REBOOT);
                    retval = true;
                }
            }
            finally
            {
                if (bUseEnhancedMode)
                {
                    enhancedModeComms.EnhancedReceiveResume();
                }
            }
            return retval;
        }

        /// <summary>
        /// Sends a firmware image by one of two routes and returns whether the handheld confirmed
        /// it. When compressed upgrade is supported the image is zlib-compressed first; the
        /// enhanced route runs the transfer on a worker thread and polls its progress every 500 ms,
        /// while the standard route streams the image itself with the enhanced receiver paused.
        /// </summary>
        public bool UpdateFirmware(byte[] firmware)
        {
            Logger.AddLog(this);

            if (IsCompressedFwUpgradeSupported())
            {
                var outStream = new MemoryStream();
                // Level -1 selects zlib's default compression; Close flushes the last compressed
                // data, so ToArray must come after it. A compression failure returns false before
                // anything is sent.
                ZOutputStream zlibStream = new ZOutputStream(outStream, -1);
                try
                {
                    zlibStream.Write(firmware, 0, firmware.Length);
                    zlibStream.Close();
                    firmware = outStream.ToArray();
                }
                catch (Exception ex)
                {
                    Logger.AddLog(this, ex);
                    return false;
                }
                outStream.Close();
            }

            if (IsEnhancedCompressedFwUpgradeSupported() && IsEnhancedFWUpdateEnabled())
            {
                // The flags are reset before the worker starts so a flag left from an earlier
                // update cannot end the polling loop at once. This call blocks until the worker
                // returns, raising progress events from the calling thread.
                bUpdateFirmwareThreadReturned = false;
                bUpdateFirmwareResult = false;
                localFirmwareUpdatePercent = 0.0;

                var updFwThread = new Thread(() =>
                {
                    EnhancedModeFirmwareUpdateThread(firmware);
                });

                updFwThread.Start();

                while (RefreshFirmwareUpdatePercentage())
                {
                    Thread.Sleep(500);
                }

                return bUpdateFirmwareResult;
            }

            // The enhanced receiver is paused only while the standard transfer runs and is resumed
            // once it returns.
            if (bUseEnhancedMode)
            {
                enhancedModeComms.EnhancedReceivePause();
            }

            bool ok = UpdateFirmwareStandard(firmware);

            if (bUseEnhancedMode)
            {
                enhancedModeComms.EnhancedReceiveResume();
            }
            return ok;
        }

        /// <summary>
        /// Sets the instance flag and the static TcpDeviceCommunication flag together; being
        /// static, the latter applies to every TcpDeviceCommunication.
        /// </summary>
        public void AllowEnhancedMode(bool bAllow)
        {
            bUseEnhancedMode = bAllow;
            TcpDeviceCommunication.bUseEnhancedMode = bAllow; // Connect then starts, Disconnect stops, the receive thread
        }

        /// <summary>
        /// Worker body for the enhanced route; the result is stored before
        /// bUpdateFirmwareThreadReturned is set, and UpdateFirmware returns bUpdateFirmwareResult
        /// once the poller sees that flag.
        /// </summary>
        private void EnhancedModeFirmwareUpdateThread(byte[] firmware)
        {
            byte[] response = new byte[0];
            bUpdateFirmwareResult = enhancedModeComms.SendCommandHandshake("UpdateFirmware", firmware, ref response);
            bUpdateFirmwareThreadReturned = true;
        }
        /// <summary>
        /// Called every 500 ms by UpdateFirmware: raises a progress event only when
        /// enhancedModeComms.fwUpdPercent has changed, and once the worker has returned raises a
        /// final event with the first argument true and returns false to stop polling, whether the
        /// update succeeded or not.
        /// </summary>
        private bool RefreshFirmwareUpdatePercentage()
        {
            if (enhancedModeComms.fwUpdPercent != localFirmwareUpdatePercent)
            {
                localFirmwareUpdatePercent = enhancedModeComms.fwUpdPercent;
                FirmwareUpdateStatusChanged?.Invoke(this, new FirmwareUpdateStatusChangedEventArgs(false, localFirmwareUpdatePercent));
            }

            if (bUpdateFirmwareThreadReturned)
            {
                FirmwareUpdateStatusChanged?.Invoke(this, new FirmwareUpdateStatusChangedEventArgs(true, localFirmwareUpdatePercent));
                return false;
            }

            return true;        //continue
        }

        /// <summary>
        /// Streams the image over the raw connection: command code, 4-byte size from BitConverter,
        /// then 128-byte packets each preceded by a 200 ms pause, all inside one SendLock so no
        /// other send can interleave. Example: 10,000 bytes go as 78 packets of 128 plus a last
        /// packet of 16, taking at least 79 × 200 ms ≈ 15.8 s. The result is whether an OK reply
        /// arrives within 30 seconds.
        /// </summary>
        private bool UpdateFirmwareStandard(byte[] firmware)
        {
            int firmwarePacketSize = 128;
            int firmwarePacketDelay = 200;

            int firmwareSize = firmware.Length;
            int firmwareOffset = 0;
            // Progress is reported when it passes a threshold that is then set 0.05 percent above
            // it. Example: with 10,000 bytes each packet adds 1.28 percent, so every packet raises
            // an event; with 1,000,000 bytes each adds 0.0128, so about every fourth packet does.
            double percentPerByte = (double)100 / firmwareSize;
            double percentNotifyTheshold = -1.0;

            CancelOtherWaits();
            try
            {
                lock (SendLock)
                {
                    if (IsCompressedFwUpgradeSupported())
                    {
                        // send command compressed
                        DeviceCommunication.Write(CMD_FW_UPDATE_COMPRESSED, 0, 4);
                    }
                    else
                    {
                        // send command firmware
                        DeviceCommunication.Write(CMD_FW_UPDATE_NORMAL, 0, 4);
                    }
                    Logger.AddLog(this, "UpdateFirmware: Command Sent");

                    // send size
                    DeviceCommunication.Write(BitConverter.GetBytes(firmwareSize), 0, 4);
                    Logger.AddLog(this, "UpdateFirmware: Size Sent");

                    while (firmwareOffset < firmwareSize)
                    {
                        Thread.Sleep(firmwarePacketDelay);

                        // The last packet shrinks to the bytes left, so the offset ends exactly at
                        // firmwareSize.
                        if (firmwareSize - firmwareOffset < firmwarePacketSize)
                        {
                            firmwarePacketSize = firmwareSize - firmwareOffset;
                        }

                        DeviceCommunication.Write(firmware, firmwareOffset, firmwarePacketSize);
                        firmwareOffset += firmwarePacketSize;

                        Logger.AddLog(this, "UpdateFirmware: " + firmwareOffset + " / " + firmwareSize + " (" + firmwarePacketSize + ")");

                        double progress = firmwareOffset * percentPerByte;
                        if (progress > percentNotifyTheshold)
                        {
                            percentNotifyTheshold = progress + 0.05;
                            FirmwareUpdateStatusChanged?.Invoke(this, new FirmwareUpdateStatusChangedEventArgs(false, progress));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed write is only logged; the method still reports 100 percent and waits
                // for the reply, which alone decides the result.
                Logger.AddLog(this, "Firmware send exception: " + ex.Message);
            }

            FirmwareUpdateStatusChanged?.Invoke(this, new FirmwareUpdateStatusChangedEventArgs(false, 100.0));

            Logger.AddLog(this, "UpdateFirmware: Receiving Result");

            int timeout = 30000;
            if (GetCommandResponse(timeout))
            {
                _currentFirmwareInfo = null;

                FirmwareUpdateStatusChanged?.Invoke(this, new FirmwareUpdateStatusChangedEventArgs(true, 100.0));
                return true;
            }
            return false;
        }


        /// <summary>
        /// get the wifi networks seen by the handheld
        /// provide the credentials required to set login connection for hand held
        /// </summary>
        /// <returns>returns a set of SSID strings</returns>
        public HashSet<string> GetWifiNetworks()
        {
            Logger.AddLog("GetWifiNetworks", true);
            CancelOtherWaits();

            // The request is followed by a fixed 5-second pause before the reply is awaited for up
            // to 15 more seconds; a missing reply becomes an empty array and so an empty set.
            SendBytes(CMD_GET_WIFI_NETWORKS);
            System.Threading.Thread.Sleep(5000);
            byte[] response = ReceiveMessage(15000) ?? new byte[0]; // encoded as C string, null terminated, no message length

            // parse this manually to add th ssid terminated strings to the SSID set
            HashSet<string> SSIDset = new HashSet<string>();

            Logger.AddLog("GetWiFiNetworks: bytes recieved=" + response.Length, true);

            if (response.Length != 0)
            {
                // Each zero byte closes one name: the bytes from startat up to it are decoded as
                // UTF-8 and trimmed of RaltaVikHelpers.NullChar, and startat jumps to the zero so
                // the loop increment resumes just after it. Example: 'A','B',0,'C',0 yields "AB"
                // and "C". Bytes after the last zero are ignored, and the set drops duplicate
                // names.
                for (int startat = 0; startat < response.Length - 1; startat++)
                {
                    for (int endat = startat + 1; endat < response.Length; endat++)
                    {
                        if (response[endat] == 0)
                        {
                            string ssid = System.Text.Encoding.UTF8.GetString(response, startat, endat - startat).Trim(RaltaVikHelpers.NullChar);
                            SSIDset.Add(ssid);
                            Logger.AddLog("ssid #" + SSIDset.Count + " at offset:" + startat + " = " + ssid, true);
                            startat = endat; // skip to next segment start
                            break;
                        }
                    }
                }
            }
            return SSIDset;
        }


        /// <summary>
        /// Every raw write goes through SendLock; a write failure is logged and disconnects the
        /// link instead of throwing, so the caller is not told of the failure directly.
        /// </summary>
        private void SendBytes(byte[] buffer)
        {
            try
            {
                lock (SendLock)
                {
                    DeviceCommunication.Write(buffer, 0, buffer.Length);
                }
            }
            catch (Exception ex)
            {
                Logger.AddLog(this, ex);
                DeviceCommunication.Disconnect();
            }
        }

        /// <summary>
        /// Runs an argument-less command through SendCommandHandshake and discards the reply.
        /// UpdateTcpIfReconnected follows the handshake and again the enhanced-support check, and
        /// the enhanced receiver is paused when EnableHHEnhancedModeIfSupported returns false.
        /// </summary>
        private void SendCommandAndWaitSingleResponse(string command)
        {
            byte[] response = new byte[] { };
            byte[] arg = new byte[] { };

            bool bSuccess = enhancedModeComms.SendCommandHandshake(command, arg, ref response);

            enhancedModeComms.UpdateTcpIfReconnected();

            if (bSuccess)
            {
                bUseEnhancedMode = enhancedModeComms.EnableHHEnhancedModeIfSupported(false);

                enhancedModeComms.UpdateTcpIfReconnected();

                if (!bUseEnhancedMode)
                {
                    enhancedModeComms.EnhancedReceivePause();
                }
            }
        }

        /// <summary>
        /// The reply's first four bytes become response through BitConverter.ToInt32; a successful
        /// handshake with fewer than four bytes returns false and leaves response at 0.
        /// </summary>
        private bool SendCommandAndWaitSingleResponse(string command, ref int response)
        {
            byte[] responsearray = new byte[] { };
            byte[] arg = new byte[] { };

            response = 0;

            bool bSuccess = enhancedModeComms.SendCommandHandshake(command, arg, ref responsearray);

            enhancedModeComms.UpdateTcpIfReconnected();

            if (bSuccess)
            {
                if (responsearray.Length < 4)
                {
                    return false;
                }

                response = BitConverter.ToInt32(responsearray, 0);
            }

            return bSuccess;
        }

        /// <summary>
        /// The caller's array is replaced only when the handshake succeeds.
        /// </summary>
        private bool SendCommandAndWaitSingleResponse(string command, ref byte[] response)
        {
            byte[] arg = new byte[] { };
            byte[] responsearray = new byte[] { };

            bool bSuccess = enhancedModeComms.SendCommandHandshake(command, arg, ref responsearray);

            enhancedModeComms.UpdateTcpIfReconnected();

            if (bSuccess)
            {
                response = responsearray;
            }

            return bSuccess;
        }

        /// <summary>
        /// The &amp;&amp; skips CheckForScanFailureOrRawData when the start handshake failed; the
        /// handshake's own reply is discarded and response is passed by reference only to that
        /// check.
        /// </summary>
        private bool SendStartScanAndWaitForRawData(string command, ref byte[] response)
        {
            byte[] arg = new byte[] { };
            byte[] tempResponse = new byte[] { };

            bool bSuccess = enhancedModeComms.SendCommandHandshake(command, arg, ref tempResponse);

            enhancedModeComms.UpdateTcpIfReconnected();

            bSuccess = bSuccess && enhancedModeComms.CheckForScanFailureOrRawData(ref response);
            Logger.AddLog("SendStartScanAndWaitForRawData: returned " + bSuccess);

            return bSuccess;
        }



        /// <summary>
        /// Blocking read of up to rcv_buffer.Length bytes under ReceiveLock, returning the count
        /// actually read. It stops when the buffer is full, after the first chunk when
        /// returnOnFirstRead is set, when timeout milliseconds pass with no data waiting, or when
        /// the link disconnects. A CancelOtherWaits call from another thread makes the loop throw
        /// OperationCanceledException, and a read of zero or fewer bytes throws IOException.
        /// </summary>
        private int ReadWithCancel(byte[] rcv_buffer, int timeout = 10000, bool cancelOtherWaits = false, bool returnOnFirstRead = false, int readDelay = 50)
        {
            Stopwatch elapsed = new Stopwatch();

            if (cancelOtherWaits)
            {
                CancelOtherWaits();
            }

            int length = rcv_buffer.Length;
            int received = 0;

            lock (ReceiveLock)
            {
                receiveCTS?.Dispose();
                // The token source is replaced only after ReceiveLock is taken, so a
                // CancelOtherWaits issued before this point, including the one above, cancels the
                // previous wait and not this one.
                receiveCTS = new CancellationTokenSource();
                elapsed.Start();

                // Restores the stream read timeout, which CancelOtherWaits lowers to 1 ms.
                DeviceCommunication.ReadTimeout(timeout);

                while (DeviceCommunication.Connected && received < length)
                {
                    if (receiveCTS.IsCancellationRequested)
                    {
                        throw new OperationCanceledException("ReadWithCancel cancelled by other call.");
                    }
                    // The timeout is measured from the start but checked only while no data is
                    // waiting, so data that keeps arriving can stretch a read past it.
                    if (DeviceCommunication.DataAvailable())
                    {
                        Thread.Sleep(readDelay);
                        int readbytes = DeviceCommunication.Read(rcv_buffer, received, length - received);
                        if (readbytes <= 0)
                        {
                            throw new IOException("NetworkStream.Read returned <=0, seek platform implementation.");
                        }
                        received += readbytes;
                        if (returnOnFirstRead)
                        {
                            break;
                        }
                    }
                    else if (elapsed.ElapsedMilliseconds > timeout)
                    {
                        Logger.AddLog(this, "ReadWithCancel timed out.");
                        break;
                    }
                    else
                    {
                        Thread.Sleep(20);
                    }
                }
            }

            elapsed.Stop();

            return received;
        }

        /// <summary>
        /// Returns 0 when nothing arrives before the timeout, which cannot be told apart from a
        /// received zero byte.
        /// </summary>
        private byte ReadByte(int timeout = 10000, bool cancelOtherWaits = false)
        {
            byte[] buffer = new byte[1];
            ReadWithCancel(buffer, timeout, cancelOtherWaits, returnOnFirstRead: true, readDelay: 0);

            return buffer[0];
        }

        /// <summary>
        /// Decodes little-endian; a partial read leaves the missing high bytes at zero, so
        /// receiving only 0x10 0x00 gives 16.
        /// </summary>
        private int ReadInt(int timeout = 10000, bool cancelOtherWaits = false)
        {
            byte[] buffer = new byte[4];
            ReadWithCancel(buffer, timeout, cancelOtherWaits, readDelay: 0);

            return BinaryPrimitives.ReadInt32LittleEndian(buffer);
        }
        /// <summary>
        /// Wraps ReadWithCancel and swallows its exceptions after logging them, so an exception
        /// even after a partial read gives null. Otherwise null means no byte arrived, and the
        /// result is a copy trimmed to the bytes received, or the full expSize buffer with zero
        /// padding when cropToReceived is false. Example: expSize 16 with 10 bytes read returns 10
        /// bytes.
        /// </summary>
        private byte[] ReadBytes(int expSize = 16, int timeout = 10000, bool cancelOtherWaits = false, bool cropToReceived = true, bool returnOnFirstRead = false, int readDelay = 50)
        {
            int bytesreceived = 0;
            byte[] buffer = new byte[expSize];
            try
            {
                bytesreceived = ReadWithCancel(buffer, timeout, cancelOtherWaits, returnOnFirstRead, readDelay);
            }
            catch (IOException e)
            {
                Logger.AddLog(this, e);
            }
            catch (Exception ex)
            {
                Logger.AddLog(this, ex);
            }

            if (bytesreceived <= 0)
            {
                return null;
            }

            if (cropToReceived)
            {
                return buffer.Take(bytesreceived).ToArray();
            }
            else
            {
                return buffer;
            }
        }

        /// <summary>
        /// Makes any read in progress give up: the stream read timeout drops to 1 ms, both token
        /// sources are cancelled, and a 2 ms sleep gives the waiting thread a chance to see it.
        /// Does nothing when disconnected; failures are only logged, with saveLog passed to the
        /// logger.
        /// </summary>
        private void CancelOtherWaits(bool saveLog = true)
        {
            if (!DeviceCommunication.Connected)
            {
                return;
            }
            try
            {
                DeviceCommunication.ReadTimeout(1);
                receiveCTS?.Cancel();
                receiveHeaderCTS?.Cancel();
                Thread.Sleep(2);
            }
            catch (Exception ex)
            {
                Logger.AddLog(this, ex, saveLog);
            }
        }

        /// <summary>
        /// Finds the next message header and returns its payload size, or 0 on timeout or error.
        /// Four bytes are read and, until they equal _SV_, the window slides by one: the first byte
        /// is dropped and a new one appended after a 5 ms pause, so two stray bytes before _SV_
        /// cause two slides. After a match the little-endian size is read and the following 8 bytes
        /// are skipped. When the first read yields nothing, ReadBytes returns null and the
        /// resulting exception is caught, giving 0.
        /// </summary>
        private int ReceiveHeader(int timeout = 10000)
        {
            int returnSize = 0;
            Stopwatch elapsed = new Stopwatch();
            elapsed.Start();

            try
            {
                byte[] recvBuffer = ReadBytes(4, timeout);

                while (elapsed.ElapsedMilliseconds < timeout)
                {
                    if (recvBuffer[0] != _SV_[0] ||
                        recvBuffer[1] != _SV_[1] ||
                        recvBuffer[2] != _SV_[2] ||
                        recvBuffer[3] != _SV_[3])
                    {
                        recvBuffer[0] = recvBuffer[1];
                        recvBuffer[1] = recvBuffer[2];
                        recvBuffer[2] = recvBuffer[3];
                        recvBuffer[3] = ReadByte(timeout);

                        Thread.Sleep(5);
                        continue;
                    }

                    returnSize = ReadInt(timeout);
                    _ = ReadBytes(8, timeout);
                    break;
                }
            }
            catch (IOException e)
            {
                Logger.AddLog(this, e);
            }
            catch (Exception ex)
            {
                Logger.AddLog(this, ex);
            }
            finally
            {
                elapsed.Stop();
            }

            return returnSize;
        }

        /// <summary>
        /// Returns null when no header arrived or the size is not positive; otherwise whatever
        /// ReadBytes gets within its default 10 seconds, which can be fewer bytes than announced or
        /// null.
        /// </summary>
        private byte[] ReceiveMessage(int timeout = 15000)
        {
            int recvSize = ReceiveHeader(timeout);
            if (recvSize <= 0)
            {
                return null;
            }
            byte[] recvBuffer = ReadBytes(recvSize);

            return recvBuffer;
        }

        /// <summary>
        /// True only when RESPCMD_OK appears somewhere in the next message received within timeout;
        /// a message without it gives false.
        /// </summary>
        private bool GetCommandResponse(int timeout = 15000)
        {
            byte[] response = ReceiveMessage(timeout);

            if (RaltaVik.Helpers.ARRAY.IndexOf(response, RESPCMD_OK) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Table-driven 16-bit CRC over a buffer that starts with a 16-byte header: bytes 4–7 hold
        /// the payload size as read by BitConverter.ToInt32, and bytes 14–15 hold the CRC, low byte
        /// first. Those two bytes are skipped in the calculation, so Set and Check agree whatever
        /// the bytes held before.
        /// </summary>
        public class CRC
        {
            private ushort[] crc16Table;
            private const int crc16TableSize = 256;
            private const int HeaderSize = 16;
            public CRC()
            {
                crc16Table = new ushort[crc16TableSize];
                GenerateCRC16Table();
            }

            /// <summary>
            /// Writes the CRC over the first length bytes only when length covers the header plus
            /// the payload size it declares; otherwise data is left unchanged. Example: a declared
            /// payload of 100 needs a length of at least 116.
            /// </summary>
            public void Set(byte[] data, int length)
            {
                int payloadSize = 0;

                if (length < HeaderSize)
                {
                    if ((debugVerbosity & DebugVerbosityErrors) != 0)
                        Logger.AddLog("Set CRC: Insufficient header bytes", true);
                    return;
                }

                payloadSize = BitConverter.ToInt32(data, 4);
                if (length < (HeaderSize + payloadSize))
                {
                    if ((debugVerbosity & DebugVerbosityErrors) != 0)
                        Logger.AddLog("Set CRC: Insufficient header + payload bytes", true);
                    return;
                }

                ushort crc = CalcCRC16ForData(data, (ushort)length);
                data[14] = (byte)(crc & 0xFF);
                data[15] = (byte)(crc >> 8);
            }

            /// <summary>
            /// Same as Set(data, length) for a frame starting at offset: the size is read at offset
            /// + 4, the CRC covers the length bytes from offset apart from the frame's bytes 14–15,
            /// and is stored at offset + 14 and offset + 15.
            /// </summary>
            public void Set(byte[] data, int offset, int length)
            {
                int payloadSize = 0;

                if (length < HeaderSize)
                {
                    if ((debugVerbosity & DebugVerbosityErrors) != 0)
                        Logger.AddLog("Set CRC: Insufficient header bytes", true);
                    return;
                }

                payloadSize = BitConverter.ToInt32(data, offset + 4);
                if (length < (HeaderSize + payloadSize))
                {
                    if ((debugVerbosity & DebugVerbosityErrors) != 0)
                        Logger.AddLog("Set CRC: Insufficient header + payload bytes", true);
                    return;
                }

                ushort crc = CalcCRC16ForData(data, offset, (ushort)length);
                data[offset + 14] = (byte)(crc & 0xFF);
                data[offset + 15] = (byte)(crc >> 8);
            }

            /// <summary>
            /// Recomputes the CRC over the first length bytes and compares it with bytes 14–15; it
            /// handles only a frame at the start of data and returns false for one too short for
            /// its declared payload.
            /// </summary>
            public bool Check(byte[] data, int length)
            {
                ushort crcCalc = 0;
                ushort crcRecv = 0;
                int payloadSize = 0;

                if (length < HeaderSize)
                {
                    if ((debugVerbosity & DebugVerbosityErrors) != 0)
                        Logger.AddLog("Set CRC: Insufficient header bytes", true);
                    return false;
                }

                payloadSize = BitConverter.ToInt32(data, 4);
                if (length < (HeaderSize + payloadSize))
                {
                    if ((debugVerbosity & DebugVerbosityErrors) != 0)
                        Logger.AddLog("Set CRC: Insufficient header + payload bytes", true);
                    return false;
                }

                crcCalc = CalcCRC16ForData(data, (ushort)length);
                crcRecv = Get(data, (ushort)length);

                return crcCalc == crcRecv;
            }

            /// <summary>
            /// Reads the stored CRC low byte first from bytes 14 and 15, returning 0 for fewer than
            /// 16 bytes.
            /// </summary>
            private ushort Get(byte[] data, ushort length)
            {
                if (length < HeaderSize)
                {
                    if ((debugVerbosity & DebugVerbosityErrors) != 0)
                        Logger.AddLog("Get CRC: insufficient header bytes", true);
                    return 0;
                }

                return (ushort)(data[14] | (data[15] << 8));
            }

            /// <summary>
            /// Fills all 256 entries once in the constructor, so each instance holds its own table.
            /// </summary>
            private void GenerateCRC16Table()
            {
                for (int index = 0; index < crc16TableSize; ++index)
                {
                    crc16Table[index] = CalcCRC16TableEntry((byte)index);
                }
            }

            /// <summary>
            /// MSB-first step with polynomial 0x1021: the byte sits in the top of data, and for
            /// each of 8 bits crc shifts left and is XORed with 0x1021 when the top bit of crc XOR
            /// data is set. Example: val 1 reaches the top bit on the eighth step, giving 0x1021.
            /// </summary>
            private ushort CalcCRC16TableEntry(byte val)
            {
                ushort crc = 0;
                ushort data = (ushort)(val << 8);

                for (int i = 0; i < 8; i++)
                {
                    if ((((crc ^ data) & 0x8000) != 0))
                        crc = (ushort)((ushort)(crc << 1) ^ 0x1021);
                    else
                        crc <<= 1;
                    data <<= 1;
                }

                return crc;
            }

            /// <summary>
            /// Starts from 0xFFFF and folds in one byte per step, indexing the table with the
            /// register's high byte XOR the data byte and XORing the entry into the register
            /// shifted left by 8; positions 14 and 15 are skipped.
            /// </summary>
            private ushort CalcCRC16ForData(byte[] data, ushort length)
            {
                ushort crc = 0xFFFF;

                for (int i = 0; i < length; i++)
                {
                    if (i != 14 && i != 15) // these are the CRC bytes, don't include in calc
                    {
                        crc = (ushort)((ushort)(crc << 8) ^ crc16Table[((crc >> 8) ^ (0xFF & data[i]))]);
                    }
                }

                return crc;
            }

            /// <summary>
            /// The skip applies to positions 14 and 15 counted from offset, matching where
            /// Set(data, offset, length) stores the CRC.
            /// </summary>
            private ushort CalcCRC16ForData(byte[] data, int offset, ushort length)
            {
                ushort crc = 0xFFFF;

                for (int i = 0; i < length; i++)
                {
                    if (i != 14 && i != 15) // these are the CRC bytes, don't include in calc
                    {
                        crc = (ushort)((ushort)(crc << 8) ^ crc16Table[((crc >> 8) ^ (0xFF & data[offset + i]))]);
                    }
                }

                return crc;
            }
        }
    }
}
