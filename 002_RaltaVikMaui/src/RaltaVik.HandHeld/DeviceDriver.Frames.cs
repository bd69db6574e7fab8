using System.Text;

namespace RaltaVik.HandHeld
{
    public partial class DeviceDriver
    {
        /// <summary>
        /// Reassembles frames from the handheld into srcBuffer. It tracks, per 1-based frame
        /// number, which frames have arrived and how much of the document is contiguous from frame
        /// 1.
        /// </summary>
        public class Frames
        {
            public bool bUsingFrameNumbers = false;
            public bool bUsingCRC = false;
            public CRC crc = new CRC();
            private const int MaxSrcBufferSize = 300000;
            public byte[] srcBuffer = null;   // in enhanced mode, a consecutive block of frames is assembled here
            public int srcBufferBytes = 0;    // number of bytes assembled
            private int frameNumber; // current frame number
            private int totalFrames; // total frames
            /// <summary>
            /// Frame numbers arrive in one byte and zero is rejected, so frameCounter - 1 always
            /// falls in 0..254 and fits these tables.
            /// </summary>
            private const int MaxFrames = 255;
            private byte[] framesTable;
            private UInt16[] dataSizeTable;
            private int[] consecutiveFramesTable; // records which frames are part of the current doc, avoid traversal
            private int prevConsecutiveFrameNumber;
            public byte expectedCmdSequenceNum = 0;

            /// <summary>
            /// New and initialised tables are all zero, so every frame starts out missing.
            /// </summary>
            private const byte FrameMissing = 0; // frame not yet received
            private const byte FrameNotMissing = 1; // frame received

            // frame header (16 bytes):
            //     offset 0: signature 0x5F76735F (length=4)
            //     offset 4: size of payload (length=4)
            //     offset 8: bits 0-17 offset of the frame data within the doc
            //     offset 10: bit 2 enhanced mode, bit 3 header discarded from the doc data
            //     offset 11: command sequence number
            //     offset 12: frame number
            //     offset 13: total frames
            // followed by the payload
            private const byte headerSize = 16;
            private const UInt32 headerSignature = 0x5F76735F;

            // Header byte holding the enhanced mode flag
            private const byte enhancedBitByteIndex = 10;
            /// <summary>
            /// The value 4 is bit 2 and the value 8 below is bit 3 of header byte 10.
            /// </summary>
            private const byte enhancedModeBit = 4;

            // optionally added on top of enhanced mode
            private const byte discardHeaderBitByteIndex = 10;
            private const byte discardHeaderBit = 8;
            /// <summary>
            /// Payloads must be strictly shorter than this.
            /// </summary>
            private const Int16 MAX_MTU_SIZE = 1460;
            
            public Frames()
            {
                srcBuffer = new byte[MaxSrcBufferSize];
                framesTable = new byte[MaxFrames];
                dataSizeTable = new UInt16[MaxFrames];
                consecutiveFramesTable = new int[MaxFrames];
                Initialise();
            }
            public void Initialise()
            {
                for (int i = 0; i < MaxFrames; ++i)
                {
                    framesTable[i] = 0;
                    consecutiveFramesTable[i] = 0;
                    dataSizeTable[i] = 0;
                }
                frameNumber = 0;
                // Starts at one so frame 1 counts as missing before any header arrives;
                // UpdateTotalFrames only ever raises it.
                totalFrames = 1;
                // This is the highest frame number for which that frame and all before it have
                // been reported as consecutive data.
                prevConsecutiveFrameNumber = 0;
                srcBufferBytes = 0;
            }       

            #region Getters
            public bool IsEnhancedModeBitEnabled(byte[] data, int headerOffset)
            {
                // Needs byte headerOffset + 10 to exist.
                if (data.Length - headerOffset < (enhancedBitByteIndex + 1))
                {
                    if ((debugVerbosity & (uint)DebugVerbositySettings.DebugCritical) != 0) Logger.AddLog("insufficient data to check enhanced bit", true);
                    return false;
                }
                return ((data[headerOffset + enhancedBitByteIndex] & enhancedModeBit) != 0);
            }

            /// <summary>
            /// Reads byte 10 of the array itself, so the header must start at index 0.
            /// </summary>
            public bool IsDiscardHeaderBitEnabled(byte[] header)
            {
                if (header.Length < (discardHeaderBitByteIndex + 1))
                {
                    return false;
                }
                return ((header[discardHeaderBitByteIndex] & discardHeaderBit) != 0);
            }

            public UInt32 GetFrameDataOffset(UInt32 crcHead)
            {
                // The word read from bytes 8-11 keeps its low 18 bits, so offsets run from 0 to
                // 262143. Bit 18 is the enhanced-mode flag; it, the discard flag and the sequence
                // number above it are all masked out.
                return (crcHead & 0x0003FFFF);
            }

            /// <summary>
            /// These read fixed header offsets without a bounds check, so the array must hold at
            /// least 14 bytes.
            /// </summary>
            public Byte GetSequenceNumber(Byte[] frameData)
            {
                return frameData[11];
            }

            public Byte GetFrameNumber(Byte[] frameData)
            {
                return frameData[12];
            }
            public Byte GetTotalFrames(Byte[] frameData)
            {
                return frameData[13];
            }

            public void UpdateTotalFrames(UInt32 crcHead)
            {
                // The word is read from bytes 12-15, so bits 8-15 are byte 13, the total frame
                // count. A zero or smaller total leaves the count as it is, so it never shrinks
                // before Initialise.
                UInt32 totalFramesFromData = ((crcHead & 0x00FF00)>> 8);
                if (totalFramesFromData > 0 && totalFramesFromData > totalFrames)
                {
                    totalFrames = (Int32)totalFramesFromData;
                }
            }
            public Int32 GetMissingFramesCount()
            {
                Int32 missedFrames = 0;
                for (Int32 i = 0; i < totalFrames; i++)
                {
                    if (framesTable[i] == FrameMissing)
                    {
                        ++missedFrames;
                    }
                }

                return missedFrames;
            }

            public void SetFirstFrameMissing()
            {
                // Only the arrival flag changes and the consecutive-run state is kept, so a resent
                // frame 1 is stored but not reported as new data.
                framesTable[0] = FrameMissing;
            }

            public void SetMissingFramesInByteArray(byte[] destination, int offset, int nMissingFrames)
            {
                // Writes the 1-based numbers of missing frames, lowest first, and at most
                // nMissingFrames of them. nSet starts at -1 so the first number lands at offset.
                // With frames 2 and 5 missing, destination receives 2 and then 5.
                int nSet = -1;
                for (Int32 i = 0; i < totalFrames; i++)
                {
                    if (framesTable[i] == FrameMissing)
                    {
                        ++nSet;
                        if (nSet < nMissingFrames)
                        {
                            destination[offset + nSet] = (byte)(i + 1);
                        }
                    }
                }
            }
            #endregion

            /// <summary>
            /// bufInput is consumed from the front, and bufInputLength is left as the count of
            /// bytes still to process. lenNewConsecutive gives the size of data newly contiguous
            /// from frame 1. The result is false when there is none, or when the buffer held
            /// nothing usable. bRepeatedFirstFrame is only ever set here, never cleared.
            /// </summary>
            public bool ReceivedConsecutiveData(Byte[] bufInput, ref Int32 bufInputLength, ref Int32 lenNewConsecutive, ref bool bRepeatedFirstFrame, ref bool bReceivedFrames)
            {
                // remove header and any complete packets, copy data to main buffer
                // In enhanced mode:
                //     This data is intended to be written in to the document at the offset specified in the frame header
                //     Frames may arrive out of sequence
                //     Only the incremental, consecutive data is reported as new, so no gaps are handed on
                //     Frames flagged False=0=FrameMissing

                bool processOK = true;
                lenNewConsecutive = 0;
                bReceivedFrames = false;
                // Without frame numbers, the whole input is appended after the first
                // srcBufferBytes bytes and all of it counts as new.
                if (bUsingFrameNumbers == false) // Not running in enhanced mode
                {
                    if ((srcBufferBytes + bufInputLength) > MaxSrcBufferSize)
                    {
                        if ((debugVerbosity & (uint)DebugVerbositySettings.DebugCritical) != 0) Logger.AddLog("received non-enhanced data overflowed src buffer", true);
                        return false; 
                    }
                    if ((debugVerbosity & (uint)DebugVerbositySettings.DebugVerbose) != 0) Logger.AddLog("copied non-enhanced data " + bufInputLength.ToString() + " bytes to src buffer which already has " + srcBufferBytes.ToString() + " bytes", true);
                    System.Buffer.BlockCopy(bufInput, 0, srcBuffer, srcBufferBytes, bufInputLength);
                    lenNewConsecutive = bufInputLength;
                    bufInputLength = 0;
                    return true;
                }
                Int32 iterations = 0;
                bool alreadyDone = false;
                // Each pass takes at most one frame from the front of bufInput. Passes end when
                // the remainder cannot hold a header or a full frame, or has been used up.
                while (true)
                {
                    ++iterations;
                    if ((debugVerbosity & (uint)DebugVerbositySettings.DebugVerbose) != 0) Logger.AddLog("consecutive: performing iteration " + iterations.ToString() + ", bufInputLen=" + bufInputLength.ToString(), true);
                    //Is there enough data to attempt to get the Handheld header?
                    if (bufInputLength < (headerSize))
                    {
                        // Fewer than 16 bytes stay in bufInput for the next call, and the call
                        // succeeds only if earlier passes found new data.
                        if (lenNewConsecutive != 0)
                        {
                            break; // There are some more result data so process those
                        }
                        else
                        {
                            // There's no unusual data to process, leave it here to receive some more
                            if ((debugVerbosity & (uint)DebugVerbositySettings.DebugVerbose) != 0) Logger.AddLog("consecutive: insufficient for wifi header", true);
                            processOK = false;
                            break;
                        }
                    }

                    // Handheld header available, check the frame signature
                    UInt32 crcFrameHeaderSignature = System.BitConverter.ToUInt32(bufInput, 0);

                    // From the handheld, we can assume that the frame signature is always there at the start of a packet.

                    // On the occasion that we have full wifi packets but that the first 4 bytes is not the correct signature it means that 
                    // a corrupt byte has been found in the sequence. 

                    // Search for the required magic number = 0x5F76735F
                    if (crcFrameHeaderSignature != headerSignature)
                    {
                        if (!alreadyDone && ((debugVerbosity & (uint)DebugVerbositySettings.DebugCritical) != 0)) Logger.AddLog("consecutive: invalid signature found at offset 0: " + crcFrameHeaderSignature.ToString("X4"), true);
                        // Re-arms the log so the next bad signature gets reported.
                        alreadyDone = false;
                        if (lenNewConsecutive == 0)
                        {
                            processOK = false; // if there's nothing left to do then there's been an error
                        }

                        // The last four bytes cannot start a signature read. bufInputLength drops
                        // by one for each offset passed, so on a match it equals the number of
                        // bytes from that offset on. With 100 bytes and a match at 7, it becomes
                        // 93 and bytes 7-99 move to the start.
                        Int32 maxSearchLength = bufInputLength - 4; //searching doesn't require the full frame header 
                        if (maxSearchLength < 0)
                        {
                            maxSearchLength = 0;
                        }

                        for (Int32 searchOffset = 0; searchOffset < maxSearchLength; searchOffset++)
                        {

                            crcFrameHeaderSignature = System.BitConverter.ToUInt32(bufInput, searchOffset);
                            if (crcFrameHeaderSignature == headerSignature)
                            {
                                if ((debugVerbosity & (uint)DebugVerbositySettings.DebugVerbose) != 0) Logger.AddLog("consecutive: search gave correct signature found at offset " + searchOffset.ToString() + ": " + crcFrameHeaderSignature.ToString("X4"), true);
                                iterations++;
                                System.Buffer.BlockCopy(bufInput, searchOffset, bufInput, 0, bufInputLength); // close the gaps in the buffer in one pass
                                processOK = true;
                                break;
                            }
                            else
                            {
                                bufInputLength--;
                            }
                        }

                        // Processing failure: note offset 0 header was corrupt, was not complete or received further offset - i.e. processOK unchanged


                        if (processOK == false)
                        {
                            // No signature was found anywhere, so the whole input is discarded.
                            bufInputLength = 0;
                            break;      // Nothing usable in the buffer
                        }
                    }

                    // Handheld frame header available, let's try to get the number of frames for the payload
                    Int32 payloadSize = System.BitConverter.ToInt32(bufInput, 4);
                    UInt32 fileOffsetToWriteTo = GetFrameDataOffset(System.BitConverter.ToUInt32(bufInput, 8));
                    byte sequenceNumber = GetSequenceNumber(bufInput);
                    byte frameCounter = GetFrameNumber(bufInput);
                    byte totalFrameCount = GetTotalFrames(bufInput);
                    UInt32 crcHeader = System.BitConverter.ToUInt32(bufInput, 12);
                    bool discardHeader = IsDiscardHeaderBitEnabled(bufInput);

                    // The bound allows for the header even when only the payload is stored.
                    // Example: offset 262000 with a 1000-byte payload ends at 263016, inside the
                    // 300000-byte buffer. A rejected frame gets byte 0 spoiled so the next pass
                    // searches past it, and alreadyDone suppresses a second log line.
                    if (payloadSize < 0 || payloadSize >= MAX_MTU_SIZE || (long)fileOffsetToWriteTo + headerSize + payloadSize > srcBuffer.Length)
                    {
                        if ((debugVerbosity & (uint)DebugVerbositySettings.DebugCritical) != 0) Logger.AddLog("consecutive: payload size or offset is invalid: " + payloadSize.ToString() + ", offset " + fileOffsetToWriteTo.ToString(), true);
                        bufInput[0] = 0;
                        alreadyDone = true;
                    }
                    else
                    {
                        // An incomplete frame stays in bufInput until more bytes arrive.
                        if (bufInputLength < (payloadSize + headerSize))
                        {
                            if (lenNewConsecutive == 0)
                            {
                                processOK = false;      // Not sufficient for data; there was nothing new so bail out
                                if ((debugVerbosity & (uint)DebugVerbositySettings.DebugVerbose) != 0) Logger.AddLog("consecutive: not data to process but " + bufInputLength.ToString() + " bytes remaining, insufficient for payload of " + payloadSize.ToString() + " bytes", true);
                                break;
                            }
                            else if (bufInputLength > 0)
                            {
                                //  Not sufficient for data; no new data. Just leave it in the buffer to process next time round if appropriate
                                if ((debugVerbosity & (uint)DebugVerbositySettings.DebugVerbose) != 0) Logger.AddLog("consecutive: have data to process, but still " + bufInputLength.ToString() + " bytes remaining which is insufficient for payload of " + payloadSize.ToString() + " bytes", true);
                                break;
                            }
                            else if (bufInputLength == 0)
                            {
                                //  This is sufficient. Use it for new data and proceed to complete other processing.
                                if ((debugVerbosity & (uint)DebugVerbositySettings.DebugVerbose) != 0) Logger.AddLog("consecutive: have data to process and 0 bytes remaining", true);
                                break;
                            }

                        }

                        // Reasonable data and count. Check the CRC

                        if (bUsingCRC && crc.Check(bufInput, headerSize + payloadSize) == false) // check the whole thing, header & payload
                        {
                            if ((debugVerbosity & (uint)DebugVerbositySettings.DebugCritical) != 0) Logger.AddLog("consecutive: invalid CRC found on iteration " + iterations.ToString(), true);
                            if ((debugVerbosity & (uint)DebugVerbositySettings.DebugVerbose) != 0 && payloadSize <= 100)
                            {
                                StringBuilder debugAsHex = new StringBuilder(headerSize + payloadSize);
                                for (Int32 j = 0; j < (headerSize + payloadSize); j++)
                                {
                                    debugAsHex.Append(bufInput[j].ToString("X2"));
                                }
                                Logger.AddLog("invalid CRC dump:" + debugAsHex.ToString(), true);
                            }
                            bufInput[0] = 0;    // Data is suspect; spoil the signature so the frame is skipped
                            alreadyDone = true;            // Don't log the spoiled signature on the following iteration 
                        }
                        else
                        {
                            if (bUsingFrameNumbers) // Using enhanced mode
                            {
                                // A zero frame number would index entry -1 of the tables, so such
                                // frames are dropped here.
                                if (frameCounter == 0 || totalFrameCount == 0) // Can't do anything with this frame because it's corrupt or it's the wrong layout to this pod; drop it and move on.
                                {
                                    if ((debugVerbosity & (uint)DebugVerbositySettings.DebugCritical) != 0) Logger.AddLog("consecutive: Invalid frame numbering, frame num = " + frameCounter.ToString() + ", total frames = " + totalFrameCount.ToString(), true);
                                    bufInputLength = bufInputLength - (payloadSize + headerSize);
                                    System.Buffer.BlockCopy(bufInput, payloadSize + headerSize, bufInput, 0, bufInputLength); // close the gaps in the buffer in one pass
                                    continue;
                                }
                            }

                            // Check the sequence number match; frames of another command are dropped
                            if (bUsingFrameNumbers && sequenceNumber != expectedCmdSequenceNum)
                            {
                                if ((debugVerbosity & (uint)DebugVerbositySettings.DebugCritical) != 0) Logger.AddLog("consecutive: Invalid frame sequence numbering, frame seq num = " + sequenceNumber.ToString() + ", expected = " + expectedCmdSequenceNum.ToString(), true);
                                // A frame of another command is removed from bufInput and the loop
                                // goes on.
                                bufInputLength = bufInputLength - (payloadSize + headerSize);
                                System.Buffer.BlockCopy(bufInput, payloadSize + headerSize, bufInput, 0, bufInputLength); // close the gaps in the buffer in one pass
                            }
                            else
                            {
                                // Runs before the tables are read, so the sweep below covers the
                                // announced total.
                                UpdateTotalFrames(crcHeader);
                                // A duplicate is removed without touching srcBuffer or the
                                // counters. A repeat of frame 1 is reported through
                                // bRepeatedFirstFrame.
                                if (framesTable[frameCounter - 1] == FrameNotMissing)
                                {
                                    if ((debugVerbosity & (uint)DebugVerbositySettings.DebugBasic) != 0) Logger.AddLog("consecutive: frame " + frameCounter.ToString() + " is already received", true);
                                    if (frameCounter == 1)
                                    {
                                        bRepeatedFirstFrame = true;
                                    }
                                    bufInputLength = bufInputLength - (payloadSize + headerSize);
                                    System.Buffer.BlockCopy(bufInput, payloadSize + headerSize, bufInput, 0, bufInputLength); // close the gaps in the buffer in one pass

                                    continue;
                                }

                                // framesTable marks arrival, while consecutiveFramesTable marks
                                // data already reported, so each frame is counted only once.
                                framesTable[frameCounter - 1] = FrameNotMissing; // framecount could be totalFrameCount or lower
                                if (bReceivedFrames == false)
                                {
                                    bReceivedFrames = true;
                                }
                                // The write position always comes from the header, so the sender's
                                // offsets must reflect whether headers are kept. dataSizeTable
                                // records the bytes actually stored, which is what
                                // lenNewConsecutive adds up.
                                if (discardHeader)
                                {
                                    System.Buffer.BlockCopy(bufInput, headerSize, srcBuffer, (int)fileOffsetToWriteTo, payloadSize);
                                    dataSizeTable[frameCounter - 1] = (ushort)(payloadSize);
                                    if ((debugVerbosity & (uint)DebugVerbositySettings.DebugVerbose) != 0) Logger.AddLog("consecutive: frame=" + frameCounter.ToString() + ", no header, data size = " + dataSizeTable[frameCounter - 1].ToString(), true);
                                }
                                else
                                {
                                    System.Buffer.BlockCopy(bufInput, 0, srcBuffer, (int)fileOffsetToWriteTo, headerSize + payloadSize);
                                    dataSizeTable[frameCounter - 1] = (ushort)(headerSize + payloadSize);
                                    if ((debugVerbosity & (uint)DebugVerbositySettings.DebugVerbose) != 0) Logger.AddLog("consecutive: frame=" + frameCounter.ToString() + ",with header, data size = " + dataSizeTable[frameCounter - 1].ToString(), true);
                                }
                                bufInputLength = bufInputLength - (payloadSize + headerSize);
                                System.Buffer.BlockCopy(bufInput, payloadSize + headerSize, bufInput, 0, bufInputLength); // close the gaps in the buffer in one pass
                                if ((debugVerbosity & (uint)DebugVerbositySettings.DebugVerbose) != 0) Logger.AddLog("consecutive: removed copied data size = " + dataSizeTable[frameCounter - 1].ToString(), true);
                                // Decide whether we can use this packet
                                if (frameCounter == (prevConsecutiveFrameNumber + 1) && consecutiveFramesTable[frameCounter - 1] == 0)
                                {
                                    // this packet specifically can be used, available for the doc
                                    // Find all consecutive available packets
                                    for (Int32 i = (frameCounter - 1); i < totalFrames; ++i)
                                    {
                                        // The sweep starts at the frame that just closed the gap
                                        // and absorbs later frames that arrived out of order.
                                        // Example: with frames 1, 3 and 4 held and frame 2
                                        // arriving, frames 2-4 are added,
                                        // prevConsecutiveFrameNumber becomes 4 and
                                        // lenNewConsecutive grows by their three sizes. A frame
                                        // ahead of a gap is stored but not reported until the gap
                                        // fills.
                                        if (framesTable[i] == FrameNotMissing)
                                        {
                                            ++prevConsecutiveFrameNumber;
                                            lenNewConsecutive = lenNewConsecutive + dataSizeTable[i];
                                            consecutiveFramesTable[i] = 1;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                                if (bufInputLength == 0) // We've worked our way through this stream
                                {
                                    // Every byte was consumed but nothing became contiguous, e.g.
                                    // only out-of-order frames arrived, so the result is false.
                                    if (lenNewConsecutive == 0)     // Erm, there were no new consecutive packets
                                    {
                                        processOK = false;
                                        break;
                                    }
                                    else // Some TreadDoc update to do so don't bail out
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                return processOK;
            }
        }
    }
}
