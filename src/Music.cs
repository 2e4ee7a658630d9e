using System.Media;

namespace PririRex
{
    // The background track, from the embedded ui.music.wav, looping while the player wants it.
    static class Music
    {
        public static bool On = true;

        static SoundPlayer player;

        public static void Play()
        {
            if (player == null) player = new SoundPlayer(typeof(Music).Assembly.GetManifestResourceStream("ui.music.wav"));
            player.PlayLooping();
        }

        public static void Stop()
        {
            if (player != null) player.Stop();
        }

        // Lets go of the player and the stream it plays from.
        public static void Close()
        {
            if (player == null) return;
            player.Stop();
            player.Stream.Dispose();
            player.Dispose();
            player = null;
        }
    }
}
