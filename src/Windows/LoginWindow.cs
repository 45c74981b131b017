/*
 * Runs the login dialog and follows one login attempt from start to finish. buttonOK_Click saves
 * the login settings and picks the password hash to send. It then asks NetworkManager to close,
 * open and connect. Progress comes back through the public OnNetworkNotify delegates, each bound
 * to a handler that updates itemStatus. A successful run goes ConnectEnd, Established, VersionOK
 * (which sends Login) and LoginOK, which hides the dialog and notifies the contacts window.
 * varLoggingIn is shared by all of these: while it is true, Cancel and Close drop the connection
 * instead of hiding, and each failure handler re-enables the inputs and clears it.
 */
namespace Client {
    public partial class LoginWindow : Client.Controls.SkinnedWindow, System.Windows.Markup.IComponentConnector {
        /// <summary>
        /// Set to true by LoginOK once the server accepts the credentials.
        /// </summary>
        private bool varLoggedIn;
        /// <summary>
        /// True from buttonOK_Click until ConnectEnd (on failure), Disconnected, LoginOK,
        /// LoginError or VersionWrong ends the attempt.
        /// </summary>
        private bool varLoggingIn;
        private ContactsWindow varContacts;
        private bool varClosingAllowed;
        /// <summary>
        /// Password hash chosen in buttonOK_Click and sent later by VersionOK, after the version
        /// check has passed.
        /// </summary>
        private byte[] varPasswordBuffer;
        /// <summary>
        /// Set only while ShowEx fills the password box, so that passwordBox_PasswordChanged
        /// ignores that programmatic change.
        /// </summary>
        private bool varChangeOnShow;
        /// <summary>
        /// True once the user edits the password box, which tells buttonOK_Click to hash the box
        /// text instead of reusing the saved hash.
        /// </summary>
        private bool varChanged;
        /// <summary>
        /// The network layer calls these delegates with an untyped param, which each handler casts
        /// to the type it expects.
        /// </summary>
        public Client.Network.OnNetworkNotify OnConnectEnd;
        public Client.Network.OnNetworkNotify OnEstablished;
        public Client.Network.OnNetworkNotify OnDisconnected;
        public Client.Network.OnNetworkNotify OnLoginOK;
        public Client.Network.OnNetworkNotify OnLoginError;
        public Client.Network.OnNetworkNotify OnVersionOK;
        public Client.Network.OnNetworkNotify OnVersionWrong;

        public LoginWindow(ContactsWindow contacts) {
            this.InitializeComponent();
            this.varContacts = contacts;
            // Makes the contacts window the owner, and LoginOK later activates that window.
            this.Owner = ((System.Windows.Window)(this.varContacts));
            this.OnConnectEnd = new Client.Network.OnNetworkNotify(this.ConnectEnd);
            this.OnEstablished = new Client.Network.OnNetworkNotify(this.Established);
            this.OnDisconnected = new Client.Network.OnNetworkNotify(this.Disconnected);
            this.OnLoginOK = new Client.Network.OnNetworkNotify(this.LoginOK);
            this.OnLoginError = new Client.Network.OnNetworkNotify(this.LoginError);
            this.OnVersionOK = new Client.Network.OnNetworkNotify(this.VersionOK);
            this.OnVersionWrong = new Client.Network.OnNetworkNotify(this.VersionWrong);
        }

        private void Window_Closed(object sender, System.EventArgs e) {
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            try {
                this.itemStatus.Content = "Ready.";
                this.textBoxUserName.Focus();
            }
            catch (System.Exception exception) {
                Client.App.ShowException(this, exception);
            }
        }

        /// <summary>
        /// If a login is in progress, closing the window drops the connection; otherwise it clears
        /// the fields.
        /// </summary>
        private void SkinnedWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            try {
                if ((this.varLoggingIn == true)) {
                    Client.Network.NetworkManager.Close();
                }
                else {
                    this.textBoxUserName.Text = "";
                    this.passwordBox.Password = "";
                }
                // Unless CloseEx set varClosingAllowed, closing is cancelled and the window is
                // hidden instead, so this instance can be shown again later.
                e.Cancel = (this.varClosingAllowed == false);
                if ((this.varClosingAllowed == false)) {
                    // The hide is queued on the dispatcher so it runs after this Closing handler
                    // has returned.
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new HideDelegate(this.Hide));
                }
            }
            catch (System.Exception exception) {
                Client.App.ShowException(this, exception);
            }
        }

        private void ConnectEnd(object param) {
            Client.Network.OnConnectArg arg = (param as Client.Network.OnConnectArg);
            // A successful connect only changes the status text; the next step arrives through
            // Established.
            if ((arg.Connected == true)) {
                this.itemStatus.Content = "Establishing secure connection...";
                return;
            }
            // A failed connect shows the network message and hands the form back to the user.
            this.itemStatus.Content = arg.Message;
            this.buttonOK.IsEnabled = true;
            this.passwordBox.IsEnabled = true;
            this.textBoxUserName.IsEnabled = true;
            this.varLoggingIn = false;
        }

        private void Established(object param) {
            this.itemStatus.Content = "Checking Version...";
        }

        private void Disconnected(object param) {
            Client.Network.OnDisconnectArg arg = (param as Client.Network.OnDisconnectArg);
            this.itemStatus.Content = arg.Message;
            this.buttonOK.IsEnabled = true;
            this.passwordBox.IsEnabled = true;
            this.textBoxUserName.IsEnabled = true;
            this.varLoggingIn = false;
        }

        private void LoginOK(object param) {
            // The fields are cleared before hiding, so a later ShowEx refills them from the saved
            // settings.
            this.passwordBox.Password = "";
            this.textBoxUserName.Text = "";
            this.varLoggingIn = false;
            this.varLoggedIn = true;
            this.Hide();
            this.buttonOK.IsEnabled = true;
            this.passwordBox.IsEnabled = true;
            this.textBoxUserName.IsEnabled = true;
            this.varContacts.Activate();
            this.varContacts.LoginOK();
        }

        private void LoginError(object param) {
            // Both fields are cleared and focus goes back to the user name box for a fresh try.
            this.itemStatus.Content = "Login atempt failed.";
            this.buttonOK.IsEnabled = true;
            this.passwordBox.IsEnabled = true;
            this.textBoxUserName.IsEnabled = true;
            this.passwordBox.Password = "";
            this.textBoxUserName.Text = "";
            this.varLoggingIn = false;
            this.textBoxUserName.Focus();
        }

        private void VersionOK(object param) {
            this.itemStatus.Content = "Authorization...";
            // The user name box still holds the typed name here, because buttonOK_Click only
            // disabled it.
            Client.Network.NetworkManager.Login(this.textBoxUserName.Text, this.varPasswordBuffer);
        }

        private void VersionWrong(object param) {
            Client.Network.Responses.VersionWrongResponse response = (param as Client.Network.Responses.VersionWrongResponse);
            this.itemStatus.Content = "Version is not valid.";
            // The required version comes from the server response and is shown in a message box.
            Client.App.ShowMessage(this, (("Version is not valid. The client version \"" + response.Version) + "\" is required."));
            this.buttonOK.IsEnabled = true;
            this.passwordBox.IsEnabled = true;
            this.textBoxUserName.IsEnabled = true;
            this.passwordBox.Password = "";
            this.textBoxUserName.Text = "";
            this.varLoggingIn = false;
        }

        /// <summary>
        /// The only path that lets the Closing handler complete a real close.
        /// </summary>
        public void CloseEx() {
            this.varClosingAllowed = true;
            this.Close();
        }

        public void ShowEx() {
            try {
                // During a login the method returns at once and skips Show as well.
                if ((this.varLoggingIn == true)) {
                    return;
                }
                this.itemStatus.Content = "Ready.";
                this.textBoxUserName.Focus();
                this.checkBoxSaveUserName.IsChecked = new System.Nullable<bool>(Client.Settings.ClientSettings.Login.SaveUserName);
                this.checkBoxSavePassword.IsChecked = new System.Nullable<bool>(Client.Settings.ClientSettings.Login.SavePassword);
                // Auto login can only be turned on when both the user name and the password are
                // saved.
                this.checkBoxAutoLogin.IsEnabled = (Client.Settings.ClientSettings.Login.SaveUserName && Client.Settings.ClientSettings.Login.SavePassword);
                this.checkBoxAutoLogin.IsChecked = new System.Nullable<bool>((this.checkBoxAutoLogin.IsEnabled && Client.Settings.ClientSettings.Login.AutoLogin));
                this.textBoxUserName.Text = Client.Settings.ClientSettings.Login.UserNameStr;
                this.varChangeOnShow = true;
                // If a hash is saved, the box gets fixed text rather than a real password;
                // varChanged then stays false, so buttonOK_Click sends the saved hash.
                this.passwordBox.Password = ((Client.Settings.ClientSettings.Login.Password == null) ? "" : "12345678");
                this.varChanged = false;
                this.varChangeOnShow = false;
                // Auto login starts the attempt before the window is shown.
                if ((Client.Settings.ClientSettings.Login.AutoLogin == true)) {
                    this.buttonOK_Click(this, new System.Windows.RoutedEventArgs());
                }
            }
            catch (System.Exception exception) {
                Client.App.ShowException(this, exception);
            }
            // These run after the try/catch, so the window is shown even if filling the form
            // threw.
            this.Show();
            this.Activate();
            this.textBoxUserName.Focus();
        }

        private void buttonCancel_Click(object sender, System.Windows.RoutedEventArgs e) {
            // During a login, Cancel drops the connection, and Disconnected or ConnectEnd then
            // restores the form.
            if ((this.varLoggingIn == true)) {
                Client.Network.NetworkManager.Close();
                return;
            }
            this.textBoxUserName.Text = "";
            this.passwordBox.Password = "";
            this.Hide();
        }

        private void buttonOK_Click(object sender, System.Windows.RoutedEventArgs e) {
            try {
                // The saved hash is read before Login is replaced, so an unedited password can
                // still reuse it.
                byte[] tempPasswordBuffer = Client.Settings.ClientSettings.Login.Password;
                Client.Settings.ClientSettings.Login = new Client.Settings.LoginSettings(this.checkBoxSaveUserName.IsChecked.Value, this.checkBoxSavePassword.IsChecked.Value, this.checkBoxAutoLogin.IsChecked.Value, null, this.textBoxUserName.Text, this.passwordBox.Password, tempPasswordBuffer, this.varChanged);
                this.buttonOK.IsEnabled = false;
                this.passwordBox.IsEnabled = false;
                this.textBoxUserName.IsEnabled = false;
                this.itemStatus.Content = "Connecting...";
                System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
                if ((this.varChanged == true)) {
                    // The text is encoded as UTF-16 little-endian bytes before hashing, so a
                    // password of 8 characters becomes 16 bytes and gives a 16-byte MD5 digest.
                    this.varPasswordBuffer = md5.ComputeHash(System.Text.Encoding.Unicode.GetBytes(this.passwordBox.Password));
                }
                else {
                    this.varPasswordBuffer = tempPasswordBuffer;
                }
                // Cleared so that a second click without further edits reuses the buffer already
                // chosen.
                this.varChanged = false;
                this.varLoggingIn = true;
                // Any earlier connection is closed before Open, so only one connection reports to
                // this window.
                Client.Network.NetworkManager.Close();
                Client.Network.NetworkManager.Open(this, this.varContacts);
                Client.Network.NetworkManager.Connect();
            }
            catch (System.Exception exception) {
                Client.Tools.SimpleLogger.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), exception);
                // Setup failures are routed through Disconnected, which re-enables the inputs and
                // clears varLoggingIn.
                this.Disconnected(new Client.Network.OnDisconnectArg(exception.Message));
            }
        }

        private void checkBoxSaveUserName_Checked(object sender, System.Windows.RoutedEventArgs e) {
            // Example: unchecking save user name disables auto login and forces it to unchecked;
            // checking save user name again does not re-check it.
            this.checkBoxAutoLogin.IsEnabled = (this.checkBoxSaveUserName.IsChecked.Value && this.checkBoxSavePassword.IsChecked.Value);
            this.checkBoxAutoLogin.IsChecked = new System.Nullable<bool>((this.checkBoxAutoLogin.IsChecked.Value && this.checkBoxAutoLogin.IsEnabled));
        }

        private void checkBoxSavePassword_Checked(object sender, System.Windows.RoutedEventArgs e) {
            // This applies the same rule as checkBoxSaveUserName_Checked, keyed to the password
            // checkbox.
            this.checkBoxAutoLogin.IsEnabled = (this.checkBoxSaveUserName.IsChecked.Value && this.checkBoxSavePassword.IsChecked.Value);
            this.checkBoxAutoLogin.IsChecked = new System.Nullable<bool>((this.checkBoxAutoLogin.IsChecked.Value && this.checkBoxAutoLogin.IsEnabled));
        }

        private void passwordBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e) {
            // Changes made by ShowEx are ignored; only edits by the user set varChanged.
            if ((this.varChangeOnShow == true)) {
                return;
            }
            this.varChanged = true;
        }
    }
}
