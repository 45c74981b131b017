/*
 * Measures the throughput of a video stream over successive windows. Callers report bytes through
 * Data and frames through Frame between Start and Measure, and each Measure returns rates for the
 * elapsed window and then starts the next one.
 */
using System.Diagnostics;

namespace Client
{
    public class VideoStatistics
    {
        public class Values
        {
            private double varBitsPerSecond;
            private double varFramesPerSecond;

            public Values(double bitspersec, double fps)
            {
                varBitsPerSecond = bitspersec;
                varFramesPerSecond = fps;
            }

            public double BitsPerSecond
            {
                // Stored in bits per second and reported in thousands, so 6000 bits/s reads as 6.
                get { return varBitsPerSecond / 1000; }
            }

            public double FramesPerSecond
            {
                get { return varFramesPerSecond; }
            }
        }

        private int varBitsRange;
        private int varFramesRange;
        private double varTimeRange;
        private Stopwatch varPerformance;

        public VideoStatistics() 
        {
            varPerformance = new Stopwatch();
        }

        public void Start()
        {
            varBitsRange = 0;
            varFramesRange = 0;
            varPerformance.Start();
        }

        public void Data(int bytes)
        {            
            // Shifting left by 3 multiplies by 8 and turns bytes into bits: 1500 bytes add 12000.
            varBitsRange += (bytes << 3);
        }

        public void Frame()
        {
            varFramesRange++;
        }

        public Values Measure()
        {
            varPerformance.Stop();
            varTimeRange = varPerformance.ElapsedMilliseconds;
            varTimeRange /= 1000.0;
            // Counts are divided by seconds: 12000 bits and 50 frames in 2000 ms give 6000 bits/s
            // and 25 fps.
            Values values = new Values(varBitsRange / varTimeRange, varFramesRange / varTimeRange);
            varBitsRange = 0;
            varFramesRange = 0;
            varTimeRange = 0;
            // Restart clears the elapsed time and keeps timing, so the next window begins now.
            varPerformance.Restart();
            return values;
        }
    }
}
