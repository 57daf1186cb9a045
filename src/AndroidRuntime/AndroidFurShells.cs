/*
 * Limits how many fur shell layers are drawn on Android, using a config value that is read on
 * first use of Current. A config change to Key clears the cached value so that the next read
 * reloads it. Off Android the cap is 0, and Cap returns the layer count unchanged.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;

namespace Peldelix.AndroidRuntime
{
	/// <summary>
	/// Android cap on fur shell layers. 0 is unlimited.
	/// </summary>
	public static class AndroidFurShells
	{
		public const string Key = "android_fur_max_shells";
		public const int MinLayers = 2;

		private static bool _hooked;

		// Android off: Current stays 0 and Cap is a pass-through.
		private static int _cap = -1;

		public static int Wanted(IReadOnlyDictionary<string, string> values)
		{
			int value = Engine_PeldelixConfig.Int(values, Key, 0);
			// Any positive value is raised to MinLayers, so 1 gives 2, while 0 or a negative value
			// gives 0 (no cap).
			return value <= 0 ? 0 : Math.Max(value, MinLayers);
		}

		public static int Cap(int layers, int cap)
		{
			// For example, Cap(40, 8) gives 8, Cap(5, 8) gives 5, and Cap(40, 1) gives 2.
			return cap <= 0 ? layers : Math.Min(layers, Math.Max(cap, MinLayers));
		}

		public static int Cap(int layers)
		{
			return Cap(layers, Current);
		}

		public static int Current
		{
			get
			{
				// A value of -1 means not loaded; the config-change handler resets it to -1.
				if (_cap < 0) Reload();
				return _cap;
			}
		}

		private static void Reload()
		{
			if (!Engine_Platform.IsAndroid) { _cap = 0; return; }
			int wanted;
			try
			{
				wanted = Wanted(Engine_PeldelixConfig.Read(out string _));
			}
			catch (Exception) { wanted = 0; }
			_cap = wanted;
			if (!_hooked)
			{
				_hooked = true;
				Engine_PeldelixConfig.OnConfigChanged += (name, _) =>
				{
					if (string.Equals(name, Key, StringComparison.OrdinalIgnoreCase)) _cap = -1;
				};
				GD.Print($"[fur] {Key}={wanted}: " + (wanted == 0 ? "the title's 16-30 layers" : $"at most {wanted} layers ({wanted - 1} shell passes)"));
			}
		}
	}
}
