/*
 * Lets the user edit client settings in a dialog. ReloadSettings copies ClientSettings into the
 * controls, and it builds maps from each combo box position to the device Guid or quality value
 * shown there. The event handlers change only the controls and copied AlertInfo objects.
 * buttonOK_Click turns the selections back into values through those maps, replaces the settings
 * objects and saves them. When no user is logged in, only the network section is shown and only
 * network settings are saved. After the dialog closes, callers read ShowTimeChanged and
 * AudioDeviceChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Client.Audio;
using Client.Tools;
using Client.Settings;
using Client.Network;

namespace Client
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Client.Controls.SkinnedWindow
    {
        #region Variables

        /// <summary>
        /// Set true while ReloadSettings runs, so comboBoxVideoIn_SelectionChanged ignores the
        /// selection changes the reload itself makes.
        /// </summary>
        bool               varIsLoading             = false;
        /// <summary>
        /// Set only when OK saves a show-time value that differs from the stored one; exposed
        /// through ShowTimeChanged.
        /// </summary>
        bool               varShowTimeChanged       = false;
        /// <summary>
        /// Recomputed on each logged-in OK that has an audio device: true when the in device, out
        /// device or quality differs from what was stored.
        /// </summary>
        bool               varAudioDeviceChanged    = false;
        /// <summary>
        /// Maps a combo box position to the Guid of the device shown there, because the box holds
        /// only display names; rebuilt on each reload.
        /// </summary>
        Dictionary<int, Guid>      varAudioInGuids          = new Dictionary<int,Guid>();
        /// <summary>
        /// The same map for output devices.
        /// </summary>
        Dictionary<int, Guid>      varAudioOutGuids         = new Dictionary<int,Guid>();
        /// <summary>
        /// The expanders handled as a group by expander_Expanded.
        /// </summary>
        List<Expander>     varExpanders             = new List<Expander>();
        /// <summary>
        /// Maps a position in comboBoxVideoQuality to the stored quality value; filled in the
        /// constructor with positions 0 to 4.
        /// </summary>
        Dictionary<int, int>       varVideoQualityMap       = new Dictionary<int, int>();
        /// <summary>
        /// The same map for audio quality; position 0 maps to value 0, which ReloadSettings must
        /// allow for.
        /// </summary>
        Dictionary<int, int>       varAudioQualityMap       = new Dictionary<int, int>();
        /// <summary>
        /// Editable copies of the stored alerts, keyed by code. The list view shows these copies,
        /// so edits reach ClientSettings only when OK builds a new AlertsSettings from them.
        /// </summary>
        Dictionary<AlertCodes, AlertInfo> varAlerts           = new Dictionary<AlertCodes, AlertInfo>();

        #endregion

        #region Initialize

        public SettingsWindow()
        {
            InitializeComponent();

            varExpanders.Add(expanderGeneral);
            varExpanders.Add(expanderAudio);
            varExpanders.Add(expanderVideo);
            varExpanders.Add(expanderNetwork);
            varExpanders.Add(expanderAlerts);
            
            // Items.Add returns the new item's position, so the map keys follow the order of
            // adding: Low is 0 and High is 4. ReloadSettings uses position 2, Average, as its
            // fallback.
            int index = comboBoxVideoQuality.Items.Add("Low");
            varVideoQualityMap.Add(index, 1);

            index = comboBoxVideoQuality.Items.Add("Near Average");
            varVideoQualityMap.Add(index, 15);

            index = comboBoxVideoQuality.Items.Add("Average");
            varVideoQualityMap.Add(index, 31);

            index = comboBoxVideoQuality.Items.Add("Near High");
            varVideoQualityMap.Add(index, 45);

            index = comboBoxVideoQuality.Items.Add("High");
            varVideoQualityMap.Add(index, 62);
         
            index = comboBoxAudioQuality.Items.Add("Low");
            varAudioQualityMap.Add(index, 0);

            index = comboBoxAudioQuality.Items.Add("Near Average");
            varAudioQualityMap.Add(index, 3);

            index = comboBoxAudioQuality.Items.Add("Average");
            varAudioQualityMap.Add(index, 5);

            index = comboBoxAudioQuality.Items.Add("Near High");
            varAudioQualityMap.Add(index, 8);

            index = comboBoxAudioQuality.Items.Add("High");
            varAudioQualityMap.Add(index, 10);
            
            // The items are the enum values themselves, so ReloadSettings selects the stored
            // shortcut by value and OK casts SelectedItem straight back.
            foreach (SendShortcuts s in Enum.GetValues(typeof(SendShortcuts)))
            {
                comboBoxChatSendShortcuts.Items.Add(s);
            }
        }

        /// <summary>
        /// Rebuilds the alert list from stored settings, copying each AlertInfo into varAlerts so
        /// that check box and file edits touch only the copies; Cancel therefore leaves the stored
        /// alerts as they were.
        /// </summary>
        private void ReloadAlertsSettings()
        {
            listViewAlerts.Items.Clear();

            varAlerts.Clear();
            foreach (AlertInfo alert in ClientSettings.Alerts.Alerts.Values)
            {
                varAlerts.Add(alert.Code, new AlertInfo(alert.Code, alert.PlaySound, alert.SoundPath, alert.ShowNotice));
                listViewAlerts.Items.Add(varAlerts[alert.Code]);
            }

            checkBoxEnableAlerts.IsChecked = ClientSettings.Alerts.EnableAlerts;
            listViewAlerts.IsEnabled = checkBoxEnableAlerts.IsChecked.Value;
            // Selecting the first item fires listViewAlerts_SelectionChanged, which fills the
            // per-alert controls.
            if (listViewAlerts.IsEnabled)
            {
                listViewAlerts.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Reads host and port from the text boxes into the caller's variables. Leading spaces are
        /// ignored for the port: a blank port gives 5555, " 8080" gives 8080, and text that isn't a
        /// whole number from 0 to 65535, such as "70000", throws. A blank host keeps the caller's
        /// value; otherwise the text is taken as typed.
        /// </summary>
        private void UpdateNetworkSettings(ref string host, ref ushort port)
        {
            if (textBoxPort.Text.TrimStart(' ').Length > 0)
            {
                if (!ushort.TryParse(textBoxPort.Text.TrimStart(' '), out port))
                {
                    throw new Exception("Port value is not valid.");
                }
            }
            else
            {
                port = 5555;
            }

            if (textBoxHost.Text.TrimStart(' ').Length > 0)
            {
                host = textBoxHost.Text;
            }
        }

        /// <summary>
        /// Fills every control from ClientSettings. Each section clears its controls first, so the
        /// method can run again; errors are logged, not shown.
        /// </summary>
        public void ReloadSettings()
        {
            try
            {
                varIsLoading = true;

                // The device pickers can be edited only when there is no audio engine yet, or when
                // the engine can be restarted with another device.
                bool audio = AudioStreamsManager.DS == null || AudioStreamsManager.DS.CanReinitialize;

                #region Audio In

                comboBoxAudioIn.Items.Clear();
                varAudioInGuids.Clear();

                if (ClientSettings.AudioInAvailable)
                {
                    // Defaults to 0, so if the stored device isn't listed, the first device is
                    // selected.
                    int audioDeviceIndex = 0;
                    int tempIndex = 0;
                    foreach (Guid g in ClientSettings.AudioInDevices.Keys)
                    {
                        tempIndex = comboBoxAudioIn.Items.Add(ClientSettings.AudioInDevices[g]);
                        varAudioInGuids.Add(tempIndex, g);

                        if (g == ClientSettings.Audio.InDevice)
                        {
                            audioDeviceIndex = tempIndex;
                        }
                    }

                    // Guards an empty device list, where 0 is not a valid position.
                    if (audioDeviceIndex < comboBoxAudioIn.Items.Count)
                    {
                        comboBoxAudioIn.SelectedIndex = audioDeviceIndex;
                    }

                    // A stored quality of 8 gives position 3. When no value matches,
                    // FirstOrDefault returns (0, 0), which equals the real Low entry. So the
                    // ContainsValue check decides whether to use the result, and an unknown
                    // quality falls back to position 2.
                    KeyValuePair<int, int> kvp = varAudioQualityMap.FirstOrDefault(x => x.Value == ClientSettings.Audio.Quality);

                    tempIndex = 2; // Index of the Average/Default value.
                    if (varAudioQualityMap.ContainsValue(ClientSettings.Audio.Quality))
                    {
                        tempIndex = kvp.Key;
                    }

                    comboBoxAudioQuality.SelectedIndex = tempIndex;

                    checkBoxAutoAudio.IsChecked = ClientSettings.Audio.AudioAuto;

                    comboBoxAudioIn.IsEnabled = audio;
                    comboBoxAudioQuality.IsEnabled = audio;
                    // The auto check box stays usable even when device changes are locked.
                    checkBoxAutoAudio.IsEnabled = true;
                }
                else
                {
                    comboBoxAudioIn.IsEnabled = false;
                    comboBoxAudioQuality.IsEnabled = false;
                    checkBoxAutoAudio.IsEnabled = false;
                }

                #endregion

                #region Audio Out

                comboBoxAudioOut.Items.Clear();
                varAudioOutGuids.Clear();

                if (ClientSettings.AudioOutAvailable)
                {
                    // As for input, an unknown stored device falls back to the first entry.
                    int audioDeviceIndex = 0;
                    int tempIndex = 0;
                    foreach (Guid g in ClientSettings.AudioOutDevices.Keys)
                    {
                        tempIndex = comboBoxAudioOut.Items.Add(ClientSettings.AudioOutDevices[g]);
                        varAudioOutGuids.Add(tempIndex, g);

                        if (g == ClientSettings.Audio.OutDevice)
                        {
                            audioDeviceIndex = tempIndex;
                        }
                    }

                    if (audioDeviceIndex < comboBoxAudioOut.Items.Count)
                    {
                        comboBoxAudioOut.SelectedIndex = audioDeviceIndex;
                    }

                    comboBoxAudioOut.IsEnabled = audio;
                }
                else
                {
                    comboBoxAudioOut.IsEnabled = false;
                }

                #endregion

                #region Video In

                comboBoxVideoIn.Items.Clear();
                comboBoxResolutions.Items.Clear();

                if (ClientSettings.VideoInAvailable)
                {
                    foreach (string g in ClientSettings.VideoDevices)
                    {
                        comboBoxVideoIn.Items.Add(g);
                    }

                    // The stored index is used directly as a position, so it is applied only when
                    // it falls within the current device list; otherwise nothing is selected.
                    if (ClientSettings.Video.DeviceIndex > -1 && ClientSettings.Video.DeviceIndex < comboBoxVideoIn.Items.Count)
                    {
                        comboBoxVideoIn.SelectedIndex = ClientSettings.Video.DeviceIndex;
                    }

                    foreach (Resolution r in ClientSettings.Video.SupportedResolutions)
                    {
                        comboBoxResolutions.Items.Add(r.ToString());
                    }

                    // Checked against SupportedResolutions, the same list just added to the box,
                    // so positions line up.
                    if (ClientSettings.Video.ResolutionIndex > -1 && ClientSettings.Video.ResolutionIndex < ClientSettings.Video.SupportedResolutions.Count)
                    {
                        comboBoxResolutions.SelectedIndex = ClientSettings.Video.ResolutionIndex;
                    }

                    // No video quality value is 0, so a (0, 0) result means no match. A stored 45
                    // gives position 3; a stored 20 gives the Average position 2.
                    KeyValuePair<int, int> kvp = varVideoQualityMap.FirstOrDefault(x => x.Value == ClientSettings.Video.Quality);

                    int index = 2; // Index of the Average value.
                    if (!kvp.Equals(default(KeyValuePair<int, int>)))
                    {
                        index = kvp.Key;
                    }

                    comboBoxVideoQuality.SelectedIndex = index;

                    // A MaxFPS of -1 means the device gives no limit, and it is treated as 30.
                    int fps = ClientSettings.Video.MaxFPS == -1 ? 30 : ClientSettings.Video.MaxFPS;

                    comboBoxFPS.Items.Clear();
                    // Steps of 5 up to the lower of the device limit and 30: MaxFPS 12 gives 5 and
                    // 10, and MaxFPS -1 gives 5 through 30.
                    for (int i = 5; i <= fps && i <= 30; i += 5)
                    {
                        comboBoxFPS.Items.Add(i);
                    }

                    // The items are boxed ints, so IndexOf matches the stored rate by value. A
                    // rate not in the list selects the second entry: a stored 15 with MaxFPS 12
                    // selects 10.
                    index = comboBoxFPS.Items.IndexOf(ClientSettings.Video.FPS);

                    index = index < 0 ? 1 : index;

                    comboBoxFPS.SelectedIndex = index;

                    checkBoxAutoVideo.IsChecked = ClientSettings.Video.VideoAuto;

                    comboBoxVideoIn.IsEnabled = true;
                    comboBoxResolutions.IsEnabled = true;
                    comboBoxFPS.IsEnabled = true;
                    comboBoxVideoQuality.IsEnabled = true;
                    checkBoxAutoVideo.IsEnabled = true;
                }
                else
                {
                    comboBoxVideoIn.IsEnabled = false;
                    comboBoxResolutions.IsEnabled = false;
                    comboBoxFPS.IsEnabled = false;
                    comboBoxVideoQuality.IsEnabled = false;
                    checkBoxAutoVideo.IsEnabled = false;
                }

                #endregion

                #region Network

                textBoxHost.Text = ClientSettings.Network.Host;
                textBoxPort.Text = ClientSettings.Network.Port.ToString();

                #endregion

                #region General

                checkBoxChatHistory.IsChecked = ClientSettings.General.SaveChatHistory;
                checkBoxPrivateHistory.IsChecked = ClientSettings.General.SavePrivateChatHistory;
                checkBoxRunAtStartup.IsChecked = ClientSettings.General.RunAtStartup;
                checkBoxShowTime.IsChecked = ClientSettings.General.ShowTimeInChatLog;
                comboBoxChatSendShortcuts.SelectedItem = ClientSettings.General.ChatSendShortcut;
                checkBoxAutoRecord.IsChecked = ClientSettings.General.AutoRecordStreams;

                // Without login settings, the three login check boxes keep whatever state they
                // had.
                if (ClientSettings.Login != null)
                {
                    checkBoxSaveUserName.IsChecked = ClientSettings.Login.SaveUserName;
                    checkBoxSavePassword.IsChecked = ClientSettings.Login.SavePassword;
                    checkBoxAutoLogin.IsChecked = ClientSettings.Login.AutoLogin;
                }

                #endregion

                #region Alerts

                ReloadAlertsSettings();

                #endregion

                // Cleared only at the end, so handlers fired by the selections above still see
                // loading.
                varIsLoading = false;
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }
        }
        
        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a logged-in user only the network expander stays visible, matching
            // buttonOK_Click, which then saves only network settings.
            Visibility v = NetworkManager.CurrentUser == null ? Visibility.Collapsed : Visibility.Visible;

            expanderVideo.Visibility = v;
            expanderAudio.Visibility = v;
            expanderGeneral.Visibility = v;
            expanderAlerts.Visibility = v;

            ReloadSettings();
        }

        #region Save, Cancel

        /// <summary>
        /// Copies control values back into ClientSettings and saves them. Any exception is shown to
        /// the user and the window stays open.
        /// </summary>
        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Defaults that UpdateNetworkSettings keeps when the host box is blank.
                string host = "chat.example";
                ushort port = 5555;

                if (NetworkManager.CurrentUser == null)
                {
                    // May throw on a bad port before anything is assigned.
                    UpdateNetworkSettings(ref host, ref port);

                    ClientSettings.Network = new NetworkSettings(host, port);
                    ClientSettings.Save(SettingCategories.NetworkSettings);

                    // Setting DialogResult closes a window opened with ShowDialog.
                    DialogResult = true;
                    return;
                }

                Guid guid;
                // When the selected position isn't mapped, for example when nothing is selected,
                // TryGetValue leaves guid as Guid.Empty. That is an error only when input devices
                // exist; otherwise Guid.Empty is saved.
                if (!varAudioInGuids.TryGetValue(comboBoxAudioIn.SelectedIndex, out guid) && ClientSettings.AudioInAvailable)
                {
                    throw new Exception("Currently selected Audio In Device is not valid.");
                }

                Guid guid2;
                if (!varAudioOutGuids.TryGetValue(comboBoxAudioOut.SelectedIndex, out guid2) && ClientSettings.AudioOutAvailable)
                {
                    throw new Exception("Currently selected Audio Out Device is not valid.");
                }

                int audioQuality;
                if (ClientSettings.AudioInAvailable || ClientSettings.AudioOutAvailable)
                {
                    // The quality box is filled only when an input device exists; with none, the
                    // stored quality is kept.
                    audioQuality = comboBoxAudioQuality.SelectedIndex < 0 ? ClientSettings.Audio.Quality : varAudioQualityMap[comboBoxAudioQuality.SelectedIndex];

                    // Compared against the values still stored, so this must run before
                    // ClientSettings.Audio is replaced.
                    varAudioDeviceChanged = ClientSettings.Audio.InDevice != guid;
                    varAudioDeviceChanged |= ClientSettings.Audio.OutDevice != guid2;
                    varAudioDeviceChanged |= ClientSettings.Audio.Quality != audioQuality;

                    ClientSettings.Audio = new AudioSettings(guid, guid2, audioQuality, checkBoxAutoAudio.IsChecked.Value);
                }

                if (ClientSettings.VideoInAvailable)
                {
                    // Both values are looked up from the current selection by position, so each
                    // box needs an item selected.
                    int videoQuality = varVideoQualityMap[comboBoxVideoQuality.SelectedIndex];
                    int fps = (int)comboBoxFPS.Items[comboBoxFPS.SelectedIndex];

                    // With no device selected (a saved index past the list), -1 and an empty name
                    // are saved, which mean nothing is selected.
                    ClientSettings.Video = new VideoSettings(comboBoxVideoIn.SelectedIndex, comboBoxVideoIn.SelectedIndex < 0 ? "" : comboBoxVideoIn.Items[comboBoxVideoIn.SelectedIndex].ToString(), comboBoxResolutions.SelectedIndex, fps, videoQuality, checkBoxAutoVideo.IsChecked.Value);
                }

                // Compared before ClientSettings.General is replaced below.
                if (ClientSettings.General.ShowTimeInChatLog != checkBoxShowTime.IsChecked.Value)
                {
                    varShowTimeChanged = true;
                }

                ClientSettings.General = new GeneralSettings(checkBoxChatHistory.IsChecked.Value, checkBoxPrivateHistory.IsChecked.Value, checkBoxRunAtStartup.IsChecked.Value, checkBoxShowTime.IsChecked.Value, (SendShortcuts)comboBoxChatSendShortcuts.SelectedItem, checkBoxAutoRecord.IsChecked.Value);

                // A bad port throws here, after the audio, video and general settings above are
                // already assigned in memory; the save below is then skipped.
                UpdateNetworkSettings(ref host, ref port);

                ClientSettings.Network = new NetworkSettings(host, port);

                // The login settings are changed in place rather than replaced.
                if (ClientSettings.Login != null)
                {
                    ClientSettings.Login.AutoLogin = checkBoxAutoLogin.IsChecked.Value;
                    ClientSettings.Login.SaveUserName = checkBoxSaveUserName.IsChecked.Value;
                    ClientSettings.Login.SavePassword = checkBoxSavePassword.IsChecked.Value;
                }

                // varAlerts holds the edited copies, including sound paths picked in
                // buttonSelectSoundFile_Click.
                ClientSettings.Alerts = new AlertsSettings(varAlerts, checkBoxEnableAlerts.IsChecked.Value);

                // One save covers every category changed above.
                ClientSettings.Save(SettingCategories.All);

                DialogResult = true;
            }
            catch (Exception ex)
            {
                // DialogResult is left unset, so the user can correct the input and press OK
                // again.
                App.ShowException(this, ex);
            }
        }

        /// <summary>
        /// Nothing is written back, and the alert edits were made only on copies.
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        #endregion

        #region Events

        /// <summary>
        /// Plays the sound for the selected alert's code; any failure is only logged.
        /// </summary>
        private void buttonPlaySound_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (listViewAlerts.SelectedItem != null)
                {
                    AlertInfo ai = listViewAlerts.SelectedItem as AlertInfo;
                    AudioStreamsManager.PlaySound(ai.Code);
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }
        }

        private void buttonSelectSoundFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (listViewAlerts.SelectedItem != null)
                {
                    AlertInfo ai = listViewAlerts.SelectedItem as AlertInfo;
                    AlertCodes code = ai.Code;

                    Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();

                    openFileDialog.Filter = "WAV Files (.wav)|*.wav";
                    openFileDialog.CheckFileExists = true;
                    // Browsing starts in the folder of the stored sound path, not of an edited
                    // one.
                    openFileDialog.InitialDirectory = System.IO.Path.GetDirectoryName(ClientSettings.Alerts.Alerts[code].SoundPath);

                    if (openFileDialog.ShowDialog().Value)
                    {
                        // Written to the copy in varAlerts; it is saved only if OK follows.
                        ai.SoundPath = openFileDialog.FileName;
                        textBlockSoundPath.Text = ai.SoundPathShort;
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Rebuilds the resolution list when the user picks another device, using a temporary
        /// VideoSettings for the selected device index to get that device's supported resolutions.
        /// </summary>
        private void comboBoxVideoIn_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (varIsLoading)
                {
                    return;
                }

                VideoSettings vs = new VideoSettings(comboBoxVideoIn.SelectedIndex, "", 320, 200, 15, 30, checkBoxAutoVideo.IsChecked.Value);

                comboBoxResolutions.Items.Clear();

                int resolutionIndex = 0;
                int tempIndex = 0;
                foreach (Resolution r in vs.SupportedResolutions)
                {
                    tempIndex = comboBoxResolutions.Items.Add(r.ToString());

                    // Selects the entry matching the stored width and height; if none matches, the
                    // first entry is selected.
                    if ((ClientSettings.Video.Width == r.Width && ClientSettings.Video.Height == r.Height))
                    {
                        resolutionIndex = tempIndex;
                    }
                }

                // Guards an empty resolution list.
                if (resolutionIndex < comboBoxResolutions.Items.Count)
                {
                    comboBoxResolutions.SelectedIndex = resolutionIndex;
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// When one expander opens, every other expander in varExpanders collapses, so at most one
        /// section is open at a time.
        /// </summary>
        private void expander_Expanded(object sender, RoutedEventArgs e)
        {
            Expander current = sender as Expander;

            foreach (Expander ex in varExpanders)
            {
                if (ex != current)
                {
                    ex.IsExpanded = false;
                }
            }
        }

        /// <summary>
        /// Auto login is allowed only when both the user name and the password are saved. When it
        /// becomes disabled it is also unchecked, so clearing either box turns auto login off.
        /// </summary>
        private void checkBoxSaveUserName_Checked(object sender, RoutedEventArgs e)
        {
            checkBoxAutoLogin.IsEnabled = checkBoxSaveUserName.IsChecked.Value && checkBoxSavePassword.IsChecked.Value;
            checkBoxAutoLogin.IsChecked = checkBoxAutoLogin.IsChecked.Value && checkBoxAutoLogin.IsEnabled;
        }

        /// <summary>
        /// The same rule, applied from the password box.
        /// </summary>
        private void checkBoxSavePassword_Checked(object sender, RoutedEventArgs e)
        {
            checkBoxAutoLogin.IsEnabled = checkBoxSaveUserName.IsChecked.Value && checkBoxSavePassword.IsChecked.Value;
            checkBoxAutoLogin.IsChecked = checkBoxAutoLogin.IsChecked.Value && checkBoxAutoLogin.IsEnabled;
        }

        /// <summary>
        /// Turning alerts off clears the selection, and listViewAlerts_SelectionChanged then
        /// disables the per-alert controls; turning alerts on selects the first alert.
        /// </summary>
        private void checkBoxEnableAlerts_Checked(object sender, RoutedEventArgs e)
        {
            listViewAlerts.IsEnabled = checkBoxEnableAlerts.IsChecked.Value;

            if (!listViewAlerts.IsEnabled)
            {
                listViewAlerts.SelectedIndex = -1;
            }
            else
            {
                listViewAlerts.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Stores the check box state on the selected copy. This also runs when
        /// listViewAlerts_SelectionChanged sets the box, which writes back the value just read.
        /// </summary>
        private void checkBoxPlaySound_Checked(object sender, RoutedEventArgs e)
        {
            if (listViewAlerts.SelectedItem != null)
            {
                AlertInfo ai = listViewAlerts.SelectedItem as AlertInfo;
                ai.PlaySound = checkBoxPlaySound.IsChecked.Value;
            }
        }

        /// <summary>
        /// The same as checkBoxPlaySound_Checked, for the notice flag.
        /// </summary>
        private void checkBoxShowNotice_Checked(object sender, RoutedEventArgs e)
        {
            if (listViewAlerts.SelectedItem != null)
            {
                AlertInfo ai = listViewAlerts.SelectedItem as AlertInfo;
                ai.ShowNotice = checkBoxShowNotice.IsChecked.Value;
            }
        }

        #endregion

        /// <summary>
        /// Read by the caller after the dialog closes, to learn what changed.
        /// </summary>
        public bool ShowTimeChanged { get { return varShowTimeChanged; } }
        public bool AudioDeviceChanged { get { return varAudioDeviceChanged; } }

        /// <summary>
        /// Shows the selected alert's options in the shared controls, or clears and disables them
        /// when nothing is selected.
        /// </summary>
        private void listViewAlerts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listViewAlerts.SelectedItem != null)
            {
                checkBoxPlaySound.IsEnabled = true;
                checkBoxShowNotice.IsEnabled = true;
                buttonPlaySound.IsEnabled = true;
                buttonSelectSoundFile.IsEnabled = true;
                textBlockSoundPath.IsEnabled = true;

                AlertInfo ai = listViewAlerts.SelectedItem as AlertInfo;
                checkBoxShowNotice.IsChecked = ai.ShowNotice;
                checkBoxPlaySound.IsChecked = ai.PlaySound;
                textBlockSoundPath.Text = ai.SoundPathShort;
            }
            else
            {
                checkBoxPlaySound.IsEnabled = false;
                checkBoxShowNotice.IsEnabled = false;
                buttonPlaySound.IsEnabled = false;
                buttonSelectSoundFile.IsEnabled = false;
                checkBoxShowNotice.IsChecked = false;
                checkBoxPlaySound.IsChecked = false;
                textBlockSoundPath.Text = "";
            }
        }
    }
}
