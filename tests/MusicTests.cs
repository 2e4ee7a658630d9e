using System.Media;
using Xunit;

namespace PririRex.Tests
{
    public class MusicTests
    {
        [Fact]
        public void PlaysStopsAndLetsGo()
        {
            // The resource Play reads is a WAV the player takes.
            using (var track = new SoundPlayer(typeof(Music).Assembly.GetManifestResourceStream("ui.music.wav")))
                track.Load();
            Assert.True(Music.On);
            Music.Play();
            Music.Stop();
            Music.Play();
            Music.Close();
        }
    }
}
