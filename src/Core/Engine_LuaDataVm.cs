/*
 * Executes a compiled Lua function by decoding one instruction word at a time and dispatching on
 * its opcode, with every value held in a per-call register array. TryEvaluate builds a Machine
 * around the globals and natives and runs the main function as a Closure with no upvalues.
 * Machine.Call sends a Closure to Run, which makes a new Frame and recurses for nested calls, and
 * sends an Engine_LuaNative to the natives callback. Upvalues are Cells that read a frame's
 * register until that frame closes them, after which they keep the value themselves. Every runtime
 * error is an exception that TryEvaluate turns into the fail text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Peldelix.Core
{
	/// <summary>
	/// Runs a precompiled Lua 5.1 data script (<see cref="Engine_LuaChunk"/>) against a globals
	/// dictionary, so the tables it assigns can be read back. Values are nil (null), booleans,
	/// doubles, strings, <see cref="Engine_LuaTable"/>s, the script's own functions, and whatever
	/// the natives return; a global holding an <see cref="Engine_LuaNative"/> calls the natives
	/// callback by its name. There are no metatables and no standard library: a script that reaches
	/// for either fails with the reason.
	/// </summary>
	public static class Engine_LuaDataVm
	{
		/// <summary>Items a SETLIST instruction's block covers (lopcodes.h LFIELDS_PER_FLUSH).</summary>
		private const int FieldsPerFlush = 50;

		/// <summary>
		/// Runs the chunk's main function. False with the reason when it fails to run; the
		/// globals then hold whatever it assigned before failing.
		/// </summary>
		public static bool TryEvaluate(Engine_LuaProto proto, Dictionary<string, object> globals,
			Func<string, IReadOnlyList<object>, object> natives, out string fail)
		{
			// On success the reason stays empty.
			fail = string.Empty;
			try
			{
				// Any exception ends the run, including an index past the register or constant
				// arrays from a malformed chunk, and its message becomes the reason.
				new Machine(globals, natives).Call(new Closure(proto, Array.Empty<Cell>()), new List<object>());
				return true;
			}
			catch (Exception ex)
			{
				fail = ex.Message;
				return false;
			}
		}

		private sealed class Closure
		{
			public readonly Engine_LuaProto Proto;
			public readonly Cell[] Upvalues;

			public Closure(Engine_LuaProto proto, Cell[] upvalues)
			{
				Proto = proto;
				Upvalues = upvalues;
			}
		}

		/// <summary>An upvalue: open on a live frame's register, or closed over its last value.</summary>
		private sealed class Cell
		{
			/// <summary>
			/// A non-null Frame means the cell is still open and Index names the register it
			/// shares; once closed, Frame is null and Closed holds the value.
			/// </summary>
			public Frame Frame;
			public int Index;
			public object Closed;

			public object Value
			{
				get => Frame != null ? Frame.Registers[Index] : Closed;
				set
				{
					if (Frame != null) Frame.Registers[Index] = value;
					else Closed = value;
				}
			}
		}

		private sealed class Frame
		{
			/// <summary>
			/// Frames start with 256 registers; Ensure grows the array when a call, vararg or
			/// generic-for result needs more.
			/// </summary>
			public object[] Registers = new object[256];
			public readonly List<Cell> Open = new();

			public void Ensure(int count)
			{
				// Grows to the larger of the count and double the length, so 300 needed from 256
				// gives 512; the array is replaced, so callers must reload any cached reference.
				if (count > Registers.Length) Array.Resize(ref Registers, Math.Max(count, Registers.Length * 2));
			}

			/// <summary>Closes every open upvalue at or above register <paramref name="from"/>.</summary>
			public void Close(int from)
			{
				// Walks backwards so RemoveAt never shifts an unvisited cell.
				for (int i = Open.Count - 1; i >= 0; i--)
				{
					Cell cell = Open[i];
					if (cell.Index < from) continue;
					// The register's value at closing time is copied, so later reads and writes
					// through the cell no longer touch this frame.
					cell.Closed = Registers[cell.Index];
					cell.Frame = null;
					Open.RemoveAt(i);
				}
			}
		}

		private sealed class Machine
		{
			private readonly Dictionary<string, object> _globals;
			private readonly Func<string, IReadOnlyList<object>, object> _natives;

			public Machine(Dictionary<string, object> globals, Func<string, IReadOnlyList<object>, object> natives)
			{
				_globals = globals;
				_natives = natives;
			}

			/// <summary>
			/// A native always yields exactly one result, which may be null.
			/// </summary>
			public List<object> Call(object function, List<object> arguments)
			{
				switch (function)
				{
					case Closure closure:
						return Run(closure, arguments);
					case Engine_LuaNative native:
						return new List<object> { _natives(native.Name, arguments) };
					default:
						throw new InvalidOperationException($"attempt to call a {TypeName(function)} value");
				}
			}

			private List<object> Run(Closure closure, List<object> arguments)
			{
				Engine_LuaProto proto = closure.Proto;
				// Each call gets its own frame; parameters without an argument stay nil, and
				// arguments past the parameters become the varargs.
				var frame = new Frame();
				object[] constants = proto.Constants;
				int parameters = proto.ParameterCount;
				frame.Ensure(parameters);
				for (int i = 0; i < parameters && i < arguments.Count; i++)
					frame.Registers[i] = arguments[i];
				List<object> varargs = arguments.Count > parameters
					? arguments.GetRange(parameters, arguments.Count - parameters)
					: new List<object>();
				// Top marks the end of a variable-length run: Call with C 0 and Vararg with B 0
				// set it, and Call, Return and SetList with B 0 read it.
				int top = 0;
				int pc = 0;
				uint[] code = proto.Code;
				while (true)
				{
					if (pc >= code.Length)
						throw new InvalidOperationException($"{Where(proto, pc)}: ran past the end of the function");
					// The counter moves past the instruction before it runs, so jumps and skips
					// count from the next instruction.
					var ins = Engine_LuaChunk.Instruction.Decode(code[pc++]);
					int a = ins.A, b = ins.B, c = ins.C;
					// Cached registers; every case that may call Ensure reloads this reference
					// afterwards.
					object[] r = frame.Registers;
					switch ((Engine_LuaChunk.Op)ins.Op)
					{
						case Engine_LuaChunk.Op.Move:
							r[a] = r[b];
							break;
						case Engine_LuaChunk.Op.LoadK:
							r[a] = constants[ins.Bx];
							break;
						case Engine_LuaChunk.Op.LoadBool:
							r[a] = b != 0;
							// C set skips the next instruction, which lets a compiled condition
							// load true or false and jump over the other load.
							if (c != 0) pc++;
							break;
						case Engine_LuaChunk.Op.LoadNil:
							// Clears registers A through B inclusive.
							for (int i = a; i <= b; i++) r[i] = null;
							break;
						case Engine_LuaChunk.Op.GetUpval:
							r[a] = closure.Upvalues[b].Value;
							break;
						case Engine_LuaChunk.Op.GetGlobal:
							r[a] = _globals.TryGetValue(GlobalName(constants[ins.Bx]), out object global) ? global : null;
							break;
						case Engine_LuaChunk.Op.GetTable:
							r[a] = Index(r[b], RK(r, constants, c));
							break;
						case Engine_LuaChunk.Op.SetGlobal:
							// A global set to nil is removed, so readers see it as absent rather
							// than holding null.
							if (r[a] == null) _globals.Remove(GlobalName(constants[ins.Bx]));
							else _globals[GlobalName(constants[ins.Bx])] = r[a];
							break;
						case Engine_LuaChunk.Op.SetUpval:
							closure.Upvalues[b].Value = r[a];
							break;
						case Engine_LuaChunk.Op.SetTable:
							TableOf(r[a]).Set(RK(r, constants, b), RK(r, constants, c));
							break;
						case Engine_LuaChunk.Op.NewTable:
							r[a] = new Engine_LuaTable();
							break;
						case Engine_LuaChunk.Op.Self:
						{
							object self = r[b];
							r[a + 1] = self;
							r[a] = Index(self, RK(r, constants, c));
							break;
						}
						case Engine_LuaChunk.Op.Add:
						case Engine_LuaChunk.Op.Sub:
						case Engine_LuaChunk.Op.Mul:
						case Engine_LuaChunk.Op.Div:
						case Engine_LuaChunk.Op.Mod:
						case Engine_LuaChunk.Op.Pow:
							r[a] = Arithmetic((Engine_LuaChunk.Op)ins.Op, RK(r, constants, b), RK(r, constants, c));
							break;
						case Engine_LuaChunk.Op.Unm:
							r[a] = -ToNumber(r[b], "perform arithmetic on");
							break;
						case Engine_LuaChunk.Op.Not:
							r[a] = !Truthy(r[b]);
							break;
						case Engine_LuaChunk.Op.Len:
							// A string's length counts its UTF-8 bytes, as Lua counts bytes, so
							// "é" has length 2.
							r[a] = r[b] switch
							{
								Engine_LuaTable table => (double)Border(table.Items),
								string text => (double)Encoding.UTF8.GetByteCount(text),
								var other => throw new InvalidOperationException($"attempt to get length of a {TypeName(other)} value"),
							};
							break;
						case Engine_LuaChunk.Op.Concat:
						{
							var text = new StringBuilder();
							// Joins registers B through C inclusive; numbers take NumberText form,
							// anything else fails.
							for (int i = b; i <= c; i++)
								text.Append(r[i] switch
								{
									string s => s,
									double d => NumberText(d),
									var other => throw new InvalidOperationException($"attempt to concatenate a {TypeName(other)} value"),
								});
							r[a] = text.ToString();
							break;
						}
						case Engine_LuaChunk.Op.Jmp:
							// The signed offset is Bx less its bias, so Bx 131071 continues with
							// the next instruction.
							pc += ins.Bx - 131071;
							break;
						case Engine_LuaChunk.Op.Eq:
							// When the comparison differs from A the following instruction,
							// normally a jump, is skipped.
							if (RawEquals(RK(r, constants, b), RK(r, constants, c)) != (a != 0)) pc++;
							break;
						case Engine_LuaChunk.Op.Lt:
							if (Less(RK(r, constants, b), RK(r, constants, c), orEqual: false) != (a != 0)) pc++;
							break;
						case Engine_LuaChunk.Op.Le:
							if (Less(RK(r, constants, b), RK(r, constants, c), orEqual: true) != (a != 0)) pc++;
							break;
						case Engine_LuaChunk.Op.Test:
							if (Truthy(r[a]) != (c != 0)) pc++;
							break;
						case Engine_LuaChunk.Op.TestSet:
							// Copies B into A only when its truthiness matches C; otherwise the
							// following jump is skipped.
							if (Truthy(r[b]) == (c != 0)) r[a] = r[b];
							else pc++;
							break;
						case Engine_LuaChunk.Op.Call:
						case Engine_LuaChunk.Op.TailCall:
						{
							// B 0 takes arguments up to top, as left by a preceding multi-result
							// call or vararg.
							int last = b != 0 ? a + b : top;
							var args = new List<object>(Math.Max(0, last - a - 1));
							for (int i = a + 1; i < last; i++) args.Add(r[i]);
							List<object> results = Call(r[a], args);
							// The callee runs nested inside this call; this frame then closes its
							// upvalues and passes the callee's results on as its own.
							if ((Engine_LuaChunk.Op)ins.Op == Engine_LuaChunk.Op.TailCall)
							{
								frame.Close(0);
								return results;
							}
							// C 0 keeps every result and sets top; otherwise exactly C - 1
							// registers are filled, padding with nil.
							if (c == 0)
							{
								frame.Ensure(a + results.Count);
								r = frame.Registers;
								for (int i = 0; i < results.Count; i++) r[a + i] = results[i];
								top = a + results.Count;
							}
							else
							{
								for (int i = 0; i < c - 1; i++) r[a + i] = i < results.Count ? results[i] : null;
							}
							break;
						}
						case Engine_LuaChunk.Op.Return:
						{
							// B 0 returns registers A up to top.
							int last = b != 0 ? a + b - 1 : top;
							var results = new List<object>(Math.Max(0, last - a));
							for (int i = a; i < last; i++) results.Add(r[i]);
							// Closing before leaving keeps closures created in this frame holding
							// their last values.
							frame.Close(0);
							return results;
						}
						case Engine_LuaChunk.Op.ForLoop:
						{
							// Adds the step before testing: with initial value 1, limit 3 and step
							// 1, ForPrep stores 0, the loop body sees 1, 2 and 3, and 4 leaves the
							// loop.
							double step = ForNumber(r[a + 2], "step");
							double index = ForNumber(r[a], "initial value") + step;
							double limit = ForNumber(r[a + 1], "limit");
							// A step of zero takes the descending test, index >= limit.
							if (step > 0 ? index <= limit : index >= limit)
							{
								pc += ins.Bx - 131071;
								r[a] = index;
								r[a + 3] = index;
							}
							break;
						}
						case Engine_LuaChunk.Op.ForPrep:
							// Subtracting the step lets the first ForLoop land exactly on the
							// initial value.
							r[a] = ForNumber(r[a], "initial value") - ForNumber(r[a + 2], "step");
							pc += ins.Bx - 131071;
							break;
						case Engine_LuaChunk.Op.TForLoop:
						{
							// Calls the iterator with state and control, stores C results from A +
							// 3; a non-nil first result becomes the new control and the following
							// jump loops back, nil skips that jump.
							List<object> results = Call(r[a], new List<object> { r[a + 1], r[a + 2] });
							frame.Ensure(a + 3 + c);
							r = frame.Registers;
							for (int i = 0; i < c; i++) r[a + 3 + i] = i < results.Count ? results[i] : null;
							if (r[a + 3] != null) r[a + 2] = r[a + 3];
							else pc++;
							break;
						}
						case Engine_LuaChunk.Op.SetList:
						{
							// B 0 stores up to top, C 0 puts the block number in the next code
							// word; block 2 with item 1 lands at index 51.
							int count = b != 0 ? b : top - a - 1;
							int block = c != 0 ? c : (int)code[pc++];
							Engine_LuaTable table = TableOf(r[a]);
							for (int i = 1; i <= count; i++)
								table.Set((double)((block - 1) * FieldsPerFlush + i), r[a + i]);
							break;
						}
						case Engine_LuaChunk.Op.Close:
							frame.Close(a);
							break;
						case Engine_LuaChunk.Op.Closure:
						{
							Engine_LuaProto inner = proto.Protos[ins.Bx];
							var upvalues = new Cell[inner.UpvalueCount];
							// Each upvalue is named by the pseudo-instruction after the closure: a
							// MOVE shares one of this frame's registers, a GETUPVAL one of its upvalues.
							for (int i = 0; i < upvalues.Length; i++)
							{
								var pseudo = Engine_LuaChunk.Instruction.Decode(code[pc++]);
								upvalues[i] = (Engine_LuaChunk.Op)pseudo.Op == Engine_LuaChunk.Op.GetUpval
									? closure.Upvalues[pseudo.B]
									: OpenCell(frame, pseudo.B);
							}
							r[a] = new Closure(inner, upvalues);
							break;
						}
						case Engine_LuaChunk.Op.Vararg:
						{
							// B 0 copies every vararg and sets top; otherwise B - 1 values, padded
							// with nil.
							int count = b != 0 ? b - 1 : varargs.Count;
							frame.Ensure(a + count);
							r = frame.Registers;
							for (int i = 0; i < count; i++) r[a + i] = i < varargs.Count ? varargs[i] : null;
							if (b == 0) top = a + count;
							break;
						}
						default:
							throw new InvalidOperationException($"{Where(proto, pc - 1)}: unknown opcode {ins.Op}");
					}
				}
			}

			private static Cell OpenCell(Frame frame, int index)
			{
				// A linear search; a frame holds only the cells its own Closure instructions
				// opened.
				foreach (Cell open in frame.Open)
					if (open.Index == index) return open;
				var cell = new Cell { Frame = frame, Index = index };
				frame.Open.Add(cell);
				return cell;
			}
		}

		/// <summary>
		/// Operands flagged as constants read the constant table; others read a register.
		/// </summary>
		private static object RK(object[] registers, object[] constants, int operand) =>
			Engine_LuaChunk.IsConstantOperand(operand)
				? constants[Engine_LuaChunk.ConstantIndex(operand)]
				: registers[operand];

		private static string GlobalName(object constant) =>
			constant as string ?? throw new InvalidOperationException("a global's name is not a string");

		private static object Index(object target, object key) => target is Engine_LuaTable table
			? table.Get(key)
			: throw new InvalidOperationException($"attempt to index a {TypeName(target)} value");

		private static Engine_LuaTable TableOf(object target) => target as Engine_LuaTable
			?? throw new InvalidOperationException($"attempt to index a {TypeName(target)} value");

		/// <summary>
		/// Lua's # of a table: a border n, where t[n] is not nil and t[n + 1] is (0 when t[1] is
		/// nil). The array part keeps nils a script stored at its end; they are no part of it.
		/// </summary>
		private static int Border(IReadOnlyList<object> items)
		{
			// Trailing nils are dropped, so items 1, 2, nil give 2.
			int n = items.Count;
			while (n > 0 && items[n - 1] == null) n--;
			return n;
		}

		/// <summary>
		/// Only nil and false are false; 0 and the empty string are true.
		/// </summary>
		private static bool Truthy(object value) => value is not (null or false);

		/// <summary>Numbers, strings and booleans by value, tables and functions by identity.</summary>
		private static bool RawEquals(object left, object right) => Equals(left, right);

		private static bool Less(object left, object right, bool orEqual)
		{
			// Only two numbers or two strings compare; strings order ordinally by UTF-16 code
			// unit.
			if (left is double x && right is double y) return orEqual ? x <= y : x < y;
			if (left is string s && right is string t)
			{
				int order = string.CompareOrdinal(s, t);
				return orEqual ? order <= 0 : order < 0;
			}
			throw new InvalidOperationException($"attempt to compare {TypeName(left)} with {TypeName(right)}");
		}

		private static double Arithmetic(Engine_LuaChunk.Op op, object left, object right)
		{
			// Division by zero follows IEEE doubles, giving infinity or NaN instead of failing.
			double x = ToNumber(left, "perform arithmetic on"), y = ToNumber(right, "perform arithmetic on");
			return op switch
			{
				Engine_LuaChunk.Op.Add => x + y,
				Engine_LuaChunk.Op.Sub => x - y,
				Engine_LuaChunk.Op.Mul => x * y,
				Engine_LuaChunk.Op.Div => x / y,
				// Lua's modulo takes the divisor's sign: a - floor(a/b)*b.
				Engine_LuaChunk.Op.Mod => x - Math.Floor(x / y) * y,
				_ => Math.Pow(x, y),
			};
		}

		/// <summary>A number, or a string that reads as one, as Lua's arithmetic coerces.</summary>
		private static double ToNumber(object value, string action) => value switch
		{
			double number => number,
			string text when double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) => parsed,
			_ => throw new InvalidOperationException($"attempt to {action} a {TypeName(value)} value"),
		};

		/// <summary>
		/// Unlike ToNumber, for-loop values are not coerced from strings.
		/// </summary>
		private static double ForNumber(object value, string part) => value is double number
			? number
			: throw new InvalidOperationException($"'for' {part} must be a number");

		/// <summary>Lua's "%.14g".</summary>
		private static string NumberText(double value) => value.ToString("G14", CultureInfo.InvariantCulture).Replace('E', 'e');

		/// <summary>
		/// Native functions and script closures both report as "function".
		/// </summary>
		private static string TypeName(object value) => value switch
		{
			null => "nil",
			bool => "boolean",
			double => "number",
			string => "string",
			Engine_LuaTable => "table",
			Closure or Engine_LuaNative => "function",
			_ => "userdata",
		};

		/// <summary>
		/// Names the chunk's source, or "?" when it has none, and the instruction index for error
		/// messages.
		/// </summary>
		private static string Where(Engine_LuaProto proto, int pc) =>
			$"{(string.IsNullOrEmpty(proto.Source) ? "?" : proto.Source)} at instruction {pc}";
	}
}
