/*
 * Checks AndroidPhoneCompiler.VerifyExistingAsync against a toolchain bundle folder and a
 * completed build folder written in a per-instance temporary root. A module is accepted only when
 * the bundle version, the module hash and the build's completed.json all match. The returned
 * Result carries the build folder, the module, its hash and the bundle identity.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// The phone build's check of game code already built on the phone (the verify-once request),
/// through AndroidPhoneCompiler.VerifyExistingAsync, on a bundle and build folder the test writes.
/// </summary>
public sealed class AndroidPhoneCompilerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("peldelix-phonecompiler-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task VerifyExisting_takes_a_completed_module_with_its_hash_and_refuses_a_changed_one()
    {
        string bundle = Directory.CreateDirectory(Path.Combine(_root, "phone-toolchain-1")).FullName;
        // bundle.json supplies both the version "7" that callers must match and the bytes whose
        // hash is the bundle identity.
        File.WriteAllText(Path.Combine(bundle, "bundle.json"), """{ "Version": "7", "Files": { "bin/cc": "00" } }""");
        string build = Directory.CreateDirectory(Path.Combine(_root, "phone-builds", "build-1")).FullName;
        File.WriteAllText(Path.Combine(build, "completed.json"), "{}");
        string module = Path.Combine(build, "libpeldelix_generated.so");
        byte[] bytes = new byte[128];
        // The module carries the ELF header fields of a 64-bit little-endian AArch64 shared
        // object, as ValidateModule accepts.
        new byte[] { 0x7F, (byte)'E', (byte)'L', (byte)'F', 2, 1 }.CopyTo(bytes, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(16), 3);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(18), 183);
        File.WriteAllBytes(module, bytes);
        // Lowercase hex SHA-256 of the module bytes, the form VerifyExistingAsync compares
        // against.
        string sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var request = new AndroidPhoneCompiler.Request(bundle, Path.Combine(_root, "native"), Path.Combine(_root, "game"),
            Path.Combine(_root, "phone-builds"), Engine_Title.Fable2, Path.Combine(_root, "cache"), 0, null);
        var reports = new List<string>();

        // The module lives in build-1, so the Result's Directory is that folder.
        AndroidPhoneCompiler.Result result = await AndroidPhoneCompiler.VerifyExistingAsync(request, module, sha, "7", reports.Add, default);

        Assert.Equal(build, result.Directory);
        Assert.Equal(module, result.Module);
        Assert.Equal(sha, result.Sha256);
        // The bundle's identity is the bundle.json hash, as BundleIdentity gives it for the APK's copy.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(bundle, "bundle.json")))).ToLowerInvariant()[..32],
            result.Bundle);
        // The report callback must have been called at least once.
        Assert.NotEmpty(reports);

        // Another bundle version, another hash, or a folder that never completed: refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => AndroidPhoneCompiler.VerifyExistingAsync(request, module, sha, "8", _ => { }, default));
        // A hash that differs from the module's bytes is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => AndroidPhoneCompiler.VerifyExistingAsync(request, module, new string('0', 64), "7", _ => { }, default));
        File.Delete(Path.Combine(build, "completed.json"));
        // Without completed.json the build folder counts as never finished and is refused even
        // with matching version and hash.
        await Assert.ThrowsAsync<InvalidDataException>(() => AndroidPhoneCompiler.VerifyExistingAsync(request, module, sha, "7", _ => { }, default));
    }
}
