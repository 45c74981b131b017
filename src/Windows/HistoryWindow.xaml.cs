/*
 * Shows the current user's history folder in three lists: public chat logs, private chat logs and
 * recorded media sessions. It can also replay a whole session or a single entry from one.
 * Window_Activated reloads every list by scanning the folder for file-name patterns. Selecting an
 * item loads a log into a text box, or loads a session's entries into a second list. A 500 ms
 * timer drives session replay: it maps a stopwatch onto the recording's clock and opens video
 * windows or audio players as entries come due. A close request hides the window instead, unless
 * CloseEx was called first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Client.Audio;
using Client.Controls;
using Client.History;
using Client.Network;
using Client.Tools;

namespace Client {
    /// <summary>
    /// Interaction logic for HistoryWindow.xaml
    /// </summary>
    public partial class HistoryWindow: SkinnedWindow {
        /// <summary>
        /// Set only by CloseEx. While false, Window_Closing cancels the close and hides the window,
        /// so the window object survives and can be shown again.
        /// </summary>
        private bool varClosingAllowed = false;

        /// <summary>
        /// Drives session replay. Each tick updates the time label and starts entries whose start
        /// time has been reached.
        /// </summary>
        private DispatcherTimer varSessionTimer = null;
        /// <summary>
        /// Only refreshes the time label during a single-entry replay. It is stopped by that
        /// entry's queued cleanup callback.
        /// </summary>
        private DispatcherTimer varEntryTimer = null;
        /// <summary>
        /// Elapsed time of the session replay. It is added to varFirstStart to get the recorded
        /// time now being played.
        /// </summary>
        Stopwatch varSessionWatch = null;
        Stopwatch varEntryWatch = null;
        /// <summary>
        /// Session being replayed. The tick handler starts only those of its entries whose Playing
        /// flag is still false.
        /// </summary>
        MediaSession varCurrent = null;
        /// <summary>
        /// Recorded start and end of varCurrent, copied when Play is pressed. Replay ends at the
        /// first tick whose mapped time passes varLastEnd.
        /// </summary>
        DateTime varFirstStart;
        DateTime varLastEnd;
        /// <summary>
        /// Video windows and audio players opened by the session replay. Windows leave the list
        /// through window_Closed. Players leave it through the queued callbacks of their stopped
        /// and error events, or when stopping clears the list.
        /// </summary>
        List<VideoPlaybackWindow> varPlaybackWindows = null;
        List<AudioStreamPlayback> varAudioPlaybacks = null;
        /// <summary>
        /// SwitchButtons disables both Play buttons while either flag is set. buttonStop_Click
        /// checks the session flag first.
        /// </summary>
        bool varIsSessionPlaying = false;
        bool varIsSingleEntryPlaying = false;
        /// <summary>
        /// Entry and players of a single-entry replay. The matching cleanup callback sets the
        /// player back to null, and buttonStop_Click uses that to pick what to stop.
        /// </summary>
        MediaEntry varCurrentEntry = null;
        VideoPlaybackWindow varSingleVideoPlayback = null;
        AudioStreamPlayback varSingleAudioPlayback = null;

        /// <summary>
        /// Both timers tick every 500 ms. The time label therefore lags the stopwatch by up to half
        /// a second, and session entries can start up to that late.
        /// </summary>
        public HistoryWindow() {
            InitializeComponent();
            varSessionWatch = new Stopwatch();
            varEntryWatch = new Stopwatch();
            varSessionTimer = new DispatcherTimer();
            varSessionTimer.Tick += new EventHandler(varSessionTimer_Tick);
            varSessionTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            varEntryTimer = new DispatcherTimer();
            varEntryTimer.Tick += new EventHandler(varEntryTimer_Tick);
            varEntryTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            varPlaybackWindows = new List<VideoPlaybackWindow>(10);
            varAudioPlaybacks = new List<AudioStreamPlayback>(10);
        }

        /// <summary>
        /// Updates controls.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e) {
            // The grids fill the rectangle's height less a fixed 167 units. For example, Height
            // 800 and Top 100 give each grid 800 - 100 - 167 = 533.
            System.Drawing.Rectangle rc = Client.Tools.APIHelper.GetWindowRect(this);
            // Skipped when the rectangle has no height.
            if(rc.Height > 0) {
                this.gridChat.Height = (double)(rc.Height - rc.Top - 167);
                this.gridPrivate.Height = (double)(rc.Height - rc.Top - 167);
                this.gridSessions.Height = (double)(rc.Height - rc.Top - 167);
            }
        }

        /// <summary>
        /// Updates controls.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e) {
            // Repeats the sizing of Window_SizeChanged, so a state change such as maximize or
            // restore also resizes the grids.
            System.Drawing.Rectangle rc = Client.Tools.APIHelper.GetWindowRect(this);
            if(rc.Height > 0) {
                this.gridChat.Height = (double)(rc.Height - rc.Top - 167);
                this.gridPrivate.Height = (double)(rc.Height - rc.Top - 167);
                this.gridSessions.Height = (double)(rc.Height - rc.Top - 167);
            }
        }

        /// <summary>
        /// Lists are reloaded on every activation so files written while the window was hidden
        /// appear; open selections are then selected again, which re-reads their logs.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e) {
            // Taken before the reload, which clears the lists and their selections.
            ChatFileEntry chat = this.listViewChats.SelectedItem as ChatFileEntry;
            ChatFileEntry privateChat = this.listViewPrivateChats.SelectedItem as ChatFileEntry;
            LoadChats();
			LoadPrivateChats();
			LoadSessions();

            // Items are new objects after the reload, so the old selection is matched by file
            // name. If that file is gone, FirstOrDefault yields null and nothing is selected.
            if(chat != null) {
                this.listViewChats.SelectedItem = this.listViewChats.Items.Cast<ChatFileEntry>().FirstOrDefault(x => x.FileName == chat.FileName);
            }
			if(privateChat != null) {
                this.listViewPrivateChats.SelectedItem = this.listViewPrivateChats.Items.Cast<ChatFileEntry>().FirstOrDefault(x => x.FileName == privateChat.FileName);
            }
		}

        /// <summary>
        /// Runs for both kinds of close. With varClosingAllowed false, the close is cancelled and
        /// Hide is queued on the dispatcher rather than called inside the Closing event.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e) {
            try {
                e.Cancel = !varClosingAllowed;
                if(!varClosingAllowed){ this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new HideDelegate(Hide)); }
                // A session replay, its audio players included, or a single entry is stopped as the
                // Stop button does; a single entry's cleanup, queued from its player's Closed or
                // PlaybackStopped event, stops the entry timer.
                buttonStop_Click(this, new RoutedEventArgs());
                // Stops the session timer unconditionally and closes any replay windows still
                // listed. The loop relies on each Close raising window_Closed, which removes that
                // window from the list.
                varSessionTimer.Stop();
                varIsSessionPlaying = false;
                while(varPlaybackWindows.Count > 0) {
                    varPlaybackWindows[0].Close();
                }
            }
            catch(Exception ex) {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Fills the session list from every session_*.xml file in the history folder. A missing
        /// folder leaves the list empty, and a file whose MediaSession constructor throws is
        /// skipped.
        /// </summary>
        private void LoadSessions() {
			try{
            	this.listViewSessions.Items.Clear();

            	string filepath = GetHistoryPath();
            	DirectoryInfo di = new DirectoryInfo(filepath);
            	if(!di.Exists) return;
            	FileInfo[] files = di.GetFiles("session_*.xml");
            	foreach(FileInfo fi in files) {
					MediaSession session;
					try {
						session = new MediaSession(fi.Name);
					}
					catch {
						continue;
					}
					this.listViewSessions.Items.Add(session);
				}
			} catch(Exception ex) {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

		/// <summary>
		/// Replaces the entry list with the chosen session's entries. These are the session's own
		/// objects, so replay and deletion act on the same instances.
		/// </summary>
		private void LoadSession(MediaSession session) {
			try{
				this.listViewEntries.Items.Clear();
				foreach(MediaEntry entry in session.Entries) {
					this.listViewEntries.Items.Add(entry);
				}
			} catch(Exception ex) {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
		}

		/// <summary>
		/// Same scan as LoadSessions, for chat_*.txt files. Entries appear in the order GetFiles
		/// returns them.
		/// </summary>
		private void LoadChats() {
			try{
            	this.listViewChats.Items.Clear();

            	string filepath = GetHistoryPath();
            	DirectoryInfo di = new DirectoryInfo(filepath);
            	if(!di.Exists) return;
            	FileInfo[] files = di.GetFiles("chat_*.txt");
				foreach(FileInfo fi in files) {
					ChatFileEntry ent;
					try {
						ent = new ChatFileEntry(fi.Name);
					}
					catch {
						continue;
					}
					this.listViewChats.Items.Add(ent);
				}
			} catch(Exception ex) {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
		}

		/// <summary>
		/// Reads the whole log into the chat text box. The box is cleared first, so a failed read
		/// leaves it empty rather than showing the previous log.
		/// </summary>
		private void LoadChat(ChatFileEntry entry) {
            FileStream serverInfoStream = null;
            StreamReader serverInfoReader = null;
            try{
            	this.textBoxChatLog.Text = "";

            	string filepath = GetHistoryPath() + entry.FileName;
            	serverInfoStream = new FileStream(filepath, FileMode.Open, FileAccess.Read);
            	serverInfoReader = new StreamReader(serverInfoStream);

            	this.textBoxChatLog.Text = serverInfoReader.ReadToEnd();
			} catch(Exception ex) {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            } finally{
                // Closing the StreamReader also closes the FileStream beneath it.
                if(serverInfoReader != null) serverInfoReader.Close();
            }
		}

		/// <summary>
		/// Same scan as LoadChats, for private_*.txt files, into the private chat list.
		/// </summary>
		private void LoadPrivateChats() {
			try{
				this.listViewPrivateChats.Items.Clear();

				string filepath = GetHistoryPath();
            	DirectoryInfo di = new DirectoryInfo(filepath);
            	if(!di.Exists) return;
            	FileInfo[] files = di.GetFiles("private_*.txt");
            	foreach(FileInfo fi in files) {
					ChatFileEntry ent;
					try {
						ent = new ChatFileEntry(fi.Name);
					}
					catch {
						continue;
					}
					this.listViewPrivateChats.Items.Add(ent);
				}
			} catch(Exception ex) {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
		}

		private void LoadPrivateChat(ChatFileEntry entry) {
			FileStream serverInfoStream = null;
            StreamReader serverInfoReader = null;
            try{
            	this.textBoxPrivateLog.Text = "";

            	string filepath = GetHistoryPath() + entry.FileName;
            	// FileShare.ReadWrite lets the log be read while another stream still has it open
            	// for writing.
            	serverInfoStream = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            	serverInfoReader = new StreamReader(serverInfoStream);

            	this.textBoxPrivateLog.Text = serverInfoReader.ReadToEnd();
			} catch(Exception ex) {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            } finally{
                if(serverInfoReader != null) serverInfoReader.Close();
            }
		}

        /// <summary>
        /// Ends with a backslash, so callers append a bare file name. The folder is per user, named
        /// by NetworkManager.CurrentUser.Name.
        /// </summary>
        private string GetHistoryPath() {
            return App.AppDataPath + @"\History\" + NetworkManager.CurrentUser.Name + @"\";
        }

		/// <summary>
		/// Play needs a selected session and Play Entry a selected entry, and both need nothing
		/// playing. Stop needs something playing.
		/// </summary>
		private void SwitchButtons() {
			this.buttonPlay.IsEnabled = (this.listViewSessions.SelectedItem != null) && (!varIsSessionPlaying) && (!varIsSingleEntryPlaying);
			this.buttonPlayEntry.IsEnabled = (this.listViewEntries.SelectedItem != null) && (!varIsSessionPlaying) && (!varIsSingleEntryPlaying);
			this.buttonStop.IsEnabled = (varIsSessionPlaying || varIsSingleEntryPlaying);

		}

        /// <summary>
        /// Setting the flag before Close lets Window_Closing allow the close instead of hiding.
        /// </summary>
        public void CloseEx() {
            varClosingAllowed = true;
            Close();
        }

		/// <summary>
		/// Keeps at most one expander open: expanding one collapses the other two. Collapsing
		/// raises no Expanded event, so this handler does not recurse.
		/// </summary>
		private void expander_Expanded(object sender, RoutedEventArgs e) {
            Expander me = sender as Expander;
            if(object.ReferenceEquals(me, this.expanderChat)) {
                this.expanderPrivate.IsExpanded = false;
                this.expanderSessions.IsExpanded = false;
            } else if(object.ReferenceEquals(me, this.expanderPrivate)) {
                this.expanderChat.IsExpanded = false;
                this.expanderSessions.IsExpanded = false;
            } else if(object.ReferenceEquals(me, this.expanderSessions)) {
                this.expanderChat.IsExpanded = false;
                this.expanderPrivate.IsExpanded = false;
            }
        }
		
		/// <summary>
		/// Loads the log on every change of selection. A cleared selection leaves the text box as
		/// it was.
		/// </summary>
		private void listViewChats_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if(this.listViewChats.SelectedItem != null) {
                LoadChat((ChatFileEntry)this.listViewChats.SelectedItem);
            }
        }
        
        /// <summary>
        /// The Tag is a one-shot flag set by the right-button handler. The menu shows only if a
        /// right-click came before the opening and an item is selected. The flag is then reset, so
        /// a menu opened without a right-click stays hidden.
        /// </summary>
        private void listViewChats_ContextMenuOpening(Object sender, ContextMenuEventArgs e) {
            if(this.listViewChats.Tag.ToString() == "UnderItem") {
                if(this.listViewChats.SelectedItem != null) {
                    this.menuChatHistory.Visibility = Visibility.Visible;
                    this.menuItemDeleteSelected.IsEnabled = (this.listViewChats.SelectedItem != null);
                    this.menuItemDeleteAll.IsEnabled = (this.listViewChats.Items.Count > 0);
                }
                else {
                    this.menuChatHistory.Visibility = Visibility.Hidden;
                }
            }
            else {
                this.menuChatHistory.Visibility = Visibility.Hidden;
            }
            this.listViewChats.Tag = "";
        }

		private void listViewChats_PreviewMouseRightButtonDown(object sender, RoutedEventArgs e){
			this.listViewChats.Tag = "UnderItem";
		}
        
        /// <summary>
        /// Same one-shot Tag scheme as listViewChats_ContextMenuOpening, for the private chat menu.
        /// </summary>
        private void listViewPrivateChats_ContextMenuOpening(Object sender, ContextMenuEventArgs e) {
            if(this.listViewPrivateChats.Tag.ToString() == "UnderItem") {
                if(this.listViewPrivateChats.SelectedItem != null) {
                    this.menuPrivateChatHistory.Visibility = Visibility.Visible;
                    this.menuItemDeleteSelectedPrivate.IsEnabled = (this.listViewPrivateChats.SelectedItem != null);
                    this.menuItemDeleteAllPrivate.IsEnabled = (this.listViewPrivateChats.Items.Count > 0);
                }
                else {
                    this.menuPrivateChatHistory.Visibility = Visibility.Hidden;
                }
            }
            else {
                this.menuPrivateChatHistory.Visibility = Visibility.Hidden;
            }
            this.listViewPrivateChats.Tag = "";
        }
		
		private void listViewPrivateChats_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if(this.listViewPrivateChats.SelectedItem != null) {
                LoadPrivateChat((ChatFileEntry)this.listViewPrivateChats.SelectedItem);
            }
        }
		
		private void listViewPrivateChats_PreviewMouseRightButtonDown(object sender, RoutedEventArgs e){
			this.listViewPrivateChats.Tag = "UnderItem";
		}

		private void listViewSessions_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			// As in SwitchButtons, Play stays disabled while a session or a single entry plays.
			this.buttonPlay.IsEnabled = (this.listViewSessions.SelectedItem != null) && (!varIsSessionPlaying) && (!varIsSingleEntryPlaying);
            // A cleared selection leaves the previous session's entries listed.
            if(this.listViewSessions.SelectedItem != null) {
                LoadSession((MediaSession)this.listViewSessions.SelectedItem);
            }
        }
        
        /// <summary>
        /// Same one-shot Tag scheme, for the session menu.
        /// </summary>
        private void listViewSessions_ContextMenuOpening(Object sender, ContextMenuEventArgs e) {
            if(this.listViewSessions.Tag.ToString() == "UnderItem") {
                if(this.listViewSessions.SelectedItem != null) {
                    this.menuSessions.Visibility = Visibility.Visible;
                    this.menuItemDeleteSelectedSessions.IsEnabled = (this.listViewSessions.SelectedItem != null);
                    this.menuItemDeleteAllSessions.IsEnabled = (this.listViewSessions.Items.Count > 0);
                }
                else {
                    this.menuSessions.Visibility = Visibility.Hidden;
                }
            }
            else {
                this.menuSessions.Visibility = Visibility.Hidden;
            }
            this.listViewSessions.Tag = "";
        }
		
		private void listViewSessions_PreviewMouseRightButtonDown(object sender, RoutedEventArgs e){
			this.listViewSessions.Tag = "UnderItem";
		}

		/// <summary>
		/// Play Entry depends on the entry selection, so the button states are recomputed.
		/// </summary>
		private void listViewEntries_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			SwitchButtons();
		}

        /// <summary>
        /// Deletes every selected chat file, then reloads. The text box is cleared first because it
        /// may show one of the deleted logs.
        /// </summary>
        private void menuItemDeleteSelected_Click(object sender, RoutedEventArgs e) {
            try{
                if(this.listViewChats.SelectedItem == null) {
                    return;
                }

                this.textBoxChatLog.Text = "";
                ChatFileEntry ent;
                string filepath;
                foreach(object item in this.listViewChats.SelectedItems) {
                    ent = item as ChatFileEntry;
                    filepath = GetHistoryPath() + ent.FileName;
                    File.Delete(filepath);
                }
                // Index 0 is removed each time because the selection shrinks with every removal.
                while(this.listViewChats.SelectedItems.Count > 0) {
                    this.listViewChats.SelectedItems.RemoveAt(0);
                }
                LoadChats();
            } catch(Exception ex) {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Asks for confirmation, then deletes every listed chat file. A failure on one file ends
        /// the loop, and the reload in finally shows which files remain.
        /// </summary>
        private void menuItemDeleteAll_Click(object sender, RoutedEventArgs e) {
            try{
                if(this.listViewChats.Items.Count == 0) {
					return;
                }
				

				// A false answer from MessageWindow.Show returns before anything is deleted.
				if(!MessageWindow.Show("Do you really want to delete all chat history files?", true, this)) {
					return;
				}

				this.textBoxChatLog.Text = "";
                string filepath;
                foreach(ChatFileEntry ent in this.listViewChats.Items) {
					filepath = GetHistoryPath() + ent.FileName;
					File.Delete(filepath);
                }
				LoadChats();
			} catch(Exception ex) {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
			} finally{
				LoadChats();
			}
		}
		
		/// <summary>
		/// Same as menuItemDeleteSelected_Click, for the private chat list and its text box.
		/// </summary>
		private void menuItemDeleteSelectedPrivate_Click(object sender, RoutedEventArgs e) {
            try{
                if(this.listViewPrivateChats.SelectedItem == null) {
                    return;
                }

                this.textBoxPrivateLog.Text = "";
                ChatFileEntry ent;
                string filepath;
                foreach(object item in this.listViewPrivateChats.SelectedItems) {
                    ent = item as ChatFileEntry;
                    filepath = GetHistoryPath() + ent.FileName;
                    File.Delete(filepath);
                }
                while(this.listViewPrivateChats.SelectedItems.Count > 0) {
                    this.listViewPrivateChats.SelectedItems.RemoveAt(0);
                }
                LoadPrivateChats();
            } catch(Exception ex) {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Same as menuItemDeleteAll_Click, for private chat files.
        /// </summary>
        private void menuItemDeleteAllPrivate_Click(object sender, RoutedEventArgs e) {
            try{
                if(this.listViewPrivateChats.Items.Count == 0) {
					return;
                }
				
				if(!MessageWindow.Show("Do you really want to delete all private chat history files?", true, this)) {
					return;
				}

				this.textBoxPrivateLog.Text = "";
                string filepath;
                foreach(ChatFileEntry ent in this.listViewPrivateChats.Items) {
					filepath = GetHistoryPath() + ent.FileName;
					File.Delete(filepath);
                }
				LoadPrivateChats();
			} catch(Exception ex) {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
			} finally{
				LoadPrivateChats();
			}
		}

		/// <summary>
		/// Deletes each selected session with its data files, then reloads. The entry list is
		/// emptied first because it may show entries of a deleted session.
		/// </summary>
		private void menuItemDeleteSelectedSessions_Click(object sender, RoutedEventArgs e) {
			try{
				if(this.listViewSessions.SelectedItem == null) {
					return;
				}

				this.listViewEntries.Items.Clear();
				foreach(object item in this.listViewSessions.SelectedItems) {
					DeleteSession(item as MediaSession);
				}
				LoadSessions();
			} catch(Exception ex) {
				SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
			}
		}

		/// <summary>
		/// Asks for confirmation, then deletes every listed session with its data files.
		/// </summary>
		private void menuItemDeleteAllSessions_Click(object sender, RoutedEventArgs e) {
			try{
				if(this.listViewSessions.Items.Count == 0) {
					return;
				}

				if(!MessageWindow.Show("Do you really want to delete all recorded sessions?", true, this)) {
					return;
				}

				this.listViewEntries.Items.Clear();
				foreach(MediaSession session in this.listViewSessions.Items) {
					DeleteSession(session);
				}
			} catch(Exception ex) {
				SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
			} finally{
				// Reloaded even after a failed delete so the list shows which sessions remain.
				LoadSessions();
			}
		}

		/// <summary>
		/// Deletes the entries' data files, then the index. An entry read for the list keeps its
		/// data file open, and Windows refuses to delete an open file, so each is closed first.
		/// </summary>
		private void DeleteSession(MediaSession session) {
			foreach(MediaEntry entry in session.Entries) {
				entry.Close();
				File.Delete(GetHistoryPath() + entry.FileName);
			}
			File.Delete(GetHistoryPath() + session.FileName);
		}
		
		/// <summary>
		/// Maps elapsed replay time onto the recording's clock. With varFirstStart at 10:00:00 and
		/// 3.5 s elapsed, entries starting at or before 10:00:03.5 and not yet playing are started
		/// on this tick.
		/// </summary>
		private void varSessionTimer_Tick(object sender, EventArgs e) {
			DateTime time = varFirstStart + varSessionWatch.Elapsed;
            textBlockTime.Text = varSessionWatch.Elapsed.ToString();
			// Past the recorded end, the replay stops itself: windows are closed, players stopped,
			// and the flag and buttons reset as buttonStop_Click does.
			if(time > varLastEnd) {
                while(varPlaybackWindows.Count > 0) {
                    varPlaybackWindows[0].Close();
                }
				// A player leaves the list only through a dispatcher callback, which cannot run
				// while this handler holds the UI thread, so each is stopped once and the list
				// cleared here.
				foreach(AudioStreamPlayback playback in varAudioPlaybacks) {
					playback.StopPlayback();
				}
				varAudioPlaybacks.Clear();
				varSessionTimer.Stop();
				varIsSessionPlaying = false;
				SwitchButtons();
				return;
			}
			// Playing is set before anything starts, so later ticks skip the entry. An entry of
			// any other type is only marked.
			foreach(MediaEntry entry in varCurrent.Entries.Where(x => (x.Start <= time && x.Playing == false))) {
                entry.Playing = true;
				if(entry.Type == StreamTypes.Video) {
					VideoPlaybackWindow window = new VideoPlaybackWindow();
					// Subscribed before the window is listed and started, so a window the user
					// closes also leaves varPlaybackWindows.
					window.Closed += new EventHandler(window_Closed);
                    varPlaybackWindows.Add(window);
					window.StartPlayback(entry);
				} else if(entry.Type == StreamTypes.Audio) {
					AudioStreamPlayback playback = new AudioStreamPlayback();
					playback.PlaybackStopped += new EventHandler(playback_PlaybackStopped);
					playback.PlaybackError += new EventHandler(playback_PlaybackError);
					varAudioPlaybacks.Add(playback);
					playback.StartPlayback(entry);
				}
			}
		}
		
		/// <summary>
		/// The single-entry replay has no end check here. It ends through its player's close or
		/// stop callback.
		/// </summary>
		private void varEntryTimer_Tick(object sender, EventArgs e) {
            textBlockTime.Text = varEntryWatch.Elapsed.ToString();
		}

        /// <summary>
        /// Keeps varPlaybackWindows in step with the open windows. The close loops depend on this
        /// removal to end.
        /// </summary>
        private void window_Closed(object sender, EventArgs e) {
            VideoPlaybackWindow win = sender as VideoPlaybackWindow;
            varPlaybackWindows.Remove(win);
        }

        /// <summary>
        /// Removal is queued on the dispatcher, so the list is changed only on the UI thread.
        /// </summary>
        private void playback_PlaybackStopped(object sender, EventArgs e) {
			this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new EventHandler((a, b) => {
					AudioStreamPlayback player = sender as AudioStreamPlayback;
					varAudioPlaybacks.Remove(player);
				}), null, new object[1]);
		}

        /// <summary>
        /// An error ends the player the same way as a normal stop: it is removed from the list on
        /// the UI thread.
        /// </summary>
        private void playback_PlaybackError(object sender, EventArgs e) {
			this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new EventHandler((a, b) => {
					AudioStreamPlayback player = sender as AudioStreamPlayback;
					varAudioPlaybacks.Remove(player);
				}), null, new object[1]);
		}

		/// <summary>
		/// Starts replay of the selected session. Pressing Play for the session already playing
		/// does nothing.
		/// </summary>
		private void buttonPlay_Click(object sender, RoutedEventArgs e) {
			try {
				if(varIsSessionPlaying && (varCurrent == this.listViewSessions.SelectedItem as MediaSession)) {
					return;
				}
				varCurrent = this.listViewSessions.SelectedItem as MediaSession;
				// Reset is called on the session before each run. The stopwatch is reset too, so
				// elapsed time counts from this press.
				varCurrent.Reset();
				varFirstStart = varCurrent.ActualStart;
				varLastEnd = varCurrent.ActualEnd;
				varIsSessionPlaying = true;
				SwitchButtons();
				varSessionWatch.Reset();
				varSessionWatch.Start();
				varSessionTimer.Start();
			} catch(Exception ex) {
				SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
			}
		}

		/// <summary>
		/// Plays the selected entry alone, timed by varEntryWatch. The entry's player decides when
		/// it ends, and a cleanup closure then clears the flag, the player field and the timer.
		/// </summary>
		private void buttonPlayEntry_Click(object sender, RoutedEventArgs e) {
			try {
				if(varIsSingleEntryPlaying && (varCurrentEntry == this.listViewEntries.SelectedItem as MediaEntry)) {
					return;
				}
				varCurrentEntry = this.listViewEntries.SelectedItem as MediaEntry;
				if(varCurrentEntry.Type == StreamTypes.Video) {
					varSingleVideoPlayback = new VideoPlaybackWindow();
					varIsSingleEntryPlaying = true;
					SwitchButtons();
					EventHandler closed = new EventHandler((a, b) => {
                            varIsSingleEntryPlaying = false;
                            SwitchButtons();
                            varSingleVideoPlayback = null;
                            varEntryTimer.Stop();
						}
					);
					// Cleanup is queued through the dispatcher from Closed rather than run inline.
					varSingleVideoPlayback.Closed += new EventHandler((a, b) => {
						this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, closed, null, new object[1]);
					});
					varEntryWatch.Reset();
					varEntryWatch.Start();
					varEntryTimer.Start();
					varSingleVideoPlayback.StartPlayback(varCurrentEntry);
				} else if(varCurrentEntry.Type == StreamTypes.Audio) {
					varSingleAudioPlayback = new AudioStreamPlayback();
					varIsSingleEntryPlaying = true;
					SwitchButtons();
					EventHandler closed = new EventHandler((a, b) => {
						varIsSingleEntryPlaying = false;
						SwitchButtons();
						varSingleAudioPlayback = null;
						varEntryTimer.Stop();
						}
					);
					// An error and a normal stop end the replay through the same queued cleanup.
					EventHandler stopped = new EventHandler((a, b) => {
							this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, closed, null, new object[1]);
						}
						);
					varSingleAudioPlayback.PlaybackError += stopped;
					varSingleAudioPlayback.PlaybackStopped += stopped;
					varEntryWatch.Reset();
					varEntryWatch.Start();
					varEntryTimer.Start();
					varSingleAudioPlayback.StartPlayback(varCurrentEntry);
				}
			} catch(Exception ex) {
				SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
			}
		}
		
		/// <summary>
		/// Stops whichever replay is active. For a single entry it only closes or stops the player,
		/// and the queued cleanup then clears the flag and the timer.
		/// </summary>
		private void buttonStop_Click(object sender, RoutedEventArgs e) {
			try {
				if(varIsSessionPlaying) {
					while(varPlaybackWindows.Count > 0) {
						varPlaybackWindows[0].Close();
					}
					foreach(AudioStreamPlayback playback in varAudioPlaybacks) {
						playback.StopPlayback();
					}
					// Cleared here because the players' removal callbacks are queued and would
					// only run after this method returns.
					varAudioPlaybacks.Clear();
					varSessionTimer.Stop();
					varIsSessionPlaying = false;
					SwitchButtons();
				} else if(varIsSingleEntryPlaying) {
					if(varSingleVideoPlayback != null) {
						varSingleVideoPlayback.Close();
					} else if(varSingleAudioPlayback != null) {
						varSingleAudioPlayback.StopPlayback();
					}
				}
			} catch(Exception ex) {
				SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), ex);
			}
		}
	}
}
