// Stands in for Plugin.SimpleAudioPlayer: players that load a sound and play it. This machine has no
// speaker; each Play is announced through SimpleAudioPlayerStandIn.Played for the device stand-in.
using System;
using System.IO;

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer
    {
        bool Load(Stream audioStream);
        void Play();
    }

    public static class CrossSimpleAudioPlayer
    {
        public static ISimpleAudioPlayer CreateSimpleAudioPlayer() => new SimpleAudioPlayerImplementation();
    }

    /// <summary>What the phone's speaker plays, for the device stand-in.</summary>
    public static class SimpleAudioPlayerStandIn
    {
        /// <summary>Raised on every Play of a loaded sound; the sender is the player.</summary>
        public static event EventHandler Played;

        internal static void RaisePlayed(ISimpleAudioPlayer player) => Played?.Invoke(player, EventArgs.Empty);
    }

    internal class SimpleAudioPlayerImplementation : ISimpleAudioPlayer
    {
        byte[] sound;

        public bool Load(Stream audioStream)
        {
            if (audioStream == null)
                return false;
            using (var copy = new MemoryStream())
            {
                audioStream.CopyTo(copy);
                sound = copy.ToArray();
            }
            return sound.Length > 0;
        }

        public void Play()
        {
            if (sound != null && sound.Length > 0)
                SimpleAudioPlayerStandIn.RaisePlayed(this);
        }
    }
}
