using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using Environment = System.Environment;

namespace Peldelix.Core;

/// <summary>
/// Resolves the program's native libraries for DllImport. A library is looked for in
/// PELDELIX_NATIVE_DIR first, then, for the title's instance libraries (peldelix_hostbridge and
/// the others the title supplies), in assets/bin/&lt;title&gt;/, then in assets/bin and the app
/// root. On Android the libraries come from the package's native folder and are opened by their
/// file name. A library found nowhere is left to the runtime's default search.
/// </summary>
public static class Engine_NativeLibraries
{
    /// <summary>Names a folder searched before any other.</summary>
    public const string EnvironmentVariable = "PELDELIX_NATIVE_DIR";

    private static readonly object Gate = new();
    private static bool _installed;
    private static readonly ConcurrentDictionary<string, string> Loaded = new(StringComparer.Ordinal);

    /// <summary>
    /// The architecture's folder name, as Godot names it in a .gdextension library key:
    /// x86_64, arm64, x86_32, arm32.
    /// </summary>
    public static string ArchFolder => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.X64 => "x86_64",
        Architecture.Arm64 => "arm64",
        Architecture.X86 => "x86_32",
        Architecture.Arm => "arm32",
        var other => other.ToString().ToLowerInvariant(),
    };

    /// <summary>Hooks the resolver into this assembly's DllImports; later calls do nothing.</summary>
    public static void Install()
    {
        lock (Gate)
        {
            if (_installed)
                return;
            _installed = true;
            NativeLibrary.SetDllImportResolver(typeof(Engine_NativeLibraries).Assembly, Resolve);
        }
    }

    /// <summary>The platform's file name for a library: name.dll, libname.dylib or libname.so.</summary>
    public static string FileNameFor(string library)
    {
        if (Engine_Platform.IsAndroid)
            return AndroidFileNameFor(library);
        if (OperatingSystem.IsWindows())
            return library + ".dll";
        if (OperatingSystem.IsMacOS())
            return "lib" + library + ".dylib";
        return "lib" + library + ".so";
    }

    /// <summary>The file name a library has inside an Android package: libname.so.</summary>
    public static string AndroidFileNameFor(string library) => "lib" + library + ".so";

    /// <summary>The full path a library was opened from, or null when it was not opened here.</summary>
    public static string? LoadedPath(string library) =>
        Loaded.TryGetValue(library, out string? path) ? path : null;

    private static IntPtr Resolve(string library, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Names that carry their own file name (system libraries, the phone bridge) are not ours.
        if (System.IO.Path.HasExtension(library) || library.Contains('/') || library.Contains('\\'))
            return IntPtr.Zero;

        if (Engine_Platform.IsAndroid)
        {
            string fileName = AndroidFileNameFor(library);
            if (NativeLibrary.TryLoad(fileName, out IntPtr android))
            {
                Loaded[library] = fileName;
                return android;
            }
            return IntPtr.Zero;
        }

        foreach (string directory in Directories(library))
        {
            string candidate = System.IO.Path.Combine(directory, FileNameFor(library));
            if (!File.Exists(candidate))
                continue;
            if (NativeLibrary.TryLoad(candidate, out IntPtr handle))
            {
                Loaded[library] = candidate;
                return handle;
            }
        }
        return IntPtr.Zero;
    }

    private static IEnumerable<string> Directories(string library)
    {
        // An empty variable counts as unset.
        string? overridden = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (!string.IsNullOrEmpty(overridden))
            yield return overridden;
        // The title's own runtime: the instance libraries live in its bin folder.
        if (Engine_Title.InstanceLibraries.Contains(library))
            yield return Engine_Title.Active.BinDirectory;
        yield return Engine_AppRoot.BinDirectory;
        yield return Engine_AppRoot.Path;
    }
}
