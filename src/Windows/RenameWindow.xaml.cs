/*
 * A small dialog that edits a contact's name and sends the rename through NetworkManager. It
 * closes on Cancel, after a successful OK, and whenever it loses activation, so clicking elsewhere
 * discards the edit.
 */
using System;
using System.Reflection;
using System.Windows;
using Client.Network;
using Client.Tools;

namespace Client
{
    /// <summary>
    /// Interaction logic for RenameWindow.xaml
    /// </summary>
    public partial class RenameWindow : Client.Controls.SkinnedWindow
    {
        public RenameWindow(uint userid, string text)
        {
            InitializeComponent();

            textBoxName.Text = text;
            varUserID = userid;

            // The text box gets focus with its text selected, so typing replaces the old name.
            textBoxName.Focus();
            textBoxName.SelectAll();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only leading spaces are trimmed, and only for the emptiness check. The untrimmed
                // text is what gets sent, so " Bob" keeps its space. A blank name leaves the
                // window open.
                string text = textBoxName.Text.TrimStart(new char[] { ' ' });
                if (text.Length < 1) return;

                NetworkManager.RenameContact(varUserID, textBoxName.Text);
                Close();
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        void Window_Deactivated(object sender, EventArgs e)
        {
            // Any exception from Close here is swallowed.
            try { Close(); } catch { }
        }

        uint varUserID;

        private void SkinnedWindow_Loaded(object sender, RoutedEventArgs e)
        {
            IsBackgroundImageVisible = false;
        }
    }
}
