/*
 * Plays a sound file, or the system beep when no file is named; the main window beeps on each
 * report and on a tap of the tray icon. Where there is no sound device (Unix without /dev/snd), Mono's
 * player never ends its thread, so nothing is played.
 */
using System;
using System.IO;
using System.Media;

namespace telnorio
{
    public class Sound
    {
        private string fichero;

        public Sound(string file)
        {
            this.fichero = file;
        }

        public void Play()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix && !Directory.Exists("/dev/snd"))
                return;
            if (this.fichero.Length > 0)
            {
                new SoundPlayer(this.fichero).Play();
                return;
            }
            SystemSounds.Beep.Play();
        }
    }
}
