// Stand-in for the WaveFormat structure of Managed DirectX (Microsoft.DirectX.DirectSound):
// the PCM format description that playback and capture buffers take.
using System;

namespace Microsoft.DirectX.DirectSound
{
    public enum WaveFormatTag
    {
        Pcm = 1
    }

    public struct WaveFormat
    {
        public WaveFormatTag FormatTag { get; set; }
        public int SamplesPerSecond { get; set; }
        public short Channels { get; set; }
        public short BitsPerSample { get; set; }
        public short BlockAlign { get; set; }
        public int AverageBytesPerSecond { get; set; }
    }
}
