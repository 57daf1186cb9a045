/*
 * Turns AVM1 action bytecode into records of offset, opcode, name and readable operand text.
 * Disassemble walks forward from a start offset. Codes below 0x80 are one byte; codes at or above
 * 0x80 carry a two-byte length and a payload, which Describe formats for a handful of opcodes. The
 * caller's constant pool list is shared across the walk: a ConstantPool action refills it, and
 * later Push actions look their indexes up in it. ContainsStop runs a whole block through
 * Disassemble and checks whether its last Stop or Play is a Stop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// Offset is the index of the action's code byte in the data. Operands is display text and is empty
/// for opcodes Describe does not format.
/// </summary>
public readonly record struct SwfAction(int Offset, byte Code, string Name, string Operands);

/// <summary>
/// SWF AVM1 action disassembler for the table scripts.
/// </summary>
public static class SwfActions
{
    public const byte OpStop = 0x07;
    public const byte OpPlay = 0x06;

    /// <summary>
    /// Opcodes not in this table still disassemble, under the name Unknown0xNN.
    /// </summary>
    private static readonly Dictionary<byte, string> Names = new()
    {
        [0x00] = "End", [0x04] = "NextFrame", [0x05] = "PreviousFrame",
        [0x06] = "Play", [0x07] = "Stop", [0x08] = "ToggleQuality",
        [0x09] = "StopSounds", [0x0A] = "Add", [0x0B] = "Subtract",
        [0x0C] = "Multiply", [0x0D] = "Divide", [0x0E] = "Equals",
        [0x0F] = "Less", [0x10] = "And", [0x11] = "Or", [0x12] = "Not",
        [0x13] = "StringEquals", [0x14] = "StringLength", [0x15] = "StringExtract",
        [0x17] = "Pop", [0x18] = "ToInteger", [0x1C] = "GetVariable",
        [0x1D] = "SetVariable", [0x20] = "SetTarget2", [0x21] = "StringAdd",
        [0x22] = "GetProperty", [0x23] = "SetProperty", [0x24] = "CloneSprite",
        [0x25] = "RemoveSprite", [0x26] = "Trace", [0x27] = "StartDrag",
        [0x28] = "EndDrag", [0x29] = "StringLess", [0x2A] = "Throw",
        [0x2B] = "CastOp", [0x2C] = "ImplementsOp", [0x30] = "RandomNumber",
        [0x31] = "MBStringLength", [0x32] = "CharToAscii", [0x33] = "AsciiToChar",
        [0x34] = "GetTime", [0x35] = "MBStringExtract", [0x3A] = "Delete",
        [0x3B] = "Delete2", [0x3C] = "DefineLocal", [0x3D] = "CallFunction",
        [0x3E] = "Return", [0x3F] = "Modulo", [0x40] = "NewObject",
        [0x41] = "DefineLocal2", [0x42] = "InitArray", [0x43] = "InitObject",
        [0x44] = "TypeOf", [0x45] = "TargetPath", [0x46] = "Enumerate",
        [0x47] = "Add2", [0x48] = "Less2", [0x49] = "Equals2",
        [0x4A] = "ToNumber", [0x4B] = "ToString", [0x4C] = "PushDuplicate",
        [0x4D] = "StackSwap", [0x4E] = "GetMember", [0x4F] = "SetMember",
        [0x50] = "Increment", [0x51] = "Decrement", [0x52] = "CallMethod",
        [0x53] = "NewMethod", [0x54] = "InstanceOf", [0x55] = "Enumerate2",
        [0x60] = "BitAnd", [0x61] = "BitOr", [0x62] = "BitXor", [0x63] = "BitLShift",
        [0x64] = "BitRShift", [0x65] = "BitURShift", [0x66] = "StrictEquals",
        [0x67] = "Greater", [0x68] = "StringGreater", [0x69] = "Extends",
        [0x81] = "GotoFrame", [0x83] = "GetUrl", [0x87] = "StoreRegister",
        [0x88] = "ConstantPool", [0x8A] = "WaitForFrame", [0x8B] = "SetTarget",
        [0x8C] = "GotoLabel", [0x8D] = "WaitForFrame2", [0x8E] = "DefineFunction2",
        [0x8F] = "Try", [0x94] = "With", [0x96] = "Push", [0x99] = "Jump",
        [0x9A] = "GetUrl2", [0x9B] = "DefineFunction", [0x9D] = "If",
        [0x9E] = "Call", [0x9F] = "GotoFrame2",
    };

    /// <summary>True when the block stops the movie and no later action plays it again.</summary>
    public static bool ContainsStop(byte[] data)
    {
        // A Play() after the stop re-enables playback.
        bool stopped = false;
        // A fresh pool is passed, and only the opcodes matter here, so the operand text is never
        // read.
        foreach (var action in Disassemble(data, 0, new List<string>()))
        {
            if (action.Code == OpStop)
                stopped = true;
            else if (action.Code == OpPlay)
                stopped = false;
        }
        // The last Stop or Play decides: Stop, Play gives false; Play, Stop gives true. Data with
        // neither, including empty data, gives false.
        return stopped;
    }

    /// <summary>
    /// Parses the block actions starting at <paramref name="start"/> until the
    /// block ends. Constants are tracked so that constant pushes resolve.
    /// </summary>
    public static List<SwfAction> Disassemble(byte[] data, int start, List<string> constantPool)
    {
        var result = new List<SwfAction>();
        int pc = start;
        // The walk ends at an End byte (which is included in the result), at the end of the array,
        // or at a truncated action.
        while (pc < data.Length)
        {
            int offset = pc;
            byte code = data[pc++];
            if (code == 0x00)
            {
                result.Add(new SwfAction(offset, code, "End", string.Empty));
                break;
            }
            int length = 0;
            // For example, bytes 96 05 00 followed by five payload bytes read as a Push whose
            // length is 5. pc then points at the payload.
            if (code >= 0x80)
            {
                // If the length field or the payload runs past the array, the walk stops without
                // adding that action.
                if (pc + 2 > data.Length)
                    break;
                length = BitConverter.ToUInt16(data, pc);
                pc += 2;
                if (pc + length > data.Length)
                    break;
            }
            string name = Names.TryGetValue(code, out string? known) ? known : $"Unknown0x{code:X2}";
            string operands = Describe(code, data, pc, length, constantPool);
            result.Add(new SwfAction(offset, code, name, operands));
            // Describe reads from a copy of pc, so the next action always starts right after the
            // declared payload, whatever Describe managed to parse.
            pc += length;
        }
        return result;
    }

    private static string Describe(byte code, byte[] data, int p, int length, List<string> constantPool)
    {
        switch (code)
        {
            case 0x88: // ConstantPool
                // The pool is replaced, not appended to. A payload shorter than two bytes leaves
                // the pool empty. The reported count is the number of strings actually read, which
                // can be less than the declared count when the payload ends first.
                constantPool.Clear();
                if (length < 2)
                    return string.Empty;
                int count = BitConverter.ToUInt16(data, p);
                for (int i = 0, pos = p + 2; i < count && pos < p + length; i++)
                    constantPool.Add(ReadString(data, ref pos, p + length));
                return $"{constantPool.Count} constants";
            case 0x96: // Push
                return DescribePush(data, p, length, constantPool);
            case 0x8B: // SetTarget targetName
            case 0x8C: // GotoLabel label
                {
                    int pos = p;
                    return '"' + ReadString(data, ref pos, p + length) + '"';
                }
            case 0x81: // GotoFrame frame
                return length >= 2 ? BitConverter.ToUInt16(data, p).ToString() : string.Empty;
            // The signed branch offset is printed as it stands; no target address is computed from
            // it.
            case 0x99: // Jump / 0x9D If (branch offset)
            case 0x9D:
                return length >= 2 ? $"offset {BitConverter.ToInt16(data, p)}" : string.Empty;
            case 0x87: // StoreRegister
                return length >= 1 ? $"r{data[p]}" : string.Empty;
            case 0x9B: // DefineFunction
                {
                    int pos = p;
                    string functionName = ReadString(data, ref pos, p + length);
                    // When fewer than two bytes remain in the array after the name, only the
                    // function name is returned.
                    if (pos + 2 > data.Length)
                        return functionName;
                    UInt16 argCount = BitConverter.ToUInt16(data, pos);
                    pos += 2;
                    var args = new List<string>();
                    for (int i = 0; i < argCount; i++)
                        args.Add(ReadString(data, ref pos, p + length));
                    return functionName + '(' + string.Join(", ", args) + ')';
                }
            case 0x8E: // DefineFunction2
                {
                    int pos = p;
                    string functionName = ReadString(data, ref pos, p + length);
                    if (pos + 2 > data.Length)
                        return functionName;
                    UInt16 argCount = BitConverter.ToUInt16(data, pos);
                    return $"{functionName}/{argCount} args";
                }
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// A Push payload is a run of entries, each a type byte followed by its value. 0 is a string, 1
    /// a float, 2 null, 3 undefined, 4 a register, 5 a boolean, 6 a double, 7 an int, and 8 and 9
    /// are one- and two-byte constant indexes. An unknown type stops parsing and returns the
    /// entries read so far. For example, 00 'h' 'i' 00 07 01 00 00 00 gives "hi", 1.
    /// </summary>
    private static string DescribePush(byte[] data, int p, int length, List<string> constantPool)
    {
        var parts = new List<string>();
        int end = p + length;
        int pos = p;
        while (pos < end)
        {
            byte type = data[pos++];
            switch (type)
            {
                case 0: parts.Add('"' + ReadString(data, ref pos, end) + '"'); break;
                case 1:
                    parts.Add(BitConverter.ToSingle(data, pos).ToString(CultureInfo.InvariantCulture));
                    pos += 4;
                    break;
                case 2: parts.Add("null"); break;
                case 3: parts.Add("undefined"); break;
                case 4: parts.Add($"r{data[pos]}"); pos += 1; break;
                case 5: parts.Add(data[pos] != 0 ? "true" : "false"); pos += 1; break;
                case 6:
                    parts.Add(BitConverter.ToDouble(data, pos).ToString(CultureInfo.InvariantCulture));
                    pos += 8;
                    break;
                case 7:
                    parts.Add(BitConverter.ToInt32(data, pos).ToString(CultureInfo.InvariantCulture));
                    pos += 4;
                    break;
                case 8: parts.Add(Constant(constantPool, data[pos])); pos += 1; break;
                case 9: parts.Add(Constant(constantPool, BitConverter.ToUInt16(data, pos))); pos += 2; break;
                default: return string.Join(", ", parts);
            }
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// An index outside the pool, such as one seen before any ConstantPool action, is shown as
    /// constN.
    /// </summary>
    private static string Constant(List<string> pool, int index) =>
        index >= 0 && index < pool.Count ? '"' + pool[index] + '"' : $"const{index}";

    private static string ReadString(byte[] data, ref int p, int end)
    {
        int start = p;
        // Bytes are read up to a NUL, the given end or the end of the array, then decoded as
        // UTF-8. Afterwards p steps one byte further, past the terminator, so consecutive calls
        // read consecutive strings.
        while (p < end && p < data.Length && data[p] != 0) { p++; }
        string value = Encoding.UTF8.GetString(data, start, p - start);
        if (p < data.Length) { p++; }
        return value;
    }
}
