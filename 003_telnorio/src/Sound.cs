/*
 * Plays a sound file, or the system beep when no file is named; the main window beeps on each
 * report and on a tap of the tray icon.
 */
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
            if (this.fichero.Length > 0)
            {
                new SoundPlayer(this.fichero).Play();
                return;
            }
            SystemSounds.Beep.Play();
        }
    }
}
