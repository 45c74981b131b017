/*
 * Drives the contact search page. A search click sends the entered text through NetworkManager and
 * disables the input, and ShowResults later fills the list and enables it again. A right-click on
 * the list sets a flag that the following context-menu opening reads to decide whether to show the
 * add entry. That entry is enabled only for a selected user who is neither already a contact nor
 * the current user, a check that goes through ContactsWindowRef. Exceptions in the results and
 * menu handlers are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Client.Network;

using Client.Tools;
using System.Reflection;

namespace Client
{
    /// <summary>
    /// Interaction logic for SearchContactPage.xaml
    /// </summary>
    public partial class SearchContactPage : Page
    {
        private ContactsWindow varContactsWindowRef;

        public SearchContactPage()
        {
            InitializeComponent();
        }

        #region Class methods

        public void ShowResults(Dictionary<uint, SearchResult> results)
        {
            try
            {
                // Cleared first, so each call replaces the previous results; items are added in
                // the dictionary's enumeration order.
                listViewResults.Items.Clear();
                foreach (uint id in results.Keys)
                {
                    listViewResults.Items.Add(results[id]);
                }

                // Reverses the disabling done by buttonSearch_Click, allowing the next search.
                textBoxName.IsEnabled = true;
                buttonSearch.IsEnabled = true;
            }
            catch (Exception exc)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), exc);
            }
        }

        public void OnLogout()
        {
            listViewResults.Items.Clear();
            textBoxName.Text = "";
        }
        #endregion

        #region Private methods

        private void buttonSearch_Click(object sender, RoutedEventArgs e)
        {
            // Empty text sends nothing and leaves the controls enabled.
            if (textBoxName.Text.Length < 1)
            {
                return;
            }

            // Disabled until ShowResults runs, which keeps a second search from starting while one
            // is pending.
            textBoxName.IsEnabled = false;
            buttonSearch.IsEnabled = false;

            NetworkManager.SearchContact(textBoxName.Text);
        }
        #endregion

        #region Event handlers

        private void listViewResults_PreviewMouseRightButtonDown(object sender, RoutedEventArgs e)
        {
            // Preview events fire before the context menu opens, so this flag is already set when
            // ContextMenuOpening reads it.
            listViewResults.Tag = "UnderItem";
        }

        private void listViewResults_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                if (listViewResults.Tag.ToString() == "UnderItem")
                {
                    if (listViewResults.SelectedItem != null)
                    {
                        menuContacts.Visibility = Visibility.Visible;

                        SearchResult selectedcontact = listViewResults.SelectedItem as SearchResult;
                        bool incontactlist = this.varContactsWindowRef.IsUserInContactList(selectedcontact.UserID);
                        bool isuservalue = selectedcontact.UserID == NetworkManager.CurrentUser.ID;
                        // Adding is allowed only when both checks are false; otherwise the header
                        // says which check blocked it, and the contact-list case is tested first.
                        menuItemAdd.IsEnabled = (incontactlist == false) && (isuservalue == false);
                        if (incontactlist == true)
                        {
                            menuItemAdd.Header = "Already in contacts list";
                        }
                        else if (isuservalue == true)
                            menuItemAdd.Header = "It is your contact";
                        else
                        {
                            menuItemAdd.Header = "Add " + selectedcontact.Name;
                        }
                    }
                    else
                    {
                        menuContacts.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    menuContacts.Visibility = Visibility.Collapsed;
                }

                // Reset after every opening, so a menu opened without a preceding right-click,
                // e.g. from the keyboard, is hidden.
                listViewResults.Tag = "";
            }
            catch (Exception exc)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), exc);
            }
        }

        private void menuItemAdd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (listViewResults.SelectedItem == null)
                {
                    return;
                }

                SearchResult selectedcontact = listViewResults.SelectedItem as SearchResult;

                // Sends an add request with a fixed message for the selected user; the list itself
                // is not changed here.
                NetworkManager.AddToContactList(selectedcontact.UserID, "Please, let me add you to my contacts list.");
            }
            catch (Exception exc)
            {
                SimpleLogger.WriteException(MethodInfo.GetCurrentMethod(), exc);
            }
        }

        #endregion

        public ContactsWindow ContactsWindowRef
        {
            set { varContactsWindowRef = value; }
        }
    }
}
