using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.DirectX.DirectSound;

using Client.Tools;
using Client.Network;
using Client.Settings;

namespace Client.Audio
{
    /// <summary>
    /// DirectSound playback and capture in one object. Playback runs from Create on: a worker mixes
    /// every registered source into a looping output buffer a few blocks ahead of the play cursor.
    /// Capture runs between StartCapture and StopCapture: a worker reads the capture buffer block
    /// by block, encodes each block and sends the pages to the outgoing audio stream. A block is
    /// 20 ms of samples; mixing assumes 16-bit samples, the only size the callers use.
    /// </summary>
    class DirectSoundManager_FullDuplex : IDirectSoundManager
    {
        private const int BlocksPerSecond = 50;   // 20 ms blocks; each buffer holds one second
        private const int PlayLeadBlocks = 5;     // how far ahead of the play cursor the mix is written
        private const int PrebufferBlocks = 3;    // a network source waits for this much before it plays
        private const int FramesPerPacket = 1;

        private WaveFormat varFormat;
        private int varBlockSize;
        private int varBufferSize;
        private Guid varInDevice;
        private Dispatcher varDispatcher;

        // playback
        private Device varDevice;
        private SecondaryBuffer varPlayBuffer;
        private Thread varPlayerThread;
        private ManualResetEvent varPlayerStop = new ManualResetEvent(false);
        private int varWriteOffset = 0;
        private int[] varMix;
        private Dictionary<int, MixerSource> varSources = new Dictionary<int, MixerSource>();
        private int varNextSource = 0;
        private object varSourcesLocker = new object();

        // capture
        private Capture varCapture;
        private CaptureBuffer varCaptureBuffer;
        private Thread varCaptureThread;
        private ManualResetEvent varCaptureStop = new ManualResetEvent(false);
        private uint varEncoderNo = UInt32.MaxValue;
        private volatile byte varControlPacket = 0;
        private OnSamplesGrabbed varSamplesGrabbed;

        public event EventHandler CaptureWorkerCrashed;

        private DirectSoundManager_FullDuplex(Guid outDevice, Guid inDevice, Window owner, int rate, int channels, int bits)
        {
            varInDevice = inDevice;
            varDispatcher = owner.Dispatcher;

            varFormat = new WaveFormat();
            varFormat.FormatTag = WaveFormatTag.Pcm;
            varFormat.SamplesPerSecond = rate;
            varFormat.Channels = (short)channels;
            varFormat.BitsPerSample = (short)bits;
            varFormat.BlockAlign = (short)(channels * bits / 8);
            varFormat.AverageBytesPerSecond = rate * varFormat.BlockAlign;

            // 16 kHz mono 16-bit gives 640-byte blocks and 32000-byte buffers.
            varBlockSize = rate / BlocksPerSecond * varFormat.BlockAlign;
            varBufferSize = varBlockSize * BlocksPerSecond;
            varMix = new int[varBlockSize / 2];

            try
            {
                varDevice = new Device(outDevice);
                varDevice.SetCooperativeLevel(new WindowInteropHelper(owner).Handle, CooperativeLevel.Priority);

                // Global focus keeps the sound on while another window, such as a chat, has the focus.
                BufferDescription desc = new BufferDescription(varFormat);
                desc.BufferBytes = varBufferSize;
                desc.GlobalFocus = true;
                desc.CanGetCurrentPosition = true;
                varPlayBuffer = new SecondaryBuffer(desc, varDevice);

                StartPlayer();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Opens the output device and starts playback. The capture device is opened only by
        /// StartCapture, so playback works on a machine without a microphone. owner gives the
        /// window handle for the cooperative level and the dispatcher that raises
        /// CaptureWorkerCrashed.
        /// </summary>
        public static IDirectSoundManager Create(Guid outDevice, Guid inDevice, Window owner, int rate, int channels, int bits)
        {
            return new DirectSoundManager_FullDuplex(outDevice, inDevice, owner, rate, channels, bits);
        }

        /// <summary>
        /// Output devices, the primary one first with Guid.Empty. Never null and never throws: an
        /// error is logged and gives the devices read so far.
        /// </summary>
        public static List<DeviceInformation> EnumDevices()
        {
            return ReadDevices(() => new DevicesCollection());
        }

        /// <summary>
        /// Capture devices, as EnumDevices.
        /// </summary>
        public static List<DeviceInformation> EnumCaptureDevices()
        {
            return ReadDevices(() => new CaptureDevicesCollection());
        }

        private static List<DeviceInformation> ReadDevices(Func<IEnumerable> collection)
        {
            List<DeviceInformation> devices = new List<DeviceInformation>();
            try
            {
                foreach (DeviceInformation d in collection())
                    devices.Add(d);
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
            return devices;
        }

        #region Playback

        public void StartPlayer()
        {
            if (varPlayerThread != null)
                return;

            // Old samples are cleared so a restart does not replay them.
            varPlayBuffer.Write(0, new byte[varBufferSize], LockFlag.None);
            varPlayBuffer.Play(0, BufferPlayFlags.Looping);
            varWriteOffset = NextWriteOffset(varPlayBuffer.PlayPosition);

            varPlayerStop.Reset();
            varPlayerThread = new Thread(PlayerWorker);
            varPlayerThread.IsBackground = true;
            varPlayerThread.Start();
        }

        public void StopPlayer()
        {
            if (varPlayerThread == null)
                return;

            varPlayerStop.Set();
            if (!varPlayerThread.Join(5000)) throw new Exception("Player thread join timeout (5 sec) expired.");
            varPlayerThread = null;

            varPlayBuffer.Stop();
        }

        /// <summary>
        /// Two blocks past the play cursor, clear of the part of the buffer the device is reading.
        /// </summary>
        private int NextWriteOffset(int playposition)
        {
            return (playposition / varBlockSize + 2) * varBlockSize % varBufferSize;
        }

        /// <summary>
        /// Keeps the mix PlayLeadBlocks ahead of the play cursor. The mix is never written further
        /// ahead than that, so a larger distance means the cursor has passed the write offset (the
        /// worker was late) and writing starts again just after the cursor.
        /// </summary>
        private void PlayerWorker()
        {
            try
            {
                byte[] block = new byte[varBlockSize];
                int lead = PlayLeadBlocks * varBlockSize;
                while (!varPlayerStop.WaitOne(10))
                {
                    int play = varPlayBuffer.PlayPosition;
                    int ahead = (varWriteOffset - play + varBufferSize) % varBufferSize;
                    if (ahead >= lead + varBlockSize)
                    {
                        varWriteOffset = NextWriteOffset(play);
                        ahead = (varWriteOffset - play + varBufferSize) % varBufferSize;
                    }

                    while (ahead < lead)
                    {
                        MixBlock(block);
                        varPlayBuffer.Write(varWriteOffset, block, LockFlag.None);
                        varWriteOffset = (varWriteOffset + varBlockSize) % varBufferSize;
                        ahead += varBlockSize;
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Sums one block of every source, clips the sum to 16 bits and drops the temporary
        /// sources that have played to their end.
        /// </summary>
        private void MixBlock(byte[] block)
        {
            Array.Clear(varMix, 0, varMix.Length);
            lock (varSourcesLocker)
            {
                List<int> ended = new List<int>();
                foreach (KeyValuePair<int, MixerSource> pair in varSources)
                {
                    pair.Value.MixInto(varMix);
                    if (pair.Value.IsTemp && pair.Value.IsEmpty)
                        ended.Add(pair.Key);
                }
                foreach (int source in ended)
                    varSources.Remove(source);
            }

            for (int i = 0; i < varMix.Length; i++)
            {
                int sample = varMix[i];
                if (sample > short.MaxValue) sample = short.MaxValue;
                else if (sample < short.MinValue) sample = short.MinValue;
                block[2 * i] = (byte)(sample & 0xFF);
                block[2 * i + 1] = (byte)((sample >> 8) & 0xFF);
            }
        }

        public int RegisterSource()
        {
            return AddSource(new MixerSource(PrebufferBlocks * varBlockSize, false));
        }

        /// <summary>
        /// The clip plays at once and the source removes itself when it has played.
        /// </summary>
        public int RegisterTempSource(List<Byte[]> samples)
        {
            MixerSource source = new MixerSource(0, true);
            foreach (Byte[] sample in samples)
                source.Push(sample);
            return AddSource(source);
        }

        private int AddSource(MixerSource source)
        {
            lock (varSourcesLocker)
            {
                int id = varNextSource++;
                varSources.Add(id, source);
                return id;
            }
        }

        /// <summary>
        /// Unknown ids are ignored, like those of temporary sources that have already ended.
        /// </summary>
        public void UnregisterSource(Int32 source)
        {
            lock (varSourcesLocker)
            {
                varSources.Remove(source);
            }
        }

        /// <summary>
        /// Queues 16-bit little-endian samples behind those already pushed. Unknown ids are ignored.
        /// </summary>
        public void PushSourceSamples(Int32 source, Byte[] samples)
        {
            lock (varSourcesLocker)
            {
                MixerSource s;
                if (varSources.TryGetValue(source, out s))
                    s.Push(samples);
            }
        }

        #endregion

        #region Capture

        /// <summary>
        /// Opens the encoder and the capture device, sends the two header pages as one frame (a
        /// 2-byte big-endian length, then both pages) and starts the worker. Sending pages waits
        /// for a control byte of 1. Throws on failure, with everything opened here closed again.
        /// Does nothing while capture runs.
        /// </summary>
        public void StartCapture()
        {
            if (varCaptureThread != null)
                return;

            try
            {
                varControlPacket = 0;

                Codec.CodecResults result = Codec.OpenAudioEncodingStream(out varEncoderNo, varFormat.SamplesPerSecond, varFormat.Channels,
                    varFormat.BitsPerSample, ClientSettings.Audio.Quality, FramesPerPacket, false);
                if (result != Codec.CodecResults.Success)
                {
                    varEncoderNo = UInt32.MaxValue;
                    throw new Exception("Audio Encoder Error. OpenAudioEncodingStream returns " + result.ToString() + ".");
                }

                varCapture = new Capture(varInDevice);
                CaptureBufferDescription desc = new CaptureBufferDescription();
                desc.Format = varFormat;
                desc.BufferBytes = varBufferSize;
                varCaptureBuffer = new CaptureBuffer(desc, varCapture);

                byte[] first = GetEncodedPage();
                byte[] second = GetEncodedPage();
                if (first == null || second == null)
                    throw new Exception("Audio Encoder Error. The two header pages are missing.");

                int length = first.Length + second.Length;
                byte[] frame = new byte[2 + length];
                frame[0] = (byte)((length & 0xFF00) >> 8);
                frame[1] = (byte)(length & 0xFF);
                Array.Copy(first, 0, frame, 2, first.Length);
                Array.Copy(second, 0, frame, 2 + first.Length, second.Length);

                // Sent before the worker exists, so it precedes every other page of the stream.
                NetworkManager.SendAudioStreamPage(frame);

                varCaptureStop.Reset();
                varCaptureThread = new Thread(CaptureWorker);
                varCaptureThread.IsBackground = true;
                varCaptureThread.Start();
            }
            catch
            {
                CloseCapture();
                throw;
            }
        }

        /// <summary>
        /// Stops the worker, then closes the capture device and the encoder. Errors are logged.
        /// </summary>
        public void StopCapture()
        {
            try
            {
                if (varCaptureThread != null)
                {
                    varCaptureStop.Set();
                    if (!varCaptureThread.Join(5000)) throw new Exception("Capture thread join timeout (5 sec) expired.");
                    varCaptureThread = null;
                }
                CloseCapture();
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        private void CloseCapture()
        {
            if (varCaptureBuffer != null)
            {
                varCaptureBuffer.Stop();
                varCaptureBuffer.Dispose();
                varCaptureBuffer = null;
            }
            if (varCapture != null)
            {
                varCapture.Dispose();
                varCapture = null;
            }
            if (varEncoderNo != UInt32.MaxValue)
            {
                Codec.CloseAudioEncodingStream(varEncoderNo);
                varEncoderNo = UInt32.MaxValue;
            }
        }

        /// <summary>
        /// Reads each whole block the device has captured, hands it to SamplesGrabbed and, while
        /// the control byte is 1, encodes it and sends its pages. Any error ends the worker and
        /// raises CaptureWorkerCrashed on the owner's dispatcher.
        /// </summary>
        private void CaptureWorker()
        {
            try
            {
                int offset = 0;
                varCaptureBuffer.Start(true);
                while (!varCaptureStop.WaitOne(10))
                {
                    int captureposition, readposition;
                    varCaptureBuffer.GetCurrentPosition(out captureposition, out readposition);
                    int available = (readposition - offset + varBufferSize) % varBufferSize;

                    while (available >= varBlockSize)
                    {
                        byte[] block = (byte[])varCaptureBuffer.Read(offset, typeof(byte), LockFlag.None, varBlockSize);
                        offset = (offset + varBlockSize) % varBufferSize;
                        available -= varBlockSize;

                        OnSamplesGrabbed grabbed = varSamplesGrabbed;
                        if (grabbed != null)
                            grabbed(block);

                        if (varControlPacket == 1)
                            AudioEncode(block);
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);

                EventHandler handler = CaptureWorkerCrashed;
                if (handler != null)
                    varDispatcher.BeginInvoke(DispatcherPriority.Normal, handler, this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A block can yield no page or several; each is sent without a length prefix.
        /// </summary>
        private void AudioEncode(byte[] block)
        {
            Codec.CodecResults result = Codec.EncodePCMSample(varEncoderNo, block, block.Length);
            if (result != Codec.CodecResults.Success) throw new Exception("Audio Encoder Error. EncodePCMSample returns " + result.ToString() + ". Success expected.");

            byte[] page;
            while ((page = GetEncodedPage()) != null)
            {
                NetworkManager.SendAudioStreamPage(page);
            }
        }

        /// <summary>
        /// One page, header then body, or null when none waits. A call with a null buffer must
        /// return BufferTooSmall and the lengths, then a second call fills a buffer of that size.
        /// </summary>
        private byte[] GetEncodedPage()
        {
            int headerlength = 0;
            int bodylength = 0;
            Codec.CodecResults result = Codec.GetEncodedAudioSample(varEncoderNo, null, out headerlength, out bodylength);
            if (result == Codec.CodecResults.SourceBufferIsEmpty) return null;
            if (result != Codec.CodecResults.BufferTooSmall) throw new Exception("Audio Encoder Error. GetEncodedAudioSample returns " + result.ToString() + ". BufferTooSmall or SourceBufferIsEmpty expected.");

            byte[] page = new byte[headerlength + bodylength];
            result = Codec.GetEncodedAudioSample(varEncoderNo, page, out headerlength, out bodylength);
            if (result != Codec.CodecResults.Success) throw new Exception("Audio Encoder Error. GetEncodedAudioSample returns " + result.ToString() + ". Success expected.");

            return page;
        }

        /// <summary>
        /// Only the value 1 lets captured blocks be encoded and sent; any other value drops them.
        /// </summary>
        public void DeviceControlPacket(Byte control)
        {
            varControlPacket = control;
        }

        public OnSamplesGrabbed SamplesGrabbed
        {
            get { return varSamplesGrabbed; }
            set { varSamplesGrabbed = value; }
        }

        #endregion

        /// <summary>
        /// True while nothing would be lost by closing and reopening: capture is stopped and no
        /// source is registered.
        /// </summary>
        public bool CanReinitialize
        {
            get
            {
                lock (varSourcesLocker)
                {
                    return varCaptureThread == null && varSources.Count == 0;
                }
            }
        }

        /// <summary>
        /// Stops capture and playback and closes the devices. Errors are logged.
        /// </summary>
        public void Dispose()
        {
            try
            {
                StopCapture();
                StopPlayer();

                if (varPlayBuffer != null)
                {
                    varPlayBuffer.Dispose();
                    varPlayBuffer = null;
                }
                if (varDevice != null)
                {
                    varDevice.Dispose();
                    varDevice = null;
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// The samples queued for one playback source. A source with a prebuffer stays silent until
        /// that many bytes wait, and again each time it runs dry, so network jitter gives fewer
        /// gaps.
        /// </summary>
        private class MixerSource
        {
            private Queue<byte[]> varSamples = new Queue<byte[]>();
            private int varOffset = 0;   // bytes of the head array already mixed
            private int varQueued = 0;
            private int varPrebuffer;
            private bool varPlaying = false;
            private bool varIsTemp;

            public MixerSource(int prebuffer, bool istemp)
            {
                varPrebuffer = prebuffer;
                varIsTemp = istemp;
            }

            public bool IsTemp
            {
                get { return varIsTemp; }
            }

            public bool IsEmpty
            {
                get { return varSamples.Count == 0; }
            }

            public void Push(byte[] samples)
            {
                varSamples.Enqueue(samples);
                varQueued += samples.Length;
            }

            /// <summary>
            /// Adds up to mix.Length samples to mix. An odd last byte of an array is skipped.
            /// </summary>
            public void MixInto(int[] mix)
            {
                if (!varPlaying)
                {
                    if (varQueued < varPrebuffer) return;
                    varPlaying = true;
                }

                int i = 0;
                while (i < mix.Length && varSamples.Count > 0)
                {
                    byte[] head = varSamples.Peek();
                    while (i < mix.Length && varOffset + 1 < head.Length)
                    {
                        mix[i++] += (short)(head[varOffset] | (head[varOffset + 1] << 8));
                        varOffset += 2;
                        varQueued -= 2;
                    }
                    if (varOffset + 1 >= head.Length)
                    {
                        varQueued -= head.Length - varOffset;
                        varSamples.Dequeue();
                        varOffset = 0;
                    }
                }

                if (varSamples.Count == 0)
                    varPlaying = false;
            }
        }
    }
}
