/*
 * Keeps one shared full-duplex DirectSound manager for the whole process and plays alert sounds.
 * Open builds the manager with fixed format arguments and keeps it until Close disposes it. DS
 * hands the manager to other code. The two play methods look up the sound for an alert code in
 * ClientSettings.Alerts.
 */
using System;
using System.Windows;

using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Reflection;

using Client.Tools;
using Client.Network;
using Client.Settings;
using System.Windows.Threading;

namespace Client.Audio
{
    static class AudioStreamsManager
    {
        private static IDirectSoundManager varDirectSound;

        /// <summary>
        /// Once a manager exists, later calls return true and ignore the new device ids and owner.
        /// If creation throws, the error is logged, the field stays null and false is returned.
        /// </summary>
        public static bool Open(Guid outdevice, Guid indevice, Window owner)
        {
            try
            {
                if (varDirectSound == null)
                {
                    varDirectSound = DirectSoundManager_FullDuplex.Create(outdevice, indevice, owner, 16000, 1, 16);
                }
                return true;
            }
            catch (Exception ex)
            {
                SimpleLogger.WriteException(MethodBase.GetCurrentMethod(), ex);
                varDirectSound = null;
                return false;
            }
        }

        /// <summary>
        /// Clearing the field lets a later Open build a fresh manager. Calling this when nothing is
        /// open does nothing.
        /// </summary>
        public static void Close()
        {
            if (varDirectSound != null)
            {
                varDirectSound.Dispose();
                varDirectSound = null;
            }
        }

        /// <summary>
        /// Plays only when the per-code flag and the global EnableAlerts switch are both set.
        /// PlaySound below skips both checks.
        /// </summary>
        public static void PlaySoundIfEnabled(AlertCodes code)
        {
            if (ClientSettings.Alerts.Alerts[code].PlaySound && ClientSettings.Alerts.EnableAlerts)
            {
                APIHelper.PlaySound(ClientSettings.Alerts[code]);
            }
        }

        public static void PlaySound(AlertCodes code)
        {
            APIHelper.PlaySound(ClientSettings.Alerts[code]);
        }

        /// <summary>
        /// Null before a successful Open and after Close.
        /// </summary>
        public static IDirectSoundManager DS
        {
            get { return varDirectSound; }
        }
    }
}
