/*
 * Captures video from devices keyed by index, encodes the frames on a worker thread and sends the
 * encoded pages over the network. VideoStreamsManager keeps one CompressedVideoIn per device index
 * in a static dictionary. Each CompressedVideoIn opens a capture and an encoder, sends one header
 * packet, then starts its worker. The capture callback queues sample pointers only while
 * ControlPacket is 1. The worker wakes on an event, encodes the newest queued sample and sends
 * each page it drains. Worker and callback share the sample list and statistics under one lock.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Collections.Generic;
using System.Reflection;

using Client.Tools;
using Client.Network;
using Client.Settings;
using System.Windows.Threading;

namespace Client.Video
{
    class VideoStreamsManager
    {
        private VideoStreamsManager() { }

        static Dictionary<int, CompressedVideoIn> varVideoInDevices = new Dictionary<int, CompressedVideoIn>();

        /// <summary>
        /// An existing entry is stopped, disposed and replaced. Both branches build the device from
        /// the current ClientSettings.Video, so a restart picks up changed settings. The entry is
        /// added only after its constructor succeeds. The callback is registered before capture
        /// starts, so it sees the first samples. If disposing the old device throws, for example on
        /// a join timeout, the old entry stays and false is returned.
        /// </summary>
        public static bool StartDevice(int deviceindex, VideoCapture.SampleGrabbedDelegate callback)
        {
            try
            {
                CompressedVideoIn device = null;
                if (varVideoInDevices.TryGetValue(deviceindex, out device))
                {
                    device.StopDevice();
                    device.Dispose();
                    varVideoInDevices.Remove(deviceindex);

                    device = new CompressedVideoIn(deviceindex, ClientSettings.Video.FPS, ClientSettings.Video.Width, ClientSettings.Video.Height, ClientSettings.Video.Quality);
                    varVideoInDevices.Add(deviceindex, device);
                }
                else
                {
                    device = new CompressedVideoIn(deviceindex, ClientSettings.Video.FPS, ClientSettings.Video.Width, ClientSettings.Video.Height, ClientSettings.Video.Quality);
                    varVideoInDevices.Add(deviceindex, device);
                }

                device.RegisterSampleGrabbed(callback);
                device.StartDevice();
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops capture only. The device stays in the dictionary with its worker still waiting. An
        /// unknown index is logged but still returns true.
        /// </summary>
        public static bool StopDevice(int deviceindex)
        {
            try
            {
                CompressedVideoIn device = null;
                if (varVideoInDevices.TryGetValue(deviceindex, out device))
                {
                    device.StopDevice();
                }
                else
                {
                    SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), new Exception("Trying to stop non-existing video in device."));
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// OnSampleGrabbed queues samples only while this value is 1. Any other value makes the
        /// device drop frames without encoding them.
        /// </summary>
        public static void DeviceControlPacket(int deviceindex, byte control)
        {
            try
            {
                CompressedVideoIn device = null;
                if (varVideoInDevices.TryGetValue(deviceindex, out device))
                {
                    device.ControlPacket = control;
                }
                else
                {
                    SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), new Exception("Trying to control non-existing video in device."));
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// If one Dispose throws, the loop stops early, Clear is skipped and the exception is only
        /// logged.
        /// </summary>
        public static void DevicesCleanUp()
        {
            try
            {
                foreach (CompressedVideoIn device in varVideoInDevices.Values)
                {
                    device.Dispose();
                }
                varVideoInDevices.Clear();
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Returns null both for an unknown index and when reading fails.
        /// </summary>
        public static VideoStatistics.Values GetDeviceStatisctics(int deviceindex)
        {
            try
            {
                CompressedVideoIn device = null;
                if (varVideoInDevices.TryGetValue(deviceindex, out device))
                {
                    return device.Statistics;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
                return null;
            }
        }

    }

    class CompressedVideoIn : IDisposable
    {
        /// <summary>
        /// The steps run in order: open capture, open encoder, send the header packet, then start
        /// the worker. Each failure path calls Dispose, which checks for null, so only what was
        /// already created is released.
        /// </summary>
        public CompressedVideoIn(int deviceindex, int fps, int width, int height, int quality)
        {
            varFPS = fps;
            varQuality = quality;
            varProcessorLoad = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            varStatistics = new VideoStatistics();

            varVideoCapture = new VideoCapture(deviceindex, fps, width, height);
            varVideoCapture.SampleGrabbed += OnSampleGrabbed;

            Codec.CodecResults result = Codec.OpenVideoEncodingStream(out varEncoderNo, width, height, 64000, quality, fps);
            if (result != Codec.CodecResults.Success)
            {
                // As below, the capture already made is torn down before throwing.
                Dispose();
                throw new Exception(result.ToString());
            }

            int bodylength = 0;
            int splength = 0;

            // The header packet is built here. The first two bytes are reserved for a length
            // prefix and the pages are copied in after them. Marshal.Copy throws if the pages do
            // not fit in the 65,535-byte buffer.
            byte[] array = new byte[65535];
            UInt16 arrayindex = 2;
            bool iskeyframe = false;

            // Exactly two pages are taken. For each, a call with a null buffer must report
            // BufferTooSmall along with the sizes, and a second call fills a buffer of that size.
            for (int tryes = 0; tryes < 2; tryes++)
            {
                bodylength = 0;
                splength = 0;
                result = Codec.GetEncodedVideoPage(varEncoderNo, IntPtr.Zero, out bodylength, out splength, out iskeyframe);
                if (result != Codec.CodecResults.BufferTooSmall)
                {
                    Dispose();
                    throw new Exception("Video Encoder Error. GetEncodedVideoPage returns " + result.ToString() + ". BufferTooSmall expected.");
                }

                EncodedPage spspacket = new EncodedPage(bodylength, splength);
                result = Codec.GetEncodedVideoPage(varEncoderNo, spspacket.Data, out bodylength, out splength, out iskeyframe);
                if (result != Codec.CodecResults.Success)
                {
                    spspacket.Dispose();
                    Dispose();
                    throw new Exception("Video Encoder Error. GetEncodedVideoPage returns " + result.ToString() + ". Success expected.");
                }


                Marshal.Copy(spspacket.Data, array, arrayindex, spspacket.BodyLength + spspacket.HeaderLength);
                arrayindex += (UInt16)(spspacket.BodyLength + spspacket.HeaderLength);
                spspacket.Dispose();
            }
            byte[] spsppsframe = new byte[arrayindex];

            Array.Copy(array, 0, spsppsframe, 0, arrayindex);
            // The two reserved bytes are removed from the count, so the prefix holds only the
            // payload length, written big-endian. Example: pages of 30 and 10 bytes give
            // arrayindex 42, a 42-byte packet and a prefix of 40, stored as 0x00 0x28.
            arrayindex -= 2;

            spsppsframe[0] = (byte)((arrayindex & 0xFF00) >> 8);
            spsppsframe[1] = (byte)(arrayindex & 0xFF);

            NetworkManager.SendVideoStreamPage(spsppsframe);

            varWaitHandles[0] = new AutoResetEvent(false);
            varWaitHandles[1] = new AutoResetEvent(false);
            varStatistics.Start();
            // The worker is a foreground thread and loops until the abort event is set. It keeps
            // the process alive until Dispose runs.
            varEncoderThread = new Thread(new ParameterizedThreadStart(EncoderThreadWorker));
            varEncoderThread.Start();
        }
        VideoCapture varVideoCapture;

        Thread varEncoderThread;
        AutoResetEvent[] varWaitHandles = new AutoResetEvent[2]; // 0-byte for new samples; 1-byte for abort
        List<IntPtr> varSamples = new List<IntPtr>();
        PerformanceCounter varProcessorLoad;

        Object varLocker = new Object();
        VideoStatistics varStatistics;

        uint varEncoderNo = UInt32.MaxValue;

        /// <summary>
        /// Runs on the capture side. An AutoResetEvent merges several Sets into one wakeup, which
        /// is why the worker empties the whole list each time it wakes.
        /// </summary>
        void OnSampleGrabbed(IntPtr handle, double timestamp)
        {
            lock (varLocker)
            {
                if (varControlPacket == 1)
                {
                    varSamples.Add(handle);
                    varWaitHandles[0].Set();
                }
            }
        }

        void EncoderThreadWorker(object param)
        {
            try
            {
                Stopwatch inittime = new Stopwatch();
                inittime.Start();
                while (true)
                {
                    int index = WaitHandle.WaitAny(varWaitHandles);
                    if (index != 0) break; // we loose single sample (if there are more) here hope no problems will occurs
                    IntPtr inhandle = IntPtr.Zero;
                    lock (varLocker)
                    {
                        // Only the newest sample is kept. With [a, b, c], inhandle is first c,
                        // then a is removed, then b and c are taken in turn, so c is encoded and a
                        // and b are dropped.
                        if (varSamples.Count > 0)
                        {
                            inhandle = varSamples[varSamples.Count - 1];
                            varSamples.RemoveAt(0);
                            // cleanup list
                            while (varSamples.Count > 0)
                            {
                                inhandle = varSamples[0];
                                varSamples.RemoveAt(0);
                            }
                        }
                    }
                    if (inhandle != IntPtr.Zero)
                    {
                        try
                        {
                            // The frame is skipped while total processor load reads 90 or higher,
                            // which sheds work under load. The timestamp is milliseconds since the
                            // worker started.
                            if (varProcessorLoad.NextValue() < 90)
                                VideoEncode(inhandle, (ulong)inittime.ElapsedMilliseconds);
                            
                            Thread.Sleep(0); // to guarantee context switch
                        }
                        catch (Exception ex)
                        {
                            // An encode failure is logged and the loop carries on with the next
                            // wakeup. Only an exception outside this block ends the worker.
                            SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Encodes one frame, then drains every page the encoder has ready. For each page, a
        /// null-buffer call either reports SourceBufferIsEmpty, meaning nothing is left, or
        /// BufferTooSmall with the sizes to allocate. Any other result throws to the worker, which
        /// logs it.
        /// </summary>
        void VideoEncode(IntPtr inhandle, ulong mseconds)
        {
            Codec.CodecResults result = Codec.EncodeRGBFrame(varEncoderNo, inhandle, mseconds);
            if (result != Codec.CodecResults.Success) throw new Exception("Video Encoder Error. EncodeRGBFrame returns " + result.ToString() + ". Succcess expected.");

            lock (varLocker) { varStatistics.Frame(); }

            int bodylength = 0;
            int splength = 0;
            bool iskeyframe = false;
            while (true)
            {
                bodylength = 0;
                splength = 0;
                result = Codec.GetEncodedVideoPage(varEncoderNo, IntPtr.Zero, out bodylength, out splength, out iskeyframe);
                if (result == Codec.CodecResults.SourceBufferIsEmpty) break;
                if (result != Codec.CodecResults.BufferTooSmall) throw new Exception("Video Encoder Error. GetEncodedVideoPage returns " + result.ToString() + ". BufferTooSmall or SourceBufferIsEmpty expected.");

                EncodedPage epack = new EncodedPage(bodylength, splength);
                try
                {
                    result = Codec.GetEncodedVideoPage(varEncoderNo, epack.Data, out bodylength, out splength, out iskeyframe);
                    if (result != Codec.CodecResults.Success) throw new Exception("Video Encoder Error. GetEncodedVideoPage returns " + result.ToString() + ". Succcess expected.");

                    byte[] array = new byte[epack.BodyLength + epack.HeaderLength];
                    Marshal.Copy(epack.Data, array, 0, epack.BodyLength + epack.HeaderLength);
                    // The statistics count each page's length plus a fixed 40. The lock matches
                    // the one the Statistics getter takes.
                    lock (varLocker) { varStatistics.Data(array.Length + 40); }
                    NetworkManager.SendVideoStreamPage(array);
                }
                finally
                {
                    // The unmanaged page is freed even if the copy or the send throws.
                    epack.Dispose();
                }
            }

            // Starts at -1, so the first encoded frame makes it 0.
            varFrameNumber++;
        }

        long varFrameNumber = -1;

        /// <summary>
        /// The order matters. Capture stops first so no new samples arrive, then abort is signalled
        /// and the worker joined, and only then are the handles, the encoder and the processor
        /// counter closed, so nothing waits on, encodes with or reads a closed resource. On a join
        /// timeout the method throws and those stay open.
        /// </summary>
        public void Dispose()
        {
            if (varVideoCapture != null) varVideoCapture.Stop();

            if (varWaitHandles[1] != null) varWaitHandles[1].Set();
            if (varEncoderThread != null && !varEncoderThread.Join(5000)) throw new Exception("Encoder thread join timeout (5 sec) expired."); 

            // The capture owns the frame buffers still queued for the worker, so it goes after the join.
            if (varVideoCapture != null)
            {
                varVideoCapture.Dispose();
                varVideoCapture = null;
            }

            if (varWaitHandles[0] != null) varWaitHandles[0].Close();
            if (varWaitHandles[1] != null) varWaitHandles[1].Close();

            Codec.CloseVideoEncodingStream(varEncoderNo);
            varProcessorLoad.Dispose();
        }

        int varFPS = -1;
        int varQuality = -1;

        byte varControlPacket = 0;

        public bool SettingsDiffers(int fps, int width, int height, int quality)
        {
            // The capture dimensions are read from the live capture, so this must not run after
            // Dispose sets it to null.
            if (fps != varFPS || quality != varQuality || width != varVideoCapture.VideoWidth || height != varVideoCapture.VideoHeight) return false;
            return true;
        }

        public void StartDevice()
        {
            varVideoCapture.Start();
        }

        public void StopDevice()
        {
            varVideoCapture.Stop();
        }

        public void RegisterSampleGrabbed(VideoCapture.SampleGrabbedDelegate callback)
        {
            varVideoCapture.SampleGrabbed += callback;
        }

        /// <summary>
        /// Measure runs under the same lock the worker uses for Frame and Data, so a reading never
        /// overlaps an update.
        /// </summary>
        public VideoStatistics.Values Statistics {
            get
            {
                VideoStatistics.Values val;
                lock (varLocker) { val = varStatistics.Measure(); }
                return val;
            }
        }

        public byte ControlPacket
        {
            set { varControlPacket = value; }
        }

    }

    /// <summary>
    /// Holds a frame's pages, its number and its key-frame flag. It does nothing else with them.
    /// </summary>
    class EncodedFrame
    {
        List<EncodedPage> varPages;
        bool varIsKeyFrame;
        long varFrameNumber = -1;

        public EncodedFrame(List<EncodedPage> pages, long frameno, bool keyframe)
        {
            varPages = pages;
            varFrameNumber = frameno;
            varIsKeyFrame = keyframe;
        }
    }

    /// <summary>
    /// One Ogg page in unmanaged memory: the header followed by the body. Dispose frees it.
    /// </summary>
    class EncodedPage
    {
        IntPtr varData;
        int varHeaderLength;
        int varBodyLength;

        public EncodedPage(int headerLength, int bodyLength)
        {
            varHeaderLength = headerLength;
            varBodyLength = bodyLength;
            varData = Marshal.AllocCoTaskMem(headerLength + bodyLength);
        }

        public IntPtr Data
        {
            get { return varData; }
        }

        public int HeaderLength
        {
            get { return varHeaderLength; }
        }

        public int BodyLength
        {
            get { return varBodyLength; }
        }

        /// <summary>
        /// The pointer is set to zero after freeing. A second call passes IntPtr.Zero, which
        /// FreeCoTaskMem ignores.
        /// </summary>
        public void Dispose()
        {
            Marshal.FreeCoTaskMem(varData);
            varData = IntPtr.Zero;
        }
    }
}
