using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Client.History;
using Client.Tools;

namespace Client {
	/// <summary>
	/// Plays one recorded video entry. A worker thread decodes the entry's pages and each frame is
	/// drawn on the UI thread when its granule position, in milliseconds, is due.
	/// </summary>
	public partial class VideoPlaybackWindow : Controls.SkinnedWindow {
		MediaEntry varEntry;
		int varVideoWidth, varVideoHeight;
		/// <summary>
		/// Set on the UI thread when the window closes; the worker then stops and frees the decoder
		/// and buffers itself.
		/// </summary>
		volatile bool varClosed;
		/// <summary>
		/// Decoded frame buffer, Bgr24 at 3 bytes per pixel; only the worker allocates and frees it.
		/// </summary>
		IntPtr varOutHandle = IntPtr.Zero;

		public VideoPlaybackWindow() {
			InitializeComponent();
		}

		public void StartPlayback(MediaEntry entry) {
			varEntry = entry;
			Title = "Video Playback, [" + entry.FromUser + "] ";
			Show();

			Thread worker = new Thread(new ThreadStart(PlaybackWorker));
			worker.IsBackground = true;
			worker.Start();
		}

		void PlaybackWorker() {
			IntPtr[] headers = new IntPtr[2];
			int[] headerLengths = new int[2];
			int[] bodyLengths = new int[2];
			uint streamNumber = 0;
			bool streamOpened = false;
			try {
				bool eos = false;
				varEntry.SeekToStart();
				// The recording starts with the two stream headers, which open the decoder.
				for(int i = 0; i < 2; i++) {
					varEntry.ReadOggPageSeq(ref headers[i], ref headerLengths[i], ref bodyLengths[i], ref eos);
					if(eos) throw new Exception("The entry has no stream headers.");
				}
				Codec.CodecResults res = Codec.OpenVideoDecodingStream(
					out streamNumber, 2, headers, headerLengths, bodyLengths);
				if(res != Codec.CodecResults.Success) throw new Exception("Failed to open video decoding stream.");
				streamOpened = true;

				res = Codec.VideoDecodingStreamGet(streamNumber, Codec.StreamParameters.VideoWidth, out varVideoWidth);
				if(res != Codec.CodecResults.Success) throw new Exception("Failed to open video decoding stream.");
				res = Codec.VideoDecodingStreamGet(streamNumber, Codec.StreamParameters.VideoHeight, out varVideoHeight);
				if(res != Codec.CodecResults.Success) throw new Exception("Failed to open video decoding stream.");
				if(varVideoWidth <= 0 || varVideoHeight <= 0 ||
					(long)varVideoWidth * varVideoHeight * 3 > int.MaxValue) {
					throw new Exception("Invalid video dimensions in stream header.");
				}
				varOutHandle = Marshal.AllocCoTaskMem(varVideoWidth * varVideoHeight * 3);
				Dispatcher.Invoke(DispatcherPriority.Normal, new Action(UpdateWindow));

				Stopwatch watch = new Stopwatch();
				ulong firstGranulePos = 0;
				bool keyFrameReceived = false;
				IntPtr data = IntPtr.Zero;
				int headerLength = 0, bodyLength = 0;
				while(!varClosed) {
					varEntry.ReadOggPageSeq(ref data, ref headerLength, ref bodyLength, ref eos);
					if(eos) break;

					res = Codec.PushEncodedBuffer(streamNumber, data, headerLength, bodyLength);
					Marshal.FreeCoTaskMem(data);
					if(res != Codec.CodecResults.Success) throw new Exception("PushEncodedBuffer failed.");

					bool isKeyFrame = false;
					ulong granulePos = 0;
					res = Codec.PopRGBFrame(streamNumber, varOutHandle, out isKeyFrame, out granulePos);
					if(res != Codec.CodecResults.Success) continue;

					// The clock starts at the first decoded frame; every later frame waits until
					// its distance from that frame's granule position has elapsed.
					if(!watch.IsRunning) {
						firstGranulePos = granulePos;
						watch.Start();
					}
					while(!varClosed && watch.ElapsedMilliseconds < (long)(granulePos - firstGranulePos)) {
						Thread.Sleep(10);
					}

					// As in a live stream, frames before the first key frame are not shown.
					keyFrameReceived |= isKeyFrame;
					if(keyFrameReceived && !varClosed) Dispatcher.Invoke(DispatcherPriority.Normal, new Action(DrawFrame));
				}
			} catch(Exception exc) {
				SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), exc);
			} finally {
				if(streamOpened) Codec.CloseVideoDecodingStream(streamNumber);
				// Drawing is synchronous, so no frame is drawn from the buffer once it is freed.
				Marshal.FreeCoTaskMem(varOutHandle);
				varOutHandle = IntPtr.Zero;
				for(int i = 0; i < 2; i++) {
					Marshal.FreeCoTaskMem(headers[i]);
				}
			}
			Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(CloseAtEnd));
		}

		void UpdateWindow() {
			if(varClosed) return;
			imageVideo.Width = varVideoWidth;
			imageVideo.Height = varVideoHeight;
			// The same margins as a local preview, which also has no record checkbox.
			Width = varVideoWidth + 25;
			rectBckg.Width = varVideoWidth + 10;
			Height = varVideoHeight + 70;
			rectBckg.Height = varVideoHeight + 10;
		}

		void DrawFrame() {
			try {
				BitmapSource bitmapSource = BitmapSource.Create(varVideoWidth, varVideoHeight, 72, 72,
					PixelFormats.Bgr24, null, varOutHandle, varVideoWidth * varVideoHeight * 3, varVideoWidth * 3);
				imageVideo.Source = bitmapSource;
			} catch(Exception exc) {
				SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), exc);
			}
		}

		/// <summary>
		/// Queued by the worker when the entry ends or fails; a window already closed is left alone.
		/// </summary>
		void CloseAtEnd() {
			if(!varClosed) Close();
		}

		private void Window_Closed(object sender, EventArgs e) {
			varClosed = true;
		}
	}
}
