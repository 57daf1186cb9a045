namespace Peldelix.Core
{
	/// <summary>One compiled function, as read from a precompiled chunk.</summary>
	public sealed class Engine_LuaProto
	{
		public string Source { get; set; }
		public byte UpvalueCount { get; set; }
		public byte ParameterCount { get; set; }
		public uint[] Code { get; set; } = System.Array.Empty<uint>();
		/// <remarks>A nil, a boolean, a number, or a string.</remarks>
		public object[] Constants { get; set; } = System.Array.Empty<object>();
		/// <summary>
		/// A Closure instruction's Bx indexes this array, so it keeps the order the chunk stored.
		/// </summary>
		public Engine_LuaProto[] Protos { get; set; } = System.Array.Empty<Engine_LuaProto>();
	}
}
