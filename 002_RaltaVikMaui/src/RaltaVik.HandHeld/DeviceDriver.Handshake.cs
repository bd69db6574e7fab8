/*
 * Sends one named command to the handheld and turns its reply into a result. SendCommandHandshake
 * maps the command name to a command code and builds either a fixed 4-byte legacy frame or an
 * extended frame; frames.bUsingFrameNumbers picks which. It then writes the frame over TCP, with
 * one reconnect attempt, or over the other transport, and polls handshakeStatus until the reply
 * arrives. Last, it decodes the reply in a way that depends on the command. bWaitingForCmdResponse
 * stops a second command from starting while one is still outstanding, and statusInfo records each
 * outcome. CheckForExtendedCmdResponse reads a fixed 68-byte reply: it caches the battery level
 * that the Battery command later returns and sets the compression, frame-number and CRC flags that
 * decide how later frames are built.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;

namespace RaltaVik.HandHeld
{
    public partial class DeviceDriver
    {
        public partial class EnhancedModeComms
		{
#region External command sequences and functions
            /// <summary>
            /// Returns false when the command cannot be started, sent or answered, or when its
            /// reply fails that command's checks. outData receives the decoded reply. Scan commands
            /// return once their acknowledgement arrives and stay marked as busy, because their
            /// data arrives afterwards.
            /// </summary>
            public bool SendCommandHandshake(string cmd, byte[] inData, ref byte[] outData)
			{
				int offsetIntoCmdArray = 0;
				bool bSendExtendedCmd = false;
				byte[] CmdArray = new byte[0];
				bool bSuccess = true;
                int cmdPayloadLen = 2;  // Cmd + seqnum
				bool bFirmwareUpdate = false;

                WifiSettingsV2 wifiSettings = new WifiSettingsV2();

                // A command that is still waiting for its response blocks this one, so the call
                // returns false and no state changes.
                if (bWaitingForCmdResponse)
				{
					if ((debugVerbosity & DebugVerbosityDetailed) != 0)
						Logger.AddLog("Waiting for response from previous command = " + prevCmd + ", new cmd=" + cmd, flush: true);
					return false;
				}
				InitVarsForNewHHCommand(cmd);
				if (cmd == "WifiReset")
				{
					// The reconnect timer is started here so that TcpSendToHandheldWithReconnect
					// can time the reconnection that follows the reset. Without frame numbering
					// this command has no legacy form, so the busy flag is released and the call
					// fails.
					InitReconnectTimer();
					txCmdCode = ExtendedCommandCode.WifiReset;
					if (frames.bUsingFrameNumbers)
						bSendExtendedCmd = true;
					else
					{
						Logger.AddLog("ERROR: Unsupported command WifiReset", flush: true);
						bWaitingForCmdResponse = false;
						return false;
					}
				}
				else if (cmd == "Start")
				{
					// The scan start commands clear the power-button flag. With frame numbering
					// they are sent as extended commands; otherwise a fixed 4-byte legacy code is
					// copied into the frame.
					bReceivedPowerButtonPress = false;
					txCmdCode = ExtendedCommandCode.StartScan;
					if (frames.bUsingFrameNumbers)
						bSendExtendedCmd = true;
					else
					{
						CmdArray = new byte[4];
						Buffer.BlockCopy(CMD_START, 0, CmdArray, 0, 4);
					}
				}
				else if (cmd == "StartNoAnalysis")
				{
					bReceivedPowerButtonPress = false;
					txCmdCode = ExtendedCommandCode.StartScanNoAnalysis;
					if (frames.bUsingFrameNumbers)
						bSendExtendedCmd = true;
					else
					{
						CmdArray = new byte[4];
						Buffer.BlockCopy(CMD_START_NO_ANALYSIS, 0, CmdArray, 0, 4);
					}
				}
				else if (cmd == "StartNoAnalysisWithSpeed")
				{
					bReceivedPowerButtonPress = false;
					txCmdCode = ExtendedCommandCode.StartScanNoAnalysisWithSpeedInfo;
					if (frames.bUsingFrameNumbers)
						bSendExtendedCmd = true;
					else
					{
						CmdArray = new byte[4];
						Buffer.BlockCopy(CMD_START_NO_ANALYSIS_WITH_SPEED, 0, CmdArray, 0, 4);
					}
				}
				else if (cmd == "Battery")
				{
					txCmdCode = ExtendedCommandCode.GetBatteryStatus;
					// The value -1 means nothing is cached. CheckForExtendedCmdResponse stores a
					// battery level here, and this path returns that level once and then clears
					// it, without contacting the handheld.
					if (batteryStatus != -1)
					{
						if ((debugVerbosity & DebugVerbosityDetailed) != 0)
							Logger.AddLog("Using cached battery status: " + batteryStatus.ToString(), flush: true);
						outData = BitConverter.GetBytes(batteryStatus);
						batteryStatus = -1;
						bWaitingForCmdResponse = false;
						// No frame goes out on this path, so the expected sequence number is
						// stepped back by one.
						frames.expectedCmdSequenceNum--;
						statusInfo.Set(StatusInfo.CmdStatus.Complete, StatusInfo.CmdProcessingStatus.CmdComplete, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Previous);
						return true;
					}
					if (frames.bUsingFrameNumbers)
						bSendExtendedCmd = true;
					else
					{
						CmdArray = new byte[4];
						Buffer.BlockCopy(CMD_GET_BATTERY_STATUS, 0, CmdArray, 0, 4);
					}
				}
				else if (cmd == "Buzz")
				{
					txCmdCode = ExtendedCommandCode.BuzzMotor;
					if (frames.bUsingFrameNumbers)
						bSendExtendedCmd = true;
					else
					{
						CmdArray = new byte[4];
						Buffer.BlockCopy(CMD_BUZZ_MOTOR, 0, CmdArray, 0, 4);
					}
				}
				else if (cmd == "Reboot")
				{
					txCmdCode = ExtendedCommandCode.Reboot;
					if (frames.bUsingFrameNumbers)
						bSendExtendedCmd = true;
					else
					{
						CmdArray = new byte[4];
						Buffer.BlockCopy(CMD_REBOOT, 0, CmdArray, 0, 4);
					}
				}
				else if (cmd == "Shutdown")
				{
					txCmdCode = ExtendedCommandCode.ShutDown;
					if (frames.bUsingFrameNumbers)
						bSendExtendedCmd = true;
					else
					{
						CmdArray = new byte[4];
						Buffer.BlockCopy(CMD_SHUTDOWN, 0, CmdArray, 0, 4);
					}
				}
				else if (cmd == "FW_Version")
				{
					txCmdCode = ExtendedCommandCode.GetFirmwareVersion;
					if (frames.bUsingFrameNumbers)
						bSendExtendedCmd = true;
					else
					{
						CmdArray = new byte[4];
						Buffer.BlockCopy(CMD_GET_FIRMWARE_VERSION, 0, CmdArray, 0, 4);
					}
				}
				else if (cmd == "BB_Versions")
				{
					txCmdCode = ExtendedCommandCode.GetButtonBoardInfo;
					if (frames.bUsingFrameNumbers)
						bSendExtendedCmd = true;
					else
					{
						CmdArray = new byte[4];
						Buffer.BlockCopy(CMD_GET_BUTTON_BOARD_INFO, 0, CmdArray, 0, 4);
					}
				}
				else if (cmd == "SetWifiSettings")
				{
					txCmdCode = ExtendedCommandCode.SetWifiSettings;
					if (frames.bUsingFrameNumbers)
						bSendExtendedCmd = true;
					else
					{
						// The legacy SetWifiSettings frame is the 4-byte code followed by the raw
						// inData bytes, so inData must not be null here.
						CmdArray = new byte[(4 + inData.Length)];
						Buffer.BlockCopy(CMD_SET_WIFI_DEFAULTS, 0, CmdArray, 0, 4);
						Buffer.BlockCopy(inData, 0, CmdArray, 4, inData.Length);
					}
				}
				else if (cmd == "UpdateFirmware")
				{
					// SetupFirmwareUpdateData receives the image and reports how much it wrote. If
					// it fails, the busy flag is released before returning false. The stopwatch is
					// restarted so that it times only this update.
					bFirmwareUpdate = true;
					int bytesWritten = 0;
					fwUpdPercent = 0.0;
					if (!SetupFirmwareUpdateData(inData, ref bytesWritten))
					{
						if ((debugVerbosity & DebugVerbosityDetailed) != 0)
							Logger.AddLog("Unable to setup firmware update data", flush: true);
						bWaitingForCmdResponse = false;
						return false;
					}
					fwUpdateWatch.Start();
					fwUpdateWatch.Restart();
					txCmdCode = ExtendedCommandCode.FWUpdateCompressed;
					bSendExtendedCmd = true;
					// The image now belongs to the firmware data set up above, and the firmware
					// path never builds a single command frame.
					inData = new byte[0];
				}
				else if (cmd == "GetInfoFWTimings")
				{
					// These three commands always use extended framing, whatever the value of
					// frames.bUsingFrameNumbers.
					txCmdCode = ExtendedCommandCode.GetTimings;
					bSendExtendedCmd = true;
				}
				else if (cmd == "GetFeatures")
				{
					txCmdCode = ExtendedCommandCode.GetFeatures;
					bSendExtendedCmd = true;
				}
				else if (cmd == "SetFeatures")
				{
					txCmdCode = ExtendedCommandCode.SetFeatures;
					bSendExtendedCmd = true;
				}
				else
				{
					// An unrecognised name is sent as an extended frame with the Invalid code, and
					// the frame built below replaces these bytes.
					txCmdCode = ExtendedCommandCode.Invalid;
					CmdArray = System.Text.Encoding.UTF8.GetBytes("nana");
					bSendExtendedCmd = true;
				}
				// The extended frame is the 4-byte extended marker, a 4-byte length, the command
				// code, the sequence number and then the payload. For example, 10 bytes of inData
				// give a length of 12 and a frame of WifiHeaderSize + 12 bytes, with the code at
				// WifiHeaderSize, the sequence number one byte later and the payload after that.
				if (!bFirmwareUpdate && bSendExtendedCmd)
				{
					int ArrayLength = cmdPayloadLen;
					if (inData != null)
						ArrayLength += inData.Length;

					CmdArray = new byte[WifiHeaderSize + ArrayLength];
					Buffer.BlockCopy(CMD_EXTENDED_CMD, 0, CmdArray, 0, 4);
					// The length written here counts only the code, the sequence number and the
					// payload, not the header. BitConverter writes it in machine byte order.
					Buffer.BlockCopy(BitConverter.GetBytes(ArrayLength), 0, CmdArray, 4, 4);
					offsetIntoCmdArray = WifiHeaderSize;

					CmdArray[offsetIntoCmdArray++] = (byte)txCmdCode;	// cmdCode
					CmdArray[offsetIntoCmdArray++] = frames.expectedCmdSequenceNum; // cmdSequenceNum;

					if (inData != null)
						Buffer.BlockCopy(inData, 0, CmdArray, offsetIntoCmdArray, inData.Length);

					// The CRC helper is given the whole frame, header included.
					frames.crc.Set(CmdArray, (WifiHeaderSize + ArrayLength));
				}

				// Start command sequence
				outData = new byte[0];
				// outData is emptied first, so commands that decode nothing, such as SetFeatures,
				// return an empty array.
				StartCommandSequence();  // Waiting for cmd seq response

                // Reboot and Shutdown expect no reply, so they skip the handshake setup.
                if ((cmd != "Reboot") && (cmd != "Shutdown"))
				{
					// Look for ack of command
					handshakeStatus.handshaking = true;
					// This flag is cleared before anything is transmitted. WaitForHandshake polls
					// it, so a reply that marked it done before this reset would otherwise be
					// lost.
					handshakeStatus.handshakeDone = false;

					if (bFirmwareUpdate)
					{
						// Firmware updates skip SendToHandheld below. SendMissingFramedData
						// transmits the prepared data, and this method returns directly after the
						// wait.
						if (SendMissingFramedData())
						{
							bSuccess = WaitForHandshake();
							if (!bSuccess)
								StopCommandSequence();
						}
						handshakeStatus.handshaking = false;
						handshakeStatus.handshakeDone = false;
						return bSuccess;
					}
				}
				// If sending fails, the error is recorded as a transmit problem, the busy and
				// handshake state is reset and the command sequence is stopped, so that a later
				// command can start.
				if (!SendToHandheld(CmdArray))
				{
					statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.CommsError, StatusInfo.ConnectionStatus.UnknownProblemTx);
					if ((debugVerbosity & DebugVerbosityErrors) != 0)
						Logger.AddLog("Failed to tx command to handheld", flush: true);
					bWaitingForCmdResponse = false;
					handshakeStatus.Reset();
					StopCommandSequence();
					return false;
				}
				else
				{
					if ((debugVerbosity & DebugVerbosityDetailed) != 0)
						Logger.AddLog("Tx'd command to handheld", flush: true);
				}
				// Reboot and Shutdown are reported complete as soon as the write succeeds; no
				// reply is awaited.
				if (cmd == "Reboot" || cmd == "Shutdown")
				{
					lastCompletedState = LastCompletedState.ReceiveIdle;
					if (cmd == "Reboot")
						Thread.Sleep(13000);   // Need to wait or next connection attempt will fail because of port not listening
					statusInfo.Set(StatusInfo.CmdStatus.Complete, StatusInfo.CmdProcessingStatus.CmdComplete, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Previous);
					StopCommandSequence();
					handshakeStatus.Reset();
					return true;
				}
				// Look for a handshake response

				if ((debugVerbosity & DebugVerbosityDebug) != 0)
					Logger.AddLog("Awaiting handshake", flush: true);
				// After a timeout or an error status, the busy flag and the handshake state are
				// released so that the next command can be sent.
				if (!WaitForHandshake())
				{
					bWaitingForCmdResponse = false;
					handshakeStatus.Reset();
					return false;
				}

				if ((debugVerbosity & DebugVerbosityDetailed) != 0)
					Logger.AddLog("Handshake success: msg len = " + handshakeStatus.handshakeMsg.Length, flush: true);
				if (IsCmdScan(cmd))
				{
					// The acknowledgement is only logged here; the scan data itself is handled
					// elsewhere.
					if (BitConverter.ToUInt32(handshakeStatus.handshakeMsg, 0) == BitConverter.ToUInt32(RESPCMD_YES, 0))
					{
						if ((debugVerbosity & DebugVerbosityDetailed) != 0)
							Logger.AddLog("Received ACK, waiting for scan data", flush: true);
					}
				}
				else if (cmd == "SetFeatures")
				{
					// Set features response has 8 bytes: 
					// Requested features (4 bytes) + response (4 bytes: “OK” or “FA”)
					if (handshakeStatus.handshakeMsg.Length >= 8)
					{
						// Bytes 4 to 7 must equal the OK marker. Only then are the frame-number
						// and CRC flags taken from the feature bits in bytes 0 to 3; any other
						// reply leaves both flags unchanged.
						if (GetUintValueFromArray(handshakeStatus.handshakeMsg, 4) == BitConverter.ToUInt32(RESPCMD_OK, 0))
						{
							uint features = GetUintValueFromArray(handshakeStatus.handshakeMsg, 0);
							if ((features & BitUseFrameNumbers) != 0)
								frames.bUsingFrameNumbers = true;
							else
								frames.bUsingFrameNumbers = false;
							if ((features & BitUseCRC) != 0)
								frames.bUsingCRC = true;
							else
								frames.bUsingCRC = false;
                        }
                    }
					if ((debugVerbosity & DebugVerbosityDetailed) != 0)
					{
						if (frames.bUsingFrameNumbers)
							Logger.AddLog("Enable enhanced features success", flush: true);
						else
							Logger.AddLog("Enable enhanced features failed", flush: true);
					}
                }
				else if (cmd == "Battery")
				{
					bool bReplyValid = false;
					// Battery reply message is 8 bytes: 4 bytes battery status + 4 bytes status (OK / FA)
					if (handshakeStatus.handshakeMsg.Length == 8)
					{
						uint replyStatus = GetUintValueFromArray(handshakeStatus.handshakeMsg, 4);

						if (replyStatus == BitConverter.ToUInt32(RESPCMD_OK, 0))
						{
							if ((debugVerbosity & DebugVerbosityDetailed) != 0)
								Logger.AddLog("Battery valid status = " + replyStatus.ToString("X4"), flush: true);
							// The level is bytes 0 to 3 read as a uint and cast to int. A read of
							// 0xFFFFFFFF becomes -1, and both that and anything above 100 are
							// reported as 0.
							int batteryStatus = (int)GetUintValueFromArray(handshakeStatus.handshakeMsg, 0);
							// Sanity check
							if (batteryStatus < 0 || batteryStatus > 100)
							{
								if ((debugVerbosity & DebugVerbosityErrors) != 0)
									Logger.AddLog("Invalid battery percentage (" + batteryStatus + "), setting to 0", flush: true);
								batteryStatus = 0;
							}
							else
							{
								if ((debugVerbosity & DebugVerbosityDetailed) != 0)
									Logger.AddLog("Battery percentage = " + batteryStatus, flush: true);
							}
							// The caller receives the percentage as 4 bytes, for example 75
							// becomes 4B 00 00 00 on a little-endian machine.
							outData = BitConverter.GetBytes(batteryStatus);
							bReplyValid = true;
						}
						else
						{
							if ((debugVerbosity & DebugVerbosityErrors) != 0)
								Logger.AddLog("Invalid battery status, status=" + replyStatus.ToString("X4") + ", expected=" + BitConverter.ToUInt32(RESPCMD_OK, 0).ToString("X4"), flush: true);
						}
					}
					else
					{
						if ((debugVerbosity & DebugVerbosityErrors) != 0)
							Logger.AddLog("Invalid battery status length, length=" + handshakeStatus.handshakeMsg.Length, flush: true);
					}
					if (!bReplyValid)
						bSuccess = false;
				}
				else if (cmd == "FW_Version")
				{
					bool bValid = false;
					handheldMinorVersion = 0;
					// The first 8 bytes must match the fixed prefix. The minor version is then
					// parsed from the 4 bytes that follow the 10-character prefix, for example
					// "0034" gives 34. If TryParse fails, the minor version is set to 0, but the
					// reply is still accepted.
					if (handshakeStatus.handshakeMsg.Length >= 11)
					{
                        byte[] subArray = handshakeStatus.handshakeMsg.Skip(0).Take("1100050.".Length).ToArray();
                        if (Encoding.ASCII.GetString(subArray) == "1100050.")
						{
                            byte[] subArray2 = handshakeStatus.handshakeMsg.Skip("1100050.2.".Length).Take(4).ToArray();
                            int.TryParse(Encoding.ASCII.GetString(subArray2), out handheldMinorVersion);
							bValid = true;
							// The version reply is returned as a copy, whereas BB_Versions and the
							// default branch hand back the reply array itself.
							outData = (byte[])handshakeStatus.handshakeMsg.Clone();
                        }
                    }
					if (bValid)
					{
						if ((debugVerbosity & DebugVerbosityDetailed) != 0)
							Logger.AddLog("FW_Version: 1100050." + handheldMinorVersion, flush: true);
					}
					else
					{
						bSuccess = false;
						if ((debugVerbosity & DebugVerbosityErrors) != 0)
						{
                            byte[] subArray = handshakeStatus.handshakeMsg.Skip(0).Take(16).ToArray();
                            String Rxd = Encoding.ASCII.GetString(subArray);
                            Logger.AddLog("FW_Version invalid: " + Rxd, flush: true);
                        }
					}
				}
				else if (cmd == "BB_Versions")
				{
					int expectedLength = 80;
					// Only a reply of exactly 80 bytes is accepted; any other length fails the
					// command.
					if (handshakeStatus.handshakeMsg.Length == expectedLength)
					{
						outData = handshakeStatus.handshakeMsg;
						if ((debugVerbosity & DebugVerbosityDetailed) != 0)
							Logger.AddLog("Got BB versions", flush: true);
					}
					else
					{
						bSuccess = false;
						if ((debugVerbosity & DebugVerbosityErrors) != 0)
							Logger.AddLog("Failed to get BB versions", flush: true);
					}
				}
				else if (cmd == "SetWifiSettings")
				{
					// The reply must be exactly 4 bytes and equal the OK marker. The settings
					// comparison that follows only logs its result and never changes bSuccess.
					if (handshakeStatus.handshakeMsg.Length == 4 && 
						GetUintValueFromArray(handshakeStatus.handshakeMsg, 0) == BitConverter.ToUInt32(RESPCMD_OK, 0))
					{
						if (wifiSettings.version == 3 || wifiSettings.version == 4)
						{
							if ((debugVerbosity & DebugVerbosityDetailed) != 0)
								Logger.AddLog("WifiSettings: verifying version = " + wifiSettings.version, flush: true);
							byte[] expectedSettings = (byte[])wifiSettings;
							byte[] receivedSettings = handshakeStatus.handshakeMsg;

                            if (ByteArraysAreEqual(expectedSettings, receivedSettings))
							{
								if ((debugVerbosity & DebugVerbosityDetailed) != 0)
									Logger.AddLog("WifiSettings: verify successful", flush: true);
							}
							else
							{
								if ((debugVerbosity & DebugVerbosityDetailed) != 0)
									Logger.AddLog("WifiSettings: failed verify", flush: true);
							}
						}
					}
				}
				else
				{
					// Any other command, including WifiReset, Buzz, GetTimings and GetFeatures,
					// passes the raw reply through unchanged.
					outData = handshakeStatus.handshakeMsg;
				}
				handshakeStatus.handshaking = false;
				// Scan commands leave both the busy flag and statusInfo as they are, because their
				// results are still to come.
				if (!IsCmdScan(cmd))
				{
					bWaitingForCmdResponse = false;
					if (bSuccess)
						statusInfo.Set(StatusInfo.CmdStatus.Complete, StatusInfo.CmdProcessingStatus.CmdComplete, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Previous);
					else
						statusInfo.Set(StatusInfo.CmdStatus.Failed, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.DataError, StatusInfo.ConnectionStatus.Previous);
				}
				return bSuccess;
		    }
#endregion

#region Local utility functions
			/// <summary>
			/// Only a reply of exactly 68 bytes is parsed. Bytes 0 to 9 hold the version prefix and
			/// bytes 10 to 13 the minor version. Bytes 48, 52, 56, 60 and 64 hold the command
			/// status, the battery level, the features version, the feature bits and the features
			/// status. It returns true for any 68-byte reply, even when a status field is not OK.
			/// </summary>
			private bool CheckForExtendedCmdResponse(byte[] msg)
			{
				if (msg.Length == 68)
				{
					handheldMinorVersion = 0;
					byte[] subArray = msg.Skip(0).Take("1100050.2.".Length).ToArray();
                    String Rxd = Encoding.ASCII.GetString(subArray);

                    if (Rxd == "1100050.2.")
					{
                        byte[] subArray2 = msg.Skip("1100050.2.".Length).Take(4).ToArray();
                        string tmpMinorVersion = Encoding.ASCII.GetString(subArray2);
                        int.TryParse(tmpMinorVersion, out handheldMinorVersion);
						if ((debugVerbosity & DebugVerbosityDetailed) != 0)
						{
							Logger.AddLog("FW_Version unparsed minor version: " + tmpMinorVersion, flush: true);
							Logger.AddLog("FW_Version parsed: 1100050.2." + handheldMinorVersion, flush: true);
						}
					}
					else
					{
						if ((debugVerbosity & DebugVerbosityErrors) != 0)
							Logger.AddLog("Ext Cmd unrecognised FW_Version: " + Rxd, flush: true);
					}

					// A failed command status is only logged; parsing continues.
					if (GetUintValueFromArray(msg, 48) != BitConverter.ToUInt32(RESPCMD_OK, 0))
					{
						if ((debugVerbosity & DebugVerbosityErrors) != 0)
							Logger.AddLog("Ext Cmd: status failed", flush: true);
					}
					else
					{
						if ((debugVerbosity & DebugVerbosityDetailed) != 0)
							Logger.AddLog("Ext Cmd: status OK", flush: true);
					}
					// The level stored here is cached for the next Battery command, which returns
					// it without sending anything. Values outside 0 to 100 are stored as 0.
					batteryStatus = (int)GetUintValueFromArray(msg, 52);
					if (batteryStatus < 0 || batteryStatus > 100)
					{
						if ((debugVerbosity & DebugVerbosityErrors) != 0)
							Logger.AddLog("Ext Cmd Invalid battery percentage (" + batteryStatus + "), setting to 0", flush: true);
						batteryStatus = 0;
					}
					if ((debugVerbosity & DebugVerbosityErrors) != 0)
						Logger.AddLog("Ext Cmd battery: " + batteryStatus, flush: true);

					// A features version field that holds the OK marker is treated as version 0.
					uint featsVersion = GetUintValueFromArray(msg, 56);
					if (featsVersion == BitConverter.ToUInt32(RESPCMD_OK, 0))
						featsVersion = 0;

					uint features = GetUintValueFromArray(msg, 60);

					uint featsStatus = GetUintValueFromArray(msg, 64);
					// All three feature flags are cleared first, so an invalid features status
					// leaves every one of them off.
					bUsingCompression = false;
					frames.bUsingFrameNumbers = false;
					frames.bUsingCRC = false;
					if (featsStatus != BitConverter.ToUInt32(RESPCMD_OK, 0))
					{
						if ((debugVerbosity & DebugVerbosityErrors) != 0)
							Logger.AddLog("Ext Cmd: Features response is invalid: " + featsStatus.ToString("X4"), flush: true);
					}
					else
					{
						// Bits 1, 2 and 3 mark which feature bits are valid. For example, features
						// 0b0100 plus the frame-number bit enables frame numbers only, while
						// compression and CRC stay off.
						if ((features & (1 << 1)) != 0) // Check if features is valid
						{
							if ((features & BitUseCompress) != 0)
								bUsingCompression = true;
						}
						if ((features & (1 << 2)) != 0) // Check if frame number is valid
						{
							if ((features & BitUseFrameNumbers) != 0)
								frames.bUsingFrameNumbers = true;
						}
						if ((features & (1 << 3)) != 0)  // Check if CRC is valid
						{
							if ((features & BitUseCRC) != 0)
								frames.bUsingCRC = true;
						}
						if ((debugVerbosity & DebugVerbosityDetailed) != 0)
							Logger.AddLog("Ext Cmd: Features version=" + featsVersion + ", compression=" + bUsingCompression + ",frameNumbers=" + frames.bUsingFrameNumbers + ",crc=" + frames.bUsingCRC, flush: true);
					}
					return true;
				}
				if ((debugVerbosity & DebugVerbosityErrors) != 0)
					Logger.AddLog("Ext Cmd: Unexpected response from handheld", flush: true);
				return false;
			}
			/// <summary>
			/// The arrays are equal only if they have the same length and every byte matches. A
			/// null argument throws.
			/// </summary>
			private bool ByteArraysAreEqual(byte[] array1, byte[] array2)
			{
				if (array1.Length != array2.Length)
					return false;

				for (int i = 0; i < array1.Length; i++)
				{
					if (array1[i] != array2[i])
						return false;
				}
				return true;
			}
			/// <summary>
			/// Reads the 4 bytes starting at offset in machine byte order. If fewer than 4 bytes
			/// remain, BitConverter throws an ArgumentException.
			/// </summary>
			private uint GetUintValueFromArray(byte[] array, int offset)
			{
				byte[] subArray = array.Skip(offset).Take(4).ToArray();
				return BitConverter.ToUInt32(subArray, 0);
			}
			/// <summary>
			/// Reports a connection whenever the TCP stream exists, without checking the socket
			/// state. The cast throws if the transport is not TCP.
			/// </summary>
			private bool IsHHConnected()
			{
				NetworkStream stream = ((TcpDeviceCommunication)DeviceCommunication).stream;
				if (stream != null)
					return true;
				return false;
			}
			// Waiting for handshake/reply from HH.
			private bool WaitForHandshake()
			{
				// Checks every 100 ms, so a completed reply is noticed up to about 100 ms late.
				// The loop has no limit of its own and ends only on completion, on the general
				// timeout or on an error status.
				int waitTime = 100;

				// Waiting for the handshake to be done
				while (!handshakeStatus.handshakeDone)
				{
					Thread.Sleep(waitTime);
					if (IsGeneralTimeout())
					{
						if ((debugVerbosity & DebugVerbosityErrors) != 0)
							Logger.AddLog("WaitForHandshake: failed, general timeout", flush: true);
						return false;
					}
					// Any command error status other than None ends the wait as a failure.
					if (statusInfo.CommandErrorStatus != StatusInfo.CmdErrorStatus.None)
					{
						if ((debugVerbosity & DebugVerbosityErrors) != 0)
							Logger.AddLog("WaitForHandshake: failed, cmd error status", flush: true);
						return false;
					}
				}
				return true;  // Handshake successfully completed
			}
			/// <summary>
			/// Hands back the elapsed-time readings that TcpSendToHandheldWithReconnect recorded
			/// around the WifiReset reconnection.
			/// </summary>
			public void GetReconnectElapsedTime(ref long elapsedStart, ref long elapsedStop)
			{
				elapsedStart = reconnectStartElapsedMS;
				elapsedStop = reconnectStopElapsedMS;
			}

			/// <summary>
			/// TCP transports get the reconnect-and-retry path; every other transport is written to
			/// once.
			/// </summary>
			private bool SendToHandheld(Byte[] data)
			{
				bool bSuccess = false;
                if (DeviceCommunication is TcpDeviceCommunication)
                    bSuccess = TcpSendToHandheldWithReconnect(data);
				else
					bSuccess = BtSendToHandheld(data);
				return bSuccess;
			}
			/// <summary>
			/// Every exception causes a false return. IOExceptions are logged at debug verbosity
			/// and all others at error verbosity.
			/// </summary>
			private bool BtSendToHandheld(byte[] data)
			{
				bool bSuccess = true;
				try
				{
					// Most likely error is socket disconnection
					DeviceCommunication.Write(data, 0, data.Length);
				}
				catch (IOException ex)
				{
					if ((debugVerbosity & DebugVerbosityDebug) != 0)
						Logger.AddLog("SendToHandheld failed: " + ex.Message, flush: true);
					bSuccess = false;
				}
				catch (Exception ex)
				{
					if ((debugVerbosity & DebugVerbosityErrors) != 0)
						Logger.AddLog("SendToHandheld failed : " + ex.ToString(), flush: true);
					bSuccess = false;
				}
				return bSuccess;
			}
			/// <summary>
			/// Only an IOException triggers a reconnection; any other exception fails at once.
			/// After a reconnect, the data is written at most one more time.
			/// </summary>
			private bool TcpSendToHandheldWithReconnect(byte[] data)
			{
				bool bSuccess = true;
				bool bReconnectNeeded = false;
				// Any disconnection detected will attempt a reconnection
				try
				{
					DeviceCommunication.Write(data, 0, data.Length);
					
					if ((debugVerbosity & DebugVerbosityDebug) != 0)
						Logger.AddLog("SendToHandheld Connected: " + ((TcpDeviceCommunication)DeviceCommunication).tcp.Connected, flush: true);
				}
				catch (IOException ex)
				{
					if ((debugVerbosity & DebugVerbosityDebug) != 0)
						Logger.AddLog("SendToHandheld failed attempting reconnection: " + ex.Message, flush: true);
					// For WifiReset, the moment the connection drops is recorded as the start of
					// the reconnect time.
					if (txCmdCode == ExtendedCommandCode.WifiReset)
					{
						reconnectStartElapsedMS = reconnectTimer.ElapsedMilliseconds;
					}
					bReconnectNeeded = true;
				}
				catch (Exception ex)
				{
					if ((debugVerbosity & DebugVerbosityErrors) != 0)
						Logger.AddLog("SendToHandheld failed : " + ex.ToString(), flush: true);
					bSuccess = false;
				}

				if (bReconnectNeeded)
				{
					if (!TcpReconnectedToHandheld())
					{
						bSuccess = false;
					}
					else
					{
						// After WifiReset reconnects, the stop time is recorded and false is
						// returned, so the reset frame is not written a second time.
						if (txCmdCode == ExtendedCommandCode.WifiReset)
						{
							reconnectTimer.Stop();
							reconnectStopElapsedMS = reconnectTimer.ElapsedMilliseconds;
							bSuccess = false;  // Will cancel sending
						}
						else
						{
							// Reconnected. Now attempting again to resend the data
							try
							{
								// This second write is the only retry; if it fails, the send
								// fails.
								DeviceCommunication.Write(data, 0, data.Length);
							}
							catch (Exception ex)
							{
								if ((debugVerbosity & DebugVerbosityErrors) != 0)
									Logger.AddLog("SendToHandheld after reconnection failed : " + ex.ToString(), flush: true);
								bSuccess = false;
							}
						}
					}
				}
				return bSuccess;
			}
			/// <summary>
			/// Closes and clears the old stream and client, then connects a new client to the
			/// stored address on the default port. Any exception, including a failed connect, marks
			/// the connection as disconnected and returns false. bSkipDisconnectMsg suppresses only
			/// the early status that reports a retry in progress.
			/// </summary>
			public bool TcpReconnectedToHandheld(bool bSkipDisconnectMsg = false)
			{
				bool bSuccess = false;

				if (!bSkipDisconnectMsg)
				{
					// Show a disconnection / connection status message right away
					statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.DisconnectedRetryingConnect, true);
				}
				try
				{
					if ((debugVerbosity & DebugVerbosityDetailed) != 0)
						Logger.AddLog("Attempting reconnection", flush: true);
					((TcpDeviceCommunication)DeviceCommunication).stream?.Close();
					((TcpDeviceCommunication)DeviceCommunication).tcp?.Close();

					((TcpDeviceCommunication)DeviceCommunication).stream = null;
					((TcpDeviceCommunication)DeviceCommunication).tcp = null;

					((TcpDeviceCommunication)DeviceCommunication).tcp =
						new TcpClient(((TcpDeviceCommunication)DeviceCommunication).ipAddress, TcpDeviceCommunication.DefaultTCPPort);
					TcpDeviceCommunication.SetTcpConnectionOptions(((TcpDeviceCommunication)DeviceCommunication).tcp);
					
					((TcpDeviceCommunication)DeviceCommunication).stream = ((TcpDeviceCommunication)DeviceCommunication).tcp.GetStream();
					// The first pause is 500 ms, with another 500 ms if the client still reports
					// no connection, before the reconnect counts as successful.
					Thread.Sleep(500);
					if (!((TcpDeviceCommunication)DeviceCommunication).tcp.Connected)
						Thread.Sleep(500);
					bReconnected = true;
					timesReconnected++;
					bSuccess = true;
					// The general timeout's elapsed time, in whole seconds, updates the longest
					// reconnect on record. For example, 7400 ms gives 7. Slot 0 is kept for the
					// two scans without analysis and slot 1 for every other command.
					int secondsElapsed = (int)(generalTimeout.ElapsedMilliseconds / 1000);
					if (txCmdCode == ExtendedCommandCode.StartScanNoAnalysis || txCmdCode == ExtendedCommandCode.StartScanNoAnalysisWithSpeedInfo)
					{
						if (secondsElapsed > longestSuccessfulReconnect[0])
							longestSuccessfulReconnect[0] = secondsElapsed;
					}
					else
					{
						if (secondsElapsed > longestSuccessfulReconnect[1])
							longestSuccessfulReconnect[1] = secondsElapsed;
					}
					if ((debugVerbosity & DebugVerbosityDetailed) != 0)
						Logger.AddLog("Reconnection attempt successful", flush: true);
					statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Reconnected, true);
				}
				catch (Exception ex)
				{
					statusInfo.Set(StatusInfo.CmdStatus.Previous, StatusInfo.CmdProcessingStatus.Previous, StatusInfo.CmdErrorStatus.Previous, StatusInfo.ConnectionStatus.Disconnected, true);
					if ((debugVerbosity & DebugVerbosityErrors) != 0)
						Logger.AddLog("Reconnection attempt failed : " + ex.ToString(), flush: true);
				}
				return bSuccess;
			}

			/// <summary>
			/// The default receive timeout is replaced for scan commands and for firmware updates.
			/// Because the WifiReset check comes last, it always ends at 30 seconds.
			/// </summary>
			private void SetGeneralTimeout(string cmd)
			{
				generalTimeoutMS = GeneralRxTimeout;
				if (IsCmdScan(cmd))
					generalTimeoutMS = GeneralRxTimeoutStartScan;
				if (cmd == "UpdateFirmware")
				{
					if (frames.bUsingFrameNumbers)
						generalTimeoutMS = GeneralRxTimeoutUpdateFirmware;
					else
						generalTimeoutMS = GeneralRxTimeoutUpdateFirmware;
				}
				if (cmd == "WifiReset")
					generalTimeoutMS = 30000;
            }
            #endregion
        }
    }
}
