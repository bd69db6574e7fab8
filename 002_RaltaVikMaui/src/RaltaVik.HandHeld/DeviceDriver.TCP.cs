using System;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using System.IO.Compression;
using RaltaVik.Interfaces;

/// <summary>
/// DeviceDriver.TCP.cs
/// 
/// HandHeld's device driver for TCP communications with SimplTReadeRR™. Communication is one of two styles: EnhancedMode (EM) and 
/// NonEnhancedMode (NEM).
/// 
/// EnhancedMode   - Introduced  Summer 2017, replacing NonEnhancedMode
/// NonEnhancedMode - Introduced Autumn 2014, replacing raw ASCII socket communication
/// 
/// The SimplTReader is TCP Server, and the HandHeld creates a TCP Client to connect to the SimplTReader's TCP server. EnhancedMode
/// relies on detecting the presence of a flags prior to TCP packet's payload. Such flags are interpreted by the two connected pieces
/// of software (HandHead TCP Client and SimplTReader TCP Server), wheras the TCP packet is interpreted by the Xamarin TCP driver or
/// SimplTReader's STM32 TCP stack.
/// 
/// NonEnhancedMode compatibility allows the HandHeld to communicate with older and newer SimplTReaders. EnhancedMode can only run
/// on specific SimplTReader firmware version (2.2.0.0 or higher).
/// 
/// EnhancedMode and NonEnhancedMode are implemented so the following features are available:
///     1. HandHead can abort SimplTReader firmware update
///     2. HandHead can locate a SimplTReader
///     3. Data/timeout consistency checks and automatic resend on data errors or communications timeouts
///     4. Reconnect HandHeld to SimplTReader after connection is lost.
///     
/// NOTE ABOUT ESCAPE SEQUENCE
/// An "Escape Sequence" is two consectutive GetFirmwareVersion commands, sent via NonEnhancedMode. Newer SimplTReader firmware
/// switch to EnhancedMode once two consectutive GetFirmwareVersion commands are received in NonEnhancedMode. Older SimplTReader
/// firmware just respond to the commands.
///    
/// DeviceDriver.TCP.cs has 3 sections, corresponding to:
///     1.	Variables and Initialisation
///     2.	Send commands to HandHeld. Commands and responses incurrericant for Truck testing and regular scans
///     3.	Ten commands used only for Truck testing
/// 
/// Responsibilities:
///     Create and manange TCP Client.
///     Assess TCP Client response
///     Update user periodically
/// </summary>

namespace RaltaVik.HandHeld
{
  public partial class DeviceDriver
  {
    public partial class EnhancedModeComms
    {
      private IDeviceCommunication DeviceCommunication;
      /// <summary>
      /// Matches RawDataMaxFileSize, so one whole uncompressed raw file fits in the receive buffer.
      /// </summary>
      const int networkRxBufferSize                 = 300000;
      private byte[] networkRxBuffer                = new byte[networkRxBufferSize];
      private int networkTotalBytes                 = 0;
      private HandshakeStatus handshakeStatus       = new HandshakeStatus();
      bool bReconnected                             = false;
      public StatusInfo statusInfo                  = null;
      bool bWaitingForCmdResponse                   = false;
      bool bReceivedPowerButtonPress                = false;
      bool bTimeoutContingencyReset                 = false;

      bool hhResponseRxd                            = false;
      int hhResponseStartIndex                      = 0;
      int hhResponseSize                            = 0;

      const uint BitUseCompress                    = 0x0200;
      const uint BitUseFrameNumbers                = 0x0400;
      const uint BitUseCRC                         = 0x0800;
      public bool bEnhancedModeSupported            = false;
      bool bUsingCompression                        = false;
      bool bPacketByPacket                          = false;
      ExtendedCommandCode txCmdCode;
      int numberOfNaks                              = 0;
      int timesReconnected                          = 0;

      const int WifiHeaderSize                     = 16;
      const int frameHeaderSize                     = WifiHeaderSize;
      enum frameTrailerIndicies { TrailerSize = 4 } // the OK status that ends a reply
      const uint HeaderSignature                    = 0x5F76735F; // "_sv_"
      int handheldMinorVersion                      = 0;
      public double fwUpdPercent                    = 0.0;
      const int nxpVersionIdSize                    = 32;
      const int fpgaVersionIdSize                   = 16;
      const int wifiFwVersionIdSize                 = 16;
      const int wifiHwVersionIdSize                 = 16;
      const int RawDataMaxFileSize                 = 300000;
      const int RawDataIdSize                       = 4;
      /// <summary>
      /// Together with RawDataIdSize, these sizes describe the start of a compressed raw data
      /// block.
      /// </summary>
      const int RawDataCompressedHeaderSize         = 8;
      const uint RawDataIdValidCompressed          = 0xFFAAFFBC; // scan of tyre, compressed, with no analysis, 2024-02-19
      const uint RawDataIdValidUncompressed        = 0xFFAAFFBB; // Uncompressed = original file format
      const uint RawDataIdInvalid                  = 0xFFEEFFDD;
      const uint RawDataIdValidNonProcessed        = 0xFFAAFFBD; // Compressed and no analysis, 2024-02-19
      const uint RawDataIdInvalidNonProcessed      = 0xFFEEFFDE;
      const uint RawDataIdValidCompressedWithSpeed = 0xFFAAFFBF; // Compressed and no analysis, and there are speeds that go with the data, 2024-07-02
      const int MaxTreadDepths                      = 6;
      const int MaxDepthsPerTread                   = 100;
      const int DepthInfoSize                       = 24; // empirically determined, sizeof(DSP::DepthInfo)
      const int ReceiveTreadDepthsSize              = DepthInfoSize;
      /// <summary>
      /// Example: 24 × 6 × 100 = 14400 bytes for a full set of depths.
      /// </summary>
      const int ReceiveAllDepthsSize                = ReceiveTreadDepthsSize * MaxTreadDepths * MaxDepthsPerTread;
      /// <summary>
      /// Two ints, which is 8 bytes.
      /// </summary>
      const int ReceiveRowColSize                   = 2 * sizeof(int);
      bool bypassNakTimeout                         = false;
      const int RxNakTimeoutStartSingleFrame       = 8000;
      int RxNakTimeout                              = 0;
      int GeneralRxTimeoutStartScan                 = 0;
      int GeneralRxTimeout                          = 0;
      int GeneralRxTimeoutUpdateFirmware           = 35000;

      private bool bFirstHHCommand                  = true;
      /// <summary>
      /// 0x0200 | 0x0400 | 0x0800 = 0x0E00, so all three features are requested.
      /// </summary>
      uint enableEnhancedFeatures                   = BitUseCompress | BitUseFrameNumbers | BitUseCRC;
      int generalTimeoutMS                          = 12000;
      bool bUseEnhancedMode                         = true;
      int batteryStatus                             = -1;
      string scanStatus                             = EnhancedModeComms.ScanStatusMessage.None;
      byte[] scanRawData                            = new byte[0];
      string prevCmd                                = string.Empty;

      Stopwatch elapsedWatch                        = new Stopwatch();
      Stopwatch fwUpdateWatch                       = new Stopwatch();
      Stopwatch nakTimeout                          = new Stopwatch();
      Stopwatch generalTimeout                      = new Stopwatch();
      Stopwatch reconnectTimer                      = new Stopwatch();
      /// <summary>
      /// Index 0 holds the longest reconnect during a scan and index 1 the longest for other
      /// commands, as GetConnectionStats reads them.
      /// </summary>
      int[] longestSuccessfulReconnect              = new int[2] { 0, 0 };

      int TX_MTU_SIZE = 1436; // if too big, it freezes;
      int MAX_CONSECUTIVE_TX_FRAMES = 1; // optimum val for Wifi by testing, can go quicker with async tx communication
      const int MAX_TX_FRAMES = 100000; // fw update image max size is approx 870kbytes
      const int EXT_CMD_PARAMS_SIZE = 10; // clockwise, anticlockwise, color flags (2), enable_blob_analysis_display_minimum(3)
      int totalFramesToTx = 0;
      /// <summary>
      /// Each of these int tables takes 4 × 100000 = 400,000 bytes. Example: an 870 KB image needs
      /// about 606 frames at 1436 bytes, or about 3523 at 247 bytes.
      /// </summary>
      int[] frameOffsets = new int[MAX_TX_FRAMES];
      short[] frameSizes = new short[MAX_TX_FRAMES];
      int[] dataOffsets = new int[MAX_TX_FRAMES];
      int[] dataSizes = new int[MAX_TX_FRAMES];
      byte[] missingFramesTable = new byte[MAX_TX_FRAMES];
      byte[] txFramesBuf;

      LastCompletedState lastCompletedState         = LastCompletedState.ReceiveIdle;
      int lastCompletedStateByteIndex               = 0;
      bool IsReceiveThreadRunning                   = false;
      Thread threadReceive;
      long reconnectStartElapsedMS                  = 0;
      long reconnectStopElapsedMS                   = 0;
      Frames frames                                 = new Frames();



      public EnhancedModeComms()
      {
        statusInfo                                 = new StatusInfo();
        // Objects start with the longer bad-network timeouts until SetBadNetwork(false) is called.
        SetBadNetwork(true);
      }

      public string GetElapsedMSeconds()
      {
        // Example output: "elapsed=1234.5 " with one decimal and a trailing space for joining log
        // text.
        return "elapsed=" + elapsedWatch.Elapsed.TotalMilliseconds.ToString("0.0") + " ";
      }

      /// <summary>
      /// ResetEnhancedModeVars
      /// 
      /// Reset vars to attempt enhanced mode communication. Data flags are reset
      /// 
      /// </summary>
      private void ResetEnhancedModeVars()
      {
        // Turns CRC, frame numbers and compression off, so the next exchange is plain non-enhanced
        // until SetFeatures succeeds. Setting bFirstHHCommand re-arms the one automatic enable
        // attempt.
        lastCompletedState = LastCompletedState.ReceiveIdle;
        frames.Initialise();
        frames.bUsingCRC = false;
        frames.bUsingFrameNumbers = false;
        bUsingCompression = false;
        bEnhancedModeSupported = false;
        frames.expectedCmdSequenceNum = 0;
        bFirstHHCommand = true;
      }

      /// <summary>
      /// Initialize
      /// 
      /// If a TCP connection has no stream, nothing more is done. Otherwise the connection status is set to connected
      /// and the receive thread is started if it isn't already running
      /// </summary>
      public void Initialize()
      {
        elapsedWatch.Restart();
        ResetEnhancedModeVars();
        // Only a TCP link with no stream stops here, after the timers and mode flags are already
        // reset. Other link types always go on to mark the link connected and start the receive
        // thread.
        if (DeviceCommunication is TcpDeviceCommunication tcpCommunication && tcpCommunication.stream == null)
        {
          return;
        }
        statusInfo.Set(StatusInfo.CmdStatus.Previous,
                        StatusInfo.CmdProcessingStatus.Previous,
                        StatusInfo.CmdErrorStatus.Previous,
                        StatusInfo.ConnectionStatus.Connected,
                        false);
        if (!IsReceiveThreadRunning)
        {
          StartReceiveThread();
        }
        else
        {
          if ((debugVerbosity & DebugVerbosity.THREAD_MSGS) != 0)
          {
            Logger.AddLog("Receive thread already running", true);
          }
        }
      }

      public void SwitchToBluetoothMode(IDeviceCommunication deviceCommunication)
      {
        DeviceCommunication = deviceCommunication;
        // Bluetooth uses 247-byte frames with up to 7 sent back to back. ResetTx runs before
        // Initialize so the new link starts with an empty transmit side.
        TX_MTU_SIZE = 247;
        MAX_CONSECUTIVE_TX_FRAMES = 7;
        DeviceCommunication.ResetTx();
        Initialize();
      }

      public void SwitchToTcpMode(IDeviceCommunication deviceCommunication)
      {
        DeviceCommunication = deviceCommunication;
        // Wi-Fi sends one 1440-byte frame at a time.
        TX_MTU_SIZE = 1440;
        MAX_CONSECUTIVE_TX_FRAMES = 1;
        Initialize();
      }

      /// <summary>
      /// Set GeneralRxTimeoutStartScan and GeneralRxTimeout values depending on good or bad network status
      /// </summary>
      /// <param name="bIsBad">True if network is bad</param>
      public void SetBadNetwork(bool bIsBad)
      {
        if (bIsBad)
        {
          RxNakTimeout = 4000;
          GeneralRxTimeoutStartScan = 70000;
          GeneralRxTimeout = 17500;
        }
        else
        {
          RxNakTimeout = 3000;
          GeneralRxTimeoutStartScan = 30000;
          // Example: on a good network the general receive timeout is 4 × 3000 = 12000 ms, against
          // 17500 ms on a bad one.
          GeneralRxTimeout = 4 * RxNakTimeout;
        }
      }

      /// <summary>
      /// GetConnectionStatus
      /// 
      /// Returns TCP status via 'connected' reference
      /// </summary>
      /// <param name="connected"></param>
      public void GetConnectionStatus(ref bool connected)
      {
        connected = true;
        try
        {
          byte[] emptyData = Array.Empty<byte>();
          SocketError err;
          ((TcpDeviceCommunication)DeviceCommunication).tcp.Client.Send(emptyData, 0, 0, SocketFlags.None, out err);
          if (err != SocketError.Success)
          {
            connected = false;
          }
          // Socket.Poll takes microseconds, so 10000 waits up to 10 ms for the socket to become
          // writable.
          if (!((TcpDeviceCommunication)DeviceCommunication).tcp.Client.Poll(10000, SelectMode.SelectWrite))
          {
            connected = false;
          }
        }
        catch
        {
          connected = false;
        }
        // The Connected property is consulted only when both probes passed.
        if (connected)
        {
          connected = ((TcpDeviceCommunication)DeviceCommunication).tcp.Connected;
        }
      }

      public void GetConnectionStats(ref int reconnected, ref int naks, ref int longestReconnectScan, ref int longestReconnectOther)
      {
        reconnected = timesReconnected;
        naks = numberOfNaks;
        longestReconnectScan = longestSuccessfulReconnect[0];
        longestReconnectOther = longestSuccessfulReconnect[1];
      }

      public void ResetConnectionStats()
      {
        longestSuccessfulReconnect[0] = 0;
        longestSuccessfulReconnect[1] = 0;
        timesReconnected = 0;
        numberOfNaks = 0;
      }

      public void UpdateTcpIfReconnected()
      {
        if (bReconnected)
        {
          bReconnected = false;
        }
      }

      public void OnDisconnect()
      {
        // The disconnected status is published before the thread stops and the mode flags are
        // reset.
        statusInfo.Set(StatusInfo.CmdStatus.None,
                       StatusInfo.CmdProcessingStatus.None,
                       StatusInfo.CmdErrorStatus.None,
                       StatusInfo.ConnectionStatus.Disconnected,
                       true);
        StopReceiveThread();
        ResetEnhancedModeVars();
      }

      /// <summary>
      /// StartReceiveThread
      /// 
      /// Run a thread that waits for communications from handheld, and notifies UI of such.
      /// Worker is already running if trying to connect to a SimplT that is already running.
      /// </summary>
      private void StartReceiveThread()
      {
        if ((debugVerbosity & DebugVerbosity.THREAD_MSGS) != 0)
        {
          Logger.AddLog("Starting receive thread", true);
        }
        // The flag is set before Start so the new thread's loop sees it as running. ReceiveFromHH
        // also loops only while this flag is true.
        IsReceiveThreadRunning = true;
        threadReceive = new Thread(() => ReceiveThread());
        threadReceive.Start();
      }

      /// <summary>
      /// StopReceiveThread
      /// Stops the thread that waits for communications from handheld
      /// </summary>
      private void StopReceiveThread()
      {
        if ((debugVerbosity & DebugVerbosity.THREAD_MSGS) != 0)
        {
          Logger.AddLog("Stopping receive thread", true);
        }
        // Clearing the flag is the only stop signal. The 200 ms sleep gives the receive loop time
        // to see it, and the thread is not joined.
        IsReceiveThreadRunning = false;
        Thread.Sleep(200); // wait to avoid race
        if ((debugVerbosity & DebugVerbosity.THREAD_MSGS) != 0)
        {
          Logger.AddLog("Stopped receive thread", true);
        }
        try
        {
          threadReceive = null;
        }
        catch (Exception e)
        {
          if ((debugVerbosity & DebugVerbosity.THREAD_MSGS) != 0)
          {
            Logger.AddLog("Exception nulling network items: " + e.ToString(), true);
          }
        }
      }

      public bool TimeoutContingencyReset()
      {
        // Read-and-clear: each contingency reset is reported to the caller exactly once.
        if (bTimeoutContingencyReset)
        {
          bTimeoutContingencyReset = false;
          return true;
        }
        return false;
      }

      public bool IsPowerButtonPressed()
      {
        // Read-and-clear: each power button press is reported once.
        if (bReceivedPowerButtonPress)
        {
          bReceivedPowerButtonPress = false;
          return true;
        }
        return false;
      }

      /// <summary>
      /// EnableHHEnhancedModeIfSupported 
      /// 
      /// Enable HH if SimplT firmware has sent a "slicing enabled" command. Allows robust communications with HH
      /// 
      /// Returns boolean indicating state of HH enabled or not. 
      /// </summary>
      /// <param name="bForceEnable"></param>
      /// <returns></returns>
      public bool EnableHHEnhancedModeIfSupported(bool bForceEnable = false)
      {
        bool result = false;
        // Once frame numbers are in use, enhanced mode is taken as already enabled and nothing is
        // sent.
        if (frames.bUsingFrameNumbers)
        {
          result = true;
        }
        else if ((bEnhancedModeSupported && bFirstHHCommand) || bForceEnable)
        {
          byte[] data = new byte[0];
          byte[] dummy = new byte[0];
          // Frame numbers and CRC are switched on before sending, so SetFeatures itself goes out
          // framed and checked.
          frames.bUsingFrameNumbers = true;
          frames.bUsingCRC = true;
          data = BitConverter.GetBytes(enableEnhancedFeatures);
          result = SendCommandHandshake("SetFeatures", data, ref dummy);

        }
        if (!result)
        {
          Logger.AddLog("EnableHHEnhancedModeIfSupported: Failed to switch to enhanced mode",true);
        }
        // Cleared whatever the outcome. Automatic enabling is tried at most once after each
        // ResetEnhancedModeVars, and later attempts need bForceEnable.
        bFirstHHCommand = false; // handles the case if SimplT does not have an issue, and SimplT hasn't sent a GetFirmware in NonEnhancedMode
        return result;
      }

      /// <summary>
      /// Sends SetFeatures with no feature flags set
      /// </summary>
      /// <returns></returns>
      public bool DisableHHEnhancedMode()
      {
        byte[] features = new byte[0];
        byte[] dummy = new byte[0];
        // The disable request is still sent with frame numbers and CRC, because the reader is in
        // enhanced mode when it receives it. A flag word of 0 asks for none of compression, frame
        // numbers or CRC.
        frames.bUsingFrameNumbers = true;
        frames.bUsingCRC = true;
        features = BitConverter.GetBytes((uint)0); // no flags to use compression, frame number or CRC
        return SendCommandHandshake("SetFeatures", features, ref dummy);
      }

      private void InitReconnectTimer()
      {
        reconnectStartElapsedMS = 0;
        reconnectStopElapsedMS = 0;
        reconnectTimer.Restart();
      }

      private void InitGeneralTimeoutInterval()
      {
        generalTimeout.Restart();
      }

      private bool IsGeneralTimeout()
      {
        // Same pause-and-read pattern as IsNakTimeout. The limit is generalTimeoutMS (12000 ms by
        // default), and an expired watch stays stopped until InitGeneralTimeoutInterval.
        generalTimeout.Stop(); // stop the generalTimeout to get elapsed
        if (generalTimeout.ElapsedMilliseconds > generalTimeoutMS)
        {
          return true;
        }
        generalTimeout.Start();
        return false;
      }

      private void InitNakTimeoutInterval(string msg = null)
      {
        if ((debugVerbosity & DebugVerbosity.HH_DATA_COMMS) != 0)
        {
          Logger.AddLog(GetElapsedMSeconds() + "InitNakTimeout " + msg, true);
        }
        nakTimeout.Restart();
      }

      public void EnhancedReceivePause()
      {
        lastCompletedState = EnhancedModeComms.LastCompletedState.ReceivePause;
      }

      public bool IsEnhancedReceivePaused()
      {
        return lastCompletedState == EnhancedModeComms.LastCompletedState.ReceivePause;
      }

      public void EnhancedReceiveResume()
      {
        lastCompletedState = EnhancedModeComms.LastCompletedState.ReceiveIdle;
      }

      private bool IsTxCmdCodeScan()
      {
        if (txCmdCode == ExtendedCommandCode.StartScan ||
            txCmdCode == ExtendedCommandCode.StartScanNoAnalysis ||
            txCmdCode == ExtendedCommandCode.StartScanNoAnalysisWithSpeedInfo)
        {
          return true;
        }
        return false;
      }

      private bool IsCmdScan(string cmd)
      {
        // These command names must stay in step with the scan codes in IsTxCmdCodeScan.
        if (cmd == "Start" ||
            cmd == "StartNoAnalysis" ||
            cmd == "StartNoAnalysisWithSpeed")
        {
          return true;
        }
        return false;
      }

      private bool IsNakTimeout()
      {
        // The bypass never applies to GetFirmwareVersion, so that command always gets NAK timing.
        if (bypassNakTimeout && (txCmdCode != ExtendedCommandCode.GetFirmwareVersion))
        {
          return false;
        }
        int nakDuration = RxNakTimeout;
        // The 8000 ms single-frame window replaces RxNakTimeout only for scan commands. It applies
        // while waiting for the first frame or the start acknowledgement, and for StartScan also
        // while processing.
        if (IsTxCmdCodeScan())
        {
          if ((lastCompletedState == LastCompletedState.ReceiveBegin) ||
              (lastCompletedState == LastCompletedState.ReceivedStartCmdAck) ||
             ((txCmdCode == ExtendedCommandCode.StartScan) &&
              (lastCompletedState == LastCompletedState.ReceivedProcessing)))
          {
            nakDuration = RxNakTimeoutStartSingleFrame;
          }
        }
        // The stopwatch is paused only to read it and resumes if not expired. Once expired it
        // stays stopped until InitNakTimeoutInterval restarts it.
        nakTimeout.Stop(); // stop the nakTimer to get elapsed
        if (nakTimeout.ElapsedMilliseconds > nakDuration)
        {
          if ((debugVerbosity & DebugVerbosity.HH_DATA_COMMS) != 0)
          {
            Logger.AddLog(GetElapsedMSeconds()+"Nak timed out, tmo=" + nakDuration.ToString() + ", elapsed="+nakTimeout.ElapsedMilliseconds.ToString(), true);
          }
          return true;
        }
        nakTimeout.Start();
        return false;
      }

      /// <summary>
      /// ReceiveFromHH
      /// 
      /// Assess received data, requesting new consecutive frames, checking number of packets received, CRC, data valid at each
      /// stage in the sequence
      /// 
      /// Frame is transmitted 'Known-Good' output buffer is received. Each individual frame is received and checked, and upon error
      /// the SimplTReader is prompted via 'NAK' to resend the necessary frame.
      /// 
      /// If a frame error cannot be resolved within 'GeneralRxTimeout', or 4 times the 'RxNakTimeout', the timeout status graphic
      /// is displayed
      /// </summary>
      /// <param name="response">Data in consecutive frame that was received and made available to this routine shared referenc</param>
      /// <returns></returns>
      public bool ReceiveFromHH(ref byte[] response)
      {
        bool receiving = false;
        bool hasNewNetworkData = false;
        bool success = false;
        bool b1stIter = true;

        hhResponseRxd = false;

        // There's no point in waiting for a NAK if we know there's no data coming (and we don't get a timeout)
        InitNakTimeoutInterval("entered receive loop");
        // Any state other than ReceiveBegin means earlier bytes may already be in the buffers, so
        // the first pass parses them even if no new bytes arrive.
        if (lastCompletedState != LastCompletedState.ReceiveBegin)
        {
          hasNewNetworkData = true;
        }

        if ((debugVerbosity & DebugVerbosity.HH_DATA_COMMS) != 0)
        {
          Logger.AddLog( "Checking for received data", true);
        }

        while (IsReceiveThreadRunning)
        {
          if ((debugVerbosity & DebugVerbosity.HH_DATA_COMMS) != 0)
          {
            if (b1stIter)
            {
              b1stIter = false;
              Logger.AddLog("In receive from hh loop", true);
            }
          }

          receiving = IsDataAvailable();
          if (receiving)
          {
            int bytesRead = ReadFromNetwork(networkRxBuffer, networkTotalBytes);
            if (bytesRead > 0)
            {
              networkTotalBytes += bytesRead;
              hasNewNetworkData = true;
            }
            if ((debugVerbosity & DebugVerbosity.HH_DATA_COMMS) != 0)
            {
              Logger.AddLog("Read " + bytesRead.ToString() + " bytes from network, total = " + networkTotalBytes.ToString(), true);
            }
          }

          // Incoming bytes are parsed only when nothing more is waiting or the reply fits in one
          // frame. While a multi-frame reply is still arriving, the loop keeps reading back to
          // back without parsing and without the 100 ms sleep, which sits inside this branch.
          if (!receiving || (receiving && !ExpectingMultipleResponseFrames())) // no point in waiting for more if it's single frame
          {
            if (hasNewNetworkData)
            {
              hasNewNetworkData = false;
              int networkConsecutiveBytes = 0;
              bool bWasRepeatFirstFrame = false;
              bool gotRxData = false;
              // ReceivedConsecutiveData takes networkTotalBytes by reference and may consume part
              // of networkRxBuffer. Only the consecutive bytes it reports are added to
              // srcBufferBytes, so out-of-order frames wait in the network buffer.
              if (networkTotalBytes > 0 && frames.ReceivedConsecutiveData(networkRxBuffer, ref networkTotalBytes, ref networkConsecutiveBytes, ref bWasRepeatFirstFrame, ref gotRxData))
              {
                if ((debugVerbosity & DebugVerbosity.HH_DATA_COMMS) != 0)
                {
                  Logger.AddLog("Consecutive data " + networkConsecutiveBytes.ToString() + " bytes to process", true);
                }
                frames.srcBufferBytes += networkConsecutiveBytes;
              }
              if (gotRxData)
              {
                InitNakTimeoutInterval("previously rxd data");
              }
              if (AllDataReceived(frames.srcBuffer, frames.srcBufferBytes, ref lastCompletedState, ref lastCompletedStateByteIndex))
              {
                if ((debugVerbosity & DebugVerbosity.HH_DATA_COMMS) != 0)
                {
                  Logger.AddLog("All data received", true);
                }
                success = true;
                break;
              }
              else
              {
                // handle repeated first consecutive frame
                if (bPacketByPacket && networkTotalBytes > 0){ hasNewNetworkData = true; }
                // A repeated first frame during a scan restarts both the general and NAK timers.
                // It also raises the contingency flag, which TimeoutContingencyReset reports once.
                if (bWasRepeatFirstFrame)
                {
                  if (IsTxCmdCodeScan())
                  {
                    InitGeneralTimeoutInterval();
                    bTimeoutContingencyReset = true;
                    InitNakTimeoutInterval("repeated first frame");
                  }
                }
              }

              if (IsGeneralTimeout())
              {
                if ((debugVerbosity & DebugVerbosity.CMD_TIMEOUT_VALUE) != 0)
                {
                  Logger.AddLog("General timeout", true);
                }
                statusInfo.Set(StatusInfo.CmdStatus.Failed,
                               StatusInfo.CmdProcessingStatus.Previous,
                               StatusInfo.CmdErrorStatus.Timeout,
                               StatusInfo.ConnectionStatus.Previous,
                               false);
                StopCommandSequence();
                break;
              }
              if (statusInfo.CommandErrorStatus != StatusInfo.CmdErrorStatus.None)
              {
                success = false;
                if ((debugVerbosity & DebugVerbosity.THREAD_MSGS) != 0)
                {
                  Logger.AddLog("Breaking out of retrieve HH data loop due to error", true);
                }
                break;
              }
            }
            else
            {
              if (IsGeneralTimeout())
              {
                if ((debugVerbosity & DebugVerbosity.CMD_TIMEOUT_VALUE) != 0)
                {
                  Logger.AddLog("General timeout", true);
                }
                statusInfo.Set(StatusInfo.CmdStatus.Failed,
                               StatusInfo.CmdProcessingStatus.Previous,
                               StatusInfo.CmdErrorStatus.Timeout,
                               StatusInfo.ConnectionStatus.Previous,
                               false);
                StopCommandSequence();
                break;
              }

              if (IsNakTimeout())
              {

                if (statusInfo.CommandErrorStatus != StatusInfo.CmdErrorStatus.None)
                {
                  if ((debugVerbosity & DebugVerbosity.CMD_TIMEOUT_VALUE) != 0)
                  {
                    Logger.AddLog("Nak timeout, cancel sequence due to error: " + statusInfo.CommandErrorStatus.ToString(), true);
                  }
                  break;
                }
                else
                {
                  if ((debugVerbosity & DebugVerbosity.HH_DATA_COMMS) != 0)
                  {
                    Logger.AddLog("Nak timeout, setup to request missing frames", true);
                  }

                  numberOfNaks++;
                  if (bEnhancedModeSupported)
                  {
                    // Nothing answers SetFeatures with a frame list, so the whole command is sent
                    // again instead of a NAK.
                    if (txCmdCode == ExtendedCommandCode.SetFeatures)
                    {
                      // no response for the CmdSetFeatures, so just resend the cmd
                      if (!ResendLastEnhancedModeCommand())
                      {
                        break;
                      }
                    }
                    else if (txCmdCode == ExtendedCommandCode.FWUpdateCompressed)
                    {
                      // For compressed firmware updates, the frames from the first missing index
                      // are sent again from a fresh receive state. The NAK timer restarts even
                      // when GetFirstFrameIndexToSend reports nothing left (-1).
                      if (GetFirstFrameIndexToSend() != -1)
                      {
                        // Reset the state to "ReceiveBegin" to get it back in sync, the "FirstFrame" indexes are already setup and can be re-sent
                        lastCompletedState = LastCompletedState.ReceiveBegin;
                        lastCompletedStateByteIndex = 0;
                        frames.Initialise();
                        SendMissingFramedData();
                      }
                      InitNakTimeoutInterval("nak, send new frames");

                    }
                    else if (!SendNak())
                    {
                      break;
                    }
                  }
                  else if (!ResendLastCommand())
                  {
                    break;
                  }
                }
              }
            }
            Thread.Sleep(100);
          }
        }

        if ((debugVerbosity & DebugVerbosity.HH_DATA_COMMS) != 0)
        {
          Logger.AddLog("Last state=" + lastCompletedState.ToString() + ", hh response rxd=" + hhResponseRxd.ToString(), true);
        }
        // The final state decides the result. A loop that ended on a timeout or error still
        // returns true if the state had reached ReceiveComplete or ReceivedStartCmdAck.
        if (lastCompletedState == LastCompletedState.ReceiveComplete || lastCompletedState == LastCompletedState.ReceivedStartCmdAck)
        {
          success = true;
          if (hhResponseRxd)
          {
            if ((debugVerbosity & DebugVerbosity.HH_DATA_COMMS) != 0)
            {
              Logger.AddLog("Rxd hh cmd response, start idx=" + hhResponseStartIndex.ToString() + ", size = " + hhResponseSize.ToString(), true);
            }
            // The response is copied only when a reply was flagged with a positive size. Otherwise
            // the caller's array is left untouched. If the range runs past srcBuffer, Take returns
            // only the bytes that exist.
            if (hhResponseStartIndex >= 0 && hhResponseSize > 0)
            {
              response = frames.srcBuffer.Skip(hhResponseStartIndex).Take(hhResponseSize).ToArray();
            }
          }
        }
        return success;
      }

      private bool SendNak()
      {
        bool success = true;
        int bufIdx = 0;
        // Example: with no listed missing frames, 1 is still NAKed, so dataCountBytes = 3 + 1 = 4
        // and the buffer is 16 + 4 = 20 bytes. With 5 missing frames it is 3 + 5 = 8, giving a
        // 24-byte buffer.
        int dataCountBytes = 3; // 1 for processing code + 1 for cmd sequence number + 1 byte command echo
        int missingFrames = frames.GetMissingFramesCount();

        int numOfMissingFrames = missingFrames;
        if (numOfMissingFrames == 0)
        {
          // nak the first frame if no other missing frames
          numOfMissingFrames++;
        }
        if ((debugVerbosity & DebugVerbosity.HH_DATA_COMMS) != 0)
        {
          Logger.AddLog("Number of missing frames: " + numOfMissingFrames.ToString(), true);
        }
        dataCountBytes += numOfMissingFrames;
        byte[] missingFramesNakBuffer = new byte[WifiHeaderSize + dataCountBytes];
        Buffer.BlockCopy(CMD_EXTENDED_CMD, 0, missingFramesNakBuffer, 0, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(dataCountBytes), 0, missingFramesNakBuffer, 4, 4);

        // The payload after the 16-byte header is the processing code, the expected sequence
        // number, an echo of the command code, then the missing-frame list.
        bufIdx = WifiHeaderSize;
        missingFramesNakBuffer[bufIdx++] = (byte)ExtendedCommandCode.CmdProcessingCode;
        missingFramesNakBuffer[bufIdx++] = frames.expectedCmdSequenceNum;
        missingFramesNakBuffer[bufIdx++] = (byte)txCmdCode;
        if (missingFrames == 0) // could save the last frame index
        {
          missingFramesNakBuffer[bufIdx++] = 1; // means the first frame is missing
          frames.SetFirstFrameMissing();
        }
        else
        {
          // encode the unique list of missing frames
          frames.SetMissingFramesInByteArray(missingFramesNakBuffer, bufIdx, numOfMissingFrames);
        }
        // The CRC is applied over the whole buffer, header included, after every payload byte is
        // written. Any byte changed after this line would not be covered.
        frames.crc.Set(missingFramesNakBuffer, WifiHeaderSize + dataCountBytes);
        networkTotalBytes = 0; // this line fixes Wifi, otherwise the cmd response is also parsed
        if (!SendToHandheld(missingFramesNakBuffer))
        {
          statusInfo.Set(StatusInfo.CmdStatus.Failed,
                         StatusInfo.CmdProcessingStatus.Previous,
                         StatusInfo.CmdErrorStatus.CommsError,
                         StatusInfo.ConnectionStatus.UnknownProblemTx,
                         false);
          if ((debugVerbosity & DebugVerbosity.CMD_TIMEOUT_VALUE) != 0)
          {
            Logger.AddLog("Failed to tx nak command to handheld", true);
          }
          success = false;
        }
        else
        {
          InitNakTimeoutInterval("Send NAK");
          if ((debugVerbosity & DebugVerbosity.THREAD_MSGS) != 0)
          {
            Logger.AddLog("Tx'd nak command to handheld", true);
          }
        }
        return success;
      }

      /// <summary>
      /// ResendLastCommand
      /// 
      /// Upon NAK from handheld, the last command sent to the HH is resent. Resends battery status and firmware version
      /// requests. If a NAK is received that isn't a resendable command, the function returns false, which causes the
      /// command send sequence to be cancelled. Timeout status is displayed on UI after NAK timeout has been exceeded.
      /// </summary>
      /// <returns></returns>
      private bool ResendLastCommand()
      {
        bool result = true;
        byte[] buffer = null;
        switch (txCmdCode)
        {
          case ExtendedCommandCode.GetBatteryStatus:
            buffer = new byte[4];
            Buffer.BlockCopy(CMD_GET_BATTERY_STATUS, 0, buffer, 0, 4);
            break;
          case ExtendedCommandCode.GetFirmwareVersion:
            buffer = new byte[4];
            Buffer.BlockCopy(CMD_GET_FIRMWARE_VERSION, 0, buffer, 0, 4);
            break;
          default:
            result = false;
            break;
        }
        if (result)
        {
          if (!SendToHandheld(buffer))
          {
            statusInfo.Set(StatusInfo.CmdStatus.Failed,
                           StatusInfo.CmdProcessingStatus.Previous,
                           StatusInfo.CmdErrorStatus.CommsError,
                           StatusInfo.ConnectionStatus.UnknownProblemTx,
                           false);
            if ((debugVerbosity & DebugVerbosity.CMD_TIMEOUT_VALUE) != 0)
            {
              Logger.AddLog("Failed resending command to handheld", true);
            }
            result = false;
          }
          else
          {
            InitNakTimeoutInterval("Resend last command");
            if ((debugVerbosity & DebugVerbosity.THREAD_MSGS) != 0)
            {
              Logger.AddLog("Success resending command to handheld", true);
            }
          }
        }
        return result;
      }

      /// <summary>
      /// ResendLastEnhancedModeCommand
      /// 
      /// Resend WFC/SetFeatures
      /// </summary>
      /// <returns></returns>
      private bool ResendLastEnhancedModeCommand()
      {
        bool result = true;
        int bufIdx = 0;
        // Example: SetFeatures carries a 4-byte flag word, so dataCountBytes = 2 + 4 = 6 and the
        // buffer is 16 + 6 = 22 bytes.
        int dataCountBytes = 1 + 1; // 1 for command code (CmdSetFeatures) + 1 cmd sequence number

        byte[] cmdSetFeatures = null;
        if (txCmdCode == ExtendedCommandCode.SetFeatures)
        {
          cmdSetFeatures = BitConverter.GetBytes(enableEnhancedFeatures);
        }
        dataCountBytes += cmdSetFeatures.Length;
        byte[] cmdWifiFrameControls = new byte[WifiHeaderSize + dataCountBytes];
        Buffer.BlockCopy(CMD_EXTENDED_CMD, 0, cmdWifiFrameControls, 0, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(dataCountBytes), 0, cmdWifiFrameControls, 4, 4);
        bufIdx = WifiHeaderSize;
        // The byte order here is command code then sequence number. This is the reverse of the NAK
        // layout, which starts with the processing code.
        cmdWifiFrameControls[bufIdx++] = (byte)txCmdCode;
        cmdWifiFrameControls[bufIdx++] = frames.expectedCmdSequenceNum;
        if (cmdSetFeatures != null)
        {
          Buffer.BlockCopy(cmdSetFeatures, 0, cmdWifiFrameControls, bufIdx, cmdSetFeatures.Length);
        }
        frames.crc.Set(cmdWifiFrameControls, WifiHeaderSize + dataCountBytes);
        if (!SendToHandheld(cmdWifiFrameControls))
        {
          statusInfo.Set(StatusInfo.CmdStatus.Failed,
                         StatusInfo.CmdProcessingStatus.Previous,
                         StatusInfo.CmdErrorStatus.CommsError,
                         StatusInfo.ConnectionStatus.UnknownProblemTx,
                         false);
          if ((debugVerbosity & DebugVerbosity.CMD_TIMEOUT_VALUE) != 0)
          {
            Logger.AddLog("Resend last command to handheld failed", true);
          }
          result = false;
        }
        else
        {
          InitNakTimeoutInterval("Resend last enh mode cmd");
          if ((debugVerbosity & DebugVerbosity.THREAD_MSGS) != 0)
          {
            Logger.AddLog("Resend last command to handheld success", true);
          }
        }
        return result;
      }

      /// <summary>
      /// IsRawDataIdForCompressedData
      /// 
      /// Raw data can be compressed or uncompressed, and the raw data id is different for these differnt compress/
      /// uncompressed modes. Returns true if handpiece has supplied the compressed id.
      /// </summary>
      /// <param name="id"></param>
      /// <returns></returns>
      private bool IsRawDataIdForCompressedData(uint id)
      {
        // Only these three ids mean compressed data. The uncompressed and invalid ids return
        // false.
        if (id == RawDataIdValidCompressed ||
            id == RawDataIdValidNonProcessed ||
            id == RawDataIdValidCompressedWithSpeed)
        {
          return true;
        }
        return false;
      }

    }//end EnhancedModeComms
  }
}
