/*
 * Prepares the application's data folder, then opens the logger there, initialises the video and
 * audio codecs and loads settings; on exit it releases these again. The folder is a subfolder of
 * the local application data path, created if missing, with the executable's directory as
 * fallback. A failure after the folder is chosen is logged and ends the application.
 */
using System;
using System.Windows;
using System.Reflection;

using System.IO;
using System.Threading;
using Client.Network;
using Client.Tools;
using Client.Settings;
using Client.Audio;
using Client.Video;

namespace Client {
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application {

		public const string Caption = "Norlarix";
		public const string AppName = "Norlarix";

		Mutex varMutex;
		static string varAppDataPath;

		public App() {
			// With OnExplicitShutdown the application only stops when Shutdown is called, as the
			// failure path below does.
			ShutdownMode = ShutdownMode.OnExplicitShutdown;
		}

		protected override void OnStartup(StartupEventArgs e) {
			try {
				bool noMutex;
				varMutex = new Mutex(false, "NorlarixStartupMutex", out noMutex);

				string filesPath = APIHelper.GetLocalAppPath();
				filesPath += "\\" + AppName;

				DirectoryInfo dirInfo = new DirectoryInfo(filesPath);
				if(!dirInfo.Exists) {
					dirInfo = Directory.CreateDirectory(filesPath);
					// A folder that still doesn't exist sends control to the catch, which empties
					// the path for the fallback.
					if((dirInfo == null) || (dirInfo.Exists == false)) {
						throw new Exception("Unable to create local application data folder.");
					}
				}

				varAppDataPath = filesPath;

			} catch(Exception exc) {
				SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), exc);
				varAppDataPath = "";
			}

			try {
				if(varAppDataPath == "") {
					// Fallback: the directory of the running assembly; AppDataPath stays empty if
					// this also fails.
					varAppDataPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
				}
			} catch(Exception exc) {
				SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), exc);
				varAppDataPath = "";
			}

			try {
				SimpleLogger.Open(varAppDataPath, false);

				Codec.InitVideoDecoder();
				Codec.InitVideoEncoder();
				Codec.InitAudioEncoder();
				Codec.InitAudioDecoder();

				ClientSettings.Open();

				base.OnStartup(e);
			} catch(Exception exc) {
				SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), exc);
				Shutdown();
			}
		}

		private void Application_Exit(object sender, ExitEventArgs e) {
			VideoStreamsManager.DevicesCleanUp();
			AudioStreamsManager.Close();

			SimpleLogger.Close();

			if(varMutex != null) {
				varMutex.Close();
			}
		}

		public static void ShowException(Window owner, Exception exc) {
			MessageWindow.Show(exc.Message, owner);
		}

		public static void ShowException(Exception exc) {
			MessageWindow.Show(exc.Message);
		}

		public static void ShowMessage(Window owner, string message) {
			MessageWindow.Show(message, owner);
		}

		public static void ShowException(string message) {
			MessageWindow.Show(message);
		}

		public static string AppDataPath { get { return varAppDataPath; } }
		/// <summary>
		/// Sent to the server, encrypted, by OKSignatureRequest.
		/// </summary>
		public static string Version { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }
	}
}
