using System.Threading;
using Peldelix.Core;

namespace Peldelix.Bnk;

/// <summary>
/// The residency budget for nested BNKs extracted to a temporary file: a
/// smaller budget on Android than on desktop.
/// </summary>
public static class BnkNestedCachePolicy
{
    /// <summary>
    /// 256 MiB; the desktop budget is 1 GiB, four times as much.
    /// </summary>
    public const long AndroidBudgetBytes = 256L * 1024 * 1024;
    public const long DesktopBudgetBytes = 1024L * 1024 * 1024;

    public static long DefaultBytes(bool android)
    {
        return android ? AndroidBudgetBytes : DesktopBudgetBytes;
    }
}

/// <summary>
/// A reading of the nested-extraction cache counters, each taken with an
/// interlocked read, together with the platform's budget.
/// </summary>
public sealed record BnkNestedCacheSnapshot(
    long BudgetBytes,
    long ResidentBytes,
    long MappedBytes,
    long Loads,
    long Evictions)
{
    /// <summary>
    /// Each counter is read on its own, so the values may come from different moments and need not
    /// agree with each other.
    /// </summary>
    public static BnkNestedCacheSnapshot Current()
    {
        return new BnkNestedCacheSnapshot(
            BnkNestedCachePolicy.DefaultBytes(Engine_Platform.IsAndroid),
            Interlocked.Read(in BnkFileSystem.NestedResidentBytes),
            Interlocked.Read(in BnkFileSystem.NestedMappedBytes),
            Interlocked.Read(in BnkFileSystem.NestedLoads),
            Interlocked.Read(in BnkFileSystem.NestedEvictions));
    }
}
