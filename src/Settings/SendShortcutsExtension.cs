/*
 * Maps SendShortcuts values to display text.
 */
using System;

namespace Client.Settings
{
    static class SendShortcutsExtension
    {
        /// <summary>
        /// obj.ToString() binds to the instance Enum.ToString, so this runs only when called as
        /// SendShortcutsExtension.ToString(value).
        /// </summary>
        public static String ToString(this SendShortcuts obj)
        {
            switch (obj)
            {
                case SendShortcuts.Enter: return "Return";
                case SendShortcuts.CtrlEnter: return "Ctrl+Return";
                default: return "";
            }
        }
    }
}
