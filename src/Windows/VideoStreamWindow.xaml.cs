/*
 * Window that shows one video stream, either a remote user's stream decoded from packets of an Ogg
 * stream connection or local capture samples. On the network side the first two packets are kept
 * as stream headers and open a decoding stream; later packets are optionally recorded, then
 * decoded into an unmanaged RGB buffer, and frames reach the UI thread through dispatcher
 * delegates. Recording is switched from the check box, with varLocker guarding the media entry
 * both sides use.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Threading;

using Client.Network;
using Client.Video;
using Client.History;
using Client.Settings;
using Client.Tools;

namespace Client {
	/// <summary>
	/// Interaction logic for VideoStreamWindow.xaml
	/// </summary>
	public partial class VideoStreamWindow : Controls.SkinnedWindow {
		/// <summary>
		/// Pointers to the first two received packets, the stream headers; kept for opening the
		/// decoder and for the start of each recording, and freed in
		/// VideoStreamConnection_OnDisconnect.
		/// </summary>
		IntPtr[] varHeaders = new IntPtr[2];
		int[] varHeaderLengths = new int[2];
		int[] varBodyLengths = new int[2];

		uint varUserID;
		string varUserName;
		ulong varChatID;
		ChatWindow varChatWindowRef;

		/// <summary>
		/// uint.MaxValue marks that no decoding stream is open.
		/// </summary>
		uint varStreamNumber = uint.MaxValue;
		uint varPacketNumber;
		int varVideoWidth, varVideoHeight;
		bool varConnectionClosed;
		bool varIsLocalStream;
		/// <summary>
		/// Latched on the first key frame; no frame is shown before it.
		/// </summary>
		bool varKeyFrameReceived;

		object varLocker = new object();
		/// <summary>
		/// Unmanaged buffer of width*height*3 bytes that decoded frames are written into; zero
		/// until the second header packet has been handled.
		/// </summary>
		IntPtr varOutHandle = IntPtr.Zero;

		MediaEntry varMediaEntry;

		public VideoStreamWindow(string username, ulong chatid, uint userid, ChatWindow window) {
			InitializeComponent();

			OnUpdateSample = new VideoCapture.SampleGrabbedDelegate(UpdateSample);
			OnSampleGrabbed = new VideoCapture.SampleGrabbedDelegate(SampleGrabbed);

			Title = "Video Stream, [" + username + "] ";

			varChatID = chatid;
			varChatWindowRef = window;
			varUserID = userid;
			varUserName = username;

			OnVideoStreamConnectionDisconnect = new OnNetworkNotify(VideoStreamConnectionDisconnect);
			OnVideoStreamImage = new OnNetworkNotify(VideoStreamImage);
			OnUpdateWindow = new OnNetworkNotify(UpdateWindow);
		}

		#region Network Events

		public OnNetworkNotify OnVideoStreamConnectionDisconnect;
		public OnNetworkNotify OnVideoStreamImage;
		public OnNetworkNotify OnUpdateWindow;

		public VideoCapture.SampleGrabbedDelegate OnSampleGrabbed;
		VideoCapture.SampleGrabbedDelegate OnUpdateSample;

		void VideoStreamImage(object param) {
			try {
				if(varOutHandle == IntPtr.Zero) return;
				// Bgr24 uses 3 bytes per pixel, so for 320x240 the stride is 960 and the buffer
				// 230400 bytes.
				BitmapSource bitmapSource = BitmapSource.Create(varVideoWidth, varVideoHeight, 72, 72,
					PixelFormats.Bgr24, null, varOutHandle, varVideoWidth * varVideoHeight * 3, varVideoWidth * 3);
				imageVideo.Source = bitmapSource;
			} catch(Exception exc) {
				SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), exc);
			}
		}

		/// <summary>
		/// Posted to the UI thread by VideoStreamConnection_OnDisconnect; setting
		/// varConnectionClosed before Close lets the close get past Window_Closing.
		/// </summary>
		void VideoStreamConnectionDisconnect(object param) {
			checkBoxRecordStream.IsChecked = false;
			varChatWindowRef.InStreamClosed(varUserID, StreamTypes.Video);
			varConnectionClosed = true;
			Close();
		}

		/// <summary>
		/// Runs once, after the first key frame: sizes the window around the video (320x240 gives a
		/// 345x330 window) and shows it.
		/// </summary>
		void UpdateWindow(object param) {
			imageVideo.Width = varVideoWidth;
			imageVideo.Height = varVideoHeight;
			Width = varVideoWidth + 25;
			rectBckg.Width = varVideoWidth + 10;

			Height = varVideoHeight + 90;
			rectBckg.Height = varVideoHeight + 30;

			Show();
			varWindowNotUpdated = false;
		}

		public void VideoStreamConnection_OnEstablish(OggStreamNetworkConnection sender) {
			try {
				// Identifies the connection as a reader of this user's video stream in this chat.
				sender.InitStream(ClientType.StreamReader, varUserID, varChatID, StreamTypes.Video);
				if(ClientSettings.General.AutoRecordStreams) {
					Dispatcher.BeginInvoke(DispatcherPriority.Normal, new EventHandler(delegate(object o, EventArgs e) {
						checkBoxRecordStream.IsChecked = true;
					}), null, new object[] { null });
				}
			} catch(Exception exc) {
				SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), exc);
			}
		}

		public void VideoStreamConnection_OnDisconnect(OggStreamNetworkConnection sender, OnDisconnectArg arg) {
			try {
				// FreeCoTaskMem does nothing for IntPtr.Zero, so buffers never allocated, such as
				// a missing second header, need no check.
				Codec.CloseVideoDecodingStream(varStreamNumber);
				varStreamNumber = uint.MaxValue;
				Marshal.FreeCoTaskMem(varOutHandle);
				varOutHandle = IntPtr.Zero;
				for(int i = 0; i < 2; i++) {
					Marshal.FreeCoTaskMem(varHeaders[i]);
				}
				// The window itself is closed on the UI thread by VideoStreamConnectionDisconnect.
				Dispatcher.BeginInvoke(DispatcherPriority.Normal, OnVideoStreamConnectionDisconnect, arg);
			} catch(Exception exc) {
				SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), exc);
			}
		}

		public void VideoStreamConnection_OnReceive(OggStreamNetworkConnection sender, OnReceiveOggArg arg) {
			try {
				varPacketNumber++;
				if(varPacketNumber < 3) {
					// The header packets' memory is not freed here; it stays in varHeaders until
					// disconnect.
					varHeaders[varPacketNumber - 1] = arg.Data;
					varHeaderLengths[varPacketNumber - 1] = arg.HeaderLength;
					varBodyLengths[varPacketNumber - 1] = arg.BodyLength;

					if(varPacketNumber == 2) {
						Codec.CodecResults res =
							Codec.OpenVideoDecodingStream(
							out varStreamNumber, 2, varHeaders, varHeaderLengths, varBodyLengths);
						if(res != Codec.CodecResults.Success) {
							// Failed to open video stream
							throw new Exception("Failed to open video decoding stream.");
						}

						res = Codec.VideoDecodingStreamGet(
							varStreamNumber, Codec.StreamParameters.VideoWidth, out varVideoWidth);
						if(res != Codec.CodecResults.Success) throw new Exception("Failed to open video decoding stream.");
						res = Codec.VideoDecodingStreamGet(
							varStreamNumber, Codec.StreamParameters.VideoHeight, out varVideoHeight);
						if(res != Codec.CodecResults.Success) throw new Exception("Failed to open video decoding stream.");
						// Rejects sizes whose RGB buffer would not fit an int: 30000x30000 needs
						// 2.7 billion bytes.
						if(varVideoWidth <= 0 || varVideoHeight <= 0 ||
							(long)varVideoWidth * varVideoHeight * 3 > int.MaxValue) {
							throw new Exception("Invalid video dimensions in stream header.");
						}

						varOutHandle = Marshal.AllocCoTaskMem(varVideoWidth * varVideoHeight * 3);
					}
				} else {
					try {
						Monitor.Enter(varLocker);
						try {
							if(varMediaEntry != null && varMediaEntry.IsActive) {
								// A recording with no pages yet gets the two header packets
								// written first, ahead of the current packet.
								if(varMediaEntry.PagesWritten == 0) {
									varMediaEntry.WriteData(varHeaders[0], varHeaderLengths[0] + varBodyLengths[0]);
									varMediaEntry.WriteData(varHeaders[1], varHeaderLengths[1] + varBodyLengths[1]);
								}

								varMediaEntry.WriteData(arg.Data, arg.HeaderLength + arg.BodyLength);
							}
						} finally {
							Monitor.Exit(varLocker);
						}

						Codec.CodecResults res = Codec.PushEncodedBuffer(
							varStreamNumber, arg.Data, arg.HeaderLength, arg.BodyLength);
						if(res != Codec.CodecResults.Success) throw new Exception("PushEncodedBuffer failed.");

						bool isKeyFrame = false;
						ulong decodedInTime = 0;
						// A frame popped before the first key frame is decoded into varOutHandle
						// but not shown.
						res = Codec.PopRGBFrame(varStreamNumber, varOutHandle, out isKeyFrame, out decodedInTime);
						if(res == Codec.CodecResults.Success) {
							varKeyFrameReceived |= isKeyFrame;
						
							// Invoke is synchronous, so the next packet isn't decoded into
							// varOutHandle until the UI thread has built its bitmap from it.
							if(Dispatcher != null && varKeyFrameReceived) Dispatcher.Invoke(DispatcherPriority.Normal, OnVideoStreamImage, null);
						}

						//We have to wait until keyframe is received
						if(varKeyFrameReceived && varWindowNotUpdated) {
							Dispatcher.Invoke(DispatcherPriority.Normal, OnUpdateWindow, null);
						}
					} finally {
						// Freed also when recording or decoding the packet throws.
						Marshal.FreeCoTaskMem(arg.Data);
					}
				}
			} catch(Exception exc) {
				SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), exc);
				// Any failure, including a bad header, ends the incoming video connection for this
				// user.
				NetworkManager.CloseInVideoStreamConnection(varUserID);
			}
		}

		#endregion

		/// <summary>
		/// Marks the connection closed and clears the local flag, so Window_Closing lets the window
		/// close instead of hiding it.
		/// </summary>
		public void CloseLocal() {
			varConnectionClosed = true;
			varIsLocalStream = false;
			Close();
		}

		private void Window_Closing(object sender, CancelEventArgs e) {
			NetworkManager.CloseInVideoStreamConnection(varUserID);
			// Cancelled unless varConnectionClosed is set, which VideoStreamConnectionDisconnect
			// and CloseLocal do before calling Close.
			e.Cancel = !varConnectionClosed;

			// A local stream window is hidden, posted to run after this handler, and the chat
			// window is told the stream closed.
			if(varIsLocalStream) {
				Dispatcher.BeginInvoke(DispatcherPriority.Normal, new HideDelegate(Hide));
				varChatWindowRef.InStreamClosed(varUserID, StreamTypes.Video);
			}
		}

		public int VideoWidth {
			set {
				varVideoWidth = value;
				Width = varVideoWidth + 25;
				imageVideo.Width = varVideoWidth;
				rectBckg.Width = varVideoWidth + 10;
			}
		}

		public int VideoHeight {
			set {
				varVideoHeight = value;
				// The local-stream offsets (70 and 10, against 90 and 30) apply only if
				// IsLocalStream was set before this setter runs.
				Height = varIsLocalStream ? varVideoHeight + 70 : varVideoHeight + 90;
				imageVideo.Height = varVideoHeight;
				rectBckg.Height = varIsLocalStream ? varVideoHeight + 10 : varVideoHeight + 30;
			}
		}

		public bool IsLocalStream {
			set {
				varIsLocalStream = value;
				// Local streams hide the record box, so recording is only offered for remote
				// video.
				checkBoxRecordStream.Visibility =
					varIsLocalStream ? Visibility.Hidden : Visibility.Visible;
			}
		}

		bool varWindowNotUpdated = true;

		private void checkBoxRecordStream_Checked(object sender, RoutedEventArgs e) {
			try {
				if(checkBoxRecordStream.IsChecked.Value) {
					if(!HistoryManager.IsMediaSessionStarted) {
						HistoryManager.StartNewMediaSession();
					}

					Monitor.Enter(varLocker);
					try {
						// Created under the lock so the receive thread sees either no entry or a
						// complete one; the title changes only if an entry was made.
						varMediaEntry = HistoryManager.AddVideoEntry(varUserName);
						if(varMediaEntry != null) {
							Title = "Video Stream, [" + varUserName + "] Recording";
						}
					} finally {
						Monitor.Exit(varLocker);
					}
				} else {
					// Unchecking closes and drops the recording under the lock so the receive
					// thread stops writing to it. There is none when no entry could be made.
					Monitor.Enter(varLocker);
					try {
						if(varMediaEntry != null) varMediaEntry.Close();
						varMediaEntry = null;
					} finally {
						Monitor.Exit(varLocker);
					}

					Title = "Video Stream, [" + varUserName + "] ";
				}
			} catch(Exception exc) {
				SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), exc);
			}
		}

		/// <summary>
		/// Capture callback: posts the frame to the UI thread without waiting, so the buffer behind
		/// handle is read later there.
		/// </summary>
		void SampleGrabbed(IntPtr handle, double time) {
			Dispatcher.BeginInvoke(DispatcherPriority.Normal, OnUpdateSample, handle, time);
		}

		void UpdateSample(IntPtr handle, double time) {
			try {
				// Frames are dropped while the window is not visible or when no buffer was passed.
				if(Visibility != Visibility.Visible) return;
				if(handle == IntPtr.Zero) return;
				BitmapSource bitmapSource = BitmapSource.Create(varVideoWidth, varVideoHeight, 72, 72,
					PixelFormats.Bgr24, null, handle, varVideoWidth * varVideoHeight * 3, varVideoWidth * 3);

				Transform transform = new RotateTransform(180);
				TransformedBitmap transformedBMP = new TransformedBitmap(bitmapSource, transform);
				imageVideo.Source = transformedBMP;
			} catch(Exception exc) {
				SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), exc);
			}
		}
	}
}
