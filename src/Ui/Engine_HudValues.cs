using System;
using System.Collections.Generic;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Text;

namespace Peldelix.Ui;

/// <summary>
/// The live meter and text values the game hands the HUD. A piece names a
/// value by a small fixed id; while such a piece is drawn, the backend
/// publishes each live value under that id beside the running state, and the
/// runner copies the wanted ones into these before a scene is rebuilt.
/// <para>
/// A fixed-id channel is the whole mechanism: the game knows nothing of
/// objects, containers, or scene structure, only ids.
/// </para>
/// </summary>
public sealed class Engine_HudValues
{
    /// <summary>The layer below, whose values show through where this one holds none.</summary>
    public Engine_HudValues Under
    {
        // Set once at construction. Meter, Text, Pulser, Visible, DpadCentered, PlayerIconsDrawn,
        // Seeking and Live fall through to it. A null Under ends the chain.
        get; init;
    }
    /// <summary>
    /// Publish a text value under an id. A null read removes the field:
    /// unset, so that scene's own text stands.
    /// </summary>
    public void Override(Handle handle, string text)
    {
        // Removing rather than storing null lets Text fall through to Under for this id.
        if (text == null)
        {
            this._textOverrides.Remove(handle.Hash);
            this._texts.Remove(handle.Hash);
            return;
        }
        this._textOverrides[handle.Hash] = text;
        this._texts[handle.Hash] = text;
    }
    /// <summary>
    /// Publish a meter's fractional fill under an id. Null removes the field: unset,
    /// so that scene's own fill stands.
    /// </summary>
    public void OverrideMeter(Handle handle, float? percent)
    {
        if (percent.HasValue)
        {
            float p = percent.Value;
            this._meters[handle.Hash] = p;
            // A read lays the script's own fills in where the game didn't
            // publish one; marking this id keeps a reading from writing it
            // back as if the game had.
            this._meterOverrides[handle.Hash] = p;
            return;
        }
        // Unset: the script's retained value, when one exists, stands again.
        this._meterOverrides.Remove(handle.Hash);
        // The entry is dropped only when a layer below exists, so Meter then falls through to
        // Under. With no layer below, the last value stays in _meters.
        if (this.Under != null) this._meters.Remove(handle.Hash);
    }
    /// <summary>
    /// Clear everything stated: the layer a running script stated its readings
    /// on. The interpreter describes one frame, so the runner starts each of
    /// its frames here rather than leaving last frame's slides standing.
    /// </summary>
    public void Reset()
    {
        // Only per-frame statements are cleared. Registry slides, played flags, images and meter
        // overrides persist until restated or unset. Dropping _statedMeters ends every scripted
        // run, so the next StateMeter adopts from the published value. Nulling the two flags lets
        // their getters fall back to Under.
        this._stated.Clear();      this._toggled.Clear();
        this._statedMeters.Clear(); this._faded.Clear();
        this._slideSets.Clear();
        this.DpadCentered = null;
        this.PlayerIconsDrawn = null;
    }

    /// <summary>A text field's display, stated by a script.</summary>
    public void StateText(uint elementHash, string display)
        => this._stated[elementHash] = display;

    /// <summary>A node element's visibility, stated by a script.</summary>
    public void StateVisible(uint elementHash, bool visible)
        => this._toggled[elementHash] = visible;

    /// <summary>
    /// Which sequence slide a script stated showing on a registry's
    /// container: the registries' own name, so any of them qualifies,
    /// and a slide in none of them stands.
    /// </summary>
    public void StateRegistrySlide(
        int registry, uint hash, int slide, bool played)
    {
        // A look at a slide is kept alone, for a trigger that waits on
        // one: the slide check below returns without recording it, and
        // the setter that fires the trigger may come afterwards.
        this._registryPlayed[(registry, hash)] = played;
        // Every name a registry parked, whether or not anything drew
        // it: a sprite packed into a registry's page is that
        // registry's, and must not stand on its own cell.
        this._registrySlideNames.Add(hash);
        if (this._registrySlides.TryGetValue((registry, hash), out int now)
            && now == slide)
        {
            // The snapshot holds between changes (the scrolling register
            // and anything else whose blank glyphs show, or whose look
            // fires a trigger, asks every frame): a value that did not
            // change adds no work.
            return;
        }
        // A first statement for a key counts as a change, just as a new slide number does.
        this._registrySlides[(registry, hash)] = slide;
        this.RegistryGeneration++;
    }

    /// <summary>
    /// Advances on every slide change: a consumer reading a value through
    /// layers (the scrolling register off its subgraph) keying its caches
    /// on a layer's changes alone would miss one declared further down,
    /// which hands the layer above the same values again.
    /// </summary>
    public ulong RegistryGeneration
    {
        get; private set;
    }

    /// <summary>Whether the state now stated has a slide's look.</summary>
    public bool RegistryPlayed(int registry, uint hash)
        => this._registryPlayed.TryGetValue(
            (registry, hash), out bool played) && played;

    /// <summary>
    /// Which texture a script stated on a name's image.
    /// </summary>
    public void StateRegistryImage(uint hash, uint texture)
    {
        if (this._registryImages.TryGetValue(hash, out uint now)
            && now == texture)
        {
            return;
        }
        // A zero texture is stored, so the name still counts as stated, but RegistryImage reports
        // it as none.
        this._registryImages[hash] = texture;
        this.RegistryGeneration++;
    }

    /// <summary>The texture stated on a name's image, or none.</summary>
    public uint? RegistryImage(uint hash)
        => this._registryImages.TryGetValue(hash, out uint texture)
            && texture != 0 ? texture : (uint?)null;

    /// <summary>
    /// Every registry slide a script stated:
    /// (register, element, slide number).
    /// </summary>
    public IEnumerable<(int Registry, uint Hash, int Slide)> RegistrySlides
    {
        get
        {
            foreach ((var (r, h), int s) in this._registrySlides)
                yield return (r, h, s);
        }
    }

    /// <summary>
    /// The slide a script stated showing on a registry, or none.
    /// </summary>
    public int? RegistrySlide(int registry, uint hash)
        => this._registrySlides.TryGetValue(
            (registry, hash), out int slide) ? slide : (int?)null;

    /// <summary>
    /// A meter's displayed fill, stated by a script: driven toward `percent`
    /// over `seconds`, at once when the span is not positive.
    /// </summary>
    public void StateMeter(uint elementHash, float percent, float seconds)
    {
        // Fills are in percent, 0 to 100. Fraction turns them into 0..1.
        float at = Math.Clamp(percent, 0, 100);
        if (!this._statedMeters.TryGetValue(elementHash, out Seek seek))
        {
            // Adopt where the meter stands, the published value as well: the
            // first consumer may be asking this no later than the next frame,
            // and finding nothing must not write a zero back over the scene's
            // own fill.
            float from = this._meters.TryGetValue(
                elementHash, out float stood) ? stood : 0;
            // Polled starts at the published value. Read keeps this run going until the game
            // publishes something different, and then snaps the run to the game's reading.
            seek = new Seek { Current = from, Polled = from };
            this._statedMeters[elementHash] = seek;
        }
        seek.Target = at;
        // The rate is measured from where the run stands now, so a restated target restarts the
        // span from there. Going from 20 to 80 over 2 s gives 30 per second. A rate of zero makes
        // the next step jump straight to the target.
        seek.Rate = seconds <= 0 ? 0 : (at - seek.Current) / seconds;
    }

    /// <summary>
    /// A meter's displayed fill carried into a script's hand: where it stands,
    /// where it is driven, and the rate, so the next scripted frame continues
    /// the run instead of snapping back onto the published value.
    /// </summary>
    public void StateMeterRun(
        uint elementHash, float current, float target, float rate)
    {
        if (!this._statedMeters.TryGetValue(elementHash, out Seek seek))
        {
            seek = new Seek();
            this._statedMeters[elementHash] = seek;
        }
        // Current and target are clamped to 0..100, but the rate is taken as given.
        seek.Current = Math.Clamp(current, 0, 100);
        // With nothing published now, Polled keeps its earlier value, which is null on a new run.
        // Null differs from any reading, so the first reading Read finds snaps the run onto it.
        seek.Polled = this._meters.TryGetValue(elementHash, out float change)
            ? change : seek.Polled;
        seek.Target = Math.Clamp(target, 0, 100);
        seek.Rate = rate;
    }

    /// <summary>
    /// Where a meter's scripted run stands, for a consumer to continue; null
    /// with no run standing.
    /// </summary>
    public float? StatedMeter(uint elementHash)
    {
        return this._statedMeters.TryGetValue(
            elementHash, out Seek seek) ? seek.Current : (float?)null;
    }

    /// <summary>Advance scripted meters; a polled run is followed in Read.</summary>
    private void AdvanceMeters(float dt) => AdvanceSeeks(
        this._statedMeters.Values, dt);

    /// <summary>
    /// Whether the dpad group sits at its place. A scripted choice stated
    /// for the frame wins; unset, the game's own signal stands.
    /// </summary>
    public bool? DpadCentered
    {
        get => this._dpadCentered ?? this.Under?.DpadCentered;
        private set => this._dpadCentered = value;
    }

    /// <summary>
    /// Whether the dpad groups sit at their place, stated by a script for
    /// the frame: the game stages their arrival independently, and compound
    /// conditions over the two groups must read agreed position.
    /// </summary>
    public void StateDpadCentered(bool centered)
        => this.DpadCentered = centered;

    /// <summary>
    /// Whether the player's picture group is drawn this frame. A scripted
    /// value wins; unset, the game's own state stands.
    /// </summary>
    public bool? PlayerIconsDrawn
    {
        get => this._playerIconsDrawn ?? this.Under?.PlayerIconsDrawn;
        private set => this._playerIconsDrawn = value;
    }

    /// <summary>
    /// Whether the player's picture group is drawn this frame, stated by
    /// a script: the players' and the sub-characters' pictures draw over
    /// the expression wheel, each group at its own site.
    /// </summary>
    public void StatePlayerIconsDrawn(bool drawn)
        => this.PlayerIconsDrawn = drawn;

    /// <summary>A fade's state, stated by a script.</summary>
    public void StateFade(uint elementHash, int slide)
        => this._faded[elementHash] = slide;

    /// <summary>Every stated visibility.</summary>
    public IEnumerable<(uint Hash, bool Visible)> Toggles
    {
        get
        {
            foreach ((uint h, bool v) in this._toggled)
                yield return (h, v);
        }
    }

    /// <summary>Every stated fade state.</summary>
    public IEnumerable<(uint Hash, int Slide)> Fades
    {
        get
        {
            foreach ((uint h, int s) in this._faded)
                yield return (h, s);
        }
    }

    /// <summary>A discrete image setter's sheet slide, stated by a script.</summary>
    public void StateSlideSet(uint elementHash, int slide)
        => this._slideSets[elementHash] = slide;

    /// <summary>Every stated discrete-image sheet slide.</summary>
    public IEnumerable<(uint Hash, int Slide)> SlideSets
    {
        get
        {
            foreach ((uint h, int s) in this._slideSets)
                yield return (h, s);
        }
    }

    /// <summary>A piece node's visibility, stated by a script, else null.</summary>
    public bool? Visible(Handle handle)
    {
        return this._toggled.TryGetValue(handle.Hash, out bool visible)
            ? visible : this.Under?.Visible(handle);
    }

    // ── Poll ──────────────────────────────────────────────────────────

    /// <summary>Read the live values and step eased meters toward them.</summary>
    public void Sample(float dt)
    {
        Advance(dt);
        Read();
    }

    /// <summary>
    /// Step the eased values one frame. A consumer of polled values may do
    /// this before consuming, so the frame precedes the polling rather than
    /// trailing a tick behind.
    /// </summary>
    public void Advance(float dt)
    {
        // Writes go lowest precedence first: polled run, then scripted run, then override, each
        // over the one before. The two run loops write only ids already in _meters.
        this.AdvanceMeters(dt);
        // A scripted run's live value keeps to the gauge a consumer holds; a
        // polled run advances below, where the value is read.
        foreach ((uint hash, Seek seek) in this._statedMeters)
            if (this._meters.ContainsKey(hash)) this._meters[hash] = seek.Current;
        // Polled runs step even where a scripted run holds the id, so they keep following the
        // game. The loop below just skips writing them there.
        AdvanceSeeks(this._polledMeters.Values, dt);
        foreach ((uint hash, Seek seek) in this._polledMeters)
            if (!this._statedMeters.ContainsKey(hash) && this._meters.ContainsKey(hash))
                this._meters[hash] = seek.Current;
        // A scripted fill holds on every frame it keeps the piece, and the
        // gauge the screen draws is re-seeded from the scene each frame: so
        // the fill a frame states lands on the frame it is read back.
        foreach ((uint hash, float percent) in this._meterOverrides)
            this._meters[hash] = percent;
        // The level layer's waves roll between readings: the script states
        // a target phase and a rate, and the phase advances here, a frame
        // at a time, so every set unit beats in step at their own tempo
        // instead of in notches a reading apart.
        foreach ((uint hash, Pulse pulse) in this._pulses)
        {
            // With a rate of 0.5 per second and dt of 1/60, the phase gains about 0.0083 a frame.
            // So 0.995 becomes 1.0033 and wraps to 0.0033.
            pulse.Phase = Wrap01(pulse.Phase + pulse.Rate * dt);
            if (this._pulsers.ContainsKey(hash))
                this._pulsers[hash] = pulse.Phase;
        }
    }

    /// <summary>
    /// Folds any phase into [0,1), negatives included: -0.25 becomes 0.75.
    /// </summary>
    private static float Wrap01(float phase)
    {
        phase -= MathF.Floor(phase);
        return phase;
    }

    /// <summary>
    /// The signed distance from one phase to another, across the wrap: five
    /// in every six cycles is one sixth behind, not five ahead.
    /// </summary>
    private static float PhaseGap(float gap)
    {
        // Folds a difference into about [-0.5, 0.5]: 0.9 gives -0.1 and -0.8 gives 0.2.
        // MathF.Round rounds halves to even, so an exact half may come out as +0.5 or -0.5.
        gap -= MathF.Round(gap);
        return gap;
    }

    /// <summary>
    /// Move each run one step toward its target: every ease runs to its
    /// target instead of adopting a new value the same instant, so a change
    /// landing between readings still reads as a motion a frame at a time.
    /// </summary>
    private static void AdvanceSeeks(
        IEnumerable<Seek> seeks, float dt)
    {
        foreach (Seek seek in seeks)
        {
            // Exact float equality works here because the clamp below sets Current to Target
            // itself, so a finished run compares equal.
            if (seek.Current == seek.Target) continue;
            if (seek.Rate == 0)
            {
                seek.Current = seek.Target;
                continue;
            }
            float next = seek.Current + seek.Rate * dt;
            // A step past the target lands on it and ends the run. At 40 toward 50 with a rate of
            // 300 and dt of 1/60, the run reads 45, then 50. A rate whose sign points away from
            // the target also lands there in one step, since that step is already past it.
            if (seek.Rate > 0 && next > seek.Target
                || seek.Rate < 0 && next < seek.Target)
            {
                next = seek.Target;
                seek.Rate = 0;
            }
            seek.Current = next;
        }
    }

    /// <summary>
    /// Whether any eased value is still in motion: the running HUD's
    /// refresh stops once the eases settle and resumes with the trickle,
    /// so a meter winding into a changed value is never paid for on an
    /// idle frame.
    /// </summary>
    public bool Seeking
    {
        get
        {
            foreach (Seek seek in this._statedMeters.Values)
                if (seek.Current != seek.Target) return true;
            foreach (Seek seek in this._polledMeters.Values)
                if (seek.Current != seek.Target) return true;
            // A rolling wave changes the pixels every frame: the refresh
            // must keep to it for as long as it rolls.
            foreach (Pulse pulse in this._pulses.Values)
                if (pulse.Rate != 0) return true;
            // This layer's own eases are checked first; the layer below decides only when none of
            // them moves.
            return this.Under?.Seeking ?? false;
        }
    }

    /// <summary>
    /// Re-read every wanted value from the source into the dictionaries, then
    /// lay the overridden and script-stated values over them.
    /// </summary>
    public void Read()
    {
        Engine_UiSource source = Engine_UiSource.Current;
        Dictionary<uint, Engine_UiSource.HudPulser> pulsers
            = this._readPulsers;
        Dictionary<uint, float> scriptMeters = this._readScriptMeters;
        Dictionary<uint, uint> scriptTexts = this._readScriptTexts;
        // FillHud fills the reused maps and reports whether it did. Otherwise the maps come from
        // the source's getters.
        if (source.FillHud(
            this._ownMeters, pulsers, this._ownTexts,
            this._readScriptMeters, this._readScriptTexts))
        {
            this._meters = this._ownMeters;
            this._texts = this._ownTexts;
        }
        else
        {
            this._meters = source.GetHudMeters();
            pulsers = source.GetHudPulsers();
            this._texts = source.GetHudTexts();
            scriptMeters = source.GetHudScriptMeters();
            scriptTexts = source.GetHudScriptTexts();
        }
        // The stopped set is rebuilt from this reading alone, and FollowPolled drops the eased
        // wave of each stopped id.
        this._stoppedPulsers.Clear();
        this._pulsers.Clear();
        foreach ((uint hash, Engine_UiSource.HudPulser reading) in pulsers)
        {
            this._pulsers[hash] = reading.Phase;
            if (!reading.Running) this._stoppedPulsers.Add(hash);
        }
        // Runs before any override or script value of this Read is laid in, so the polled runs
        // follow only what the game published.
        this.FollowPolled();
        // Laid in before the script's fills and the stated runs. That way an overridden id is not
        // filled from scriptMeters, and a stated run treats the override as its published value.
        foreach ((uint hash, float percent) in this._meterOverrides)
            this._meters[hash] = percent;
        // The script's fills take only ids the game left unpublished, so a game value wins.
        foreach ((uint hash, float value) in scriptMeters)
            if (!this._meters.ContainsKey(hash)) this._meters[hash] = value;
        // A run a script set that the game named itself: the game's reading
        // keeps the meter while it stands, the script's lead keeps it on its
        // way to the value the game is at.
        foreach ((uint hash, Seek seek) in this._statedMeters)
        {
            if (this._meters.TryGetValue(hash, out float published))
            {
                if (seek.Polled != published)
                {
                    seek.Polled = published;
                    seek.Current = published;
                    seek.Target = published;
                    seek.Rate = 0;
                }
            }
            // Written even for an id nothing published, so a stated run alone is enough for Meter
            // to answer.
            this._meters[hash] = seek.Current;
        }
        // Laid in again because the stated runs just wrote their Current over every id they hold,
        // and an override must end on top.
        foreach ((uint hash, float percent) in this._meterOverrides)
            this._meters[hash] = percent;
        foreach ((uint hash, string text) in this._stated)
            this._texts[hash] = text;
        foreach ((uint hash, string text) in this._textOverrides)
            this._texts[hash] = text;
        // With no string database, published string ids stay unresolved.
        if (this.Strings == null) return;
        // A string the game left out is still there: the game publishes
        // its text by reference, where a script has nothing to route
        // through the atlas.
        foreach ((uint hash, uint name) in scriptTexts)
        {
            // A text already present, whether from the game or stated by a script, wins over the
            // looked-up string.
            if (!this._texts.ContainsKey(hash)
                && this.Strings.TryGetString(name, out string text))
            {
                this._texts[hash] = text;
            }
        }
    }

    /// <summary>
    /// Follow the game's polled readings: drive each eased value toward where
    /// the game reads it, and fade an eased pulser toward its new phase,
    /// whichever element wins the shared hash frame by frame. The eases run
    /// continuously on the runner's free frames; the game's busy frames
    /// re-state the target, and the value carries through, so motion runs
    /// between polls instead of landing on them.
    /// </summary>
    private void FollowPolled()
    {
        ulong usec = Engine_DrawnFrame.NowUsec;
        // The period until the first measured one: the trickle's rate, so the
        // run into the first state ends with the first poll rather than
        // overshooting and stopping for a frame.
        const float FallbackPeriod = 2f / 30f;
        foreach ((uint hash, float value) in this._meters)
        {
            if (!this._polledMeters.TryGetValue(hash, out Seek seek))
            {
                // Adopt where the meter stands: a screen composed onto a
                // running game finds its ticking HUD already at its values
                // instead of marching in from zero.
                this._polledMeters[hash] = new Seek
                {
                    Current = value,
                    Target = value,
                    StatedUsec = usec,
                    MeasuredPeriod = FallbackPeriod,
                };
                continue;
            }
            // An unchanged reading leaves the run going at its current rate; only a new value
            // re-aims it.
            if (value == seek.Target) continue;
            // The game states a new value a poll or two ahead of where the
            // meters stand: measured across those polls, the rate carries the
            // run forward by what the stream of states says it will deliver,
            // so a run the game states on every frame of its progress neither
            // stops for a poll at a time nor crawls between polls.
            if (seek.StatedUsec != 0)
            {
                // Seconds since the last new value. Should the clock read earlier than StatedUsec,
                // the unsigned difference wraps to a huge gap that the range check below rejects.
                float gap = (usec - seek.StatedUsec) * 1e-6f;
                // Bursts between polls are ignored: the filter keeps to the
                // rate the states are paced at.
                if (gap >= 0.02f && gap <= 0.25f)
                {
                    // Blends the old period and the new gap halfway: 0.0667 and 0.05 give 0.0583.
                    seek.MeasuredPeriod = seek.MeasuredPeriod > 0
                        ? seek.MeasuredPeriod * 0.5f + gap * 0.5f : gap;
                }
            }
            seek.StatedUsec = usec;
            seek.Target = value;
            float period = seek.MeasuredPeriod > 0
                ? seek.MeasuredPeriod : FallbackPeriod;
            // Aimed to arrive within one period: going from 40 to 46 over 0.0583 s is about 103
            // per second. If the next reading is late, AdvanceSeeks holds the run at the target.
            seek.Rate = (value - seek.Current) / period;
        }
        // Every polled value shows where its run now stands.
        foreach ((uint hash, Seek seek) in this._polledMeters)
            if (this._meters.ContainsKey(hash)) this._meters[hash] = seek.Current;
        foreach ((uint hash, float stated) in this._pulsers)
        {
            // Dropping the pulse leaves this id's _pulsers entry at the game's raw reading,
            // because the loop below has no pulse to write over it.
            if (this._stoppedPulsers.Contains(hash))
            {
                // The game's own wave stopped here: keeping the last reading
                // would roll a stopped wave on.
                this._pulses.Remove(hash);
                continue;
            }
            if (!this._pulses.TryGetValue(hash, out Pulse pulse))
            {
                // A composition onto a running game adopts where the
                // waves now stand.
                this._pulses[hash] = new Pulse
                {
                    Phase = stated, Stated = stated, StatedUsec = usec,
                };
                continue;
            }
            if (stated != pulse.Stated)
            {
                // The script states a target phase and a rate: the frame
                // rolls the phase toward the value instead of walking to
                // it a reading at a time, and the rate follows the states
                // with notch oscillation folded out, so a reading that
                // matches the wave keeps the roll unchanged.
                float span = (usec - pulse.StatedUsec) * 1e-6f;
                // When the reading moves from 0.95 to 0.05, the gap is 0.1, a step forward across
                // the wrap rather than 0.9 back.
                float moved = PhaseGap(stated - pulse.Stated);
                // Only a span under half a second feeds the rate. A longer span leaves the rate as
                // it was, and so does a zero span, which would otherwise divide by zero.
                if (span is > 0 and < 0.5f)
                {
                    // Moves the rate halfway to the measured one. A move of 0.1 of phase in 0.2 s
                    // measures 0.5 per second, so a rate of 0 becomes 0.25.
                    pulse.Rate += (moved / span - pulse.Rate) * 0.5f;
                }
                pulse.Stated = stated;
                pulse.StatedUsec = usec;
                // The held phase follows each reading toward the game's
                // level wave, so a wave that rolls on its own isn't logged
                // as a discontinuity; one that jumps away adopts the jump.
                float hold = PhaseGap(stated - pulse.Phase);
                // A gap over a quarter cycle counts as a jump and is adopted outright. A smaller
                // gap closes by 30%: a held 0.40 with a reading of 0.50 becomes 0.43.
                pulse.Phase = MathF.Abs(hold) > 0.25f
                    ? stated : Wrap01(pulse.Phase + hold * 0.3f);
            }
        }
        // A pulse survives only while this Read still carries its id. The others are gathered here
        // and removed after the walk.
        this._gonePulses.Clear();
        foreach ((uint hash, Pulse pulse) in this._pulses)
        {
            if (this._pulsers.ContainsKey(hash))
                this._pulsers[hash] = pulse.Phase;
            else this._gonePulses.Add(hash);
        }
        // A wave no longer read is dropped.
        foreach (uint hash in this._gonePulses)
            this._pulses.Remove(hash);
    }

    /// <summary>
    /// Where text-less values resolve, so a published string id reads as
    /// the text rather than the id a script cannot use.
    /// </summary>
    public Engine_BabelDatabase Strings
    {
        get; set;
    }

    /// <summary>
    /// A meter's held value this frame, the chain's own showing through:
    /// own and published values first, then the layer below's.
    /// </summary>
    public float? Meter(Handle handle)
        => this._meters.TryGetValue(handle.Hash, out float percent)
            ? percent : this.Under?.Meter(handle);

    /// <summary>
    /// A wave's phase [0,1) for the frame, through the same chain as
    /// Meter.
    /// </summary>
    public float? Pulser(Handle handle)
        => this._pulsers.TryGetValue(handle.Hash, out float phase)
            ? phase : this.Under?.Pulser(handle);

    /// <summary>
    /// A meter's fill as a fraction of its run [0,1], turned once where a value
    /// is drawn rather than at every consumer.
    /// </summary>
    public float? Fraction(Handle handle)
    {
        float? percent = this.Meter(handle);
        // A fill of 45 gives 0.45, while 150 gives 1 and -5 gives 0.
        return percent is null ? null : Math.Clamp(percent.Value / 100, 0, 1);
    }
    /// <summary>
    /// A text value's content this frame, the chain's own showing through:
    /// own and published values first, then the layer below's.
    /// </summary>
    public string Text(Handle handle)
        => this._texts.TryGetValue(handle.Hash, out string text)
            ? text : this.Under?.Text(handle);

    /// <summary>Whether any value was read: false means the backend is off.</summary>
    public bool Live => this._meters.Count > 0 || this._texts.Count > 0
        || this.Under is { Live: true };
    /// <summary>
    /// A fingerprint of the values already published, so refresh's
    /// value-moved signal can be folded to what the composition shows:
    /// a meter on one reading then rests again.
    /// </summary>
    public long DescribeKey(IEnumerable<Handle> wanted)
    {
        // The counts seed the key, and each unstated id is folded in by multiply-and-xor. Stated
        // ids only add to a count, so which ids are bound never changes the key, only how many
        // are. The order of wanted does change it.
        long key = (long)this._meters.Count * 1000003L
            ^ this._texts.Count;
        int bindings = 0;
        foreach (Handle handle in wanted)
        {
            if (this.Stated(handle.Hash))
            {
                bindings++;
                continue;
            }
            key = key * 1000003L ^ handle.Hash;
        }
        return key * 1000003L ^ bindings;
    }

    /// <summary>
    /// A one-line account of what was published, for the dev box's value
    /// log, including the published ones no binding names.
    /// </summary>
    public string Describe(IEnumerable<Handle> wanted)
    {
        var unbound = new List<string>();
        int bindings = 0;
        foreach (Handle handle in wanted)
        {
            if (this.Stated(handle.Hash))
                bindings++;
            else unbound.Add(handle.Name);
        }
        // Reads like "2 bound, 3 meter(s) and 1 text field(s) published; NOT YET STATED on any
        // channel: a, b".
        return $"{bindings} bound, {this._meters.Count} meter(s) and " +
            $"{this._texts.Count} text field(s) published"
        + (unbound.Count == 0
            ? string.Empty
            : "; NOT YET STATED on any channel: "
                + string.Join(", ", unbound));
    }

    /// <summary>Whether any consumer has been stated a value under this id.</summary>
    private bool Stated(uint hash)
        => this._meters.ContainsKey(hash) || this._texts.ContainsKey(hash)
        || this._stated.ContainsKey(hash)
        || this._registrySlideNames.Contains(hash)
        || this._toggled.ContainsKey(hash)
        || this._faded.ContainsKey(hash)
        || this._slideSets.ContainsKey(hash)
        || this._pulsers.ContainsKey(hash)
        || this._registryImages.ContainsKey(hash);

    /// <summary>Every value the source published, with the stated ones laid over it.</summary>
    private Dictionary<uint, float> _meters = new();
    private Dictionary<uint, string> _texts = new();
    /// <summary>
    /// Fills a scene's own readings were laid over this frame, so a reading
    /// does not carry a script's fill back as if the game had published it.
    /// </summary>
    private readonly Dictionary<uint, float> _meterOverrides = new();
    /// <summary>Texts published through Override, laid over each reading until unset.</summary>
    private readonly Dictionary<uint, string> _textOverrides = new();
    /// <summary>
    /// A text display a script stated this frame, keyed by the text
    /// element's hash: the text element is a container like any other, so
    /// it has no node of its own to hang a visibility on, and the display
    /// re-publishes these over whatever the source left there. Reset each
    /// frame.
    /// </summary>
    private readonly Dictionary<uint, string> _stated = new();

    /// <summary>
    /// A node element's visibility, stated by a script: the node has no
    /// handle to name, and the glyph paths are created once and cached,
    /// so hiding one in place leaves a shown state standing. Read where
    /// a consumer renders the scene, like a stated text. Reset each frame.
    /// </summary>
    private readonly Dictionary<uint, bool> _toggled = new();

    /// <summary>
    /// Which sequence slide a registry container shows, by the registries'
    /// own name: the registry a container belongs to is a game fact and
    /// its frames are its spritesheet, so a script stating showing by
    /// name needs neither a catalog nor a name to register as: an
    /// unknown name (a built-in, or any other game's) stands untouched.
    /// </summary>
    private readonly Dictionary<(int Registry, uint Element), int>
        _registrySlides = new();

    /// <summary>
    /// An eased value: where it stands, where it is driven and how fast,
    /// the last published reading, and the pace the readings arrive at.
    /// </summary>
    private sealed class Seek
    {
        public float Current;
        public float Target;
        public float Rate;
        /// <summary>
        /// Only stated runs use this. Null means no published reading has been seen yet, and Read
        /// treats any reading as different from it.
        /// </summary>
        public float? Polled;
        public ulong StatedUsec;
        /// <summary>
        /// Only polled runs use this. It starts at FallbackPeriod and only ever takes gaps between
        /// 0.02 and 0.25 s.
        /// </summary>
        public float MeasuredPeriod;
    }

    /// <summary>
    /// Wave phases a script drives, by element, carried into the frame
    /// that states a roll rate for them.
    /// </summary>
    private sealed class Pulse
    {
        public float Phase;
        public float Rate;
        /// <summary>
        /// The last reading received, kept apart from Phase, which rolls on by itself between
        /// readings.
        /// </summary>
        public float Stated;
        public ulong StatedUsec;
    }

    /// <summary>
    /// Whether the state stated normally plays its slide's look, by
    /// register and element: a slide set to stay roots in its first
    /// frame when the frame sheet advances.
    /// </summary>
    private readonly Dictionary<(int Registry, uint Element), bool>
        _registryPlayed = new();


    /// <summary>The elements registries name, any slide or not.</summary>
    private readonly HashSet<uint> _registrySlideNames = new();

    private readonly Dictionary<uint, uint> _registryImages = new();

    /// <summary>The running fill gauges, by element hash.</summary>
    private readonly Dictionary<uint, Seek> _statedMeters = new();
    private readonly Dictionary<uint, int> _faded = new();       // element hash → frame
    private readonly Dictionary<uint, int> _slideSets = new();   // element hash → slide number
    /// <summary>The eased values, by element hash, carried across polls.</summary>
    private readonly Dictionary<uint, Seek> _polledMeters = new();
    /// <summary>The waves a script rolls, by element hash: the phase
    /// eases between the script's states and advances at its rate on
    /// every frame, however many beats a unit has.</summary>
    private readonly Dictionary<uint, Pulse> _pulses = new();
    /// <summary>The pulses no longer read this frame.</summary>
    private readonly List<uint> _gonePulses = new();
    /// <summary>
    /// Ids whose reading in this Read said the wave was not running; rebuilt on every Read.
    /// </summary>
    private readonly HashSet<uint> _stoppedPulsers = new();

    /// <summary>The drawn waves' phases, 0..1 each, by element hash.</summary>
    private readonly Dictionary<uint, float> _pulsers = new();

    /// <summary>The game's publish recorders, reused each Read.</summary>
    private readonly Dictionary<uint, float> _ownMeters = new();
    private readonly Dictionary<uint, string> _ownTexts = new();
    private readonly Dictionary<uint, Engine_UiSource.HudPulser> _readPulsers = new();
    private readonly Dictionary<uint, float> _readScriptMeters = new();
    private readonly Dictionary<uint, uint> _readScriptTexts = new();
    /// <summary>
    /// Null means unstated, so the public getters fall back to Under.
    /// </summary>
    private bool? _dpadCentered;
    private bool? _playerIconsDrawn;

    /// <summary>
    /// A value's identity: the readable name and its FNV-1 hash, the key every
    /// dictionary above works in. The string rides along for diagnostics and
    /// equality; lookups stay on the hash.
    /// </summary>
    public readonly record struct Handle(string Name, uint Hash)
    {
        public static Handle For(string name)
            => new(name, Engine_GameHash.Fnv1(name));
    }
}
