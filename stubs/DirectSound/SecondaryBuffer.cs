// Stand-in for the playback buffer of Managed DirectX (Microsoft.DirectX.DirectSound): a circular
// buffer that accepts whatever is written and whose play cursor moves at the format's real-time
// pace while it plays. Nothing reaches a speaker.
using System;
using System.Diagnostics;

namespace Microsoft.DirectX.DirectSound
{
    public enum BufferPlayFlags
    {
        Looping = 1
    }

    public enum LockFlag
    {
        None = 0
    }

    public class BufferDescription
    {
        public BufferDescription(WaveFormat format)
        {
            Format = format;
        }

        public WaveFormat Format { get; set; }
        public int BufferBytes { get; set; }
        public bool GlobalFocus { get; set; }
        public bool CanGetCurrentPosition { get; set; }
    }

    public class SecondaryBuffer : IDisposable
    {
        private byte[] varData;
        private WaveFormat varFormat;
        private Stopwatch varClock = new Stopwatch();
        private int varStartPosition = 0;
        private object varLocker = new object();

        public SecondaryBuffer(BufferDescription desc, Device parent)
        {
            if (parent == null)
                throw new ArgumentNullException("parent");
            if (desc.BufferBytes <= 0 || desc.Format.BlockAlign <= 0 || desc.BufferBytes % desc.Format.BlockAlign != 0)
                throw new ArgumentException("Bad buffer size or format.", "desc");

            varFormat = desc.Format;
            varData = new byte[desc.BufferBytes];
        }

        /// <summary>
        /// Byte offset of the sample being played, on a block boundary.
        /// </summary>
        public int PlayPosition
        {
            get
            {
                lock (varLocker)
                {
                    long played = (long)(varClock.Elapsed.TotalSeconds * varFormat.AverageBytesPerSecond);
                    played -= played % varFormat.BlockAlign;
                    return (int)((varStartPosition + played) % varData.Length);
                }
            }
        }

        /// <summary>
        /// Plays in a loop whatever the flags.
        /// </summary>
        public void Play(int priority, BufferPlayFlags flags)
        {
            lock (varLocker)
            {
                varClock.Start();
            }
        }

        public void Stop()
        {
            int position = PlayPosition;
            lock (varLocker)
            {
                varStartPosition = position;
                varClock.Reset();
            }
        }

        /// <summary>
        /// Copies data in at the given byte offset, wrapping round the end of the buffer.
        /// </summary>
        public void Write(int bufferStartingLocation, Array data, LockFlag flags)
        {
            int length = System.Buffer.ByteLength(data);
            if (bufferStartingLocation < 0 || bufferStartingLocation >= varData.Length || length > varData.Length)
                throw new ArgumentOutOfRangeException("bufferStartingLocation");

            lock (varLocker)
            {
                int first = Math.Min(length, varData.Length - bufferStartingLocation);
                System.Buffer.BlockCopy(data, 0, varData, bufferStartingLocation, first);
                System.Buffer.BlockCopy(data, first, varData, 0, length - first);
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
