// Stand-in for the capture side of Managed DirectX (Microsoft.DirectX.DirectSound): the capture
// device list, the capture device and its buffer. It lists one microphone, preceded by the
// primary driver entry whose GUID is Guid.Empty, and its buffer fills with silence at the
// format's real-time pace.
using System;
using System.Collections;
using System.Diagnostics;

namespace Microsoft.DirectX.DirectSound
{
    /// <summary>
    /// The capture devices: the primary driver, then the one stand-in microphone.
    /// </summary>
    public class CaptureDevicesCollection : IEnumerable
    {
        internal static readonly Guid InputGuid = new Guid("c81d94e3-6a27-4f05-b3d2-8e4a1f60c7b9");

        private DeviceInformation[] varDevices = new DeviceInformation[]
        {
            new DeviceInformation { DriverGuid = Guid.Empty, Description = "Primary Sound Capture Driver" },
            new DeviceInformation { DriverGuid = InputGuid, Description = "Stand-in Microphone" }
        };

        public int Count
        {
            get { return varDevices.Length; }
        }

        public IEnumerator GetEnumerator()
        {
            return varDevices.GetEnumerator();
        }
    }

    /// <summary>
    /// Opens the primary capture driver (Guid.Empty) or the listed microphone; any other GUID
    /// throws.
    /// </summary>
    public class Capture : IDisposable
    {
        public Capture(Guid driverGuid)
        {
            if (driverGuid != Guid.Empty && driverGuid != CaptureDevicesCollection.InputGuid)
                throw new ArgumentException("No capture device with this GUID.", "driverGuid");
        }

        public void Dispose()
        {
        }
    }

    public class CaptureBufferDescription
    {
        public WaveFormat Format { get; set; }
        public int BufferBytes { get; set; }
    }

    public class CaptureBuffer : IDisposable
    {
        private byte[] varData;
        private WaveFormat varFormat;
        private Stopwatch varClock = new Stopwatch();
        private object varLocker = new object();

        public CaptureBuffer(CaptureBufferDescription desc, Capture parent)
        {
            if (parent == null)
                throw new ArgumentNullException("parent");
            if (desc.BufferBytes <= 0 || desc.Format.BlockAlign <= 0 || desc.BufferBytes % desc.Format.BlockAlign != 0)
                throw new ArgumentException("Bad buffer size or format.", "desc");

            varFormat = desc.Format;
            varData = new byte[desc.BufferBytes];
            // Silence is 0 for 16-bit samples and 128 for 8-bit ones.
            if (varFormat.BitsPerSample == 8)
            {
                for (int i = 0; i < varData.Length; i++)
                    varData[i] = 128;
            }
        }

        /// <summary>
        /// Captures in a loop whatever the flag.
        /// </summary>
        public void Start(bool looping)
        {
            lock (varLocker)
            {
                varClock.Start();
            }
        }

        public void Stop()
        {
            lock (varLocker)
            {
                varClock.Stop();
            }
        }

        /// <summary>
        /// Both positions are the byte offset up to which data has been captured, on a block
        /// boundary.
        /// </summary>
        public void GetCurrentPosition(out int capturePosition, out int readPosition)
        {
            lock (varLocker)
            {
                long captured = (long)(varClock.Elapsed.TotalSeconds * varFormat.AverageBytesPerSecond);
                captured -= captured % varFormat.BlockAlign;
                capturePosition = (int)(captured % varData.Length);
                readPosition = capturePosition;
            }
        }

        /// <summary>
        /// Returns an array of returnedDataType with ranks[0] elements, read from the given byte
        /// offset and wrapping round the end of the buffer.
        /// </summary>
        public Array Read(int bufferStartingLocation, Type returnedDataType, LockFlag flag, params int[] ranks)
        {
            Array result = Array.CreateInstance(returnedDataType, ranks[0]);
            int length = System.Buffer.ByteLength(result);
            if (bufferStartingLocation < 0 || bufferStartingLocation >= varData.Length || length > varData.Length)
                throw new ArgumentOutOfRangeException("bufferStartingLocation");

            lock (varLocker)
            {
                int first = Math.Min(length, varData.Length - bufferStartingLocation);
                System.Buffer.BlockCopy(varData, bufferStartingLocation, result, 0, first);
                System.Buffer.BlockCopy(varData, 0, result, first, length - first);
            }
            return result;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
