/*
 * Shows the current entry of a shared Notices list and lets the user accept, decline, delete or
 * step between entries. The window subscribes to CurrentChanged and redraws on every change. Its
 * buttons act only on Notices, whose events drive the display back. It closes itself when the list
 * empties or the window loses focus. On close it unsubscribes and removes the notices marked
 * RemoveOnClose.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

using Client.Tools;

namespace Client
{
    /// <summary>
    /// Interaction logic for NoticeWindow.xaml
    /// </summary>
    public partial class NoticeWindow : Controls.SkinnedWindow
    {
        private Notices varNoticesRef;
        private Boolean varIsClosed = false;

        #region Constructors

        public NoticeWindow(Notices notices)
        {
            InitializeComponent();
            varNoticesRef = notices;
            // Paints the current state once before subscribing. With an empty list this takes the
            // empty branch, which calls Close.
            OnCurrentNoticeChanged(this, new EventArgs());
            varNoticesRef.CurrentChanged += OnCurrentNoticeChanged;
            buttonOK.Content = "Accept";
            varIsClosed = false;
        }

        #endregion

        #region Public Methods

        //Current notice changed - update content - [generic EventHandeler]
        private void OnCurrentNoticeChanged(object sender, EventArgs args)
        {
            if (varNoticesRef.Count > 0)
            {
                // Position is one-based, so index 1 in a list of 3 shows "Notices: 2 of 3".
                Title = "Notices: " + (varNoticesRef.Position) + " of " + varNoticesRef.Count;

                //message
                Notice notice = varNoticesRef.Current;
                labelMessage.Content = notice.Message;

                //action buttons
                buttonOK.IsEnabled = true;
                buttonCancel.IsEnabled = true;

                //navigation
                buttonNext.IsEnabled = varNoticesRef.CanMoveForward;
                buttonPrev.IsEnabled = varNoticesRef.CanMoveBackward;

                // Only the two request types show the Accept button. Every other type relabels the
                // Cancel button, which then dismisses the notice.
                switch (notice.NoticeType)
                {
                    case NoticeTypes.InviteRequest: //both accept and reject are initiated by callback
                    case NoticeTypes.AddToContactsRequest:
                        buttonCancel.Content = "Decline";
                        buttonOK.Visibility = Visibility.Visible;
                        break;
                    case NoticeTypes.AlertMessage:
                        buttonCancel.Content = "OK";
                        buttonOK.Visibility = Visibility.Hidden;
                        break;
                    case NoticeTypes.InviteDeclined:
                    case NoticeTypes.Message:
                    default:
                        buttonCancel.Content = "Delete";
                        buttonOK.Visibility = Visibility.Hidden;
                        break;
                }
            }
            else
            {
                Title = "Notices: ";
                labelMessage.Content = "";

                buttonNext.IsEnabled = false;
                buttonPrev.IsEnabled = false;

                buttonOK.IsEnabled = false;
                buttonCancel.IsEnabled = false;

                // Reached after the last notice is removed. Window_Closed then unsubscribes this
                // handler.
                Close();
            }
        }

        //Window deactivated
        private void Window_Deactivated(object sender, EventArgs e)
        {
            try
            {
                // Losing focus closes the window; any exception from Close is ignored.
                Close();
            }
            catch
            {
            }
        }

        //Window closed
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // Unsubscribing before RemoveAllOnClose keeps the CurrentChanged raised by that
                // removal from redrawing a closed window.
                varIsClosed = true;
                varNoticesRef.CurrentChanged -= OnCurrentNoticeChanged;
                varNoticesRef.RemoveAllOnClose();
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        //Window activated
        private void Window_Activated(object sender, EventArgs e)
        {
            // Each activation jumps to the newest urgent notice, if there is one.
            varNoticesRef.MoveToFirstUrgent();
        }

        //Current notice accepted - Accept
        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The Resolved callback receives true before the notice is removed. RemoveCurrent
                // then raises CurrentChanged, which redraws the window or closes it.
                Notice notice = varNoticesRef.Current;
                if (notice.Resolved != null)
                {
                    notice.Resolved(notice.UserID, notice.NoticeType, true);
                }
                varNoticesRef.RemoveCurrent();
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        // Current notice cancelled/deleted - Decline / Cancel
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Notice notice = varNoticesRef.Current;
                if (notice.Resolved != null)
                {
                    // Same as accept, except the callback receives false.
                    notice.Resolved(notice.UserID, notice.NoticeType, false);
                }
                varNoticesRef.RemoveCurrent();
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
            }
        }

        //Prev notice
        private void buttonPrev_Click(object sender, RoutedEventArgs e)
        {
            varNoticesRef.Prev();
        }

        //Next notice
        private void buttonNext_Click(object sender, RoutedEventArgs e)
        {
            varNoticesRef.Next();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Set in Window_Closed, so the owner can tell that this instance can no longer be shown.
        /// </summary>
        public Boolean IsClosed
        {
            get {return varIsClosed;}
        }
        #endregion
    }
}
