using System;
using System.Collections.Generic;

using Godot;

using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.AndroidRuntime;

public static class AndroidTranslucentPass
{
	public const string Key = "android_translucent_single_pass";

	public static bool Wanted(IReadOnlyDictionary<string, string> values)
		=> Engine_PeldelixConfig.Bool(values, Key, false);

	/// <param name="on">What the config wants.</param>
	/// <param name="translucent">Whether the surface is translucent in the first place.</param>
	/// <param name="skinnedParts">The skinned part count; zero leaves it alone.</param>
	public static bool Decide(bool on, bool translucent, uint skinnedParts)
		=> on && translucent && skinnedParts != 0;

	/// <param name="skinnedParts">The puppet's count, zero when the surface has none.</param>
	/// <returns>This surface's contribution to the material key.</returns>
	public static string KeyPart(bool on, uint skinnedParts) => on
		? skinnedParts != 0 ? "c" : "w"
		: string.Empty;

	/// <summary>
	/// Read once on first use, so a config change needs a relaunch.
	/// </summary>
	private static readonly Lazy<bool> On = new(Read);

	private static bool Read()
	{
		// Off everywhere but Android, without reading the config.
		if (!Engine_Platform.IsAndroid) return false;
		bool wanted;
		// A config that fails to read counts as off.
		try { wanted = Wanted(Engine_PeldelixConfig.Read(out _)); }
		catch (Exception) { wanted = false; }
		GD.Print($"[material] {Key}={wanted}: characters' translucent surfaces draw "
			+ (wanted ? "one alpha-tested pass (relaunch to change)" : "both passes"));
		return wanted;
	}

	public static bool SinglePass(bool translucent, MdlInfo info)
		=> translucent && Decide(On.Value, translucent, info?.SkinnedCount ?? 0);

	/// <summary>
	/// If any of these options is on, the key gets "c" with skinned parts and "w" without; if all
	/// are off, it gets nothing.
	/// </summary>
	public static string KeyPart(MdlInfo info) => KeyPart(
		On.Value || AndroidCharacterCull.On
			|| AndroidCharacterShading.On.Any || AndroidVertexLitProps.On
			|| AndroidFlatCutouts.On || AndroidFlatCutouts.SwayingOn
			|| AndroidCutoutPrepass.On, info.SkinnedCount);
}
