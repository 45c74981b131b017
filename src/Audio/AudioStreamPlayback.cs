/*
 * Plays one recorded entry in real time on a background thread. StartPlayback stores the entry,
 * clears the stop flag and starts PlaybackWorker. The worker reads two header pages to open a
 * decoder, registers a source with the shared sound manager, then feeds each following page to the
 * decoder and pushes every PCM frame it yields, pacing the pushes against a stopwatch.
 * StopPlayback only sets a flag that every loop of the worker polls; the worker then releases the
 * source, the decoder and its buffers before raising one of the two events.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Client.Tools;
using Client.History;

namespace Client.Audio
{
    /// <summary>
    /// Plays one recorded audio entry on a worker thread through AudioStreamsManager.DS, in real
    /// time. PlaybackStopped and PlaybackError are raised on that thread.
    /// </summary>
    class AudioStreamPlayback
    {
        /// <summary>
        /// How far, in milliseconds, the pushed samples may run ahead of the clock, so the source
        /// never runs dry between two pushes.
        /// </summary>
        private const long PushAheadMs = 200;

        /// <summary>
        /// Written by StartPlayback before the worker starts and read only by the worker
        /// afterwards.
        /// </summary>
        private MediaEntry varEntry = null;
        /// <summary>
        /// Volatile so the worker's loops see a StopPlayback call from another thread without a
        /// lock.
        /// </summary>
        private volatile bool varStopRequested = false;

        public event EventHandler PlaybackStopped;
        public event EventHandler PlaybackError;

        public void StartPlayback(MediaEntry entry)
        {
            varEntry = entry;
            // Cleared so that a playback started after an earlier stop does not end at once.
            varStopRequested = false;

            Thread worker = new Thread(new ThreadStart(PlaybackWorker));
            // A background thread does not keep the process alive if playback is still running at
            // exit.
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Returns at once; the worker stops within a few milliseconds and then raises
        /// PlaybackStopped.
        /// </summary>
        public void StopPlayback()
        {
            varStopRequested = true;
        }

        private void PlaybackWorker()
        {
            IDirectSoundManager ds = AudioStreamsManager.DS;
            // Each header page arrives in unmanaged memory that the finally block releases with
            // FreeCoTaskMem, including when the second read fails.
            IntPtr[] headers = new IntPtr[2];
            int[] headerLengths = new int[2];
            int[] bodyLengths = new int[2];
            uint streamNumber = 0;
            bool streamOpened = false;
            IntPtr sample = IntPtr.Zero;
            // int.MaxValue means no source is registered yet, so the finally block unregisters
            // only a source that exists.
            int sourceNo = int.MaxValue;
            bool failed = false;
            try
            {
                if (ds == null)
                    throw new Exception("The sound devices are not open.");

                bool eos = false;
                varEntry.SeekToStart();
                // The recording starts with the two stream headers, which open the decoder.
                for (int i = 0; i < 2; i++)
                {
                    varEntry.ReadOggPageSeq(ref headers[i], ref headerLengths[i], ref bodyLengths[i], ref eos);
                    if (eos)
                        throw new Exception("The entry has no stream headers.");
                }
                Codec.CodecResults ret = Codec.OpenAudioDecodingStream(out streamNumber, 2, headers, headerLengths, bodyLengths);
                if (ret != Codec.CodecResults.Success)
                    throw new Exception("Failed to open audio decoding stream. OpenAudioDecodingStream result is not Success.");
                streamOpened = true;

                int sampleRate = 0;
                int channels = 0;
                int bufferSize = 0;
                ret = Codec.AudioDecodingStreamGet(streamNumber, Codec.StreamParameters.SamplingRate, out sampleRate);
                if (ret != Codec.CodecResults.Success)
                    throw new Exception("Failed to open audio decoding stream. SamplingRate");
                ret = Codec.AudioDecodingStreamGet(streamNumber, Codec.StreamParameters.Channels, out channels);
                if (ret != Codec.CodecResults.Success)
                    throw new Exception("Failed to open audio decoding stream. Channels");
                ret = Codec.AudioDecodingStreamGet(streamNumber, Codec.StreamParameters.PCMBufferSize, out bufferSize);
                if (ret != Codec.CodecResults.Success)
                    throw new Exception("Failed to open audio decoding stream. PCMBufferSize");

                // One unmanaged buffer of the decoder's PCM size, reused by every PopPCMFrame call
                // and freed in finally.
                sample = Marshal.AllocCoTaskMem(bufferSize);
                sourceNo = ds.RegisterSource();

                // 16-bit samples: at 16000 Hz mono, 32 bytes of PCM last one millisecond.
                long bytesPerSecond = (long)sampleRate * channels * 2;
                long bytesPushed = 0;
                Stopwatch watch = new Stopwatch();
                watch.Start();

                IntPtr data = IntPtr.Zero;
                int headerLength = 0, bodyLength = 0;
                while (!varStopRequested)
                {
                    varEntry.ReadOggPageSeq(ref data, ref headerLength, ref bodyLength, ref eos);
                    if (eos)
                        break;

                    ret = Codec.PushEncodedAudio(streamNumber, data, headerLength, bodyLength);
                    // The page is freed before the result is checked, so a failed push does not
                    // leak it.
                    Marshal.FreeCoTaskMem(data);
                    if (ret != Codec.CodecResults.Success)
                        throw new Exception("PushEncodedAudio failed. " + headerLength.ToString() + " " + bodyLength.ToString());

                    // Drains every frame this page produced; a non-Success result from PopPCMFrame
                    // ends the draining and the next page is read.
                    while (!varStopRequested)
                    {
                        int bytesReturned = 0;
                        ret = Codec.PopPCMFrame(streamNumber, sample, out bytesReturned);
                        if (ret != Codec.CodecResults.Success)
                            break;

                        // Copied into a new managed array because the unmanaged buffer is
                        // overwritten by the next pop.
                        byte[] buffer = new byte[bytesReturned];
                        Marshal.Copy(sample, buffer, 0, bytesReturned);
                        ds.PushSourceSamples(sourceNo, buffer);
                        bytesPushed += bytesReturned;

                        // Example at 32000 bytes per second: after 16000 bytes, 500 ms are queued;
                        // at 250 ms elapsed, 500 > 450, so the worker sleeps until more than 300
                        // ms have passed.
                        while (!varStopRequested && bytesPushed * 1000 / bytesPerSecond > watch.ElapsedMilliseconds + PushAheadMs)
                            Thread.Sleep(10);
                    }
                }
                // The samples still queued are let play out before the source is removed.
                while (!varStopRequested && bytesPushed * 1000 / bytesPerSecond > watch.ElapsedMilliseconds)
                    Thread.Sleep(10);
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
                failed = true;
            }
            finally
            {
                // Unregistered first so the mixer stops reading this source before the decoder and
                // buffers go away.
                if (sourceNo != int.MaxValue)
                    ds.UnregisterSource(sourceNo);
                if (streamOpened)
                    Codec.CloseAudioDecodingStream(streamNumber);
                Marshal.FreeCoTaskMem(sample);
                for (int i = 0; i < 2; i++)
                    Marshal.FreeCoTaskMem(headers[i]);
            }

            // Chosen after the finally block, so handlers run only once every resource has been
            // released.
            EventHandler handler = failed ? PlaybackError : PlaybackStopped;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
