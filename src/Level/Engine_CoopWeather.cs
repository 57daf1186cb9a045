/*
 * Keeps weather in step between host and clients over a text channel. Each Drive call first
 * reports any change in the weather generation through stateEvent, passing the previous token.
 * Then a host in an online session sends "weather=" plus the current statement when the generation
 * changes, and otherwise once per second. Clients mark the weather choice as remote and send
 * nothing. Take recognises these messages and applies them only on clients.
 */
using System;
using System.Globalization;
namespace Peldelix.Level
{
    /// <summary>Cooperative weather authority.</summary>
    public sealed class Engine_CoopWeather
    {
        public const string Prefix = "weather=";
        private const double RestateSeconds = 1d;
        /// <summary>
        /// A _sent of -1 forces a send on the next host tick. _stated starts at 0, so generation 0
        /// is never reported through stateEvent.
        /// </summary>
        private int _sent = -1, _stated;
        private string _statedToken = string.Empty;
        private double _restate;

        public void Drive(double delta, bool online, bool client, Action<bool, string, string, string, string> stateEvent, Func<string, bool> send)
        {
            StateEvent(stateEvent);
            Engine_DynamicWeatherChoice.Remote = online && client;
            // Offline or client use resets _sent, so becoming host later sends at once.
            if (!online || client) { _sent = -1; return; }
            _restate -= delta;
            // While the generation is unchanged, a statement goes out at most once per
            // RestateSeconds.
            if (_sent == Engine_DynamicWeatherChoice.Generation && _restate > 0) return;
            _restate = RestateSeconds;
            _sent = Engine_DynamicWeatherChoice.Generation;
            send(Prefix + Engine_DynamicWeatherChoice.Statement);
        }
        private void StateEvent(Action<bool, string, string, string, string> stateEvent)
        {
            int generation = Engine_DynamicWeatherChoice.Generation;
            if (generation == _stated) return;
            _stated = generation;
            string token = Engine_DynamicWeatherChoice.Token;
            // Arguments: remote flag, blend seconds as round-trip invariant text, level, new
            // token, then the previously reported token.
            stateEvent(Engine_DynamicWeatherChoice.Remote,
                Engine_DynamicWeatherChoice.BlendSeconds.ToString("R", CultureInfo.InvariantCulture),
                Engine_DynamicWeatherChoice.Level, token, _statedToken);
            _statedToken = token;
        }

        /// <summary>The client adopts an authoritative statement.</summary>
        public static bool Take(string message, bool client)
        {
            // Any prefixed message counts as handled, even on a host, which consumes it without
            // applying it.
            if (!message.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            if (client) Engine_DynamicWeatherChoice.State(message.Substring(Prefix.Length));
            return true;
        }
    }
}
