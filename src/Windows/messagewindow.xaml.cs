/*
 * Shows a modal message box with an OK button and, when asked, a Cancel button. Callers use only
 * the static Show overloads. Each overload creates a new window, sets the text, and either sets an
 * owner or centres the window on the screen. When Cancel is hidden it also moves OK. The button
 * handlers set DialogResult, which closes the dialog, and Show returns that result.
 */
using System.Windows;
using System.Windows.Controls;
using Client.Controls;

namespace Client
{
    /// <summary>
    /// Interaction logic for MessageWindow.xaml
    /// </summary>
    public partial class MessageWindow : SkinnedWindow
    {
        /// <summary>
        /// The constructor is private, so the window can only be opened through Show.
        /// </summary>
        private MessageWindow()
        {
            // The named controls exist only after InitializeComponent runs, so the alignment
            // settings below have to come after it.
            InitializeComponent();
            Title = "Norlarix";
            textBlockMessage.TextAlignment = TextAlignment.Center;
            textBlockMessage.VerticalAlignment = VerticalAlignment.Center;
        }

        public static bool Show(string message)
        {
            MessageWindow window = new MessageWindow();
            window.textBlockMessage.Text = message;
            window.buttonCancel.Visibility = Visibility.Hidden;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // With Cancel hidden, this left margin of 190 takes the place of OK's default
            // position.
            window.buttonOK.Margin = new Thickness(190, 0, 0, 5);
            // This returns true for OK and false for Cancel. Closing the window any other way also
            // gives false.
            return window.ShowDialog().Value;
        }

        public static bool Show(string message, Window owner)
        {
            MessageWindow window = new MessageWindow();
            window.textBlockMessage.Text = message;
            // The owner overloads do not set CenterScreen, so the window keeps its default startup
            // location.
            window.Owner = owner;
            window.buttonCancel.Visibility = Visibility.Hidden;
            window.buttonOK.Margin = new Thickness(190, 0, 0, 5);
            return window.ShowDialog().Value;
        }
        /// <summary>
        /// When showcancel is true, both buttons stay in their designed positions.
        /// </summary>
        public static bool Show(string message, bool showcancel)
        {
            MessageWindow window = new MessageWindow();
            window.textBlockMessage.Text = message;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            if (!showcancel)
            {
                window.buttonCancel.Visibility = Visibility.Hidden;
                window.buttonOK.Margin = new Thickness(190, 0, 0, 5);
            }
            return window.ShowDialog().Value;
        }
        public static bool Show(string message, bool showcancel, Window owner)
        {
            MessageWindow window = new MessageWindow();
            window.Owner = owner;
            window.textBlockMessage.Text = message;
            if (!showcancel)
            {
                window.buttonCancel.Visibility = Visibility.Hidden;
                window.buttonOK.Margin = new Thickness(190, 0, 0, 5);
            }
            return window.ShowDialog().Value;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Hides the background image inherited from SkinnedWindow once the dialog has loaded.
            IsBackgroundImageVisible = false;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog also closes it.
            DialogResult = false;
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
