using System;
using System.Collections.Generic;
using System.Diagnostics;
using Godot;
using Peldelix.Audio;
using Peldelix.Core;
using Peldelix.Host;

namespace Peldelix.Game;

/// <summary>
/// Pulls the PCM the guest mixed and plays it through the machine's speakers.
///
/// The pull happens whether or not the sound is wanted: muting only decides whether the
/// output carries the result, so the guest's mix stays paced while it is silenced.
///
/// Owns the audible stream, so it also answers whether the guest produced sound at all,
/// and keeps doing so when per-voice playback takes the sound over.
/// </summary>
public partial class GameAudio : Node
{
    /// <summary>Voice handles the pool opens with before the guest has reported any.</summary>
    private const int InitialVoiceCapacity = 64;

    /// <summary>
    /// Project setting that opts into playing each guest voice on its own player instead of the
    /// guest's mixed stream.
    /// </summary>
    private const string VoicePlaybackSetting = "peldelix/audio/voice_playback";

    /// <summary>
    /// Null when the bridge reported a zero-sized frame in _Ready; every later step then stops at
    /// the readiness check in _Process.
    /// </summary>
    private Engine_AudioOutput? _output;
    private uint _samplesPerFrame;

    private Engine_VoicePool? _voices;

    // Defaulted to empty rather than null; replaced by a sized array when per-voice playback is enabled.
    private HostBridge.GuestVoice[] _voiceScratch = Array.Empty<HostBridge.GuestVoice>();

    /// <summary>Reused capture buffer; grows once to the largest voice queue and stays.</summary>
    private byte[] _voicePcm = Array.Empty<byte>();

    /// <summary>
    /// Rebuilt each pump from the handle and generation of every voice the guest reports; the pool
    /// retires any voice whose key is missing.
    /// </summary>
    private readonly HashSet<ulong> _aliveVoices = new();

    private bool _voicePlayback;

    /// <summary>Total frames taken from the guest's sink this session; stays 0 while the game is silent.</summary>
    public long FramesPlayed { get; private set; }

    /// <summary>
    /// Recent rate at which the guest pushed frames, in frames per second, averaged over one
    /// reporting window; the periodic health log is the signal that it is steady, not whether
    /// any one sample is exactly 187.5.
    /// </summary>
    public double GuestFramesPerSecond { get; private set; }

    private const double ReportIntervalSeconds = 5.0;

    /// <summary>First reports are printed even when nothing looks wrong, so a session always logs what the guest did.</summary>
    private const int BootReports = 3;

    /// <summary>
    /// Only a rate outside the band is reported, and only when it is outside for two windows in a row.
    /// </summary>
    private const double ExpectedFramesPerSecond = 187.5;
    /// <summary>
    /// Band is ±5% of 187.5, i.e. 9.375 frames/s either side: 178.125 to 196.875.
    /// </summary>
    private const double RateTolerance = 0.05;

    private double _statsTimer;
    private long _lastStatsTimestamp;
    private ulong _lastPushed;
    private ulong _lastDropped;
    private ulong _lastUnderruns;
    private int _reports;
    private bool _wasOutsideBand;
    private uint _lastVoiceCount;
    private bool _reportedSilence;

    public override void _Ready()
    {
        _samplesPerFrame = HostBridge.AudioSamplesPerFrame();

        if (_samplesPerFrame == 0)
        {
            // Sound quietly comes off rather than failing a run.
            GD.PushWarning("[audio] the bridge reports a zero-sized audio frame; guest audio is off this session");
            return;
        }

        _output = new Engine_AudioOutput { Name = "AudioOutput" };
        AddChild(_output);
        GD.Print($"[audio] host sink ready: {HostBridge.AudioSampleRate()} Hz, {_samplesPerFrame} samples/frame");

        // Any one of the three sources turns it on; the environment variable must be exactly "1".
        _voicePlayback = OS.GetEnvironment("PELDELIX_VOICE_AUDIO") == "1"
            || Array.IndexOf(OS.GetCmdlineArgs(), "--voice-audio") >= 0
            || (bool)ProjectSettings.GetSetting(VoicePlaybackSetting, false);
        GD.Print($"[audio] per-voice playback: {(_voicePlayback ? "ON" : "off")} " +
            $"(set {VoicePlaybackSetting}, PELDELIX_VOICE_AUDIO=1, or --voice-audio)");

        if (_voicePlayback)
        {
            _voices = new Engine_VoicePool { Name = "VoicePool" };
            AddChild(_voices);
            _voiceScratch = new HostBridge.GuestVoice[InitialVoiceCapacity];

            HostBridge.SetVoicePlaybackOwned(true);
            GD.Print("[audio] per-voice playback enabled; the guest's mix is muted but still paced");
        }
    }

    /// <summary>
    /// Restores the sink's state when the node leaves the tree: unmutes the output and hands
    /// voice playback back to the guest's mix.
    /// </summary>
    public override void _ExitTree()
    {
        // Mute is set every frame in _Process, so without this reset a node removed under the
        // cover would leave the output silenced.
        _output?.SetMuted(muted: false);
        if (_voicePlayback)
        {
            HostBridge.SetVoicePlaybackOwned(owned: false);
        }
    }

    public override void _Process(double delta)
    {
        using var phase = Engine_FramePhases.Measure("gameaudio");

        if (_output is null || !_output.IsReady)
        {
            return;
        }

        // Nothing to pull until the bridge reports an ABI version.
        if (!HostBridge.TryGetAbiVersion().HasValue)
        {
            return;
        }

        // Muted while the cover is held over a ready world; the frames are still pulled and paced.
        bool muteUnderCover = GameWorld.CoverHeld && HostBridge.WorldIsReady();
        // Set every frame, so lifting the cover restores sound on the next frame without separate
        // bookkeeping.
        _output.SetMuted(muteUnderCover);

        PumpVoices(muteUnderCover);

        ReportHealth();
    }

    /// <summary>
    /// Reconciles the pool against the guest's voice queues and moves the PCM across.
    ///
    /// Under the cover the voices play at zero volume but the queues still drain, so every
    /// voice keeps being handed its PCM.
    /// </summary>
    private void PumpVoices(bool muteUnderCover)
    {
        if (!_voicePlayback || _voices is null)
        {
            return;
        }

        var voiceCount = HostBridge.GetVoices(_voiceScratch);
        _lastVoiceCount = voiceCount;

        // A guest with more live voices than the scratch holds gets a re-read with room for them next frame.
        if (voiceCount > (uint)_voiceScratch.Length)
        {
            // The voices are neither fed nor retired this frame, so a partial read never retires
            // voices the pool still holds.
            _voiceScratch = new HostBridge.GuestVoice[(int)voiceCount];
            return;
        }

        _aliveVoices.Clear();

        for (uint index = 0; index < voiceCount; index++)
        {
            var voice = _voiceScratch[index];
            _aliveVoices.Add(Engine_VoicePool.KeyOf(voice.Handle, voice.Generation));

            uint captured = 0;
            // An empty queue leaves captured at 0, but Feed still runs so volume and pan stay
            // current.
            if (voice.QueuedBytes != 0)
            {
                // Grows only, never shrinks; Feed is given the captured count, so bytes past it
                // are left over from earlier voices.
                if (_voicePcm.Length < (int)voice.QueuedBytes)
                {
                    _voicePcm = new byte[(int)voice.QueuedBytes];
                }

                captured = HostBridge.TakeVoicePcm(voice.Handle, voice.Generation, _voicePcm);
            }

            _voices.Feed(
                voice.Handle, voice.Generation,
                voice.SampleRate, voice.Channels,
                muteUnderCover ? 0f : voice.Volume,
                voice.PanLeft, voice.PanRight,
                _voicePcm, (int)captured);

            // Every frame, whether or not the ratio moved.
            _voices.SetPitch(voice.Handle, voice.Generation, voice.PitchRatio);
        }

        // Runs only after a complete read, so a voice missing from this frame's list is gone on
        // the guest side.
        _voices.RetireAllExcept(_aliveVoices);
    }

    /// <summary>
    /// Periodic health log for the guest PCM pipe and the output driver, every five seconds.
    ///
    /// The first reports are always printed; after them a line is printed only when the rate was
    /// outside the expected band for two windows in a row, or frames were dropped, or the output
    /// underran. A guest that never produced a frame is reported once instead.
    /// </summary>
    private void ReportHealth()
    {
        long now = Stopwatch.GetTimestamp();
        // The first call only arms the clock; no window exists yet to measure.
        if (_lastStatsTimestamp == 0)
        {
            _lastStatsTimestamp = now;
            return;
        }

        // Wall time from Stopwatch rather than the frame delta; the window closes on the first
        // frame at or past 5 s, so the divisor below is the real length, e.g. 940 frames over 5.01
        // s gives about 187.6.
        var elapsedSeconds = (now - _lastStatsTimestamp) / (double)Stopwatch.Frequency;
        _lastStatsTimestamp = now;
        _statsTimer += elapsedSeconds;

        if (_statsTimer < ReportIntervalSeconds)
        {
            return;
        }

        HostBridge.AudioStats(
            out uint queuedBytes,
            out ulong guestFramesPushed,
            out ulong guestFramesPopped,
            out ulong guestFramesDropped,
            out bool driverInstalled);

        HostBridge.AudioOutputStats(
            out _,
            out ulong underrunSteps,
            out uint channels);

        FramesPlayed = (long)guestFramesPopped;
        GuestFramesPerSecond = (guestFramesPushed - _lastPushed) / _statsTimer;
        _lastPushed = guestFramesPushed;
        _statsTimer = 0;
        _reports++;

        // A silent guest returns before the band and drop tracking, and is reported once, no
        // earlier than the third window, e.g. "after 15s".
        if (guestFramesPushed == 0 && guestFramesPopped == 0)
        {
            if (!_reportedSilence && _reports >= BootReports)
            {
                _reportedSilence = true;
                GD.Print($"[audio] still no frames from the guest after {_reports * ReportIntervalSeconds:0}s " +
                    $"(host driver installed: {driverInstalled})");
            }

            return;
        }

        // The first window is always in band: _lastPushed starts at 0, so it counts every frame
        // pushed before the clock was armed.
        bool insideBand = _reports <= 1 ||
            Math.Abs(GuestFramesPerSecond - ExpectedFramesPerSecond) <= ExpectedFramesPerSecond * RateTolerance;
        // Degraded only on the second consecutive out-of-band window, so a single slow window
        // never prints.
        bool rateDegraded = !insideBand && _wasOutsideBand;
        _wasOutsideBand = !insideBand;

        // Any change in the cumulative counters counts as growth.
        bool droppedGrew = guestFramesDropped != _lastDropped;
        _lastDropped = guestFramesDropped;
        bool underrunGrew = underrunSteps != _lastUnderruns;
        _lastUnderruns = underrunSteps;

        // After the boot reports the line stays quiet while everything is healthy, then names the degradation instead.
        if (_reports <= BootReports || rateDegraded || droppedGrew || underrunGrew)
        {
            string state = rateDegraded ? "OFF RATE" : "ok";
            GD.Print(
                $"[audio] {GuestFramesPerSecond:F1} frames/s (expect {ExpectedFramesPerSecond:F1}) {state}, queued={queuedBytes}, " +
                $"played={FramesPlayed}, dropped={guestFramesDropped}, " +
                $"underrun steps={underrunSteps}, {channels} ch out" +
                (_voicePlayback ? " (mix muted, voices carry the sound)" : string.Empty));
        }

        if (_voicePlayback && _voices is not null && _reports <= BootReports)
        {
            GD.Print($"[audio] voices: {_voices.LiveVoices} live, {_voices.VoicesRefused} refused, {_lastVoiceCount} reported by the guest");

            // At most three voices, bounded by the scratch length, because the reported count can
            // exceed it; after the scratch is reallocated, its entries hold default values until
            // the next read.
            for (uint index = 0; index < _lastVoiceCount && index < 3 && index < _voiceScratch.Length; index++)
            {
                var voice = _voiceScratch[index];
                GD.Print(
                    $"[audio]   voice[{index}] handle=0x{voice.Handle:X8} gen={voice.Generation} " +
                    $"{voice.SampleRate}Hz x{voice.Channels} started={voice.Started} retired={voice.Retired} " +
                    $"queued={voice.QueuedBytes} seq={voice.SubmittedSeq} " +
                    $"vol={voice.Volume:F2}");
            }
        }
    }
}
