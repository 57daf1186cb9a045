using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Reads the system-written tombstone Android keeps for a native crash, which holds the stack
/// of the faulting thread as it was when the process died.
///
/// Decodes the tombstone wire format (tombstone.proto) directly: enough to read the signal,
/// the fault address, the abort message, the causes, and the faulting thread's frames. Bytes
/// this reader can't walk yield null rather than an exception.
/// </summary>
public static class AndroidTombstone
{
	// tombstone.proto field numbers, for the handful the decoder reads.
	const int TombstoneTid = 6, TombstoneSignal = 10, TombstoneAbort = 14,
		TombstoneCauses = 15, TombstoneThreads = 16;
	const int SignalName = 2, SignalCodeName = 4, SignalHasFault = 8, SignalFault = 9;
	const int CauseText = 1;
	const int MapKey = 1, MapValue = 2;
	const int ThreadIdField = 1, ThreadNameField = 2, ThreadBacktrace = 4;
	const int FrameRelativePc = 1, FrameFunction = 4, FrameOffset = 5, FrameFile = 6;

	public sealed record Frame(ulong RelativePc, string File, string Function, ulong Offset);
	public sealed record Report(string Signal, string Code, ulong? FaultAddress, string AbortMessage,
		IReadOnlyList<string> Causes, int ThreadId, string ThreadName, IReadOnlyList<Frame> Frames);

	/// <summary>
	/// A Length of -1 marks a scalar field whose number is in Value. A Length of 0 or more marks a
	/// length-delimited field whose bytes start at Start.
	/// </summary>
	readonly record struct Field(int Number, ulong Value, int Start, int Length);

	/// <summary>Null when the bytes aren't a tombstone this reader can walk.</summary>
	public static Report? Decode(byte[] data)
	{
		try
		{
			List<Field> top = Fields(data, 0, data.Length);
			// If the field is absent, First returns default, so the tid reads as 0.
			int tid = (int)First(top, TombstoneTid).Value;
			string signal = "", code = "";
			ulong? fault = null;
			if (FindBytes(top, TombstoneSignal) is { } sig)
			{
				List<Field> s = Fields(data, sig.Start, sig.Length);
				signal = Text(data, s, SignalName);
				code = Text(data, s, SignalCodeName);
				// The fault address is reported only when the has-fault flag is set.
				if (First(s, SignalHasFault).Value != 0) fault = First(s, SignalFault).Value;
			}
			string abort = Text(data, top, TombstoneAbort);
			var causes = new List<string>();
			// The Length test skips any scalar field that reuses the number, so it isn't parsed as
			// a message.
			foreach (Field c in top.FindAll(f => f.Number == TombstoneCauses && f.Length >= 0))
				causes.Add(Text(data, Fields(data, c.Start, c.Length), CauseText));
			// The threads field is a map from thread id to thread; only the faulting thread's
			// frames are kept.
			string threadName = "";
			var frames = new List<Frame>();
			foreach (Field entry in top.FindAll(f => f.Number == TombstoneThreads && f.Length >= 0))
			{
				List<Field> e = Fields(data, entry.Start, entry.Length);
				// Only the first map entry whose key equals the tid is used; the break below ends
				// the search.
				if ((int)First(e, MapKey).Value != tid) continue;
				if (FindBytes(e, MapValue) is not { } thread) continue;
				List<Field> t = Fields(data, thread.Start, thread.Length);
				threadName = Text(data, t, ThreadNameField);
				foreach (Field bt in t.FindAll(f => f.Number == ThreadBacktrace && f.Length >= 0))
				{
					List<Field> b = Fields(data, bt.Start, bt.Length);
					string file = Text(data, b, FrameFile);
					// The file is cut to its last path segment: "/system/lib64/libc.so" becomes
					// "libc.so". With no '/', the whole name is kept.
					frames.Add(new Frame(First(b, FrameRelativePc).Value,
						file[(file.LastIndexOf('/') + 1)..], Text(data, b, FrameFunction), First(b, FrameOffset).Value));
				}
				break;
			}
			// Bytes that parse but carry neither a signal nor frames aren't treated as a
			// tombstone.
			if (signal.Length == 0 && frames.Count == 0) return null;
			return new Report(signal, code, fault, abort, causes, tid, threadName, frames);
		}
		catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException or FormatException
			or OverflowException) { return null; }
	}

	/// <summary>One line per fact read off a crash.</summary>
	public static string Format(Report report, int maxFrames = 48)
	{
		var sb = new StringBuilder();
		sb.Append("signal: ").Append(report.Signal);
		if (report.Code.Length > 0) sb.Append(" (").Append(report.Code).Append(')');
		if (report.FaultAddress is { } fault)
			sb.Append(", fault address 0x").Append(fault.ToString("x", CultureInfo.InvariantCulture));
		sb.Append('\n');
		if (report.AbortMessage.Length > 0) sb.Append("abort message: ").Append(report.AbortMessage).Append('\n');
		foreach (string cause in report.Causes) sb.Append("cause: ").Append(cause).Append('\n');
		sb.Append("thread: ").Append(report.ThreadId).Append(" \"").Append(report.ThreadName).Append("\"\n");
		for (int i = 0; i < report.Frames.Count && i < maxFrames; i++)
		{
			Frame f = report.Frames[i];
			sb.Append("  #").Append(i.ToString("00", CultureInfo.InvariantCulture))
				.Append(" pc ").Append(f.RelativePc.ToString("x16", CultureInfo.InvariantCulture))
				.Append("  ").Append(f.File);
			if (f.Function.Length > 0) sb.Append("  ").Append(f.Function).Append('+').Append(f.Offset);
			sb.Append('\n');
		}
		// Example: with 60 frames and the default cap of 48, this prints "(12 more)".
		if (report.Frames.Count > maxFrames)
			sb.Append("  (").Append(report.Frames.Count - maxFrames).Append(" more)\n");
		return sb.ToString();
	}

	// ---- protobuf wire format, the subset above ------------------------------

	/// <summary>One message level's fields: varints and fixed-width fields yield their value,
	/// length-delimited ones yield their byte range.</summary>
	static List<Field> Fields(byte[] data, int start, int length)
	{
		var fields = new List<Field>();
		// The checked add turns start+length overflow into an OverflowException, which Decode maps
		// to null.
		int end = checked(start + length);
		if (end > data.Length) throw new ArgumentException("message runs past the data");
		int at = start;
		while (at < end)
		{
			ulong tag = Varint(data, ref at);
			// The low 3 bits hold the wire type; the rest hold the field number.
			int number = (int)(tag >> 3);
			switch ((int)(tag & 7))
			{
				case 0: // varint
					fields.Add(new Field(number, Varint(data, ref at), 0, -1));
					break;
				case 1: // fixed64
					fields.Add(new Field(number, BitConverter.ToUInt64(data, at), 0, -1));
					at = checked(at + 8);
					break;
				case 2: // length-delimited
					// The checked cast makes lengths above int.MaxValue throw rather than wrap.
					int len = checked((int)Varint(data, ref at));
					// A field can't extend past the message that encloses it.
					if (len < 0 || at + len > end) throw new ArgumentException("field runs past its message");
					fields.Add(new Field(number, 0, at, len));
					at += len;
					break;
				case 5: // fixed32
					fields.Add(new Field(number, BitConverter.ToUInt32(data, at), 0, -1));
					at = checked(at + 4);
					break;
				default:
					throw new FormatException("unknown wire type");
			}
		}
		return fields;
	}

	static ulong Varint(byte[] data, ref int at)
	{
		ulong value = 0;
		// Reads at most 10 bytes; an 11th continuation byte throws. Example: 0x96 0x01 gives 0x16
		// | 1<<7 = 150.
		for (int shift = 0; shift < 64; shift += 7)
		{
			// Running past the array throws IndexOutOfRangeException, which Decode maps to null.
			byte b = data[at++];
			value |= (ulong)(b & 0x7f) << shift;
			if (b < 0x80) return value;
		}
		throw new FormatException("varint too long");
	}

	static Field First(List<Field> fields, int number) =>
		fields.Find(f => f.Number == number && f.Length < 0);

	/// <summary>
	/// Nullable, so an absent field can be told apart from an empty one.
	/// </summary>
	static Field? FindBytes(List<Field> fields, int number) =>
		fields.FindIndex(f => f.Number == number && f.Length >= 0) is var i && i >= 0 ? fields[i] : null;

	static string Text(byte[] data, List<Field> fields, int number) =>
		FindBytes(fields, number) is { } f ? Encoding.UTF8.GetString(data, f.Start, f.Length) : "";
}
