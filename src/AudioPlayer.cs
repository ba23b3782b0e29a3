using System;
using System.Media;
using System.Threading;

namespace Valmeza
{
    public class AudioPlayer
    {
        public enum Sounds
        {
            Ding
        }

        private static Thread playing = null;

        /// <summary>
        /// Plays the sound on a worker thread so the caller never waits; failures (no audio
        /// device) are logged. A sound still playing (or stuck without a device) is not repeated.
        /// </summary>
        public AudioPlayer(Sounds s)
        {
            if (playing != null && playing.IsAlive)
            {
                ValmezaAPI.log("AudioPlayer(" + s + "): previous sound still playing");
                return;
            }
            Thread t = playing = new Thread(() =>
            {
                try
                {
                    using (SoundPlayer player = new SoundPlayer(Properties.Resources.valmeza_11))
                        player.PlaySync();
                }
                catch (Exception e)
                {
                    ValmezaAPI.log("AudioPlayer(" + s + "): " + e.Message);
                }
            });
            t.IsBackground = true;
            t.Start();
        }
    }
}
