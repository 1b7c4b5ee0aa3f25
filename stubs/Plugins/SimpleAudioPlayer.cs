// Stand-in for Plugin.SimpleAudioPlayer: the device's audio player. Playing is recorded (for the Launcher)
// and finishes at once.
using System;
using System.IO;

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer
    {
        bool IsPlaying { get; }

        bool Load(Stream audioStream);

        void Play();

        void Stop();
    }

    public static class CrossSimpleAudioPlayer
    {
        /// <summary>Raised when the device plays audio; the argument is the length in bytes of the loaded stream.</summary>
        public static event Action<long> Played;

        public static ISimpleAudioPlayer Current { get; } = new SimpleAudioPlayerImplementation();

        private sealed class SimpleAudioPlayerImplementation : ISimpleAudioPlayer
        {
            private long m_nLength = -1;

            public bool IsPlaying => false;

            public bool Load(Stream audioStream)
            {
                m_nLength = audioStream != null ? audioStream.Length : -1;
                return audioStream != null;
            }

            public void Play()
            {
                if (m_nLength >= 0)
                {
                    Played?.Invoke(m_nLength);
                }
            }

            public void Stop()
            {
            }
        }
    }
}

namespace Plugin.SimpleAudioPlayer.Abstractions
{
    // Only here so that src's stray `using Plugin.SimpleAudioPlayer.Abstractions;` compiles.
    public enum AudioPlayerState
    {
        Stopped,
    }
}
