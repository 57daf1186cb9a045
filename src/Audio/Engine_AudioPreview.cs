/*
 * Loads a WAV resource by path, or takes a stream that is already decoded, then adds a new player
 * under the given parent and starts it. The player's Finished signal is wired to QueueFree, so the
 * player removes itself.
 */
using Godot;

namespace Peldelix.Audio
{
    // A one-shot player for previewing a game sound. It is freed when it finishes.
    public partial class Engine_AudioPreview : AudioStreamPlayer
    {
        public static Engine_AudioPreview Play(Node parent, string gamePath)
        {
            // CacheMode.Reuse hands back the already-loaded resource, so repeated previews of one
            // path share a single stream.
            var stream = ResourceLoader.Load<AudioStreamWav>(gamePath, "AudioStreamWAV", ResourceLoader.CacheMode.Reuse);
            if (stream is null)
            {
                GD.PushWarning("[audio] " + gamePath + " did not load as an AudioStreamWAV");
                return null;
            }
            return Play(parent, stream);
        }

        /// Plays a stream that is already decoded.
        public static Engine_AudioPreview Play(Node parent, AudioStream stream)
        {
            var player = new Engine_AudioPreview { Name = "AudioPreview", Stream = stream };
            parent.AddChild(player);
            player.Finished += player.QueueFree;
            player.Play();
            return player;
        }

        /// <summary>
        /// For example, a 1.5-second mono stream at 22050 Hz gives "1.50s, 22050 Hz, mono".
        /// </summary>
        public static string Describe(AudioStreamWav stream)
            => $"{stream.GetLength():0.00}s, {stream.MixRate} Hz, {(stream.Stereo ? "stereo" : "mono")}";
    }
}
