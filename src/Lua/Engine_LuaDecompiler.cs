using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Peldelix.Lua;

/// <summary>
/// P/Invoke shim for the native peldelix_luadec library. The library takes bytes
/// and returns text. It is optional: when peldelix_luadec is missing, Available
/// is false.
/// </summary>
public static class Engine_LuaDecompiler
{
    /// <summary>
    /// The static constructor installs the resolver before any of these imports first bind.
    /// </summary>
    private const string Library = "peldelix_luadec";

    /// <summary>
    /// The ABI version this shim expects. A loaded library that reports any
    /// other value is treated as unavailable.
    /// </summary>
    public const int ExpectedAbiVersion = 1;

    /// <summary>
    /// Out-buffer size for diagnostics.
    /// </summary>
    private const int MessageCapacity = 2048;

    static Engine_LuaDecompiler()
    {
        // Let the dynamic loader pick up the bundled native library on first
        // use, before any DllImport resolves.
        Peldelix.Core.Engine_NativeLibraries.Install();
    }

    [DllImport(Library)]
    private static extern int PeldelixLuadecAbiVersion();

    [DllImport(Library)]
    private static extern int PeldelixLuadecDecompile(
        byte[] bytes,
        uint size,
        out IntPtr text,
        out uint textSize,
        out int verify,
        byte[] message,
        uint messageCapacity);

    [DllImport(Library)]
    private static extern int PeldelixLuadecDisassemble(
        byte[] bytes,
        uint size,
        out IntPtr text,
        out uint textSize,
        byte[] message,
        uint messageCapacity);

    [DllImport(Library)]
    private static extern int PeldelixLuadecCheckSource(
        byte[] text,
        uint size,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string chunkName,
        byte[] message,
        uint messageCapacity);

    [DllImport(Library)]
    private static extern int PeldelixLuadecCompile(
        byte[] text,
        uint size,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string chunkName,
        int strip,
        out IntPtr bytes,
        out uint byteCount,
        byte[] message,
        uint messageCapacity);

    [DllImport(Library)]
    private static extern int PeldelixLuadecVerify(
        byte[] bytes,
        uint size,
        byte[] text,
        uint textSize,
        byte[] message,
        uint messageCapacity);

    [DllImport(Library)]
    private static extern void PeldelixLuadecFree(IntPtr text);

    /// <summary>
    /// The ABI version the loaded native library reports, or null if the
    /// library is absent or does not expose the entry point.
    /// </summary>
    public static int? TryGetAbiVersion()
    {
        // Every call goes into native code. A missing library or entry point yields null instead
        // of throwing.
        try
        {
            return PeldelixLuadecAbiVersion();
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
    /// True when the native library is loadable and reports the ABI version
    /// this shim expects. A missing or mismatched library reports false.
    /// </summary>
    public static bool Available => TryGetAbiVersion() == ExpectedAbiVersion;

    /// <summary>
    /// True when the bytes begin with the \x1bLua signature.
    /// </summary>
    public static bool IsChunk(byte[]? bytes)
    {
        // Only the four signature bytes are checked. Everything after them is left to the native
        // side.
        return bytes != null
               && bytes.Length >= 4
               && bytes[0] == 0x1B
               && bytes[1] == (byte)'L'
               && bytes[2] == (byte)'u'
               && bytes[3] == (byte)'a';
    }

    /// <summary>
    /// Decompile a chunk. text is only meaningful when the native call
    /// succeeds. On failure message explains why and text is empty.
    /// </summary>
    public static bool TryDecompile(
        byte[] chunk,
        out string text,
        out LuaVerifyResult verify,
        out string message)
    {
        text = string.Empty;
        verify = LuaVerifyResult.Invalid;
        message = string.Empty;

        if (!IsChunk(chunk))
        {
            message = "not a Lua chunk";
            return false;
        }

        // The native side is given this capacity for its message, and ReadMessage stops at the
        // first NUL.
        var messageBytes = new byte[MessageCapacity];
        // Zero means there is nothing to free. finally releases only a pointer the library
        // returned.
        IntPtr nativeText = IntPtr.Zero;
        try
        {
            int status = PeldelixLuadecDecompile(
                chunk,
                (uint)chunk.Length,
                out nativeText,
                out uint size,
                out int verifyOut,
                messageBytes,
                (uint)messageBytes.Length);

            // The message is read before the status check so that failures still carry the
            // library's diagnostic.
            message = ReadMessage(messageBytes);
            if (status == 0 || nativeText == IntPtr.Zero)
            {
                return false;
            }

            // size is a byte count. The text is copied into a managed string before finally frees
            // the native buffer.
            text = Marshal.PtrToStringUTF8(nativeText, (int)size) ?? string.Empty;
            // The raw integer is cast as is, so values outside LuaVerifyResult pass through.
            verify = (LuaVerifyResult)verifyOut;
            return true;
        }
        catch (DllNotFoundException)
        {
            message = "the peldelix_luadec library is not available";
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            message = "the peldelix_luadec library is out of date";
            return false;
        }
        finally
        {
            if (nativeText != IntPtr.Zero)
            {
                // The library allocated the buffer, so it is released through the library's own
                // free.
                PeldelixLuadecFree(nativeText);
            }
        }
    }

    /// <summary>
    /// Disassembly listing for a chunk. Returned text is the library's listing
    /// verbatim.
    /// </summary>
    public static bool TryDisassemble(byte[] chunk, out string text, out string message)
    {
        text = string.Empty;
        message = string.Empty;

        // There is no chunk-signature check here, so any non-null bytes reach the native call.
        // chunk must not be null.
        var messageBytes = new byte[MessageCapacity];
        IntPtr nativeText = IntPtr.Zero;
        try
        {
            int status = PeldelixLuadecDisassemble(
                chunk,
                (uint)chunk.Length,
                out nativeText,
                out uint size,
                messageBytes,
                (uint)messageBytes.Length);

            message = ReadMessage(messageBytes);
            if (status == 0 || nativeText == IntPtr.Zero)
            {
                return false;
            }

            text = Marshal.PtrToStringUTF8(nativeText, (int)size) ?? string.Empty;
            return true;
        }
        catch (DllNotFoundException)
        {
            message = "the peldelix_luadec library is not available";
            return false;
        }
        finally
        {
            if (nativeText != IntPtr.Zero)
            {
                PeldelixLuadecFree(nativeText);
            }
        }
    }

    /// <summary>
    /// Parse-check Lua source without compiling it to bytecode. On failure
    /// error carries the diagnostic.
    /// </summary>
    public static bool TryCheckSource(string text, string chunkName, out string error)
    {
        error = string.Empty;
        // Null text becomes empty source. chunkName is marshalled as NUL-terminated UTF-8.
        byte[] source = Encoding.UTF8.GetBytes(text ?? string.Empty);
        var messageBytes = new byte[MessageCapacity];
        try
        {
            int status = PeldelixLuadecCheckSource(
                source,
                (uint)source.Length,
                chunkName,
                messageBytes,
                (uint)messageBytes.Length);
            error = ReadMessage(messageBytes);
            // A nonzero status means the source parsed.
            return status != 0;
        }
        catch (DllNotFoundException)
        {
            error = "the peldelix_luadec library is not available";
            return false;
        }
    }

    /// <summary>
    /// Compile Lua source to bytecode. strip discards debug info.
    /// </summary>
    public static bool TryCompile(string text, string chunkName, bool strip, out byte[] chunk, out string error)
    {
        chunk = Array.Empty<byte>();
        error = string.Empty;

        byte[] source = Encoding.UTF8.GetBytes(text ?? string.Empty);
        var messageBytes = new byte[MessageCapacity];
        IntPtr nativeBytes = IntPtr.Zero;
        try
        {
            int status = PeldelixLuadecCompile(
                source,
                (uint)source.Length,
                chunkName,
                strip ? 1 : 0,
                out nativeBytes,
                out uint size,
                messageBytes,
                (uint)messageBytes.Length);

            error = ReadMessage(messageBytes);
            if (status == 0 || nativeBytes == IntPtr.Zero)
            {
                return false;
            }

            // The bytes are copied out before finally frees the native buffer. A size of 0 gives
            // an empty array.
            chunk = new byte[size];
            Marshal.Copy(nativeBytes, chunk, 0, (int)size);
            return true;
        }
        catch (DllNotFoundException)
        {
            error = "the peldelix_luadec library is not available";
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            error = "the peldelix_luadec library is out of date";
            return false;
        }
        finally
        {
            if (nativeBytes != IntPtr.Zero)
            {
                PeldelixLuadecFree(nativeBytes);
            }
        }
    }

    /// <summary>
    /// Verify the given text against the chunk.
    /// </summary>
    public static LuaVerifyResult Verify(byte[] chunk, string text, out string message)
    {
        message = string.Empty;
        byte[] source = Encoding.UTF8.GetBytes(text ?? string.Empty);
        var messageBytes = new byte[MessageCapacity];
        try
        {
            int status = PeldelixLuadecVerify(
                chunk,
                (uint)chunk.Length,
                source,
                (uint)source.Length,
                messageBytes,
                (uint)messageBytes.Length);

            message = ReadMessage(messageBytes);
            // The status maps directly onto LuaVerifyResult. chunk must not be null.
            return (LuaVerifyResult)status;
        }
        catch (DllNotFoundException)
        {
            message = "the peldelix_luadec library is not available";
            return LuaVerifyResult.Invalid;
        }
    }

    // Read up to the NUL terminator, or the whole buffer if there is none.
    private static string ReadMessage(byte[] buffer)
    {
        int terminator = Array.IndexOf(buffer, (byte)0);
        return Encoding.UTF8.GetString(buffer, 0, terminator < 0 ? buffer.Length : terminator);
    }
}
