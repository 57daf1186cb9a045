/*
 * Gives managed code access to the native host bridge's view of the guest: its world state (clock,
 * weather, theme layers, levels, scenarios), its GUI and menu queues, input, achievements, address
 * mapping, memory peeks and debug introspection. Most methods first check TryGetAbiVersion and,
 * where live guest state is needed, IsGuestUp. When a check fails they return a neutral value
 * (null, 0, false, an empty collection or the input unchanged) instead of calling in, and many do
 * the same when the native entry point is missing. Results are unpacked from flat buffers:
 * parallel arrays read by index, fixed-stride name slots read by SlotString, or NUL-separated
 * string streams walked alongside a stream of kind bytes. Several methods keep static scratch
 * buffers that each call reuses and overwrites. Two static flags, _lastHostAimActive and
 * _deactivatedLayersMissing, carry state from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Godot;
using Peldelix.Ui;

namespace Peldelix.Host;

public static partial class HostBridge
{
	/// <summary>Reads three guest rows of three float words each, starting at
	/// <paramref name="at"/>. Normalised rows collapse to zero when degenerate.</summary>
	public static Vector3[] GuestRows(uint[] words, int at, Vector3[] rows, bool normalize = true)
	{
		// Row r reads words[at + 3r] through words[at + 3r + 2], so nine consecutive words are
		// consumed; with at = 0, the second row uses words 3, 4 and 5.
		for (var row = 0; row < 3; row++)
		{
			// Each word holds the raw bits of a float and is reinterpreted, not converted
			// numerically.
			var axis = new Vector3(
				Bits(words[at + row * 3]),
				Bits(words[at + row * 3 + 1]),
				Bits(words[at + row * 3 + 2]));
			// Normalising (0, 3, 4) gives (0, 0.6, 0.8). A row whose squared length is 1e-8 or
			// less, such as (0, 0, 0), becomes Vector3.Zero rather than being divided by a
			// near-zero length.
			if (!normalize)
				rows[row] = axis;
			else
				rows[row] = axis.LengthSquared() > 1e-8f ? axis.Normalized() : Vector3.Zero;
		}
		// The caller's array is filled in place and returned, so no new array is allocated.
		return rows;
	}

	/// <summary>The guest's own time of day, or null when it cannot report one.</summary>
	public static GuestClock? TimeOfDay()
	{
		try
		{
			if (!IsGuestUp)
				return null;
			// A zero return from the native call means the guest had no clock to report, which is
			// mapped to null just as a guest that is not up is.
			if (PeldelixHostGetTimeOfDay(out var time, out var day, out var frozen, out var moonPhase) == 0)
				return null;
			// The native call reports the frozen state as an integer; any non-zero value counts as
			// frozen.
			return new GuestClock(time, day, frozen != 0, moonPhase);
		}
		catch (DllNotFoundException)
		{
			return null;
		}
	}

	/// <summary>The guest's current weather, or null when it cannot report it.</summary>
	public static GuestWeather? Weather()
	{
		try
		{
			if (!IsGuestUp)
				return null;
			if (PeldelixHostGetWeather(out var first, out var second, out var third, out var fourth) == 0)
				return null;
			return new GuestWeather(first, second, third, fourth);
		}
		catch (DllNotFoundException)
		{
			return null;
		}
		catch (EntryPointNotFoundException)
		{
			return null;
		}
	}

	/// <summary>
	/// Fills into with the guest's theme stack; ThemeBlends below reads the blends through the same
	/// layout.
	/// </summary>
	public static void ThemeStack(List<GuestThemeLayer> into)
	{
		ReadThemeLayers(into, true);
	}

	public static void ThemeBlends(List<GuestThemeLayer> into)
	{
		ReadThemeLayers(into, false);
	}

	/// <summary>
	/// Both callers share this decoder and differ only in which native call fills the buffer.
	/// </summary>
	private static void ReadThemeLayers(List<GuestThemeLayer> into, bool stack)
	{
		// The list is cleared first, so an unavailable bridge, a guest that is not up, or a
		// missing entry point all leave it empty rather than holding stale layers.
		into.Clear();
		try
		{
			if (TryGetAbiVersion() == null || !IsGuestUp)
				return;
			// The word buffer is static and reused, so each call overwrites the previous contents.
			var words = _themeStackWords ??= new uint[48];
			var count = stack
				? PeldelixHostGetThemeStack(words, ThemeStackMax)
				: PeldelixHostGetThemeBlends(words, ThemeStackMax);
			// Each layer is three words: an id, then two floats stored as raw bits. Layer i reads
			// words 3i, 3i+1 and 3i+2.
			for (var i = 0; i < count; i++)
			{
				into.Add(new GuestThemeLayer(
					words[i * 3],
					BitConverter.Int32BitsToSingle((int)words[i * 3 + 1]),
					BitConverter.Int32BitsToSingle((int)words[i * 3 + 2])));
			}
		}
		catch (DllNotFoundException)
		{
		}
		catch (EntryPointNotFoundException)
		{
		}
	}

	/// <summary>The guest address of the entity's component with the given id, or 0.</summary>
	public static uint EntityComponentAddress(uint entity, uint id)
	{
		// A zero entity, an unavailable bridge or a guest that is not up all give 0, the same
		// value as "not found".
		if (entity == 0 || TryGetAbiVersion() == null || !IsGuestUp)
			return 0;
		// The static pair buffer is reused across calls and refilled by each native query.
		_componentPairs ??= new uint[256];
		var count = PeldelixHostGetEntityComponents(entity, _componentPairs, MaxComponents);
		// The buffer holds (id, address) pairs. With pairs [5, 0x100, 12, 0x200] and id 12, this
		// returns 0x200; the first matching pair wins.
		for (var i = 0; i < count; i++)
		{
			if (_componentPairs[i * 2] == id)
				return _componentPairs[i * 2 + 1];
		}
		return 0;
	}

	public static string HeroTextSuffix()
	{
		// Looks up component id 12 on the hero entity and reads one word 12 bytes into it.
		var component = EntityComponentAddress(HeroEntityAddress(), 12);
		if (component == 0 || !TryPeekWord(component + 12, out var variant))
			return string.Empty;
		// A variant of 1 gives "_HF" and 2 gives "_HM"; any other value, a missing component or a
		// failed peek gives an empty suffix.
		return variant switch
		{
			1 => "_HF",
			2 => "_HM",
			_ => string.Empty,
		};
	}

	public static InitMarkers GetInitMarkers()
	{
		var words = new uint[4];
		PeldelixHostGetInitMarkers(words);
		// The four marker words map by position, and only the second is treated as a flag
		// (non-zero means true).
		return new InitMarkers(words[0], words[1] != 0, words[2], words[3]);
	}

	public static StartLevel? GetStartLevel()
	{
		var world = new byte[128];
		var level = new byte[128];
		var entrance = new byte[128];
		// The three names are decoded only when the native call reports success; zero gives null.
		if (PeldelixHostGetStartLevel(world, level, entrance, (uint)level.Length) == 0)
			return null;
		return new StartLevel(Decode(world), Decode(level), Decode(entrance));
	}

	public static void SetWorldBuildPending(bool pending)
	{
		if (TryGetAbiVersion() == null)
			return;
		// The flag goes to the native side as 1 or 0.
		PeldelixHostSetWorldBuildPending(pending ? 1u : 0u);
	}

	public static bool WorldIsActive()
	{
		if (TryGetAbiVersion() == null)
			return false;
		return PeldelixHostWorldIsActive() != 0;
	}

	public static string DescribeGameFlowQueue()
	{
		// The two failure strings let a caller tell an unavailable bridge apart from a native call
		// that returned nothing.
		if (TryGetAbiVersion() == null)
			return "bridge unavailable";
		var buffer = new byte[512];
		if (PeldelixHostDescribeGameFlowQueue(buffer, (uint)buffer.Length) != 0)
			return Decode(buffer);
		return "unreadable";
	}

	public static LevelChange? GetLevelChange()
	{
		if (TryGetAbiVersion() == null)
			return null;
		// These three static buffers are reused, so they are zeroed before every call and never
		// hold bytes from an earlier result.
		var world = _levelWorld ??= new byte[128];
		var level = _levelLevel ??= new byte[128];
		var entrance = _levelEntrance ??= new byte[128];
		Array.Clear(world);
		Array.Clear(level);
		Array.Clear(entrance);
		if (PeldelixHostGetLevelChange(world, level, entrance, (uint)level.Length,
			out var state, out var travelType, out var fullLoad) == 0)
			return null;
		// The full-load value arrives as an integer and becomes a bool, non-zero meaning true.
		return new LevelChange(Decode(world), Decode(level), Decode(entrance), state, travelType, fullLoad != 0);
	}

	public static CurrentLevel? GetCurrentLevel()
	{
		if (TryGetAbiVersion() == null)
			return null;
		// These buffers are separate from the level-change ones, so calls to the two methods do
		// not overwrite each other's buffers.
		var world = _currentWorld ??= new byte[128];
		var level = _currentLevel ??= new byte[128];
		var entrance = _currentEntrance ??= new byte[128];
		Array.Clear(world);
		Array.Clear(level);
		Array.Clear(entrance);
		if (PeldelixHostGetCurrentLevel(world, level, entrance, (uint)level.Length, out var value) == 0)
			return null;
		return new CurrentLevel(Decode(world), Decode(level), Decode(entrance), value);
	}

	public static string GetStartScenario()
	{
		var buffer = new byte[128];
		// A zero return from the native call yields null, even though the declared return type is
		// string.
		return PeldelixHostGetStartScenario(buffer, (uint)buffer.Length) != 0 ? Decode(buffer) : null;
	}

	public static string GetActiveScenario()
	{
		var buffer = new byte[128];
		return PeldelixHostGetActiveScenario(buffer, (uint)buffer.Length) != 0 ? Decode(buffer) : null;
	}

	/// <summary>The guest's deactivated layers; null when the native bridge cannot report them.</summary>
	public static uint[] GetDeactivatedLayers()
	{
		// Once the entry point is known to be missing, every later call returns null at once
		// without retrying or logging again.
		if (_deactivatedLayersMissing)
			return null;
		var layers = new uint[256];
		uint count;
		try
		{
			count = PeldelixHostGetDeactivatedLayers(layers, (uint)layers.Length);
		}
		catch (EntryPointNotFoundException)
		{
			_deactivatedLayersMissing = true;
			GD.PrintErr("[host] the native bridge predates ABI 55 and cannot report the deactivated layers — the layer gate is OFF, so nothing will be hidden. Rebuild the native library.");
			return null;
		}
		// An empty array means the bridge answered and reported no layers; null is kept for the
		// bridge being unable to report at all.
		if (count == 0)
			return Array.Empty<uint>();
		// The count is capped at the 256-slot buffer before trimming, so a larger reported count
		// still yields at most 256 layers.
		Array.Resize(ref layers, (int)Math.Min(count, (uint)layers.Length));
		return layers;
	}

	public static uint[] GetActiveLayers()
	{
		var layers = new uint[256];
		var count = PeldelixHostGetActiveLayers(layers, (uint)layers.Length);
		if (count == 0)
			return Array.Empty<uint>();
		Array.Resize(ref layers, (int)Math.Min(count, (uint)layers.Length));
		return layers;
	}

	/// <summary>Drains the GUI native calls the guest queued since the last take.</summary>
	public static List<Engine_UiModel.GuiNativeCall> TakeGuiNativeCalls()
	{
		// A fresh list is returned on every call, including an empty one on every early exit.
		var calls = new List<Engine_UiModel.GuiNativeCall>();
		if (TryGetAbiVersion() == null)
			return calls;
		// The static buffers are zeroed before each take. A native write that ends early therefore
		// leaves zeros, which Next reads as empty strings.
		var text = _guiText ??= new byte[65536];
		var kinds = _guiKinds ??= new byte[4096];
		Array.Clear(text);
		Array.Clear(kinds);
		uint count;
		try
		{
			// At most 256 calls are requested per take.
			count = PeldelixHostTakeGuiNativeCalls(text, (uint)text.Length, kinds, (uint)kinds.Length, 256);
		}
		catch (EntryPointNotFoundException)
		{
			return calls;
		}

		var at = 0;
		// Next reads one NUL-terminated UTF-8 string starting at at and moves at past its
		// terminator. If no terminator is found, it reads to the end of the buffer.
		string Next()
		{
			var end = Array.IndexOf(text, (byte)0, at);
			if (end < 0)
				end = text.Length;
			var value = Encoding.UTF8.GetString(text, at, end - at);
			at = end + 1;
			return value;
		}

		var kindAt = 0;
		// The kinds stream is walked in step with the text. Each call starts with one byte giving
		// its argument count, followed by one kind byte per argument. Decoding stops early if the
		// kinds run out.
		for (uint call = 0; call < count && kindAt < kinds.Length; call++)
		{
			var name = Next();
			int argumentCount = kinds[kindAt++];
			var arguments = new List<Engine_UiModel.GuiNativeArgument>(argumentCount);
			for (var arg = 0; arg < argumentCount && kindAt < kinds.Length; arg++)
			{
				var kind = (Engine_UiModel.GuiNativeArgumentKind)kinds[kindAt++];
				// A non-table argument takes a single string from text as its value. For a call
				// "Open" with one string argument "x", text is "Open\0x\0" and kinds is [1, string
				// kind].
				if (kind != Engine_UiModel.GuiNativeArgumentKind.Table)
				{
					arguments.Add(new Engine_UiModel.GuiNativeArgument(kind, Next(), null));
					continue;
				}
				// A table argument's first string is its field count in decimal. Each field then
				// supplies a key string, a kind byte and a value string, so a one-field table
				// reads "1", "key", "val" from text and one extra kind byte.
				var header = Next();
				// A header that does not parse gives zero fields, so the table is added empty.
				var fieldCount = int.TryParse(header, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
					? parsed
					: 0;
				var fields = new Dictionary<string, Engine_UiModel.GuiNativeArgument>(fieldCount, StringComparer.Ordinal);
				for (var field = 0; field < fieldCount && kindAt < kinds.Length; field++)
				{
					var key = Next();
					var fieldKind = (Engine_UiModel.GuiNativeArgumentKind)kinds[kindAt++];
					// If a key repeats, the later value overwrites the earlier one.
					fields[key] = new Engine_UiModel.GuiNativeArgument(fieldKind, Next(), null);
				}
				// The header string is kept as the table argument's own value, next to its field
				// dictionary.
				arguments.Add(new Engine_UiModel.GuiNativeArgument(kind, header, fields));
			}
			calls.Add(new Engine_UiModel.GuiNativeCall(name, arguments));
		}
		return calls;
	}

	public static (ulong, uint, uint) GuiNativeCounters()
	{
		if (TryGetAbiVersion() == null)
			return (0, 0, 0);
		try
		{
			// The three counters are passed through by position; a missing entry point or
			// unavailable bridge gives all zeros.
			PeldelixHostGuiNativeCounters(out var total, out var pending, out var dropped);
			return (total, pending, dropped);
		}
		catch (EntryPointNotFoundException)
		{
			return (0, 0, 0);
		}
	}

	public static bool MenuPopulating()
	{
		if (TryGetAbiVersion() == null)
			return false;
		try
		{
			return PeldelixHostMenuPopulating() != 0;
		}
		catch (EntryPointNotFoundException)
		{
			return false;
		}
	}

	public static (ulong, uint, ulong) MenuChunkCounters()
	{
		if (TryGetAbiVersion() == null)
			return (0, 0, 0);
		// Unlike the neighbouring readers, this does not catch EntryPointNotFoundException.
		PeldelixHostMenuChunkCounters(out var first, out var second, out var third);
		return (first, second, third);
	}

	/// <summary>Drains the menu chunks the guest queued since the last take.</summary>
	public static List<Engine_UiModel.MenuChunk> TakeMenuChunks()
	{
		var chunks = new List<Engine_UiModel.MenuChunk>();
		if (TryGetAbiVersion() == null)
			return chunks;
		// These buffers are larger than the GUI-call buffers, and up to 1024 chunks are requested
		// per take.
		var text = _menuText ??= new byte[131072];
		var kinds = _menuKinds ??= new byte[8192];
		Array.Clear(text);
		Array.Clear(kinds);
		uint count;
		try
		{
			count = PeldelixHostTakeMenuChunks(text, (uint)text.Length, kinds, (uint)kinds.Length, 1024);
		}
		catch (EntryPointNotFoundException)
		{
			return chunks;
		}

		var at = 0;
		string Next()
		{
			var end = Array.IndexOf(text, (byte)0, at);
			if (end < 0)
				end = text.Length;
			var value = Encoding.UTF8.GetString(text, at, end - at);
			at = end + 1;
			return value;
		}

		var kindAt = 0;
		// Each chunk is a hex id string and a name string from text. One kind byte gives the
		// property count, and each property then has its own kind byte followed by key and value
		// strings.
		for (uint chunk = 0; chunk < count && kindAt < kinds.Length; chunk++)
		{
			// The id is parsed as hex with no prefix, so "1A" gives 26; an unparseable id becomes
			// 0.
			var id = uint.TryParse(Next(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsed)
				? parsed
				: 0u;
			var name = Next();
			int propertyCount = kinds[kindAt++];
			var properties = new Dictionary<string, string>(propertyCount, StringComparer.Ordinal);
			for (var property = 0; property < propertyCount && kindAt < kinds.Length; property++)
			{
				// The property's kind byte is skipped; every property value is kept as a plain
				// string.
				kindAt++;
				var key = Next();
				// With text "1A\0Main\0title\0Hello\0" and kinds [1, k], this yields id 26, name
				// "Main" and {title: Hello}.
				properties[key] = Next();
			}
			chunks.Add(new Engine_UiModel.MenuChunk(id, name, properties));
		}
		return chunks;
	}

	public static void SetGuiPredicate(string name, bool value)
	{
		if (TryGetAbiVersion() == null)
			return;
		try
		{
			// Mode 1 carries a bool as 1 or 0. The overloads below use mode 2 for a float, 3 to
			// suppress a native, and 0 to clear, all through the same native entry point.
			PeldelixHostSetGuiPredicate(name, 1, value ? 1u : 0u);
		}
		catch (EntryPointNotFoundException)
		{
		}
	}

	public static void SetGuiPredicate(string name, float value)
	{
		if (TryGetAbiVersion() == null)
			return;
		try
		{
			// The float is sent as its IEEE bit pattern, so 1.0f travels as 0x3F800000.
			PeldelixHostSetGuiPredicate(name, 2, BitConverter.SingleToUInt32Bits(value));
		}
		catch (EntryPointNotFoundException)
		{
		}
	}

	public static void SuppressGuiNative(string name)
	{
		if (TryGetAbiVersion() == null)
			return;
		try
		{
			PeldelixHostSetGuiPredicate(name, 3, 0);
		}
		catch (EntryPointNotFoundException)
		{
		}
	}

	public static void ClearGuiPredicate(string name)
	{
		if (TryGetAbiVersion() == null)
			return;
		try
		{
			PeldelixHostSetGuiPredicate(name, 0, 0);
		}
		catch (EntryPointNotFoundException)
		{
		}
	}

	/// <summary>
	/// This calls straight into the bridge with no ABI or guest check; ScreenAction and MenuEvent
	/// route through it.
	/// </summary>
	public static uint PostFrontEndAction(string name)
	{
		return PeldelixHostPostFrontEndAction(name);
	}

	public static void PostMouseLook(float yawDegrees, float pitchDegrees)
	{
		if (TryGetAbiVersion() == null || !IsGuestUp)
			return;
		PeldelixHostPostMouseLook(yawDegrees, pitchDegrees);
	}

	public static void SetMouseLookDevice(bool mouse)
	{
		if (TryGetAbiVersion() == null || !IsGuestUp)
			return;
		PeldelixHostSetMouseLookDevice(mouse ? 1 : 0);
	}

	/// <summary>Hands the guest a host-side aim direction, or withdraws it. Only a
	/// finite, non-degenerate forward is sent; anything else clears the aim.</summary>
	public static void SetHostAim(bool active, Vector3 guestForward)
	{
		// When the last call already cleared the aim, further inactive calls send nothing, so only
		// the first deactivation reaches the guest.
		if (!active && !_lastHostAimActive)
			return;
		// With no bridge or guest, nothing is sent and the remembered state resets, so the next
		// active call sends afresh.
		if (TryGetAbiVersion() == null || !IsGuestUp)
		{
			_lastHostAimActive = false;
			return;
		}
		// An active request whose forward is non-finite or near zero falls through to the clear
		// below instead of being sent.
		if (active && guestForward.IsFinite() && guestForward.LengthSquared() > 1e-8f)
		{
			PeldelixHostSetHostAim(1, guestForward.X, guestForward.Y, guestForward.Z);
			_lastHostAimActive = true;
			return;
		}
		PeldelixHostSetHostAim(0, 0f, 0f, 0f);
		_lastHostAimActive = false;
	}

	public static void PostMouseWheel(int notches)
	{
		// A zero scroll is dropped before any bridge check.
		if (notches == 0 || TryGetAbiVersion() == null || !IsGuestUp)
			return;
		PeldelixHostPostMouseWheel(notches);
	}

	public static MouseLookState? GetMouseLook()
	{
		if (TryGetAbiVersion() == null || !IsGuestUp)
			return null;
		// The static double buffer is reused. The native status is passed through into the result,
		// so callers must read it to know whether the values are valid.
		var values = _mouseLookScratch ??= new double[MouseLookValues];
		var status = PeldelixHostGetMouseLook(values, 19);
		// The values map by position: index 0 and several others are truncated to integers, and
		// indexes 8–10 and 15–17 each form a vector.
		return new MouseLookState(
			status,
			(uint)values[0],
			values[1], values[2], values[3], values[4], values[5], values[6],
			(float)values[7],
			new Vector3((float)values[8], (float)values[9], (float)values[10]),
			(int)values[11],
			(uint)values[12],
			(float)values[13],
			(uint)values[14],
			new Vector3((float)values[15], (float)values[16], (float)values[17]),
			(uint)values[18]);
	}

	public static Engine_UiModel.AchievementUnlock[] GetAchievementUnlocks(ulong afterSequence, int max = 16)
	{
		if (TryGetAbiVersion() == null || max <= 0)
			return Array.Empty<Engine_UiModel.AchievementUnlock>();
		// The three parallel scratch arrays are reallocated together, and only when max exceeds
		// their current length; a smaller max reuses the larger arrays.
		if (_unlockIds == null || _unlockIds.Length < max)
		{
			_unlockIds = new uint[max];
			_unlockUsers = new uint[max];
			_unlockSequences = new ulong[max];
		}
		var ids = _unlockIds;
		var users = _unlockUsers;
		var sequences = _unlockSequences;
		var count = PeldelixHostGetAchievementUnlocks(afterSequence, ids, users, sequences, (uint)max);
		if (count == 0)
			return Array.Empty<Engine_UiModel.AchievementUnlock>();
		// The count is capped at max. The user comes before the id in each unlock even though the
		// native call takes ids first.
		var unlocks = new Engine_UiModel.AchievementUnlock[(int)Math.Min(count, (uint)max)];
		for (var i = 0; i < unlocks.Length; i++)
			unlocks[i] = new Engine_UiModel.AchievementUnlock(users[i], ids[i], sequences[i]);
		return unlocks;
	}

	public static byte[] GetTitleXdbf()
	{
		if (TryGetAbiVersion() == null)
			return null;
		// This is a two-step size query: a null buffer with length 0 returns the size needed, then
		// a buffer of that size is filled. A size of 0 or a failed fill gives null.
		var size = PeldelixHostGetTitleXdbf(null, 0);
		if (size == 0)
			return null;
		var buffer = new byte[(int)size];
		return PeldelixHostGetTitleXdbf(buffer, size) != 0 ? buffer : null;
	}

	public static void SetAchievementUnlocks(uint[] ids, ulong[] unlockFiletimes)
	{
		if (TryGetAbiVersion() == null)
			return;
		// Only as many entries as the shorter array are sent; 3 ids with 2 times send 2.
		PeldelixHostSetAchievementUnlocks(ids, unlockFiletimes,
			(uint)Math.Min(ids.Length, unlockFiletimes.Length));
	}

	public static uint GetAchievementsUiRequests()
	{
		return TryGetAbiVersion() != null ? PeldelixHostGetAchievementsUiRequests() : 0u;
	}

	public static uint ScreenAction(uint code)
	{
		// Encodes the code into the front-end action name, for example "ScreenAction:4".
		return PostFrontEndAction($"ScreenAction:{code}");
	}

	public static uint MenuEvent(string name, int eventType, uint id)
	{
		// MenuEvent("Pause", 2, 7) posts "MenuEvent:Pause:2:7".
		return PostFrontEndAction($"MenuEvent:{name}:{eventType}:{id}");
	}

	/// <summary>Maps a TU1 address onto the running build; unchanged when the bridge cannot.</summary>
	public static uint GuestAddress(uint tu1Address)
	{
		// Falls back to identity, so callers can always use the result as an address even without
		// the bridge.
		if (TryGetAbiVersion() == null)
			return tu1Address;
		try
		{
			return PeldelixHostGuestAddress(tu1Address);
		}
		catch (EntryPointNotFoundException)
		{
			return tu1Address;
		}
	}

	/// <summary>Maps a running-build address back to TU1; unchanged when the bridge cannot.</summary>
	public static uint GuestAddressToTu1(uint liveAddress)
	{
		if (TryGetAbiVersion() == null)
			return liveAddress;
		try
		{
			return PeldelixHostGuestAddressToTu1(liveAddress);
		}
		catch (EntryPointNotFoundException)
		{
			return liveAddress;
		}
	}

	public static bool IsUnpatchedBuild
	{
		get
		{
			if (TryGetAbiVersion() == null)
				return false;
			try
			{
				// Only a native build code of exactly 1 counts as unpatched; other codes, a
				// missing bridge or a missing entry point give false.
				return PeldelixHostGuestBuild() == 1;
			}
			catch (EntryPointNotFoundException)
			{
				return false;
			}
		}
	}

	public static T PickByBuild<T>(T tu1, T unpatched)
	{
		// Chooses between two per-build values, for example PickByBuild(0x100u, 0x200u) gives
		// 0x200 on the unpatched build.
		return IsUnpatchedBuild ? unpatched : tu1;
	}

	/// <summary>Reads up to 64 guest words into <paramref name="into"/>; returns how many were read.</summary>
	public static int Peek(uint addr, Span<uint> into)
	{
		// Spans longer than 64 words are rejected outright rather than truncated, because the
		// scratch buffer holds 64.
		if (TryGetAbiVersion() == null || !IsGuestUp || into.IsEmpty || into.Length > 64)
			return 0;
		var scratch = _peekScratch ??= new uint[64];
		try
		{
			// The native count is capped at the span length before copying, so a larger reported
			// count cannot overrun into.
			var count = (int)Math.Min(PeldelixHostPeek(addr, scratch, (uint)into.Length), (uint)into.Length);
			scratch.AsSpan(0, count).CopyTo(into);
			return count;
		}
		catch (EntryPointNotFoundException)
		{
			return 0;
		}
	}

	public static bool TryPeekWord(uint addr, out uint value)
	{
		Span<uint> word = stackalloc uint[1];
		// Succeeds only when exactly one word was read; on failure value is set to 0.
		if (Peek(addr, word) == 1)
		{
			value = word[0];
			return true;
		}
		value = 0;
		return false;
	}

	public static uint[] Peek(uint addr, uint count)
	{
		if (TryGetAbiVersion() == null || !IsGuestUp || count == 0 || count > 64)
			return Array.Empty<uint>();
		// This overload allocates a fresh array and trims it to the number of words actually read.
		var words = new uint[(int)count];
		try
		{
			var read = PeldelixHostPeek(addr, words, count);
			if (read < count)
				Array.Resize(ref words, (int)read);
		}
		catch (EntryPointNotFoundException)
		{
			return Array.Empty<uint>();
		}
		return words;
	}

	/// <summary>
	/// Slot index starts at index × stride; with stride 16, index 2 reads bytes 32 to 47. The
	/// string ends at the first zero byte or at the end of the slot.
	/// </summary>
	private static string SlotString(byte[] buffer, int index, uint stride)
	{
		var start = index * (int)stride;
		var length = 0;
		while (length < stride && buffer[start + length] != 0)
			length++;
		return Encoding.UTF8.GetString(buffer, start, length);
	}

	public static List<GuestThreadInfo> GetGuestThreads()
	{
		var threads = new List<GuestThreadInfo>();
		if (TryGetAbiVersion() == null || !IsGuestUp)
			return threads;
		var ids = new uint[IntrospectCapacity];
		var flags = new uint[IntrospectCapacity];
		var priorities = new int[IntrospectCapacity];
		var first = new uint[IntrospectCapacity];
		var second = new uint[IntrospectCapacity];
		var third = new uint[IntrospectCapacity];
		var names = new byte[12288];
		var count = PeldelixHostGetGuestThreads(ids, flags, priorities, first, second, third, names,
			IntrospectStride, IntrospectCapacity);
		for (var i = 0; i < count; i++)
		{
			// Flag bits 0, 1 and 2 become three separate bools, in that order.
			threads.Add(new GuestThreadInfo(
				ids[i],
				(flags[i] & 1) != 0,
				(flags[i] & 2) != 0,
				(flags[i] & 4) != 0,
				priorities[i],
				first[i],
				second[i],
				third[i],
				SlotString(names, i, IntrospectStride)));
		}
		return threads;
	}

	public static uint[] GetGuestBacktrace(uint tid, int max = 48)
	{
		if (TryGetAbiVersion() == null || !IsGuestUp || max < 1)
			return Array.Empty<uint>();
		var frames = new uint[max];
		var count = PeldelixHostGuestBacktrace(tid, frames, (uint)max);
		// The frame array is trimmed to the reported count.
		Array.Resize(ref frames, (int)count);
		return frames;
	}

	public static List<KernelObjectInfo> GetKernelObjects(out uint total)
	{
		total = 0;
		var objects = new List<KernelObjectInfo>();
		if (TryGetAbiVersion() == null || !IsGuestUp)
			return objects;
		var handles = new uint[512];
		var types = new uint[512];
		var names = new byte[49152];
		// total comes from the native side and is separate from the returned list, which is
		// limited to 512 entries.
		var count = PeldelixHostGetKernelObjects(handles, types, names, IntrospectStride, 512, out total);
		for (var i = 0; i < count; i++)
			objects.Add(new KernelObjectInfo(handles[i], types[i], SlotString(names, i, IntrospectStride)));
		return objects;
	}

	public static List<(string, long)> GetPerfCounters()
	{
		var counters = new List<(string, long)>();
		if (TryGetAbiVersion() == null)
			return counters;
		var values = new long[64];
		var names = new byte[6144];
		// Counter names sit in fixed-stride slots and pair with values by index.
		var count = PeldelixHostGetPerfCounters(values, names, IntrospectStride, 64);
		for (var i = 0; i < count; i++)
			counters.Add((SlotString(names, i, IntrospectStride), values[i]));
		return counters;
	}

	public static List<KernelExportInfo> GetKernelExports(uint first, bool onlyUnimplemented, out uint total)
	{
		total = 0;
		var exports = new List<KernelExportInfo>();
		if (TryGetAbiVersion() == null || !IsGuestUp)
			return exports;
		var ordinals = new uint[256];
		var flags = new uint[256];
		var names = new byte[24576];
		// The start index and the unimplemented-only filter are passed straight through. total is
		// reported apart from the page of at most 256 entries.
		var count = PeldelixHostGetKernelExports(first, onlyUnimplemented ? 1u : 0u, ordinals, flags, names,
			IntrospectStride, 256, out total);
		for (var i = 0; i < count; i++)
		{
			exports.Add(new KernelExportInfo(
				SlotString(names, i, IntrospectStride),
				ordinals[i],
				(flags[i] & 1) != 0,
				(flags[i] & 2) != 0));
		}
		return exports;
	}

	public static int GetCvarCount()
	{
		return TryGetAbiVersion() != null ? PeldelixHostGetCvarCount() : 0;
	}

	public static CvarInfo? GetCvar(int index)
	{
		// A negative index returns null before it is cast to unsigned.
		if (TryGetAbiVersion() == null || index < 0)
			return null;
		var name = new byte[128];
		var value = new byte[256];
		var defaultValue = new byte[256];
		var group = new byte[64];
		if (PeldelixHostGetCvarInfo((uint)index, name, (uint)name.Length, value, (uint)value.Length,
			defaultValue, (uint)defaultValue.Length, group, (uint)group.Length,
			out var first, out var second, out var flags) == 0)
			return null;
		// Flag bits 0 and 1 become the two trailing bools.
		return new CvarInfo(Decode(name), Decode(value), Decode(defaultValue), Decode(group),
			first, second, (flags & 1) != 0, (flags & 2) != 0);
	}

	public static bool SetCvar(string name, string value)
	{
		return TryGetAbiVersion() != null && PeldelixHostSetCvar(name, value) != 0;
	}

	/// <summary>Where a guest path resolves on the host, or null when there is no guest.</summary>
	public static VfsResolution? VfsResolve(string guestPath)
	{
		if (TryGetAbiVersion() == null || !IsGuestUp || string.IsNullOrEmpty(guestPath))
			return null;
		var hostPath = new byte[1024];
		var device = new byte[256];
		// A result is built even when the flags are 0. Bit 0 and bit 1 of the flags fill the first
		// two fields of the resolution.
		var flags = PeldelixHostVfsResolve(guestPath, hostPath, (uint)hostPath.Length, device, (uint)device.Length,
			out var size, out var attributes);
		return new VfsResolution((flags & 1) != 0, (flags & 2) != 0, Decode(hostPath), Decode(device),
			size, attributes);
	}

	public static List<(uint, uint, ulong)> GetGuestSockets()
	{
		var sockets = new List<(uint, uint, ulong)>();
		if (TryGetAbiVersion() == null || !IsGuestUp)
			return sockets;
		var handles = new uint[64];
		var states = new uint[64];
		var bytes = new ulong[64];
		// Each socket is a handle, a state and a byte count, read from parallel arrays at the same
		// index.
		var count = PeldelixHostGetGuestSockets(handles, states, bytes, 64);
		for (var i = 0; i < count; i++)
			sockets.Add((handles[i], states[i], bytes[i]));
		return sockets;
	}

	public static void FrameMark()
	{
		if (TryGetAbiVersion() != null)
			PeldelixHostFrameMark();
	}

	public static List<(string, long)> GetPerfSnapshots()
	{
		var snapshots = new List<(string, long)>();
		if (TryGetAbiVersion() == null)
			return snapshots;
		var values = new long[64];
		var names = new byte[6144];
		// Uses the same name-slot and value layout as GetPerfCounters, but reads the snapshot set.
		var count = PeldelixHostGetPerfSnapshots(values, names, IntrospectStride, 64);
		for (var i = 0; i < count; i++)
			snapshots.Add((SlotString(names, i, IntrospectStride), values[i]));
		return snapshots;
	}
}
