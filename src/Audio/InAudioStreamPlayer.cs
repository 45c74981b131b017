/*
 * Plays one remote user's incoming Ogg audio stream and can record it. The establish handler
 * registers a sound source. The receive handler keeps the first two packets as headers and opens a
 * decoding stream from them. For every later packet it optionally appends the packet to the active
 * media entry, pushes it to the decoder and forwards each decoded PCM frame to the sound source.
 * The disconnect handler releases the decoder, the unmanaged buffers and the source, then notifies
 * the chat window; varLocker guards the media entry and varMainLocker guards the source number.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Client.Tools;
using Client.Network;
using Client.Network.Sessions;
using Client.History;

namespace Client.Audio
{
    class InAudioStreamPlayer
    {
        /// <summary>
        /// These identifiers stay at MaxValue until the constructor stores the real ones, and
        /// varStreamNumber goes back to MaxValue on disconnect.
        /// </summary>
        private uint varUserID = uint.MaxValue;
        private ulong varChatID = ulong.MaxValue;
        private uint varStreamNumber = uint.MaxValue;
        /// <summary>
        /// Counts header packets and stops at 2, after which every packet goes to the decoding
        /// branch.
        /// </summary>
        private uint varPacketNumber = 0;

        private ChatWindow varChatFormRef = null;
        private IDirectSoundManager varDirectSound = null;
        private MediaEntry varMediaEntry = null;

        /// <summary>
        /// Guards varSourceNo between the establish and disconnect handlers.
        /// </summary>
        private object varMainLocker = new object();

        /// <summary>
        /// Holds the unmanaged buffers and lengths of the two header packets, which are kept for
        /// the decoder and replayed at the start of each recording.
        /// </summary>
        private IntPtr[] varHeaders = new IntPtr[2];
        private int[] varHeaderLengths = new int[2];
        private int[] varBodyLengths = new int[2];
        /// <summary>
        /// PCM frame size reported by the decoder, and the number of bytes allocated for varSample.
        /// </summary>
        private int varBufferSize = int.MaxValue;
        /// <summary>
        /// Managed copy target for each decoded frame; its length stays 640 bytes.
        /// </summary>
        private byte[] varBuffer = new byte[640];
        private IntPtr varSample = IntPtr.Zero;

        // direct sound related
        private int varSourceNo = int.MaxValue;
        /// <summary>
        /// Guards varMediaEntry between the recording calls and the receive handler.
        /// </summary>
        private object varLocker = new object();

        public InAudioStreamPlayer(ulong chatid, uint userid, ChatWindow form, IDirectSoundManager dsmanager)
        {
            varChatID = chatid;
            varUserID = userid;
            varChatFormRef = form;
            varDirectSound = dsmanager;
        }

        /// <summary>
        /// Takes effect on the next data packet; if the entry has no pages yet, the stored header
        /// packets are written before that packet.
        /// </summary>
        public void StartRecord(MediaEntry entry)
        {
            lock (varLocker)
            {
                varMediaEntry = entry;
            }
        }

        /// <summary>
        /// Does nothing when no entry is set; the disconnect handler also calls it.
        /// </summary>
        public void StopRecord()
        {
            lock (varLocker)
            {
                if (varMediaEntry != null)
                {
                    varMediaEntry.Close();
                    varMediaEntry = null;
                }
            }
        }

        /// <summary>
        /// Failures are only logged, so varSourceNo stays int.MaxValue if InitStream or
        /// RegisterSource throws.
        /// </summary>
        public void AudioStreamConnection_OnEstablish(OggStreamNetworkConnection sender)
        {
            try
            {
                sender.InitStream(ClientType.StreamReader, varUserID, varChatID, StreamTypes.Audio);

                int src = varDirectSound.RegisterSource();
                lock (varMainLocker)
                {
                    varSourceNo = src;
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        public void AudioStreamConnection_OnDisconnect(OggStreamNetworkConnection sender, OnDisconnectArg arg)
        {
            try
            {
                Codec.CloseAudioDecodingStream(varStreamNumber);
                varStreamNumber = uint.MaxValue;

                Marshal.FreeCoTaskMem(varSample);
                varSample = IntPtr.Zero;

                // Header packets are not freed when they arrive because they are kept for the
                // decoder, so they are released here.
                for (int i = 0; i < 2; i++)
                    Marshal.FreeCoTaskMem(varHeaders[i]);

                // Taking the number and resetting it under the lock means a repeated disconnect
                // finds int.MaxValue and skips UnregisterSource.
                int src = int.MaxValue;
                lock (varMainLocker)
                {
                    src = varSourceNo;
                    varSourceNo = int.MaxValue;
                }

                if (src != int.MaxValue)
                    varDirectSound.UnregisterSource(src);

                StopRecord();

                // Invoke blocks until the window's OnInStreamClosed has run on its dispatcher
                // thread.
                if (varChatFormRef.Dispatcher.Thread != null)
                    varChatFormRef.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, varChatFormRef.OnInStreamClosed, varUserID, StreamTypes.Audio);
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        public void AudioStreamConnection_OnReceive(OggStreamNetworkConnection sender, OnReceiveOggArg arg)
        {
            try
            {
                if (varPacketNumber < 2)
                {
                    varPacketNumber++;
                    // Incrementing first puts the first packet at index 0 and the second at index
                    // 1.
                    varHeaders[varPacketNumber - 1] = arg.Data;
                    varHeaderLengths[varPacketNumber - 1] = arg.HeaderLength;
                    varBodyLengths[varPacketNumber - 1] = arg.BodyLength;
                    // Any failed call below throws, and the outer catch logs it and closes this
                    // user's audio connection.
                    if (varPacketNumber == 2)
                    {
                        Codec.CodecResults ret = Codec.OpenAudioDecodingStream(
                            out varStreamNumber,
                            2,
                            varHeaders,
                            varHeaderLengths,
                            varBodyLengths);
                        if (ret != Codec.CodecResults.Success)
                            throw new Exception("Failed to open audio decoding stream. OpenAudioDecodingStream result is not Success.");

                        int sampleRateValue = 0;
                        int channelsValue = 0;
                        ret = Codec.AudioDecodingStreamGet(varStreamNumber, Codec.StreamParameters.SamplingRate, out sampleRateValue);
                        if (ret != Codec.CodecResults.Success)
                            throw new Exception("Failed to open audio decoding stream. SamplingRate");

                        ret = Codec.AudioDecodingStreamGet(varStreamNumber, Codec.StreamParameters.Channels, out channelsValue);
                        if (ret != Codec.CodecResults.Success)
                            throw new Exception("Failed to open audio decoding stream. Channels");
                        
                        ret = Codec.AudioDecodingStreamGet(varStreamNumber, Codec.StreamParameters.PCMBufferSize, out varBufferSize);
                        if (ret != Codec.CodecResults.Success)
                            throw new Exception("Failed to open audio decoding stream. PCMBufferSize");

                        varSample = Marshal.AllocCoTaskMem(varBufferSize);
                    }
                }
                else
                {
                    try
                    {
                        lock (varLocker)
                        {
                            if (varMediaEntry != null && varMediaEntry.IsActive)
                            {
                                // A fresh entry gets both headers first: with header lengths 28+30
                                // and 40+100 it receives 58 bytes, then 140 bytes, then this
                                // packet's header plus body.
                                if (varMediaEntry.PagesWritten == 0)
                                {
                                    varMediaEntry.WriteData(varHeaders[0], varHeaderLengths[0] + varBodyLengths[0]);
                                    varMediaEntry.WriteData(varHeaders[1], varHeaderLengths[1] + varBodyLengths[1]);
                                }
                                varMediaEntry.WriteData(arg.Data, arg.HeaderLength + arg.BodyLength);
                            }
                        }

                        Codec.CodecResults ret = Codec.PushEncodedAudio(varStreamNumber, arg.Data, arg.HeaderLength, arg.BodyLength);
                        if (ret != Codec.CodecResults.Success)
                            throw new Exception("PushEncodedBuffer failed. " + arg.HeaderLength.ToString() + " " + arg.BodyLength.ToString());

                        int bytesReturned = 0;

                        // Drains the decoder by popping frames until the result is not Success, so
                        // one packet can yield zero or several frames.
                        while (true)
                        {
                            bytesReturned = 0;
                            ret = Codec.PopPCMFrame(varStreamNumber, varSample, out bytesReturned);

                            if (ret != Codec.CodecResults.Success)
                                break;

                            Marshal.Copy(varSample, varBuffer, 0, bytesReturned);
                            // The clone gives each pushed frame its own array, because varBuffer
                            // is overwritten by the next frame; the clone is always 640 bytes
                            // long, whatever bytesReturned was.
                            varDirectSound.PushSourceSamples(varSourceNo, varBuffer.Clone() as byte[]);
                            // Yields the rest of the time slice to other ready threads between
                            // frames.
                            Thread.Sleep(0);
                        }
                    }
                    finally
                    {
                        // Freed also when recording, pushing or decoding the packet throws.
                        Marshal.FreeCoTaskMem(arg.Data);
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);

                Client.Network.NetworkManager.CloseInAudioStreamConnection(varUserID);
            }
        }
    }
}
