/*
 * Checks that AndroidInstallState saves and reloads the installed game and compiled module, and
 * that RecoverInterrupted forgets a build lacking completed.json and finishes or discards a
 * half-written state file. It also checks that AndroidPhoneLauncher.CanActivate accepts a module
 * only while its hash and completion mark hold. Build writes a finished build folder under a
 * per-instance temporary root that Dispose deletes.
 */
using System.Buffers.Binary;
using Peldelix.AndroidRuntime;
using Xunit;

namespace Peldelix.Tests;

// The phone launcher's install state across an interrupted install, and its check of a built module.
public sealed class AndroidInstallStateTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("peldelix-android-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>A finished build folder as the compiler leaves it: marks, completed.json and an ARM64 module.</summary>
    private AndroidPhoneCompiler.Result Build(string name)
    {
        // Lays out the folder the way the compiler leaves it: the owner mark, completed.json, and
        // a 64-byte module carrying the ELF header fields of a 64-bit little-endian AArch64 shared
        // object.
        var directory = Path.Combine(_root, "phone-builds", name);
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, ".peldelix-build-owner"), name);
        File.WriteAllText(Path.Combine(directory, "completed.json"), "{}");
        var module = new byte[64];
        new byte[] { 0x7F, (byte)'E', (byte)'L', (byte)'F', 2, 1 }.CopyTo(module, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(module.AsSpan(16), 3);
        BinaryPrimitives.WriteUInt16LittleEndian(module.AsSpan(18), 183);
        var path = Path.Combine(directory, "libgame.so");
        File.WriteAllBytes(path, module);
        // The hash is lowercase hex of SHA-256 over the module bytes, the form Result stores and
        // CanActivate compares.
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(module)).ToLowerInvariant();
        return new AndroidPhoneCompiler.Result(directory, path, sha, "bundle", "", "inputs");
    }

    [Fact]
    public void InstallState_saves_loads_and_recovers_an_interrupted_install()
    {
        // With nothing saved yet, Load still returns a state, with no compiled module.
        Assert.Null(AndroidInstallState.Load(_root).Compiled);

        var game = new AndroidGameInstaller.Prepared(Path.Combine(_root, "phone-installs", "install-a"),
            Path.Combine(_root, "phone-installs", "install-a", "game"), "iso", null, 1, 2);
        Directory.CreateDirectory(game.GameRoot);
        File.WriteAllText(Path.Combine(game.Directory, "prepared.json"), "{}");
        var built = Build("b1");
        // State, Prepared and Result are compared by value after the round trip.
        AndroidInstallState.Save(_root, new AndroidInstallState.State(game, built));
        var loaded = AndroidInstallState.Load(_root);
        Assert.Equal(game, loaded.Game);
        Assert.Equal(built, loaded.Compiled);

        // A build cut short before completed.json: recovery forgets it and keeps the game files.
        File.Delete(Path.Combine(built.Directory, "completed.json"));
        // With completed.json gone, recovery drops the compiled module and leaves the game entry
        // in place.
        AndroidInstallState.RecoverInterrupted(_root);
        loaded = AndroidInstallState.Load(_root);
        Assert.Equal(game, loaded.Game);
        Assert.Null(loaded.Compiled);

        // A save cut short after its new file was written is finished; a torn one is dropped.
        var pending = Path.Combine(_root, "phone-installer-state.json.new");
        // This mimics a save that stopped after writing the .new file but before replacing the
        // main file; recovery promotes the .new copy.
        File.Copy(Path.Combine(_root, "phone-installer-state.json"), pending);
        File.Delete(Path.Combine(_root, "phone-installer-state.json"));
        AndroidInstallState.RecoverInterrupted(_root);
        Assert.Equal(game, AndroidInstallState.Load(_root).Game);
        // The truncated JSON stands for a torn .new file. Recovery deletes it and keeps the main
        // file restored above.
        File.WriteAllText(pending, "{ \"Game\": ");
        AndroidInstallState.RecoverInterrupted(_root);
        Assert.False(File.Exists(pending));
        Assert.Equal(game, AndroidInstallState.Load(_root).Game);
    }

    [Fact]
    public void PhoneLauncher_CanActivate_refuses_a_module_whose_hash_differs()
    {
        var built = Build("b2");
        Assert.True(AndroidPhoneLauncher.CanActivate(built));
        // The with expression changes only Sha256, so the refusal comes from the hash check alone.
        Assert.False(AndroidPhoneLauncher.CanActivate(built with { Sha256 = new string('0', 64) }));
        File.Delete(Path.Combine(built.Directory, "completed.json"));
        // An intact module is refused once its folder's completed.json is gone.
        Assert.False(AndroidPhoneLauncher.CanActivate(built));
    }
}
