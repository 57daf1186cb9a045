using Peldelix.AndroidRuntime;
using Xunit;

namespace Peldelix.Tests;

// The log bundle reads the install state the phone launcher saves.
public sealed class AndroidLogBundleTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("peldelix-names-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void LogBundle_install_report_reads_the_build_the_install_state_recorded()
    {
        var build = Path.Combine(_root, "phone-builds", "b1");
        Directory.CreateDirectory(build);
        var compiled = new AndroidPhoneCompiler.Result(build, Path.Combine(build, "libgame.so"),
            new string('a', 64), "bundle-0123456789", "", "inputs");
        AndroidInstallState.Save(_root, new AndroidInstallState.State(null, compiled));

        string report = AndroidLogBundle.DescribeInstall(_root, null, "bundle-0123456789");

        Assert.Contains("Compiled game code: from this APK's bundle (bundle-01234)", report);
    }
}
