using Godot;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// One install, build or bake that the PeldelixInstall plugin keeps running while the player uses
/// other apps: the caller passes Id to the plugin's begin, runs the work through RunAsync, and the
/// job reports its progress and ends the plugin's hold when the work ends. Its folder in the title
/// folder's phone-jobs keeps its last status in progress, and a finished marker once it ends.
/// </summary>
public sealed class AndroidInstallJob
{
    private readonly string _folder;
    private int _finished;

    public string Id { get; } = Guid.NewGuid().ToString("N");

    public AndroidInstallJob(string appDirectory)
    {
        _folder = Path.Combine(AndroidRuntimeOptions.TitleDirectory(appDirectory), "phone-jobs", Id);
        Write("starting");
    }

    /// <summary>Runs the work with the caller's cancellation, and finishes the job however it ends.</summary>
    public async Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken cancellation)
    {
        try
        {
            return await work(cancellation);
        }
        finally
        {
            Finish();
        }
    }

    /// <summary>Records the status and hands it to the plugin, on the main thread.</summary>
    public void Report(string status)
    {
        if (Volatile.Read(ref _finished) != 0)
            return;
        Write(status);
        if (Engine.HasSingleton("PeldelixInstall"))
            Engine.GetSingleton("PeldelixInstall").CallDeferred("report", Id, status);
    }

    /// <summary>Ends the plugin's hold and marks the job finished; later calls do nothing.</summary>
    public void Finish()
    {
        if (Interlocked.Exchange(ref _finished, 1) != 0)
            return;
        try
        {
            File.WriteAllText(Path.Combine(_folder, "finished"), "");
        }
        catch (IOException)
        {
        }
        if (Engine.HasSingleton("PeldelixInstall"))
            Engine.GetSingleton("PeldelixInstall").CallDeferred("finish", Id);
    }

    private void Write(string status)
    {
        try
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(Path.Combine(_folder, "progress"), status);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
        }
    }
}
