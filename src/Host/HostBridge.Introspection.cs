namespace Peldelix.Host;

public static partial class HostBridge
{
    /// <summary>One guest kernel object: its handle, its type index and its kernel name.</summary>
    public readonly record struct KernelObjectInfo(uint Handle, uint Type, string Name);

    /// <summary>One kernel export: its name, its ordinal, whether the host implements it and
    /// whether it is a variable rather than a function.</summary>
    public readonly record struct KernelExportInfo(string Name, uint Ordinal, bool Implemented, bool IsVariable);

    /// <summary>One guest cvar. Type and Lifecycle index the debug tools' name tables.</summary>
    public readonly record struct CvarInfo(string Name, string Value, string Default, string Category,
        uint Type, uint Lifecycle, bool Modified, bool DebugOnly);

    /// <summary>Where a guest path resolves on the host.</summary>
    public readonly record struct VfsResolution(bool Found, bool RootIsLink, string AbsolutePath, string LinkTarget,
        ulong Size, uint Attributes);

    /// <summary>One code probe slot: the guest address it sits on, how often it was hit, the
    /// link register and arguments of the last hit.</summary>
    public readonly record struct ProbeState(uint Addr, ulong Hits, uint LastLr, ulong[] LastArgs);

    /// <summary>A named trace zone for the host's profiler, ended when disposed. Without a
    /// bridge it is nothing.</summary>
    public readonly struct TraceZone(string name) : IDisposable
    {
        private readonly ulong _zone = TraceZoneBegin(name);

        public void Dispose() => TraceZoneEnd(_zone);
    }
}
