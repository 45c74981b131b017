using System.Windows;

namespace Client.Controls
{
    /// <summary>
    /// Base of the application's windows. Dialogs turn the skin's background image off in Loaded.
    /// </summary>
    public class SkinnedWindow : Window
    {
        public bool IsBackgroundImageVisible { get; set; }
    }
}
