/*
 * Drives a handheld scanning device over an IDeviceCommunication link: camera settings,
 * calibration checks, scans, battery, firmware and serial queries, button waits and power
 * commands. Many public operations have two paths, chosen by bUseEnhancedMode. One sends a named
 * command through EnhancedModeComms. The other cancels pending waits, sends a fixed byte command
 * and reads a fixed-size reply or a message. Replies are cached in the public Last* fields and in
 * lazily filled firmware and serial info, and firmware version checks decide which scan command is
 * sent. Enhanced receiving is paused around byte-level exchanges, and a temporary enhanced switch
 * for firmware updates is tracked apart from the permanent mode.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Threading.Channels;
using LanneVia;
using RaltaVik.Calibration;
using RaltaVik.Events;
using RaltaVik.Interfaces;
using RaltaVik.Render;
using static RaltaVik.HandHeld.DeviceDriver.StatusInfo;

namespace RaltaVik.HandHeld
{
    public partial class DeviceDriver
    {
        /// <summary>
        /// Helper for the named-command protocol; the parameterless constructor creates it, so
        /// every constructor path has one before any method runs.
        /// </summary>
        private EnhancedModeComms enhancedModeComms;
        /// <summary>
        /// Bit flags combined into debugVerbosity by SetDebugLevel and tested with a mask, e.g.
        /// (debugVerbosity &amp; DebugVerbosityDetailed) == DebugVerbosityDetailed.
        /// </summary>
        private const uint DebugVerbosityNone       = 0x000000;
        private const uint DebugVerbosityErrors     = 0x000001;
        private const uint DebugVerbosityOverview   = 0x000002;
        private const uint DebugVerbosityDetailed   = 0x000004;
        private const uint DebugVerbosityDebug      = 0x000008;
        /// <summary>
        /// True only while a switch made by SwitchToEnhancedModeForFWUpdate is active; it is
        /// separate from bUseEnhancedMode so that SwitchBackFromEnhancedMode undoes only that
        /// temporary switch.
        /// </summary>
        private bool bSwitchedToEnhancedMode = false;

        /// <summary>
        /// Filled on first read of CurrentFirmwareInfo or by any GetFirmwareVersion call, and
        /// reused by every feature check below.
        /// </summary>
        private FirmwareInfo _currentFirmwareInfo;
        private SerialsInfo _currentSerialsInfo;

        /// <summary>
        /// GetImage reads IMG_HEIGHT * IMG_WIDTH = 150 * 1280 = 192000 units for one frame.
        /// </summary>
        internal const int IMG_WIDTH = 1280;
        internal const int IMG_HEIGHT = 150;

        /// <summary>
        /// Results of the most recent device reads; CheckCalibration chains them, so each Get call
        /// overwrites the matching field before the next step uses it.
        /// </summary>
        public CalibrationInfo LastCalibrationInfo;
        public Lutz LastLutz;
        public Frame LastFrame;
        public CameraSettings LastCameraSettings;

        /// <summary>
        /// Each event starts with an empty handler, so raising it with no subscribers does not
        /// throw.
        /// </summary>
        public event EventHandler<FirmwareUpdateStatusChangedEventArgs> FirmwareUpdateStatusChanged = delegate { };
        public event EventHandler<ResponseReceivedEventArgs> ResponseReceived = delegate { };
        public event EventHandler<ResultReceivedEventArgs> ResultReceived = delegate { };
        public event EventHandler<BatteryReceivedEventArgs> BatteryReceived = delegate { };

        /// <summary>
        /// Firmware major versions. IsBluetooth treats major 4 as the Bluetooth transport, and
        /// several checks use &gt;= 3 to cover every major from that value up.
        /// </summary>
        public const int FIRMWARE_MAJOR_VERSION_WIZFI = 2;
        public const int FIRMWARE_MAJOR_VERSION_RS9116 = 3;
        public const int FIRMWARE_MAJOR_VERSION_BGX220 = 4;
        /// <summary>
        /// Minor-version thresholds, compared with &gt;=, and only for the major version named in
        /// each feature check.
        /// </summary>
        public const int FIRMWARE_MINOR_VERSION_APP_ANALYSIS = 86;
        public const int FIRMWARE_MINOR_VERSION_COMPRESSED_FW = 86;
        public const int FIRMWARE_MINOR_VERSION_ENHANCED_COMPRESSED_FW = 91;
        public const int FIRMWARE_MINOR_VERSION_BT_SCAN_SPEED_INFO = 7;
        public const int FIRMWARE_MINOR_VERSION_BT_DUMMY_SCAN = 7;
        public const int FIRMWARE_MINOR_VERSION_WIZFI_SCAN_SPEED_INFO = 93;

        private bool bUseEnhancedMode = false;

        /// <summary>
        /// Four-byte command headers sent as they are; SetCameraSettings appends its payload after
        /// its header.
        /// </summary>
        private readonly byte[] CMD_GET_CAM_SETTINGS     = { 0xFF, 0x66, 0xFF, 0x66 };
        private readonly byte[] CMD_SET_CAM_SETTINGS     = { 0x00, 0x66, 0x00, 0x66 };
        private readonly byte[] CMD_SEND_LUTZ            = { 0x11, 0x88, 0x11, 0x88 };
        private readonly byte[] CMD_SEND_SNAP_IMG        = { 0x11, 0x55, 0x11, 0x55 };
        private readonly byte[] CMD_SNAP_IMG             = { 0x22, 0x55, 0x11, 0x55 };

        private readonly int WIFI_SETTINGS_V2_FW_VER_MINOR = 79;

        private readonly int MAX_SECURITY_KEY_LENGTH_LEGACY = 31;
        private readonly int MAX_SECURITY_KEY_LENGTH_ENHANCED = 63;

        /// <summary>
        /// Uses the Bluetooth or TCP transport depending on the firmware major version, then
        /// enables enhanced mode unless it is already permanent or already switched. A later call
        /// while the switch is still active only sets the transport again and returns true.
        /// </summary>
        public bool SwitchToEnhancedModeForFWUpdate()
        {
            if (IsBluetooth())
            {
                enhancedModeComms.SwitchToBluetoothMode(DeviceCommunication);
                Logger.AddLog("Switch to Bluetooth transfer", true);
            }
            else
            {
                enhancedModeComms.SwitchToTcpMode(DeviceCommunication);
                Logger.AddLog("Switch to WiFi transfer", true);
            }
            // The one-second pause gives the device time to accept traffic on the new transport
            // before the enhanced-mode request is sent.
            Thread.Sleep(1000); // this is to address a case where the remote is not yet up for comms

            // The flag is set before the check, so whether the switch is tried depends only on
            // bUseEnhancedMode and bSwitchedToEnhancedMode.
            enhancedModeComms.bEnhancedModeSupported = true;
            if(enhancedModeComms.bEnhancedModeSupported && !bUseEnhancedMode && !bSwitchedToEnhancedMode)
            {
                if ((debugVerbosity & DebugVerbosityDetailed) == DebugVerbosityDetailed) Logger.AddLog("Switching to enh mode", true);
                bSwitchedToEnhancedMode = enhancedModeComms.EnableHHEnhancedModeIfSupported(true);
                if (bSwitchedToEnhancedMode)
                {
                    // The enhanced receive loop is resumed only when the switch succeeded;
                    // SwitchBackFromEnhancedMode later ends it through OnDisconnect.
                    enhancedModeComms.EnhancedReceiveResume();
                }
                if ((debugVerbosity & DebugVerbosityDetailed) == DebugVerbosityDetailed){ 
                    if(!bSwitchedToEnhancedMode)
                    {
                        Logger.AddLog("Switch to enh mode failed", true);
                    }
                    else
                    {
                        Logger.AddLog("Switch to enh mode success", true);
                    }
                }
            }
            return bSwitchedToEnhancedMode;
        }

        public void SwitchBackFromEnhancedMode()
        {
            // Acts only on a temporary switch; if enhanced mode is permanent (bUseEnhancedMode),
            // the connection is left as it is.
            if (!bUseEnhancedMode && bSwitchedToEnhancedMode)
            {
                if ((debugVerbosity & DebugVerbosityDetailed) == DebugVerbosityDetailed) Logger.AddLog("Disabling enh mode", true);
                enhancedModeComms.OnDisconnect(); // ends the receive thread that SwitchToEnhancedModeForFWUpdate started
                enhancedModeComms.bEnhancedModeSupported = false;
                bSwitchedToEnhancedMode = false;
            }
        }

        /// <summary>
        /// True in either enhanced state, permanent or switched for a firmware update.
        /// </summary>
        private bool IsEnhancedFWUpdateEnabled()
        {
            if(bUseEnhancedMode || bSwitchedToEnhancedMode)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces the current link with a TCP link that shares this driver's EnhancedModeComms
        /// instance.
        /// </summary>
        public void SetDeviceCommunication()
        {
            DeviceCommunication = new TcpDeviceCommunication(this.enhancedModeComms);
        }

        /// <summary>
        /// Leaves DeviceCommunication null; one of the SetDeviceCommunication overloads must be
        /// called before any command is sent.
        /// </summary>
        public DeviceDriver() // for testing purpous we dont create render
        {
            enhancedModeComms = new EnhancedModeComms();
        }

        public void SetDeviceCommunication(IDeviceCommunication deviceCommunication)
        {
            DeviceCommunication = deviceCommunication;
        }

        public IDeviceCommunication DeviceCommunication { get; private set; }

        /// <summary>
        /// A render setup failure is logged and not thrown, so the driver is still built and usable
        /// without a working render.
        /// </summary>
        public DeviceDriver(IRenderBase renderBase) : this()
        {
            Logger.AddLog(this, "Handheld class initialized", true);
            try
            {
                RaltaVikHelpers.Render = renderBase;
                renderBase.Initialize(RenderConfig.Default);
                Logger.AddLog(this, "Render initialized", true);
            }
            catch(Exception ex)
            {
                Logger.AddLog(this, "Render failed to initialized", true);
                Logger.AddLog(this, ex.Message + Environment.NewLine + ex.StackTrace, true);
            }
        }

        private readonly object ReceiveLock = new object();

        public CameraSettings GetCameraSettings()
        {
            Logger.AddLog(this, "GetCameraSettings", true);
            this.SendBytes(CMD_GET_CAM_SETTINGS);

            // Reads a 36-byte reply and turns it into CameraSettings through an explicit
            // conversion from the byte array.
            LastCameraSettings = (CameraSettings)this.ReadBytes(36, 10000, false, true, false, 50);

            return LastCameraSettings;
        }

        public bool SetCameraSettings(CameraSettings cameraSettings)
        {
            Logger.AddLog(this, "SetCameraSettings", true);
            // The settings are serialized by an explicit conversion and sent right after the
            // four-byte header as one buffer; the method then waits up to 15 s for the device's
            // acknowledgement.
            byte[] cameraSettingsBytes = (byte[])cameraSettings;

            byte[] cmd_SetCameraSettings = new byte[CMD_SET_CAM_SETTINGS.Length + cameraSettingsBytes.Length];
            Buffer.BlockCopy(CMD_SET_CAM_SETTINGS, 0, cmd_SetCameraSettings, 0, CMD_SET_CAM_SETTINGS.Length);
            Buffer.BlockCopy(cameraSettingsBytes, 0, cmd_SetCameraSettings, CMD_SET_CAM_SETTINGS.Length, cameraSettingsBytes.Length);
            this.SendBytes(cmd_SetCameraSettings);


            return GetCommandResponse(15000);
        }

        private readonly byte[] _SV_ = new byte[] { 0x5F, 0x73, 0x76, 0x5F };

        /// <summary>
        /// Runs one calibration check. It loads the stored calibration info if it is not cached,
        /// forces gain 64, reads the lookup tables and an image, and converts the image to
        /// millimetres. It checks that against the target, updates the counters and writes the info
        /// back to the device. Enhanced receiving is paused for the whole sequence and resumed even
        /// if a step throws, because the catch sits inside.
        /// </summary>
        public bool CheckCalibration(ITarget target = null)
        {
            if(target == null)
            {
                // With no target given, the default calibration target class is used.
                target = new Calibration.EAM0187Y03A();
            }

            bool bCheckResult = false;

            if (bUseEnhancedMode)
            {
                enhancedModeComms.EnhancedReceivePause();
            }

            try
            {
                CancelOtherWaits(true);
                Logger.AddLog(this, "CheckCalibration", true);

                // Step 1. Get calibration check info

                if (LastCalibrationInfo == null)
                    GetCalibrationCheck();

                // remove remains
                if (DeviceCommunication.DataAvailableCount() > 0)
                {
                    // Waits 500 ms so that a trailing reply can finish arriving, then reads and
                    // discards everything buffered, so the next fixed-size read starts on a fresh
                    // reply.
                    Thread.Sleep(500);
                    int available = DeviceCommunication.DataAvailableCount();
                    byte[] remaining = new byte[available];
                    DeviceCommunication.ReadCurrent(remaining, 0, available);
                }

                // Step 2. Set camera gain and pedestals

                GetCameraSettings();
                // Settings are written only when gain differs from 64, which saves a round trip
                // when the device is already set.
                if (64 != LastCameraSettings.Gain)
                {
                    LastCameraSettings.Gain = 64;
                    // Clears the low four bits of the pedestal, e.g. 423 (0x1A7) becomes 416
                    // (0x1A0).
                    LastCameraSettings.Pedestal = (ushort)(((LastCameraSettings.Pedestal)>>4)<<4);

                    SetCameraSettings(LastCameraSettings);
                }

                // Step 3. Get Lutz data

                GetLutz();

                // Step 4. Get image

                GetImage();

                // remove remains
                if (DeviceCommunication.DataAvailableCount() > 0)
                {
                    // Same drain as before the settings step, here for bytes left over after the
                    // image read.
                    Thread.Sleep(500);
                    int available = DeviceCommunication.DataAvailableCount();
                    byte[] remaining = new byte[available];
                    DeviceCommunication.ReadCurrent(remaining, 0, available);
                }

                // Step 5. Convert image data to mm data

                LastFrame.CalculateMmData(LastLutz);

                // Step 6. Check result if needed

                LastCalibrationInfo.Result = target.CheckResult(LastFrame.data_mm);

                // The counters are raised locally and then stored on the device by
                // SetCalibrationCheck, so a failed write leaves the device's counts unchanged.
                LastCalibrationInfo.LastFieldCalibrationDate = DateTime.Now;
                LastCalibrationInfo.TotalScansSinceLastCalibration++;
                LastCalibrationInfo.TotalScans++;

                SetCalibrationCheck(LastCalibrationInfo);

                Logger.AddLog(this, "LastCalibrationInfo.Result:" + LastCalibrationInfo.Result, true);

                bCheckResult = LastCalibrationInfo.Result;

                if(!bCheckResult)
                {
                    try
                    {
                        // On a failed check, logs each lookup table entry as three columns (one
                        // line per column) and then the millimetre data; errors while logging are
                        // ignored so they cannot change the result.
                        int size = LastLutz.LookupTables.Length;
                        //log lutz data
                        StringBuilder outputLutzLine1 = new StringBuilder("Lutz" + Environment.NewLine + "lutz=[");
                        StringBuilder outputLutzLine2 = new StringBuilder();
                        StringBuilder outputLutzLine3 = new StringBuilder();
                        for (int i = 0; i < size; i++)
                        {
                            var lookupTableEntry = LastLutz.LookupTables[i];
                            outputLutzLine1.Append(lookupTableEntry[0] + " ");
                            outputLutzLine2.Append(lookupTableEntry[1] + " ");
                            outputLutzLine3.Append(lookupTableEntry[2] + " ");
                        }
                        Logger.AddLog(outputLutzLine1.AppendLine(";").ToString() + outputLutzLine2.AppendLine(";").ToString() + outputLutzLine3.AppendLine(";]").ToString(), true);

                        //log mm data
                        size = LastFrame.data_mm.Length;
                        StringBuilder outputmm = new StringBuilder("MM" + Environment.NewLine + "mm=[");
                        for (int i = 0; i < size; i++)
                        {
                            outputmm.Append(LastFrame.data_mm[i] + " ");
                        }
                        outputmm.AppendLine("]");
                        Logger.AddLog(outputmm.ToString(), true);


                    }catch { }
                }
            }
            catch (Exception ex)
            {
                Logger.AddLog(this, ex, true);
            }

            if(bUseEnhancedMode)
                enhancedModeComms.EnhancedReceiveResume();

            return bCheckResult;
        }

        /// <summary>
        /// Reads Lutz.Size bytes after the command and caches the converted tables in LastLutz.
        /// </summary>
        public Lutz GetLutz()
        {
            Logger.AddLog(this, "GetLutz", true);
            this.SendBytes(CMD_SEND_LUTZ);

            LastLutz = (Lutz)this.ReadBytes(Lutz.Size, 10000, false, true, false, 50);

            return LastLutz;
        }

        public Frame GetImage()
        {
            this.SendBytes(CMD_SNAP_IMG);

            // Reading CurrentFirmwareInfo sends a firmware query of its own when nothing is
            // cached, so on a first call that query goes out between the snap command and the
            // image read.
            if (CurrentFirmwareInfo.MajorVersion == FIRMWARE_MAJOR_VERSION_RS9116)
            {
                // For major 3 the stop command is sent two seconds after the snap and before the
                // read; for other majors it is sent after the frame has been read.
                Thread.Sleep(2000);
                this.SendBytes(CMD_STOP);
            }

            int size = DeviceDriver.IMG_HEIGHT * DeviceDriver.IMG_WIDTH;

            // Waits up to 30 s, longer than the other reads, for the 192000-unit frame.
            LastFrame = (Frame)this.ReadBytes(size, 30000, false, true, false, 50);
            if (CurrentFirmwareInfo.MajorVersion != FIRMWARE_MAJOR_VERSION_RS9116)
            {
                this.SendBytes(CMD_STOP);
            }
            return LastFrame;
        }

        public bool SetCalibrationCheck(CalibrationInfo calibrationInfo)
        {
            try
            {
                Logger.AddLog(this, "SetCalibrationCheck", true);
                // The scan-info command and the serialized calibration info are sent as two
                // writes, then a 15 s acknowledgement wait decides the result; an exception gives
                // false.
                this.CancelOtherWaits(true);
                this.SendBytes(CMD_SET_SCAN_INFO);

                this.SendBytes((byte[])calibrationInfo);

                return this.GetCommandResponse(15000);
            }
            catch (Exception ex)
            {
                Logger.AddLog(this, ex, true);
            }

            return false;
        }

        public CalibrationInfo GetCalibrationCheck()
        {
            Logger.AddLog(this, "GetCalibrationCheck", true);

            // Records whether receiving was already paused, so this method resumes it only when it
            // did the pausing itself and leaves CheckCalibration's pause in place.
            bool bWasPaused = enhancedModeComms.IsEnhancedReceivePaused(); // e.g. by CheckCalibration, which resumes it itself
            if(bUseEnhancedMode)
            {
                enhancedModeComms.EnhancedReceivePause();
            }

            this.CancelOtherWaits(true);
            SendBytes(CMD_GET_SCAN_INFO);

            // The 28-byte info block comes first; the following ReceiveMessage consumes the reply
            // that comes after it before the data is converted and cached.
            var data = this.ReadBytes(28, 10000, false, true, false, 50);

            ReceiveMessage(15000);
            LastCalibrationInfo = (CalibrationInfo)data;

            if(bUseEnhancedMode && !bWasPaused)
            {
                enhancedModeComms.EnhancedReceiveResume();
            }
            return LastCalibrationInfo;
        }

        public void Buzz()
        {
            Logger.AddLog(this, "Buzz", true);
            if(bUseEnhancedMode)
            {
                // Enhanced mode sends the named command; the legacy path sends the byte command
                // and waits up to 15 s for the reply, whose content is not used.
                SendCommandAndWaitSingleResponse("Buzz");
            }
            else
            {
                this.CancelOtherWaits(true);
                SendBytes(CMD_BUZZ_MOTOR);
                ReceiveMessage(15000);
            }
        }

        public void Shutdown()
        {
            if(bUseEnhancedMode)
            {
                byte[] data = new byte[0];
                // After the named command, UpdateTcpIfReconnected is called so the driver picks up
                // a TCP connection the helper may have re-established.
                enhancedModeComms.SendCommandHandshake("Shutdown", null, ref data);
                enhancedModeComms.UpdateTcpIfReconnected();
            }
            else
            {
                this.CancelOtherWaits(true);
                SendBytes(CMD_SHUTDOWN);
            }
        }

        public void Reboot()
        {
            if(bUseEnhancedMode)
            {
                byte[] data = new byte[0];
                enhancedModeComms.SendCommandHandshake("Reboot", null, ref data);
                enhancedModeComms.UpdateTcpIfReconnected();
            }
            else
            {
                this.CancelOtherWaits(true);
                SendBytes(CMD_REBOOT);
            }
        }

        /// <summary>
        /// Returns 0 when no level could be read. BatteryReceived is raised on every return,
        /// including after an exception, since both follow the catch.
        /// </summary>
        public int GetBattery()
        {
            Logger.AddLog(this, "GetBattery", true);
            int batteryLevel = 0;
            try
            {
                if(bUseEnhancedMode)
                {
                    // A successful named query also re-checks enhanced support. If enabling fails,
                    // bUseEnhancedMode becomes false, receiving is paused and the legacy query
                    // below runs in the same call.
                    var result = SendCommandAndWaitSingleResponse("Battery", ref batteryLevel);
                    enhancedModeComms.UpdateTcpIfReconnected();
                    if (result)
                    {
                        if (enhancedModeComms.bEnhancedModeSupported)
                        {
                            bUseEnhancedMode = enhancedModeComms.EnableHHEnhancedModeIfSupported(false);
                            if(!bUseEnhancedMode)
                            {
                                Logger.AddLog(this, "Error: Failed to switch to enhanced mode", true);
                            }
                        }

                        enhancedModeComms.UpdateTcpIfReconnected();
                        if (!bUseEnhancedMode)
                        {
                            Logger.AddLog(this, "GetBattery: enhanced mode paused", true);
                            enhancedModeComms.EnhancedReceivePause();
                        }
                    }
                }
                
                if(!bUseEnhancedMode)
                {
                    CancelOtherWaits(true);

                    SendBytes(CMD_GET_BATTERY_STATUS);
                    byte[] data = null;

                    data = ReceiveMessage(4000);
                    if (data != null)
                    {
                        // The level is the first byte of the legacy reply; a null reply leaves it
                        // at 0.
                        batteryLevel = data[0];
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.AddLog(this, ex, true);
            }
            Logger.AddLog(this, "battery level = " + batteryLevel, true);
            BatteryReceived?.Invoke(this, new BatteryReceivedEventArgs(batteryLevel));
            return batteryLevel;
        }

        public FirmwareInfo GetFirmwareVersion()
        {
            Logger.AddLog(this, "GetFirmwareVersion", true);
            byte[] versionData = new byte[0];
            if (bUseEnhancedMode)
            {
                var result = SendCommandAndWaitSingleResponse("FW_Version", ref versionData);
                enhancedModeComms.UpdateTcpIfReconnected();
                if (result)
                {
                    // As in GetBattery, success here can turn enhanced mode off, and then the
                    // legacy request below supplies versionData instead.
                    bUseEnhancedMode = enhancedModeComms.EnableHHEnhancedModeIfSupported(false);
                    enhancedModeComms.UpdateTcpIfReconnected();
                    if (!bUseEnhancedMode)
                    {
                        Logger.AddLog(this, "GetFirmwareVersion: enhanced mode paused", true);
                        enhancedModeComms.EnhancedReceivePause();
                    }
                }
            }

            if (!bUseEnhancedMode)
            {
                CancelOtherWaits(true);
                SendBytes(CMD_GET_FIRMWARE_VERSION);
                versionData = ReceiveMessage(15000);
            }

            // A new FirmwareInfo is cached on every call, which replaces the value
            // CurrentFirmwareInfo returns.
            this._currentFirmwareInfo = new FirmwareInfo(versionData);
            return this._currentFirmwareInfo;
        }

        public SerialsInfo GetSerials()
        {
            Logger.AddLog(this, "GetSerials", true);
            byte[] serialsData = new byte[0];
            CancelOtherWaits(true);

            SendBytes(CMD_GET_SENSOR_SERIAL);
            // Serials come as a 56-byte block read after the command, with no enhanced path.
            serialsData = this.ReadBytes(56, 10000, false, true, false, 50);

            this._currentSerialsInfo = new SerialsInfo(serialsData);
            return this._currentSerialsInfo;
        }

        /// <summary>
        /// Only the enhanced path does a reset; it fills start and stop with the reconnect timing
        /// from the helper. In legacy mode it returns false and leaves both refs unchanged.
        /// </summary>
        public bool WifiReset(ref long start, ref long stop)
        {
            bool bSuccess = false;
            Logger.AddLog(this, "WifiReset", true);
            byte[] receivedData = new byte[0];
            if (bUseEnhancedMode)
            {
                bSuccess = SendCommandAndWaitSingleResponse("WifiReset", ref receivedData);
                enhancedModeComms.GetReconnectElapsedTime(ref start, ref stop);
            }
            else
            {
                Logger.AddLog(this, "WifiReset is unsupported", true);
            }
            return bSuccess;
        }

        /// <summary>
        /// Lazy: the first read queries the device, and later reads return the cached value until
        /// GetFirmwareVersion runs again.
        /// </summary>
        public FirmwareInfo CurrentFirmwareInfo
        {
            get
            {
                if (this._currentFirmwareInfo == null)
                {
                    Logger.AddLog("Sending cmd getfirmwareversion", true);
                    this._currentFirmwareInfo = GetFirmwareVersion();
                    if(this._currentFirmwareInfo!=null)
                    {
                        Logger.AddLog("Obtained getfirmwareversion minor = " + this._currentFirmwareInfo.MinorVersion, true);
                    }
                }

                return this._currentFirmwareInfo;
            }
        }

        /// <summary>
        /// Lazy in the same way as CurrentFirmwareInfo, through GetSerials.
        /// </summary>
        public SerialsInfo CurrentSerialsInfo
        {
            get
            {
                if (this._currentSerialsInfo == null)
                {
                    Logger.AddLog("Sending cmd getserials", true);
                    this._currentSerialsInfo = GetSerials();
                    if(this._currentSerialsInfo != null)
                    {
                        Logger.AddLog("Obtained getserials = " + this._currentSerialsInfo.ExternalSerial, true);
                    }
                }

                return this._currentSerialsInfo;
            }
        }

        private bool IsAppAnalysisSupported()
        {
            FirmwareInfo myFirmwareInfo = this.CurrentFirmwareInfo;
            // True for major 2 with minor >= 86 and for any major >= 3; e.g. 2.85 is false, while
            // 2.86 and 3.0 are true.
            if ((myFirmwareInfo.MajorVersion == FIRMWARE_MAJOR_VERSION_WIZFI && myFirmwareInfo.MinorVersion >= FIRMWARE_MINOR_VERSION_APP_ANALYSIS) || myFirmwareInfo.MajorVersion >= FIRMWARE_MAJOR_VERSION_RS9116) return true;
            return false;
        }
        private bool IsScanSpeedInfoSupported()
        {
            FirmwareInfo myFirmwareInfo = this.CurrentFirmwareInfo;
            // True for major 2 with minor >= 93 or major 4 with minor >= 7; any major 3 gives
            // false.
            if ((myFirmwareInfo.MajorVersion == FIRMWARE_MAJOR_VERSION_WIZFI && myFirmwareInfo.MinorVersion >= FIRMWARE_MINOR_VERSION_WIZFI_SCAN_SPEED_INFO) ||
                 (myFirmwareInfo.MajorVersion == FIRMWARE_MAJOR_VERSION_BGX220 && myFirmwareInfo.MinorVersion >= FIRMWARE_MINOR_VERSION_BT_SCAN_SPEED_INFO)) return true;
            return false;
        }

        private bool IsDummyScanSupported()
        {
            FirmwareInfo myFirmwareInfo = this.CurrentFirmwareInfo;
            // True only for major 4 with minor >= 7.
            if (myFirmwareInfo.MajorVersion == FIRMWARE_MAJOR_VERSION_BGX220 && myFirmwareInfo.MinorVersion >= FIRMWARE_MINOR_VERSION_BT_DUMMY_SCAN) return true;
            return false;
        }

        private bool IsCompressedFwUpgradeSupported()
        {
            FirmwareInfo myFirmwareInfo = this.CurrentFirmwareInfo;
            // Same rule as IsAppAnalysisSupported: major 2 from minor 86 up, or any major >= 3.
            if ((myFirmwareInfo.MajorVersion == FIRMWARE_MAJOR_VERSION_WIZFI && myFirmwareInfo.MinorVersion >= FIRMWARE_MINOR_VERSION_COMPRESSED_FW) || myFirmwareInfo.MajorVersion >= FIRMWARE_MAJOR_VERSION_RS9116) return true;
            return false;
        }

        public bool IsEnhancedCompressedFwUpgradeSupported()
        {
            FirmwareInfo myFirmwareInfo = this.CurrentFirmwareInfo;
            // The minor test does not look at the major, so e.g. 1.91 and 2.91 both give true, as
            // does any major >= 3.
            if (myFirmwareInfo.MinorVersion >= FIRMWARE_MINOR_VERSION_ENHANCED_COMPRESSED_FW || myFirmwareInfo.MajorVersion >= FIRMWARE_MAJOR_VERSION_RS9116) return true;
            return false;
        }
        public bool IsBluetooth()
        {
            // Decided only by the major version; reading CurrentFirmwareInfo may itself query the
            // device the first time.
            if (this.CurrentFirmwareInfo.MajorVersion == FIRMWARE_MAJOR_VERSION_BGX220)
            {
                return true;
            }
            else
                return false;
        }

        private bool bUpdateFirmwareThreadReturned;
        private bool bUpdateFirmwareResult;
        private bool waitTrueButtonPress = false;
        double localFirmwareUpdatePercent;

        private CancellationTokenSource receiveCTS = null, receiveHeaderCTS = null;

        public ButtonBoardInfo GetButtonBoardVersions()
        {
            Logger.AddLog(this, "GetButtonBoardVersions", true);
            byte[] bb_versions = new byte[0];
            if(bUseEnhancedMode)
            {
                SendCommandAndWaitSingleResponse("BB_Versions", ref bb_versions);
            }
            else
            {
                CancelOtherWaits(true);

                SendBytes(CMD_GET_BUTTON_BOARD_INFO);
                // Legacy replies are an 80-byte block followed by a message that is read and
                // dropped.
                bb_versions = ReadBytes(80, 10000, false, true, false, 50);

                ReceiveMessage(15000);
            }

            return new ButtonBoardInfo(bb_versions);
        }

        public void SetDebugLevel(int level)
        {
            // Values outside 0 to 3 leave debugVerbosity as it was. Level 2 gives Errors |
            // Overview = 0x3, and no level sets the Debug bit.
            switch (level)
            {
                default:
                    break;
                case 0:
                    debugVerbosity = DebugVerbosityNone;
                    break;
                case 1:
                    debugVerbosity = DebugVerbosityErrors;
                    break;
                case 2:
                    debugVerbosity = DebugVerbosityErrors
                                     | DebugVerbosityOverview;
                    break;
                case 3:
                    debugVerbosity = DebugVerbosityErrors
                                     | DebugVerbosityOverview
                                     | DebugVerbosityDetailed;
                    break;
            }
        }

        public bool GetCommandProcessingStatus(ref DeviceDriver.StatusInfo.CmdStatus status, ref DeviceDriver.StatusInfo.CmdProcessingStatus processingStatus, ref DeviceDriver.StatusInfo.CmdErrorStatus errorStatus, ref DeviceDriver.StatusInfo.ConnectionStatus connStatus, ref Int32 countDnRemaining)
        {
            // Copies the helper's status fields only in enhanced mode, with the countdown always
            // 0. Otherwise it returns false and leaves every ref argument unchanged.
            if(bUseEnhancedMode)
            {
                status = this.enhancedModeComms.statusInfo.CommandStatus;
                processingStatus = this.enhancedModeComms.statusInfo.CommandProcessStatus;
                errorStatus = this.enhancedModeComms.statusInfo.CommandErrorStatus;
                connStatus = this.enhancedModeComms.statusInfo.ConnectedStatus;
                countDnRemaining = 0;
                return true;
            }
            else
            {
                return false;
            }
        }

        public void SetStatusForNewCommand(DeviceDriver.StatusInfo.CmdStatus cmdStatus, DeviceDriver.StatusInfo.CmdProcessingStatus cmdProcessingStatus, DeviceDriver.StatusInfo.CmdErrorStatus cmdErrorStatus)
        {
            if(bUseEnhancedMode)
            {
                // Passes ConnectionStatus.Previous so the connection state is kept while the
                // command fields are reset.
                this.enhancedModeComms.statusInfo.Set(cmdStatus, cmdProcessingStatus, cmdErrorStatus, ConnectionStatus.Previous, true);
            }
        }

        public bool GetTimeoutContingencyReset()
        {
            // Needs a live link; the helper's reset is not called when the link is down, because
            // && stops there.
            if(DeviceCommunication.Connected && this.enhancedModeComms.TimeoutContingencyReset())
            {
                return true;
            }
            return false;
        }

        public bool AttemptReconnection()
        {
            return this.enhancedModeComms.TcpReconnectedToHandheld(true);
        }

        public bool GetImmediateIsPowerButtonPressed()
        {
            if(DeviceCommunication.Connected && this.enhancedModeComms.IsPowerButtonPressed())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Waits up to timeout ms for a button. Enhanced mode polls the helper every 200 ms (the
        /// default 600000 ms is about 3000 polls) and reports only Power. Legacy mode reads one
        /// message and maps its text. No link, an unknown message or any exception gives None.
        /// </summary>
        public ButtonPress WaitButtonPress(int timeout = 600000)
        {
            try
            {
                Logger.AddLog(this, "WaitButtonPress", true);
                if (DeviceCommunication.Connected)
                {
                    if(bUseEnhancedMode)
                    {
                        var timer = new System.Diagnostics.Stopwatch();
                        timer.Start();
                        do
                        {
                            if (this.enhancedModeComms.IsPowerButtonPressed())
                            {
                                return ButtonPress.Power;
                            }
                            Thread.Sleep(200);
                        }
                        while(timer.ElapsedMilliseconds < timeout);
                    }
                    else
                    {
                        this.CancelOtherWaits(false);
                        // ReceiveHeader returns the announced payload length; zero or less means
                        // nothing arrived in time.
                        int bytesAvailable = ReceiveHeader(timeout);
                        if (bytesAvailable <= 0)
                        {
                            return ButtonPress.None;
                        }

                        var bytes = this.ReadBytes(bytesAvailable, 10000, false, true, false, 50);

                        // Trailing padding characters are trimmed before the exact comparisons
                        // below.
                        var message = Encoding.UTF8.GetString(bytes).Trim(RaltaVikHelpers.NullChar);

                        if (message.Equals("PowerButtonPress"))
                        {
                            Logger.AddLog(this, "Power button pressed", true);
                            return ButtonPress.Power;
                        }
                        else if (message.Equals("BatteryButtonPress"))
                        {
                            Logger.AddLog(this, "Battery button pressed", true);
                            return ButtonPress.Battery;
                        }
                    }
                }
            }
            catch
            {
            }
            return ButtonPress.None;
        }

        /// <summary>
        /// Repeats 5-second waits until a real press arrives or CancelWaitTrueButtonPress clears
        /// the flag. Once cleared, the loop ends when the current wait returns.
        /// </summary>
        public ButtonPress WaitTrueButtonPress()
        {
            waitTrueButtonPress = true;
            while (waitTrueButtonPress)
            {
                var buttonPress = WaitButtonPress(5000);
                if(buttonPress != ButtonPress.None)
                {
                    return buttonPress;
                }
                Thread.Sleep(1);
            }
            waitTrueButtonPress = false;
            return ButtonPress.None;
        }

        public void CancelWaitTrueButtonPress()
        {
            waitTrueButtonPress = false;
            CancelOtherWaits(true);
        }

        private readonly string RscvFile = "RscvFile=";
        private readonly string Results = "Results=";

        /// <summary>
        /// Device failure texts are matched by exact string equality, so any change in wording on
        /// the device side falls to the unknown branches.
        /// </summary>
        private readonly string InvalidScan = "Invalid Scan";
        private readonly string InvalidScanTooQuick = "Invalid Scan. Too quick!";
        private readonly string InvalidScanTooShort = "Invalid Scan. Too short!";
        private readonly string InvalidScanUndetermined = "Invalid Scan. Error undetermined!";

        /// <summary>
        /// Runs a scan only to test it. In enhanced mode a failed scan puts the device's reply text
        /// into response. In legacy mode response is not changed, and the result comes from
        /// ReceiveScanTest.
        /// </summary>
        public bool StartTestScan(ref string response)
        {
            bool bSuccess = false;
            try
            {
                CancelOtherWaits(true);
                Logger.AddLog("StartTestScan", true);
                byte[] receivedData = new byte[0];
                if (this.bUseEnhancedMode)
                {
                    if(IsAppAnalysisSupported())
                    {
                        bSuccess = SendStartScanAndWaitForRawData("StartNoAnalysis", ref receivedData);
                    }
                    else
                    {
                        bSuccess = SendStartScanAndWaitForRawData("Start", ref receivedData);
                    }

                    Logger.AddLog("StartTestScan returned: " + bSuccess, true);
                    if (!bSuccess)
                    {
                        response = Encoding.ASCII.GetString(receivedData);
                        if (response == InvalidScanTooQuick)
                        {
                            Logger.AddLog("StartTestScan: too fast", true);
                        }
                        else if (response == InvalidScanTooShort)
                        {
                            Logger.AddLog("StartTestScan: too short", true);
                        }
                        else
                        {
                            Logger.AddLog("StartTestScan: unknown", true);
                        }
                    }
                    else
                    {
                        Logger.AddLog("StartScan got raw data and no issue", true);
                    }
                }
                else
                {
                    if (IsAppAnalysisSupported())
                    {
                        SendBytes(CMD_START_NO_ANALYSIS);
                    }
                    else
                    {
                        SendBytes(CMD_START);
                    }
                    bSuccess = ReceiveScanTest();
                }
            }
            catch (Exception ex)
            {
                Logger.AddLog(this, ex, true);
            }
            return bSuccess;
        }

        private readonly object SendLock = new object();

        /// <summary>
        /// Clears the tyre, sends the start command suited to the firmware and fills Raw and
        /// ScanningIssue from the reply. The same tyre is returned even when an exception is
        /// logged.
        /// </summary>
        public Tyre StartScan(Tyre tyre, bool skipVersionCheck = false)
        {
            try
            {
                CancelOtherWaits(true);
                Logger.AddLog(this, "StartScan", true);
                tyre.ClearScan(true);
                byte[] receivedData = new byte[0];
                if (this.bUseEnhancedMode)
                {
                    bool success = false;
                    string scanMethod = "Start";
                    // The non-short-circuit | always evaluates IsAppAnalysisSupported, which can
                    // query the firmware. With skipVersionCheck set the no-analysis commands are
                    // used, and speed info still depends on IsScanSpeedInfoSupported.
                    if (IsAppAnalysisSupported() | skipVersionCheck)
                    {
                        if (IsScanSpeedInfoSupported())
                        {
                            scanMethod = "StartNoAnalysisWithSpeed";
                            success = SendStartScanAndWaitForRawData(scanMethod, ref receivedData);
                        }
                        else
                        {
                            scanMethod = "StartNoAnalysis";
                            success = SendStartScanAndWaitForRawData(scanMethod, ref receivedData);
                        }
                    }
                    else
                    {
                        success = SendStartScanAndWaitForRawData(scanMethod, ref receivedData);
                    }

                    Logger.AddLog("Scan (" + scanMethod + ") returned: " + success, true);
                    if (!success)
                    {
                        // On failure the payload is the device's error text; the known texts map
                        // to TooFast, TooLittleData or Unknown, and anything else also gives
                        // Unknown.
                        string receivedString = Encoding.ASCII.GetString(receivedData);
                        
                        if (receivedString == InvalidScanTooQuick)
                        {
                            tyre.ScanningIssue = ScanIssue.TooFast;
                            Logger.AddLog("Scan issue: " + InvalidScanTooQuick, true);
                        }
                        else if (receivedString == InvalidScanTooShort)
                        {
                            tyre.ScanningIssue = ScanIssue.TooLittleData;
                            Logger.AddLog("Scan issue: " + InvalidScanTooShort, true);
                        }
                        else if (receivedString == InvalidScanUndetermined)
                        {
                            tyre.ScanningIssue = ScanIssue.Unknown;
                            Logger.AddLog("Scan issue: " + InvalidScanUndetermined, true);
                        }
                        else
                        {
                            tyre.ScanningIssue = ScanIssue.Unknown;
                            Logger.AddLog("Scan issue: Unknown", true);
                        }
                    }
                    else
                    {
                        // On success the payload is stored as the raw scan, and a "Valid Scan"
                        // response is raised for listeners.
                        tyre.Raw = receivedData;
                        tyre.ScanningIssue = ScanIssue.None;
                        ResponseReceived?.Invoke(this, new ResponseReceivedEventArgs("Valid Scan"));
                        Logger.AddLog("StartScan got raw data and no issue", true);
                    }
                }
                else
                {
                    string scanMethod = "Start";
                    if (IsAppAnalysisSupported() | skipVersionCheck)
                    {
                        
                        if (IsScanSpeedInfoSupported())
                        {
                            scanMethod = "StartNoAnalysisWithSpeed";
                            SendBytes(CMD_START_NO_ANALYSIS_WITH_SPEED);
                        }
                        else
                        {
                            scanMethod = "StartNoAnalysis";
                            SendBytes(CMD_START_NO_ANALYSIS);
                        }
                    }
                    else
                    {
                        SendBytes(CMD_START);
                    }
                    Logger.AddLog("Scan (" + scanMethod + ") sent, awaiting result", true);
                    // In legacy mode only the command choice is made here; ReceiveScan fills the
                    // tyre from the reply.
                    ReceiveScan(tyre);
                }
            }
            catch (Exception ex)
            {
                Logger.AddLog(this, ex, true);
            }
            return tyre;
        }

        /// <summary>
        /// Reads and discards up to 50000 bytes, returning how many were read. With a positive
        /// waitTime it waits through ReadWithCancel; otherwise it takes only what is already
        /// buffered.
        /// </summary>
        private int ClearRawInputData(int waitTime = 0)
        {
            int bytesRead = 0;
            byte[] readData = new byte[50000];
            if(waitTime>0)
            {
                bytesRead = ReadWithCancel(readData, waitTime, cancelOtherWaits: true);
            }
            else
            {
                bytesRead = DeviceCommunication.ReadCurrent(readData, 0, 50000);
            }
            return bytesRead;
        }

        /// <summary>
        /// Asks the device to send the last scan's data again and reads it into the cleared tyre
        /// through the same ReceiveScan path as a legacy scan. Exceptions are logged inside, so
        /// none escape.
        /// </summary>
        public async void RetryScanData(Tyre tyre, bool skipVersionCheck = false)
        {
            try
            {
                CancelOtherWaits();
                Logger.AddLog(this, "RetryScanData");
                tyre.ClearScan();
                SendBytes(CMD_RETRY_SCAN_DATA_WITH_STRINGS);
                Logger.AddLog("Retry scan data");
                ReceiveScan(tyre);
            }
            catch (Exception e)
            {
                Logger.AddLog(this, e);
            }
        }
    }
}
