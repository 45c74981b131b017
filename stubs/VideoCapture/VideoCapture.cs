// Stand-in for the webcam capture device: one test device that draws a moving test picture
// instead of reading a camera.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

using Client.Settings;
using Client.Tools;

namespace Client.Video
{
    /// <summary>
    /// Raises SampleGrabbed at the frame rate on its own thread with a width x height BGR24 frame,
    /// rows bottom-up. The buffer belongs to this object: it stays valid after the event returns,
    /// is overwritten by the next frame and is freed in Dispose.
    /// </summary>
    public class VideoCapture : IDisposable
    {
        /// <summary>
        /// sampleTime is in seconds since Start.
        /// </summary>
        public delegate void SampleGrabbedDelegate(IntPtr buffer, double sampleTime);
        public event SampleGrabbedDelegate SampleGrabbed;

        static readonly string[] varDevices = { "Test Video Device (no camera)" };

        int varFPS;
        int varWidth;
        int varHeight;
        byte[] varFrame;
        IntPtr varBuffer;
        Thread varThread;
        ManualResetEvent varStopEvent = new ManualResetEvent(false);

        public VideoCapture(int deviceIndex, int fps, int width, int height)
        {
            if (deviceIndex != 0) throw new ArgumentOutOfRangeException("deviceIndex");
            varFPS = fps;
            varWidth = width;
            varHeight = height;
            varFrame = new byte[width * height * 3];
            varBuffer = Marshal.AllocCoTaskMem(varFrame.Length);
        }

        public static IEnumerable<string> EnumerateDevices()
        {
            return varDevices;
        }

        public static void GetDeviceCaps(int device, ref List<Resolution> resolutions, ref int maxFps)
        {
            if (device != 0) throw new ArgumentOutOfRangeException("device");
            resolutions.Clear();
            resolutions.Add(new Resolution(160, 120));
            resolutions.Add(new Resolution(320, 240));
            resolutions.Add(new Resolution(640, 480));
            maxFps = 30;
        }

        public int VideoWidth
        {
            get { return varWidth; }
        }

        public int VideoHeight
        {
            get { return varHeight; }
        }

        public void Start()
        {
            if (varThread != null) return;
            varStopEvent.Reset();
            varThread = new Thread(CaptureWorker);
            varThread.IsBackground = true;
            varThread.Start();
        }

        public void Stop()
        {
            if (varThread == null) return;
            varStopEvent.Set();
            varThread.Join();
            varThread = null;
        }

        public void Dispose()
        {
            Stop();
            if (varBuffer != IntPtr.Zero) Marshal.FreeCoTaskMem(varBuffer);
            varBuffer = IntPtr.Zero;
        }

        void CaptureWorker()
        {
            try
            {
                Stopwatch clock = Stopwatch.StartNew();
                for (long frame = 0; ; frame++)
                {
                    // Each frame is due at frame / fps seconds after Start.
                    int wait = (int)(frame * 1000 / varFPS - clock.ElapsedMilliseconds);
                    if (varStopEvent.WaitOne(Math.Max(wait, 0))) break;

                    DrawFrame((int)frame);
                    Marshal.Copy(varFrame, 0, varBuffer, varFrame.Length);
                    SampleGrabbedDelegate handler = SampleGrabbed;
                    if (handler != null) handler(varBuffer, clock.Elapsed.TotalSeconds);
                }
            }
            catch (Exception exc)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), exc);
            }
        }

        /// <summary>
        /// Vertical colour bars that move right by 4 pixels a frame, over a blue gradient from the
        /// bottom row up.
        /// </summary>
        void DrawFrame(int frame)
        {
            int i = 0;
            for (int y = 0; y < varHeight; y++)
                for (int x = 0; x < varWidth; x++)
                {
                    int bar = (x + 160 - frame * 4 % 160) % 160 / 40;
                    varFrame[i++] = (byte)(y * 255 / varHeight);
                    varFrame[i++] = (byte)(bar == 1 || bar == 3 ? 255 : 0);
                    varFrame[i++] = (byte)(bar >= 2 ? 255 : 0);
                }
        }
    }
}
