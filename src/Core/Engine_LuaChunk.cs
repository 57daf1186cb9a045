using System;
using System.Text;

namespace Peldelix.Core
{
	/// <summary>
	/// Reads a standard Lua 5.1 precompiled chunk into its function prototypes, for <see cref="Engine_Lua"/> to interpret.
	/// </summary>
	public static class Engine_LuaChunk
	{
		/// <summary>What this loader accepts; a chunk of any other version fails fast.</summary>
		private const byte Version51 = 0x51;
		private const byte TagNil = 0;
		private const byte TagBoolean = 1;
		private const byte TagNumber = 3;
		private const byte TagString = 4;

		/// <returns>false rather than throwing for anything that is not a readable 5.1 chunk with this engine's widths.</returns>
		public static bool TryLoad(byte[] bytes, out Engine_LuaProto root, out string error)
		{
			root = null;
			error = string.Empty;
			// Twelve bytes is the whole header: four signature bytes and eight single-byte fields.
			if (bytes == null || bytes.Length < 12)
			{
				error = "not a Lua chunk: too short";
				return false;
			}
			try
			{
				var reader = new Reader(bytes);
				reader.ReadHeader();
				root = reader.ReadFunction();
				return true;
			}
			catch (Exception ex)
			{
				root = null;
				error = ex.Message;
				return false;
			}
		}

		/// <summary>How a register or a constant index shares an instruction operand.</summary>
		public static bool IsConstantOperand(int operand) => operand >= 256;
		public static int ConstantIndex(int operand) => operand - 256;

		/// <summary>The 5.1 opcodes, named rather than left as numbers.</summary>
		public enum Op
		{
			Move, LoadK, LoadBool, LoadNil, GetUpval, GetGlobal, GetTable, SetGlobal,
			SetUpval, SetTable, NewTable, Self, Add, Sub, Mul, Div,
			Mod, Pow, Unm, Not, Len, Concat, Jmp, Eq,
			Lt, Le, Test, TestSet, Call, TailCall, Return, ForLoop,
			ForPrep, TForLoop, SetList, Close, Closure, Vararg,
		}

		/// <summary>One 32 bit instruction, already split into its fields.</summary>
		public readonly record struct Instruction(int Op, int A, int B, int C, int Bx)
		{
			/// <remarks>
			/// 5.1's layout: the opcode is bits 0 to 5, A bits 6 to 13, C bits 14 to 22, B bits 23 to 31,
			/// and Bx is C and B together.
			/// </remarks>
			public static Instruction Decode(uint raw) => new(
				(int)(raw & 0x3F), (int)((raw >> 6) & 0xFF),
				(int)((raw >> 23) & 0x1FF), (int)((raw >> 14) & 0x1FF), (int)((raw >> 14) & 0x3FFFF));
		}

		/// <summary>Reads lundump.c's format at whatever widths the header declares.</summary>
		private sealed class Reader
		{
			private readonly byte[] _data;
			private int _at;
			private bool _littleEndian;
			private bool _integralNumbers;
			private int _intSize = 4;
			private int _sizeTSize = 4;
			private int _numberSize = 8;

			public Reader(byte[] data) => _data = data;

			public void ReadHeader()
			{
				if (_data[0] != 0x1B || _data[1] != (byte)'L' || _data[2] != (byte)'u' || _data[3] != (byte)'a')
					throw new InvalidOperationException("not a Lua chunk: bad signature");
				_at = 4;
				byte version = Byte();
				if (version != Version51)
					throw new InvalidOperationException($"expected Lua 5.1, got 0x{version:X2}");
				Byte(); // format
				_littleEndian = Byte() != 0;
				_intSize = Byte();
				_sizeTSize = Byte();
				int instruction = Byte();
				if (instruction != 4)
					throw new InvalidOperationException($"unsupported instruction size {instruction}");
				_numberSize = Byte();
				_integralNumbers = Byte() != 0;
				// "and" binds tighter than "or", so each width passes only as 1, 2, 4 or 8.
				if ((_intSize is < 1 or > 2 and not 4 and not 8) || (_sizeTSize is < 1 or > 2 and not 4 and not 8))
					throw new InvalidOperationException("unsupported integer widths");
				if (_numberSize is not (4 or 8))
					throw new InvalidOperationException($"unsupported lua_Number size {_numberSize}");
			}

			private byte Byte()
			{
				Require(1);
				return _data[_at++];
			}

			private void Require(int count)
			{
				if (_at + count > _data.Length)
					throw new InvalidOperationException($"chunk ends early at {_at} wanting {count}");
			}

			private ulong Raw(int width)
			{
				Require(width);
				ulong value = 0;
				if (_littleEndian)
				{
					// Little-endian reads from the last byte back, so the byte at _at ends up
					// lowest.
					for (int i = width - 1; i >= 0; i--)
						value = (value << 8) | _data[_at + i];
				}
				else
				{
					for (int i = 0; i < width; i++)
						value = (value << 8) | _data[_at + i];
				}
				_at += width;
				return value;
			}

			private uint UInt32() => (uint)Raw(4);

			private int Integer()
			{
				ulong value = Raw(_intSize);
				return _intSize switch
				{
					1 => (sbyte)value,
					2 => (short)value,
					4 => (int)(uint)value,
					_ => (int)value,
				};
			}

			/// <remarks>lua_Number arithmetic is done in doubles no matter how the constant was stored.</remarks>
			private double Number()
			{
				ulong value = Raw(_numberSize);
				if (_integralNumbers)
					return _numberSize == 4 ? (int)(uint)value : (long)value;
				return _numberSize == 4
					? BitConverter.Int32BitsToSingle((int)(uint)value)
					: BitConverter.Int64BitsToDouble((long)value);
			}

			/// <summary>A count of items that are each at least <paramref name="minimumBytes"/> long, checked against what is left of the chunk.</summary>
			private int Count(int minimumBytes)
			{
				int count = Integer();
				// Rejects negative counts and any the remaining bytes cannot hold, before
				// allocating; the long product cannot overflow. 1,000 instructions need 4,000
				// bytes left.
				if (count < 0 || (long)count * minimumBytes > _data.Length - _at)
					throw new InvalidOperationException($"count {count} out of range at {_at}");
				return count;
			}

			private int Size()
			{
				ulong value = Raw(_sizeTSize);
				if (value > int.MaxValue)
					throw new InvalidOperationException("string length out of range");
				return (int)value;
			}

			/// <returns>null for a string the dump left out.</returns>
			private string String()
			{
				int length = Size();
				// Zero means the string is absent; an empty string has length 1 for its zero byte.
				if (length == 0)
					return null;
				Require(length);
				// The length counts the terminating zero byte the dump wrote.
				string text = Encoding.UTF8.GetString(_data, _at, length - 1);
				_at += length;
				return text;
			}

			public Engine_LuaProto ReadFunction()
			{
				var proto = new Engine_LuaProto { Source = String() };

				// The first two are this function's own position in the original file.
				Integer(); // linedefined
				Integer(); // lastlinedefined
				// These bytes are read in the dump's order even when unused, so the position stays
				// right.
				proto.UpvalueCount = Byte(); // b_upValues
				proto.ParameterCount = Byte(); // b_params
				Byte(); // is_vararg
				Byte(); // b_maxstacksize

				int words = Count(4);
				var code = new uint[words];
				for (int i = 0; i < words; i++)
					code[i] = UInt32();
				proto.Code = code;

				// Each constant is at least its tag byte.
				int count = Count(1);
				var constants = new object[count];
				for (int i = 0; i < count; i++)
				{
					byte tag = Byte();
					constants[i] = tag switch
					{
						TagNil => null,
						TagBoolean => Byte() != 0,
						TagNumber => Number(),
						TagString => String(),
						_ => throw new InvalidOperationException($"unknown constant tag {tag}"),
					};
				}
				proto.Constants = constants;

				int protos = Count(1);
				var nested = new Engine_LuaProto[protos];
				for (int i = 0; i < protos; i++)
					nested[i] = ReadFunction();
				proto.Protos = nested;

				// The remainder of the dump is the debug block: line info, the local variable names, and the upvalue names.
				int lines = Integer();
				for (int i = 0; i < lines; i++)
					Integer();
				int locals = Integer();
				for (int i = 0; i < locals; i++)
				{
					String();
					Integer();
					Integer();
				}
				int upvalues = Integer();
				for (int i = 0; i < upvalues; i++)
					String();

				return proto;
			}
		}
	}
}
