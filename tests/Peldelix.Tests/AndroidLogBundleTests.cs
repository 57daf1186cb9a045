/*
 * Checks AndroidLogBundle's install report and zip against state written in a per-instance
 * temporary folder: a compiled module recorded by AndroidInstallState, an android-runtime.json in
 * the title folder, and an unfinished AndroidInstallJob.
 */
using System.IO.Compression;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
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
        // The module path is never created, since the report only reads what the saved state
        // records.
        var compiled = new AndroidPhoneCompiler.Result(build, Path.Combine(build, "libgame.so"),
            new string('a', 64), "bundle-0123456789", "", "inputs");
        AndroidInstallState.Save(_root, new AndroidInstallState.State(null, compiled));

        string report = AndroidLogBundle.DescribeInstall(_root, null, "bundle-0123456789");

        // The recorded bundle matches the one passed in, so the report credits this APK's bundle
        // and shows its first 12 characters.
        Assert.Contains("Compiled game code: from this APK's bundle (bundle-01234)", report);
    }

    [Fact]
    public void LogBundle_reads_and_bundles_the_install_state_in_the_title_folder()
    {
        var title = AndroidRuntimeOptions.TitleDirectory(_root);
        Directory.CreateDirectory(title);
        var module = Path.Combine(title, "phone-builds", "b1", "libgame.so");
        // The runtime options point at a module that does not exist, which install.txt has to
        // flag.
        File.WriteAllText(Path.Combine(title, "android-runtime.json"),
            System.Text.Json.JsonSerializer.Serialize(new { module_path = module }));

        var path = AndroidLogBundle.Write(Path.Combine(_root, "downloads"), _root, "device", DateTime.Now);

        using var zip = ZipFile.OpenRead(path);
        Assert.NotNull(zip.GetEntry("files/" + Engine_Title.Active.Folder + "/android-runtime.json"));
        using var install = new StreamReader(zip.GetEntry("install.txt")!.Open());
        // The bundle copies the title folder's android-runtime.json under files/ and writes
        // install.txt, which marks the absent module as MISSING.
        Assert.Contains("Active module: " + module + " (MISSING)", install.ReadToEnd());
    }

    [Fact]
    public void LogBundle_lists_an_install_job_with_its_last_step()
    {
        // Creating the job is enough for the report to list it under its id.
        var job = new AndroidInstallJob(_root);

        string report = AndroidLogBundle.DescribeInstall(AndroidRuntimeOptions.TitleDirectory(_root), null);

        Assert.Contains("  " + job.Id + "  ", report);
        // The job never ran a step past creation, so it is listed as not finished with "starting"
        // as its last step.
        Assert.Contains("NOT FINISHED  last step: starting", report);
    }
}
