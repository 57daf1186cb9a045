/*
 * Installs a game on the phone and starts it, as a Godot control page. _Ready builds the buttons,
 * loads the saved runtime and install state, and checks whether this APK's compiler bundle still
 * matches the compiled installation. StartCompile runs a background job leased from the
 * PeldelixInstall service. The job copies the picked documents into app data, extracts the bundled
 * compiler, compiles or verifies the module, saves the state and trims build files. _Process polls
 * that task and the optional lamp-shadow bake task once per frame and copies _message, which the
 * worker threads write, into the status label. Busy gates every action, and _cancellation is
 * shared by whichever task runs.
 */
using Godot;
using Peldelix.Assets;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Peldelix.Launcher.Recompile;
using Peldelix.Lighting;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FileAccess = Godot.FileAccess;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Phone-only front end for installing the game. It copies the chosen ISO/TU pair into the
/// app's data folder, compiles and verifies the game code on the device, then hands Godot
/// the resulting runtime configuration.
/// </summary>
public partial class AndroidPhoneLauncher : Control
{
    /// <summary>
    /// _app is the user data folder and _user the title's folder inside it. _selected is the
    /// prepared game root, _bundle the extracted compiler folder and _native the extracted native
    /// library folder. _message is written by worker threads and shown by _Process.
    /// </summary>
    private string _app = "", _user = "", _selected = "", _bundle = "", _native = "", _message = "";
    private Label? _status;
    private Button? _compile, _pick, _update, _play, _playCompiled, _cancel, _exportBoth, _exportSaves, _importSave;
    private string _isoUri = "";
    private string _updateUri = "";
    /// <summary>
    /// Compile or verification task. It is polled in _Process, and while it is non-null the page is
    /// Busy.
    /// </summary>
    private Task<AndroidPhoneCompiler.Result>? _task;
    /// <summary>
    /// Lamp-shadow bake task. FinishBake collects it from _Process once it completes.
    /// </summary>
    private Task<Engine_LevelShadowPrebuild.Progress>? _bakeTask;
    /// <summary>
    /// Becomes true once a bake has ended or has failed to start, and is handed to ShouldBake on
    /// the next Play.
    /// </summary>
    private bool _bakeSettled;
    /// <summary>
    /// Unsubscribes the bake's mount handlers. It runs when the bake fails to start and in
    /// FinishBake.
    /// </summary>
    private Action? _detachBakeMount;
    private CancellationTokenSource? _cancellation;
    private AndroidPhoneCompiler.Result? _result;
    private AndroidRuntimeOptions? _runtime;
    /// <summary>
    /// _keepScreenOn holds the keep-on setting read in _Ready and is restored after each task and
    /// on exit. _verificationOnly only picks the finishing message.
    /// </summary>
    private bool _keepScreenOn, _verificationOnly;
    private AndroidGameInstaller.Prepared? _prepared;
    private AndroidInstallJob? _job;
    /// <summary>
    /// A running compile or bake blocks every other action.
    /// </summary>
    private bool Busy => _task != null || _bakeTask != null;

    /// <summary>
    /// Returns a pointer to a UTF-8 path, which _Ready reads into _native.
    /// </summary>
    [DllImport("librefii_phone_bridge.so", CallingConvention = CallingConvention.Cdecl)]
    private extern static nint peldelix_phone_native_directory();

    /// <summary>
    /// When true the page sits inside another launcher screen: it uses tighter margins, shows
    /// no play buttons of its own and keeps a fixed minimum height.
    /// </summary>
    public bool Hosted { get; set; }

    private static bool TakesUpdate => Engine_Title.Active.SupportsTitleUpdate;

    /// <summary>
    /// Used in the finishing message after a build so that it names the button the player actually
    /// sees.
    /// </summary>
    private string PlayLabel => Hosted ? $"Play {Engine_Title.Active.Name}" : "Play newly installed game";

    /// <summary>
    /// The mods warning replaces _message only when nothing runs, the bundle is not stale and the
    /// mods changed, so the stale-bundle message wins.
    /// </summary>
    public string Status => Busy || _bundleStale || !ModsChanged()
        ? _message
        : "The enabled mods with native code change the game's code. Build it again to play.";

    public bool IsInstalling => Busy;

    /// <summary>False while the installation slot holds no game of its own.</summary>
    public bool HasPlayableInstall => _result != null || _runtime != null;

    /// <summary>
    /// _modsNow caches the last hash of the enabled native mods, and _modsCheckedAt holds when it
    /// was taken in engine milliseconds.
    /// </summary>
    private bool _bundleStale;
    private string _modsNow = "";
    private ulong _modsCheckedAt;
    private bool _modsCheckedOnce;

    /// <summary>
    /// True when the installation has to be built again: this APK's compiler bundle changed,
    /// or the native mods that compiled in differ from the ones enabled now.
    /// </summary>
    public bool NeedsBuild
        => _bundleStale
           || ModsChanged();

    /// <summary>
    /// Rescans the enabled native mods at most every two seconds and compares them with the
    /// ones the installation was compiled with.
    /// </summary>
    private bool ModsChanged()
    {
        // With no compiled result, or during a task, mods are not compared, so NeedsBuild then
        // rests on _bundleStale alone.
        if (_result == null || Busy)
            return false;

        // Hashing is throttled. If the last check was at 10000 ms, a call at 11500 ms reuses the
        // cache and one at 12001 ms rehashes. _Process clears _modsCheckedOnce after a build to
        // force a fresh hash.
        ulong now = Time.GetTicksMsec();
        if (!_modsCheckedOnce || now - _modsCheckedAt > 2000)
        {
            _modsNow = GameCodeBuild.HashNativeMods();
            _modsCheckedAt = now;
            _modsCheckedOnce = true;
        }

        // Mods holds the hash the installation was compiled with.
        return _modsNow != _result.Mods;
    }

    /// <summary>Starts compiling the game code, as the compile button does.</summary>
    public void BuildFromLauncher() => StartCompile();

    // The installed game's folder: the prepared installation's, or else the active runtime's.
    public string? InstalledGameRoot => _prepared?.GameRoot ?? _runtime?.GameRoot;

    /// <summary>Plays the installed game, baking lamp shadows first when they are due.</summary>
    public void PlayFromLauncher()
    {
        if (Busy)
            return;

        // A due bake runs first, and FinishBake starts the game only if every level finished.
        if (BakeBeforePlaying)
            StartBake();
        else
            StartGame();
    }

    private void StartGame()
    {
        // A compiled result is activated through PlayCompiled, and otherwise the runtime that is
        // already active is launched.
        if (_result != null) PlayCompiled();
        else PlayInstalled();
    }

    /// <summary>
    /// Reads the title's runtime config under _app/runtime and asks AndroidBakedShadows whether a
    /// bake is due. It is false when no game is installed.
    /// </summary>
    private bool BakeBeforePlaying
        => InstalledGameRoot != null
           && AndroidBakedShadows.ShouldBake(
               AndroidBakedShadows.BakesBeforePlaying(
                   RuntimeConfig.ReadValues(Path.Combine(_app, "runtime", Engine_Title.Active.ConfigFileName))),
               Engine_Title.Active,
               _bakeSettled);

    private void StartBake()
    {
        // Non-null here because BakeBeforePlaying checked InstalledGameRoot before StartBake is
        // called.
        string game = InstalledGameRoot!;

        try
        {
            // Requires 2.5 GB free on the app's drive before any job or mount starts. The error
            // reads "it needs about 2.5 GB free".
            if (new DriveInfo(Path.GetFullPath(_app)).AvailableFreeSpace < 2_500_000_000L)
                throw new IOException($"it needs about {2.5:0.#} GB free");
            if (!Engine.HasSingleton("PeldelixInstall"))
                throw new IOException("this APK lacks the Android installation service");

            _cancellation = new CancellationTokenSource();
            CancellationToken token = _cancellation.Token;
            _job = new AndroidInstallJob(_app);
            // "begin" returns an empty string when the service accepts the job, and otherwise the
            // reason it refused.
            string ownerStart =
                Engine.GetSingleton("PeldelixInstall").Call("begin", _job.Id).AsString();
            if (ownerStart.Length > 0)
                throw new IOException(ownerStart);
            DisplayServer.ScreenSetKeepOn(true);
            _message = "Checking baked lamp shadows...";
            // The lambda captures this local so that the bake keeps reporting to its own job even
            // if _job is replaced later.
            AndroidInstallJob lease = _job;
            Engine_GameAssets assets = Engine_GameAssets.Instance
                                       ?? throw new IOException("the game's asset service is missing");
            // RunContinuationsAsynchronously keeps the awaiting bake from running inline inside
            // the asset event handler.
            TaskCompletionSource<string?> mounted =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
            // A successful mount completes with null and a failure with its reason. TrySetResult
            // lets only the first event count.
            Engine_GameAssets.MountedEventHandler onMounted = _ => mounted.TrySetResult(null);
            Engine_GameAssets.MountFailedEventHandler onFailed = reason => mounted.TrySetResult(reason);
            assets.Mounted += onMounted;
            assets.MountFailed += onFailed;
            _detachBakeMount = () =>
            {
                assets.Mounted -= onMounted;
                assets.MountFailed -= onFailed;
            };
            // The handlers are attached before Mount, so an event raised during the call is still
            // caught.
            assets.Mount(game);

            // The work runs through the lease with its own protectedToken, given the page's cancel
            // token.
            _bakeTask = Task.Run(() => lease.RunAsync(async protectedToken =>
            {
                // The bake waits until the game's assets are mounted.
                string? error = await mounted.Task.WaitAsync(protectedToken);
                if (error != null)
                    throw new IOException(error);
                // Progress lines go both to _message, for the label, and to the job's report.
                return Engine_LevelShadowPrebuild.Run(game, progress =>
                {
                    string line = AndroidBakedShadows.Line(progress);
                    _message = line;
                    lease.Report(line);
                }, protectedToken);
            }, token));
            // Disables Play and the other buttons while the bake runs.
            UpdateButtons();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Undoes the partial start. The bake is marked settled, so the next Play goes straight
            // to the game.
            _detachBakeMount?.Invoke();
            _detachBakeMount = null;
            _job?.Finish();
            _cancellation?.Dispose();
            _cancellation = null;
            _bakeSettled = true;
            _message = $"Cannot bake lamp shadows: {exception.Message}. Press Play to start without them.";
        }
    }

    /// <summary>
    /// Runs on the main thread from _Process once the bake task has completed.
    /// </summary>
    private void FinishBake()
    {
        Task<Engine_LevelShadowPrebuild.Progress> task = _bakeTask!;
        _bakeTask = null;
        _bakeSettled = true;
        _detachBakeMount?.Invoke();
        _detachBakeMount = null;
        // Restores the keep-on setting recorded in _Ready.
        DisplayServer.ScreenSetKeepOn(_keepScreenOn);
        bool finished = false;

        try
        {
            // GetResult rethrows the task's own exception, so cancellation reaches the
            // OperationCanceledException branch.
            Engine_LevelShadowPrebuild.Progress progress = task.GetAwaiter().GetResult();
            GD.Print($"[launcher] lamp shadow bake: {progress.Built} built, {progress.UpToDate} up to date, " +
                     $"{progress.Failed} failed of {progress.Total}");
            // A partial bake stops here, for example Done 40 of Total 50. Only a complete bake
            // goes on to start the game.
            if (progress.Done < progress.Total)
                _message = AndroidBakedShadows.Stopped(progress);
            else
                finished = true;
        }
        catch (OperationCanceledException)
        {
            _message = "Baking cancelled. Press Play to start without the rest.";
        }
        catch (Exception exception)
        {
            _message = $"Baking stopped: {exception.Message}. Press Play to start without the rest.";
        }

        _cancellation?.Dispose();
        _cancellation = null;
        UpdateButtons();

        if (finished)
            StartGame();
    }
    /// <summary>
    /// Cancels whichever compile or bake currently owns _cancellation.
    /// </summary>
    public void CancelInstallation() => _cancellation?.Cancel();

    /// <summary>
    /// Exports the logs, the saves or both, as chosen, and shows the outcome on the page.
    /// </summary>
    public async void Export(AndroidLogBundle.Contents contents)
    {
        // Only one export or import runs at a time.
        if (_transferring)
            return;
        SetTransferring(true);
        _message = $"Exporting {AndroidLogBundle.Noun(contents).ToLowerInvariant()}...";
        // The result text replaces the progress text once the export completes.
        _message = await AndroidLogBundle.ExportAsync(contents);
        SetTransferring(false);
    }

    /// <summary>
    /// Lets the player pick an exported ZIP and imports the save from it. The import itself is
    /// deferred out of the picker's callback.
    /// </summary>
    public void ImportSave()
    {
        if (_transferring || Busy)
            return;

        // Each filter reads pattern;description;MIME type.
        Error opened = DisplayServer.FileDialogShow(
            "Import save", "", "", false,
            DisplayServer.FileDialogMode.OpenFile,
            ["*.zip;Fable 2 export;*/*"],
            Callable.From((bool selected, string[] paths, int _) =>
            {
                if (!selected || paths.Length != 1)
                    return;
                string uri = paths[0];
                // The import is deferred out of the picker's callback and runs later from the main
                // loop.
                Callable.From(() => RunImport(uri)).CallDeferred();
            }));
        if (opened != Error.Ok)
            _message = "The Android document picker could not open: " + opened;
    }

    private async void RunImport(string uri)
    {
        // Checked again because a compile or another transfer may have started after the pick.
        if (_transferring || Busy)
            return;
        SetTransferring(true);
        _message = "Importing the save...";
        _message = await AndroidSaveTransfer.ImportAsync(uri);
        SetTransferring(false);
    }

    // True while an export or import is running; only one runs at a time.
    private bool _transferring;

    /// <summary>
    /// Toggles the transfer buttons, skipping any that are null or already freed. Ending a transfer
    /// recomputes every button through UpdateButtons.
    /// </summary>
    private void SetTransferring(bool running)
    {
        _transferring = running;
        foreach (Button b in new[] { _exportBoth, _exportSaves, _importSave })
        {
            if (b != null && GodotObject.IsInstanceValid(b))
                b.Disabled = running;
        }
        if (!running)
            UpdateButtons();
    }

    /// <summary>
    /// Builds the page, then loads the saved state. Hosted must be set before this runs because it
    /// picks the margins and hides the play buttons.
    /// </summary>
    public override void _Ready()
    {
        _app = OS.GetUserDataDir();
        _user = AndroidRuntimeOptions.TitleDirectory(_app);
        Directory.CreateDirectory(_user);
        // The current keep-on setting is kept so it can be restored later.
        _keepScreenOn = DisplayServer.ScreenIsKeptOn();
        MarginContainer root = new() { AnchorRight = 1f, AnchorBottom = 1f };
        AddChild(root);
        foreach (string side in new[] { "left", "top", "right", "bottom" })
            root.AddThemeConstantOverride($"margin_{side}", Hosted ? 4 : 32);
        VBoxContainer column = new();
        root.AddChild(column);
        column.AddChild(new Label { Text = $"{Engine_Title.Active.Name} — install on this phone", ThemeTypeVariation = "HeaderLarge" });
        _status = new Label
        {
            Text = "Choose your legally ripped Xbox 360 ISO" + (TakesUpdate ? " and its title update" : "") +
                   ". Installation can continue while you use other apps.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsVertical = SizeFlags.ExpandFill
        };
        column.AddChild(_status);
        // The update button stays hidden for titles without title updates.
        _pick = Button(column, "Choose Xbox 360 ISO", () => Pick(false));
        _update = Button(column, "Choose title update (TU file), optional", () => Pick(true));
        if (!TakesUpdate)
        {
            _update.Hide();
        }

        _compile = Button(column, "Extract and compile on this phone", StartCompile);
        _cancel = Button(column, "Cancel compilation", () => _cancellation?.Cancel());
        _play = Button(column, "Play installed game", PlayInstalled);
        _playCompiled = Button(column, "Play newly installed game", PlayCompiled);
        _exportBoth = Button(column, "Export logs and saves to Download (for bug reports)",
            () => Export(AndroidLogBundle.Contents.LogsAndSaves));
        _exportSaves = Button(column, "Export saves to Download (a backup)",
            () => Export(AndroidLogBundle.Contents.Saves));
        _importSave = Button(column, "Import save from an export", ImportSave);
        if (Hosted)
        {
            _play.Hide();
            _playCompiled.Hide();
            CustomMinimumSize = new Vector2(0, 320);
        }

        try
        {
            // android-runtime.json describes the game currently active for play.
            string runtimePath = Path.Combine(_user, "android-runtime.json");
            if (File.Exists(runtimePath))
            {
                _runtime = AndroidRuntimeOptions.Parse(File.ReadAllText(runtimePath), _user);
                _selected = _runtime.GameRoot;
            }

            // Interrupted installs are recovered before pruning and loading, so that loading sees
            // the recovered state.
            AndroidInstallState.RecoverInterrupted(_user);
            PruneUnused();
            AndroidInstallState.State loaded = AndroidInstallState.Load(_user);
            _prepared = loaded.Game;
            _result = loaded.Compiled;
            // A prepared installation overrides the active runtime's game root.
            if (_prepared != null)
                _selected = _prepared.GameRoot;
            // The game's native libraries are opened before the phone bridge is called into.
            Engine_NativeLibraries.Install();
            // The native libraries are installed first, as the comment above notes, before the
            // bridge reports its directory.
            _native = Marshal.PtrToStringUTF8(peldelix_phone_native_directory()) ?? "";
            // A path containing '!' points inside the APK, which means the libraries were not
            // extracted to a real folder.
            if (_native.Contains('!') || !Directory.Exists(_native))
                throw new IOException("The compiler APK must extract its native libraries");
            // The message follows progress. A compiled result means ready, a game root means
            // compile next, and nothing means choose the ISO.
            _message = _result != null
                ? $"{Engine_Title.Active.Name} is installed and ready to play."
                : _selected.Length > 0
                    ? "The game files are ready. Choose Extract and compile on this phone to finish installing."
                    : (TakesUpdate ? "Choose your ISO, then its TU file." : "Choose your ISO.") +
                      " Original files stay untouched.";
            // Only an installation with a game root and native folder is checked. It is marked
            // stale only when the bundle identity differs and AdoptIfCurrent cannot carry it over.
            if (HasPlayableInstall && _selected.Length > 0 && _native.Length > 0
                && IsStale(_result, ApkBundleIdentity()) && !AdoptIfCurrent())
            {
                _bundleStale = true;
                _message = "This update changes the game's code. Saves are kept.";
            }
        }
        catch (Exception exception)
        {
            // Any failure while loading is shown as the message, and the buttons are still updated
            // below.
            _message = exception.Message;
        }

        UpdateButtons();
        _pick.GrabFocus();
    }

    /// <summary>
    /// An installation is stale when this APK carries a compiler bundle whose identity differs
    /// from the one the installation was compiled with.
    /// </summary>
    public static bool IsStale(AndroidPhoneCompiler.Result? compiled, string apkBundle)
        => apkBundle.Length > 0 && (compiled?.Bundle ?? "") != apkBundle;

    /// <summary>The <see cref="AndroidPhoneCompiler.BundleIdentity" /> compiled into this APK, or empty.</summary>
    internal static string ApkBundleIdentity()
    {
        // An empty array means the APK carries no bundle resource, which gives an empty identity.
        byte[] bytes = FileAccess.GetFileAsBytes("res://phonecompiler/data.zip");
        if (bytes.Length == 0)
            return "";
        using ZipArchive archive = new(new MemoryStream(bytes), ZipArchiveMode.Read);
        return AndroidPhoneCompiler.BundleIdentity(archive);
    }

    /// <summary>
    /// Checks whether this APK's bundle still builds the same module as the installation was
    /// compiled into; if so, records this APK's bundle identity on the installation so that it
    /// needs no new build.
    /// </summary>
    private bool AdoptIfCurrent()
    {
        if (_result == null)
            return false;

        try
        {
            byte[] bytes = FileAccess.GetFileAsBytes("res://phonecompiler/data.zip");
            if (bytes.Length == 0)
                return false;
            using ZipArchive apk = new(new MemoryStream(bytes), ZipArchiveMode.Read);
            ZipArchiveEntry? entry = apk.GetEntry("bundle.json");
            if (entry == null)
                return false;
            using StreamReader reader = new(entry.Open());
            // The APK's bundle.json manifest is read and compared with the compiled result through
            // StillCurrent.
            AndroidPhoneCompiler.BundleManifest? fresh =
                JsonSerializer.Deserialize(reader.ReadToEnd(), AndroidJsonContext.Default.BundleManifest);
            if (fresh == null || !AndroidPhoneCompiler.StillCurrent(_result, fresh, _native, Engine_Title.Active))
                return false;

            // Equal on every axis bar this APK: record the identity, and nothing else moves.
            _result = _result with { Bundle = AndroidPhoneCompiler.BundleIdentity(apk) };
            AndroidInstallState.Save(_user, new AndroidInstallState.State(_prepared, _result));
            GD.Print("[install] this APK's bundle builds the same module; no build needed");
            return true;
        }
        catch (Exception exception)
            when (exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            GD.PushWarning($"[install] could not compare this APK's bundle: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Polls the compile and bake tasks each frame. Results, messages and button states change only
    /// here, on the main thread.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_task?.IsCompleted == true)
        {
            Task<AndroidPhoneCompiler.Result> task = _task;
            _task = null;
            DisplayServer.ScreenSetKeepOn(_keepScreenOn);
            try
            {
                // A success clears the stale flag and forces a fresh mods hash on the next Status
                // read.
                _result = task.GetAwaiter().GetResult();
                _bundleStale = false;
                _modsCheckedOnce = false;
                _message = _verificationOnly
                    ? $"The game code already built on this phone checks out. Select {PlayLabel}."
                    : $"Installation compiled and verified. Temporary copies and build files removed. Select {PlayLabel}.";
            }
            catch (OperationCanceledException)
            {
                _message = "Compilation cancelled. Your installed game is preserved.";
            }
            catch (Exception exception)
            {
                _message = "Compilation stopped: " + exception.Message;
            }

            // The token source is released whether the task succeeded, was cancelled or failed.
            _cancellation?.Dispose();
            _cancellation = null;
            UpdateButtons();
        }

        // Checked after the compile block, so both tasks are handled in the same frame if both
        // completed.
        if (_bakeTask?.IsCompleted == true)
            FinishBake();

        if (_status != null)
            _status.Text = Status;
    }

    public override void _ExitTree()
    {
        // Leaving the page cancels any running task before the screen setting is restored.
        _cancellation?.Cancel();
        // Restores the screen's keep-on setting from before the page opened.
        DisplayServer.ScreenSetKeepOn(_keepScreenOn);
    }

    /// <summary>
    /// Activation needs the module file and a completed.json beside it, a module that passes
    /// ValidateModule, and a lowercase hex SHA-256 equal to the recorded one.
    /// </summary>
    public static bool CanActivate(AndroidPhoneCompiler.Result? result)
    {
        if (result == null || !File.Exists(result.Module) ||
            !File.Exists(Path.Combine(result.Directory, "completed.json")))
            return false;
        try
        {
            byte[] bytes = File.ReadAllBytes(result.Module);
            AndroidPhoneCompiler.ValidateModule(bytes);
            // IO or data errors from reading or validating mean the module cannot be activated.
            return Convert.ToHexString(Engine_Hash.Sha256(bytes)).ToLowerInvariant() == result.Sha256;
        }
        catch (IOException)
        {
            return false;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Opens the Android document picker for the disc image, or with update true for the title
    /// update.
    /// </summary>
    private void Pick(bool update)
    {
        // "*" is an extensionless Xbox 360 title update; name filters must not reject it.
        Error opened = DisplayServer.FileDialogShow("", "", "", false, DisplayServer.FileDialogMode.OpenFile,
            [update ? "*;Xbox 360 title update;*/*" : "*.iso;Xbox 360 disc image;*/*"],
            Callable.From((bool selected, string[] paths, int _) =>
            {
                // The picker's callback gives up unless exactly one document was chosen.
                if (!selected || paths.Length != 1) return;
                try
                {
                    // A new disc invalidates any title update picked for it.
                    if (update)
                    {
                        _updateUri = paths[0];
                    }
                    else
                    {
                        _isoUri = paths[0];
                        _updateUri = "";
                    }

                    // Clearing both makes the next StartCompile copy the newly picked documents
                    // through Prepare.
                    _prepared = null;
                    _result = null;
                    _message = update ? "ISO and title update selected. Ready to extract and compile."
                        : TakesUpdate ? "ISO selected. Choose its title update, then extract and compile."
                        : "ISO selected. Ready to extract and compile.";
                    UpdateButtons();
                }
                catch (Exception exception)
                {
                    _message = "Import stopped: " + exception.Message;
                }
            }));
        if (opened != Error.Ok)
            _message = "The Android document picker could not open: " + opened;
    }

    /// <summary>
    /// Copies a picked document into app data through Godot's FileAccess. CreateNew throws if the
    /// target already exists.
    /// </summary>
    private static void CopyDocument(string uri, string target, Action<string> progress,
        CancellationToken cancellation)
    {
        using FileAccess source = FileAccess.Open(uri, FileAccess.ModeFlags.Read)
                                  ?? throw new IOException("Cannot read the selected document");
        using FileStream destination = new(target, FileMode.CreateNew, System.IO.FileAccess.Write);
        // A target ending in disc.iso may hold up to 16 GiB, 17179869184 bytes, and any other
        // document up to 64 MiB. Zero-length documents are refused.
        ulong length = source.GetLength(), limit = target.EndsWith("disc.iso", StringComparison.Ordinal)
            ? 16UL << 30 : 64UL << 20;
        if (length == 0 || length > limit)
            throw new InvalidDataException("Selected document has an unsupported size");
        long lastReport = System.Environment.TickCount64;

        // Reads at most 1 MiB per block, so a 2.5 MiB file arrives as 1, 1 and 0.5 MiB.
        while (source.GetPosition() < source.GetLength())
        {
            cancellation.ThrowIfCancellationRequested();
            byte[] block = source.GetBuffer((long)Math.Min(1UL << 20, source.GetLength() - source.GetPosition()));
            // An empty block before the end means the document stopped short.
            if (block.Length == 0)
                throw new EndOfStreamException("Selected document ended early");
            destination.Write(block);

            // Progress is reported at most every 250 ms. At 512 MiB of 2048 MiB it reads 25%.
            if (System.Environment.TickCount64 - lastReport >= 250)
            {
                lastReport = System.Environment.TickCount64;
                progress($"Copying selected file: {source.GetPosition() * 100 / length}%");
            }
        }
    }

    /// <summary>
    /// Starts a compile, or a one-time verification, as a job leased from the install service.
    /// </summary>
    private void StartCompile()
    {
        if (Busy)
            return;

        try
        {
            _cancellation = new CancellationTokenSource();
            CancellationToken token = _cancellation.Token;
            string diagnosticPath = Path.Combine(_user, "phone-compiler-verify-once.json");

            // A verification request is honoured only on debug builds. A file that deserializes to
            // null is an error.
            DiagnosticRequest? diagnosis = OS.HasFeature("debug") && File.Exists(diagnosticPath)
                ? JsonSerializer.Deserialize(File.ReadAllText(diagnosticPath), AndroidJsonContext.Default.DiagnosticRequest)
                  ?? throw new InvalidDataException("Invalid private module verification request")
                : null;
            _verificationOnly = diagnosis != null;
            // The request file is renamed to a unique consumed name so that it applies to one run
            // only.
            if (diagnosis != null)
                File.Move(diagnosticPath,
                    Path.Combine(_user, "phone-compiler-verify-consumed-" + Guid.NewGuid().ToString("N") + ".json"));

            // The previous result is dropped, so playing it stays disabled until the task ends.
            _result = null;
            _bundle = "";
            if (!Engine.HasSingleton("PeldelixInstall"))
                throw new IOException("This APK lacks the Android installation service");
            _job = new AndroidInstallJob(_app);
            string ownerStart =
                Engine.GetSingleton("PeldelixInstall").Call("begin", _job.Id).AsString();
            if (ownerStart.Length > 0)
                throw new IOException(ownerStart);

            AndroidInstallJob lease = _job;
            DisplayServer.ScreenSetKeepOn(true);
            Action<string> report = status =>
            {
                _message = status;
                lease.Report(status);
            };
            // The worker runs under the lease with protectedToken. _Process collects its result or
            // exception.
            _task = Task.Run(() => lease.RunAsync<AndroidPhoneCompiler.Result>(async protectedToken =>
            {
                // Documents are copied only when new ones were picked and nothing is prepared yet,
                // so a rebuild reuses the copied game.
                if (_isoUri.Length > 0 && _prepared == null)
                {
                    _prepared = AndroidGameInstaller.Prepare(
                        (target, progress, cancel) => CopyDocument(_isoUri, target, progress, cancel),
                        _updateUri.Length == 0
                            ? null
                            : (target, progress, cancel) => CopyDocument(_updateUri, target, progress, cancel),
                        Path.Combine(_user, "phone-installs"), report, protectedToken);
                    _selected = _prepared.GameRoot;
                    // The copied game is saved with no compiled result, so it survives a failed
                    // compile.
                    AndroidInstallState.Save(_user, new AndroidInstallState.State(_prepared, null));
                }

                string buildParent = Path.Combine(_user, "phone-builds");
                Directory.CreateDirectory(buildParent);
                // Snapshot of existing build folders, so that the catch trims only folders this
                // run created.
                HashSet<string> before =
                    Directory.EnumerateDirectories(buildParent).ToHashSet(StringComparer.Ordinal);
                try
                {
                    report("Preparing the bundled compiler");
                    _bundle = ExtractBundle(protectedToken);
                    // The request also carries the object cache under the title folder, and the
                    // hard mods when the title supports them.
                    AndroidPhoneCompiler.Request request = new(_bundle, _native, _selected, buildParent,
                        Engine_Title.Active, Path.Combine(_user, "phone-object-cache"), 0,
                        Engine_Title.Active.HasHardMods ? AndroidHardMods.ForBuild(AndroidHardMods.Log) : null);
                    AndroidPhoneCompiler.Result compiled = diagnosis == null
                        ? await AndroidPhoneCompiler.CompileAsync(request, report, protectedToken)
                        : await AndroidPhoneCompiler.VerifyExistingAsync(request, diagnosis.Module,
                            diagnosis.Sha256, diagnosis.Version, report, protectedToken);
                    // The build is recorded before its temporary files go; only a directory that
                    // still carries its owner mark is trimmed.
                    AndroidInstallState.Save(_user, new AndroidInstallState.State(_prepared, compiled));
                    report("Removing temporary build files");
                    // The state is saved first, and only a folder with the owner mark is trimmed.
                    if (File.Exists(Path.Combine(compiled.Directory, ".peldelix-build-owner")))
                        AndroidInstallState.TrimBuild(compiled.Directory, true);
                    AndroidInstallState.TrimBundle(_user, _bundle);
                    return compiled;
                }
                catch
                {
                    // Each new folder with an owner mark is trimmed. The second argument says
                    // whether it has a completed.json.
                    foreach (string directory in Directory.EnumerateDirectories(buildParent).Where(path => !before.Contains(path)))
                    {
                        if (File.Exists(Path.Combine(directory, ".peldelix-build-owner")))
                            AndroidInstallState.TrimBuild(directory,
                                File.Exists(Path.Combine(directory, "completed.json")));
                    }

                    if (_bundle.Length > 0 && Directory.Exists(_bundle))
                        AndroidInstallState.TrimBundle(_user, _bundle);
                    // Rethrown so that _Process reports the failure or cancellation.
                    throw;
                }
            }, token));
            UpdateButtons();
        }
        catch (Exception exception)
        {
            // Releases the job and the token if starting failed, since no task will do it.
            _job?.Finish();
            _cancellation?.Dispose();
            _cancellation = null;
            _message = "Cannot start compilation: " + exception.Message;
        }
    }

    /// <summary>
    /// Unpacks the APK's compiler bundle into a folder named after its identity. A folder already
    /// holding extracted.complete is reused as it is.
    /// </summary>
    private string ExtractBundle(CancellationToken cancellation)
    {
        byte[] bytes = FileAccess.GetFileAsBytes("res://phonecompiler/data.zip");
        if (bytes.Length == 0)
            throw new IOException("This APK does not include the compiler data bundle");
        using ZipArchive archive = new(new MemoryStream(bytes), ZipArchiveMode.Read);
        string id = AndroidPhoneCompiler.BundleIdentity(archive);
        string target = Path.Combine(_user, "phone-toolchain-" + id);

        if (File.Exists(Path.Combine(target, "extracted.complete")))
            return target;
        // A leftover incomplete folder is not reused. A random suffix gives a fresh one.
        if (Directory.Exists(target)) target += "-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, ".peldelix-toolchain-owner"), Path.GetFileName(target));
        // Set before extraction so StartCompile's catch can trim a partly extracted folder.
        _bundle = target;

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            cancellation.ThrowIfCancellationRequested();
            string destination = Path.GetFullPath(Path.Combine(target, entry.FullName));
            // Refuses entries that would land outside the target, names with backslashes, and
            // entries whose Unix mode marks a symbolic link.
            if (!destination.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                entry.FullName.Contains('\\') || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
                throw new InvalidDataException("Unsafe compiler bundle entry");
            // Names ending in '/' are directory entries.
            if (entry.FullName.EndsWith('/'))
                Directory.CreateDirectory(destination);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using Stream source = entry.Open();
                using FileStream output = new(destination, FileMode.CreateNew, System.IO.FileAccess.Write);
                source.CopyTo(output);
            }
        }

        // The marker is written last, so only a fully extracted folder is ever reused.
        File.WriteAllText(Path.Combine(target, "extracted.complete"), id);
        return target;
    }

    /// <summary>
    /// Launches the already active runtime without touching compiled state.
    /// </summary>
    private void PlayInstalled()
    {
        if (!Busy && _runtime != null)
            GetTree().ChangeSceneToFile("res://src/android/AndroidGame.tscn");
    }

    private void PlayCompiled()
    {
        // Refuses a result whose module file, marker or hash no longer checks out.
        if (Busy || !CanActivate(_result))
            return;
        try
        {
            // Activation makes this compiled result the runtime. Pruning then removes whatever it
            // no longer uses, and the launcher settings are prepared before the scene changes.
            _runtime = AndroidInstallState.Activate(_user, _selected, _result!);
            PruneUnused();
            AndroidLauncherSettings.Prepare(Path.Combine(_app, "runtime"), _runtime.GameRoot);
            GetTree().ChangeSceneToFile("res://src/android/AndroidGame.tscn");
        }
        catch (Exception exception) { _message = "Cannot play this installation: " + exception.Message; }
    }

    /// <summary>
    /// Cleanup failures of IO kinds become warnings and never stop the page.
    /// </summary>
    private void PruneUnused()
    {
        try
        {
            IReadOnlyList<string> removed = AndroidInstallState.PruneUnused(_user);
            if (removed.Count > 0) GD.Print("[install] removed unused " + string.Join(", ", removed));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                   InvalidDataException)
        { GD.PushWarning("[install] cleanup stopped: " + exception.Message); }
    }

    /// <summary>
    /// Recomputes every button from the current state. Compile needs a game root or an ISO plus a
    /// native folder, and the play buttons need a runtime or a compiled result.
    /// </summary>
    private void UpdateButtons()
    {
        bool busy = Busy;
        _pick!.Disabled = busy;
        _update!.Disabled = busy || _isoUri.Length == 0;
        _compile!.Disabled = busy || (_selected.Length == 0 && _isoUri.Length == 0) || _native.Length == 0;
        _cancel!.Disabled = !busy;
        _play!.Disabled = busy || _runtime == null;
        _playCompiled!.Disabled = busy || _result == null;
        if (_importSave != null)
            _importSave.Disabled = busy || _transferring;
    }

    /// <summary>
    /// Creates a button with its label, wires it to the action and appends it to the column.
    /// </summary>
    private static Button Button(VBoxContainer parent, string text, Action action)
    {
        Button button = new() { Text = text };
        button.Pressed += action;
        parent.AddChild(button);
        return button;
    }

    /// <summary>
    /// Module path, expected SHA-256 and version for a one-time verification of a module already
    /// built on the phone.
    /// </summary>
    internal sealed record DiagnosticRequest(string Module, string Sha256, string Version);
}
