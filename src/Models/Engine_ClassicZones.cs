using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Host;

namespace Peldelix.Models;

/// <summary>
/// The static half of the indoor zoning. A node carries either its entity address or the hash of
/// its record; a record is resolved to the entity last noted for it.
///
/// The entity address is authoritative; the record is the model's own and is resolved through
/// the entity noted for it.
/// </summary>
public static class Engine_ClassicZones
{
	private static readonly StringName EntityAddressMeta = "entity_address";

	private static readonly Dictionary<uint, uint> _entityOfRecord = new();

	public const uint Outdoors = 1;

	public static void NoteEntity(uint record, uint address)
	{
		// Zero means none on either side, so such notes are dropped.
		if (record == 0 || address == 0)
		{
			return;
		}

		lock (_entityOfRecord)
		{
			// A later note for the same record replaces the earlier one.
			_entityOfRecord[record] = address;
		}
	}

	public static void Clear()
	{
		lock (_entityOfRecord)
		{
			_entityOfRecord.Clear();
		}
	}

	public static (uint Entity, uint Record) Identify(GeometryInstance3D node)
	{
		// The entity address takes precedence over the hash when both are present.
		if (node.HasMeta(EntityAddressMeta))
		{
			return (node.GetMeta(EntityAddressMeta).AsUInt32(), 0);
		}

		if (node.HasMeta("entity_hash"))
		{
			string hash = node.GetMeta("entity_hash").AsString();

			// The hash must be a 0x-prefixed hex value that fits in 32 bits, e.g. "0x1A" gives 26;
			// anything else gives (0, 0).
			if (hash.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && uint.TryParse(
					hash[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint definition))
			{
				return (0, definition);
			}
		}

		return (0, 0);
	}

	/// <summary>
	/// The zone a node lights in now, <see cref="Outdoors"/> when no entity resolves. Without an
	/// entity address, the entity noted for the record is used.
	/// </summary>
	public static uint Of(uint entity, uint record)
	{
		// An unnoted record leaves entity at 0, which gives Outdoors.
		if (entity == 0 && record != 0)
		{
			lock (_entityOfRecord)
			{
				_entityOfRecord.TryGetValue(record, out entity);
			}
		}

		return entity == 0 ? Outdoors : HostBridge.GetEntityLightZone(entity);
	}

	public static bool TryEntityOf(uint record, out uint entity)
	{
		lock (_entityOfRecord)
		{
			return _entityOfRecord.TryGetValue(record, out entity) && entity != 0;
		}
	}

	/// <summary>Zone 0 lights everything; otherwise only what shares the zone.</summary>
	public static bool Lights(uint lightZone, uint drawZone) =>
		lightZone == 0 || drawZone == 0 || lightZone == drawZone;
}
