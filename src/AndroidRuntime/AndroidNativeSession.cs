/*
 * Sets up Android logging at assembly load and runs the native guest session. Install sends
 * unhandled managed exceptions to logcat and redirects descriptors 1 and 2 into a pipe. A later
 * StartPump call starts a background thread that drains that pipe into logcat line by line.
 * AndroidNativeSession checks the game inputs, imports saves, verifies the host bridge ABI,
 * registers asset and text callbacks, initializes the guest and then steps it on its own thread at
 * 30 steps per second. Volatile flags set from other threads pause the loop or steer how movie
 * requests are retired, and Describe reports phase, error, steps and controller state back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Peldelix.Assets;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Mods;
using static Godot.GD;

namespace Peldelix.AndroidRuntime;

/// <summary>Writes straight to logcat and pipes the process's stdout and stderr there.</summary>
internal static class AndroidNativeLog
{
	/// <summary>
	/// Android log priorities: 7 is fatal and 5 is warn.
	/// </summary>
	private const int LogFatal = 7;
	private const int LogWarn = 5;

	[DllImport("liblog.so", EntryPoint = "__android_log_write")]
	private static extern int AndroidLogWrite(int priority, string tag, string text);

	/// <summary>
	/// fcntl command 4 is F_SETFL and 2048 is O_NONBLOCK on Linux, so the pair sets the write end
	/// non-blocking.
	/// </summary>
	private const int SetStatusFlags = 4;
	private const int NonBlocking = 2048;
	/// <summary>
	/// Stays -1 unless RedirectStdio completes; _pumping is 0 until the first StartPump claims it.
	/// </summary>
	private static int _readFd = -1;
	private static int _pumping;

	[DllImport("libc", EntryPoint = "pipe", SetLastError = true)]
	private static extern int Pipe([Out] int[] fds);

	[DllImport("libc", EntryPoint = "dup2", SetLastError = true)]
	private static extern int Dup2(int oldFd, int newFd);

	[DllImport("libc", EntryPoint = "read", SetLastError = true)]
	private static extern nint Read(int fd, [Out] byte[] buffer, nint count);

	[DllImport("libc", EntryPoint = "fcntl", SetLastError = true)]
	private static extern int Fcntl(int fd, int command, int argument);

	/// <summary>
	/// Runs once when the assembly loads, before any other code in it, so output written afterwards
	/// already lands in the pipe.
	/// </summary>
	[ModuleInitializer]
	internal static void Install()
	{
		if (!Engine_Platform.IsLinuxBionic)
			return;
		AppDomain.CurrentDomain.UnhandledException += (_, args) =>
		{
			// Logging from inside the handler must not throw again while the process is already
			// failing.
			try
			{
				AndroidLogWrite(LogFatal, "peldelix", "Unhandled managed exception: " + args.ExceptionObject);
			}
			catch { }
		};
		// Point the process's own stdout and stderr at logcat through a pipe.
		try
		{
			RedirectStdio();
		}
		catch (Exception e)
		{
			AndroidLogWrite(LogWarn, "peldelix", "stdout/stderr stay unlogged: " + e.Message);
		}
	}

	private static void RedirectStdio()
	{
		var fds = new int[2];
		if (Pipe(fds) != 0)
			throw new InvalidOperationException("pipe failed: errno " + Marshal.GetLastPInvokeError());
		int read = fds[0];
		int write = fds[1];
		// A non-blocking write end means writers do not stall when the pipe is full and nobody
		// pumps it yet.
		Fcntl(write, SetStatusFlags, NonBlocking);
		// Descriptors 1 and 2 are stdout and stderr; both now share the pipe's write end.
		if (Dup2(write, 1) < 0 || Dup2(write, 2) < 0)
			throw new InvalidOperationException("dup2 failed: errno " + Marshal.GetLastPInvokeError());
		// Stored only after both dup2 calls succeed, so StartPump stays a no-op when redirection
		// failed.
		_readFd = read;
	}

	internal static void StartPump()
	{
		// Interlocked.Exchange lets only the first caller start the pump; later calls return.
		if (_readFd < 0 || Interlocked.Exchange(ref _pumping, 1) != 0)
			return;
		var fd = _readFd;
		// A background thread, so the pump never keeps the process alive.
		var thread = new Thread(() => Pump(fd)) { IsBackground = true, Name = "peldelix-stdio" };
		thread.Start();
	}

	private static void Pump(int fd)
	{
		var bytes = new byte[4096];
		var pending = new System.Text.StringBuilder();
		while (true)
		{
			// The read end stays blocking, so this waits for output.
			nint n = Read(fd, bytes, bytes.Length);
			if (n <= 0)
			{
				// A return of 0 means every write end closed; a negative result other than EINTR
				// (errno 4) also ends the pump.
				if (n < 0 && Marshal.GetLastPInvokeError() == 4) // EINTR
					continue;
				return;
			}
			pending.Append(System.Text.Encoding.UTF8.GetString(bytes, 0, (int)n));
			string text = pending.ToString();
			int lastNewLine = text.LastIndexOf('\n');
			// Partial text waits for a newline unless it reaches 4000 chars, which is then flushed
			// whole, e.g. a 4100-char line without '\n'.
			if (lastNewLine < 0 && pending.Length < 4000)
				continue;
			// For text "a\nb\nc" the lines "a" and "b" are logged and "c" stays pending.
			string complete = lastNewLine < 0 ? text : text.Substring(0, lastNewLine);
			pending.Clear();
			if (lastNewLine >= 0)
				pending.Append(text, lastNewLine + 1, text.Length - lastNewLine - 1);
			foreach (string line in complete.Split('\n'))
				AndroidLogWrite(LogWarn, "peldelix-stdio", line);
		}
	}
}

/// <summary>Runs the native guest on its own thread at a fixed 30 steps per second.</summary>
internal sealed class AndroidNativeSession
{
	private readonly AndroidRuntimeOptions _options;
	private readonly string _appRoot;
	private readonly Engine_GameAssets _assets;
	private readonly AndroidMovieSkipPolicy _movieSkips;
	/// <summary>
	/// Policy for when the host plays movies itself; its dwell is at least
	/// UnshownMovieDwellSeconds.
	/// </summary>
	private readonly AndroidMovieSkipPolicy _unshownMovieSkips;
	private readonly bool _realClock;
	private readonly SinglePlayerControllerMailbox _controller = new();
	/// <summary>
	/// Always skips, with the short dwell, for sizes in AheadSizes or when RetireEveryMovie is set.
	/// </summary>
	private readonly AndroidMovieSkipPolicy _aheadMovieSkips = new(true, 0.5);
	// Movie sizes that are retired with the short dwell.
	internal volatile IReadOnlySet<uint>? AheadSizes;
	// Retire every requested movie, not only the listed ones.
	internal volatile bool RetireEveryMovie;
	public const double AheadMovieDwellSeconds = 0.5;

	/// <summary>Peldelix.cfg key for pacing the guest by the wall clock instead of its fixed 30 ticks/s: android_guest_real_clock.</summary>
	public const string RealClockKey = "android_guest_real_clock";

	// A schedule this far behind is dropped instead of caught up.
	private const double PauseResetMilliseconds = 100;

	/// <summary>
	/// On refusal the bridge fills message, up to capacity, and Decode reads it; 1 means accepted.
	/// </summary>
	[DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostSetGameModulePath", CallingConvention = CallingConvention.Cdecl)]
	private static extern int PeldelixHostSetGameModulePath([MarshalAs(UnmanagedType.LPUTF8Str)] string absolutePath, byte[] message, nuint capacity);

	/// <summary>True once the bridge accepted the guest session.</summary>
	internal bool IsInitialized => _initialized;

	/// <summary>Session and controller state for diagnostics.</summary>
	internal object Describe() => new
	{
		Phase,
		Initialized = _initialized,
		Error = Error,
		StepsCompleted,
		Import = _import,
		MoviesSkipped = Interlocked.Read(ref _moviesSkipped),
		SkipMovies = _options.SkipMovies,
		Controller = _controller.Latest,
		ControllerOwner = _controller.Owner,
		ControllerReceipts = _controller.DescribeReceipts(),
		ControllerAgeMs = SinglePlayerControllerMailbox.AgeMilliseconds(_controller.Latest),
	};

	/// <summary>True while the host is in the background; the guest loop pauses.</summary>
	internal volatile bool Held;

	/// <summary>True while the game is not being played; the guest loop pauses as well.</summary>
	internal volatile bool Away;

	/// <summary>True while the host plays movies itself; requested movies then get the longer dwell.</summary>
	internal volatile bool HostPlaysMovies;

	public const double UnshownMovieDwellSeconds = 10;

	// While the host shows the movie, the guest leaves it alone.
	internal volatile bool HostShowsMovie;

	internal AndroidNativeSession(AndroidRuntimeOptions options, string appRoot, Engine_GameAssets assets, bool realClock = false)
	{
		_options = options;
		_appRoot = appRoot;
		_assets = assets;
		_realClock = realClock;
		_movieSkips = new AndroidMovieSkipPolicy(options.SkipMovies, options.MovieDwellSeconds);
		_unshownMovieSkips = new AndroidMovieSkipPolicy(
			options.SkipMovies,
			Math.Max(options.MovieDwellSeconds, UnshownMovieDwellSeconds));
	}

	private Thread? _thread;
	private volatile bool _initialized;
	private volatile string _phase = "created";
	private volatile string _error = string.Empty;
	private volatile string _import = "not attempted";
	private long _steps;
	private long _moviesSkipped;

	public static bool RealClockConfigured(IReadOnlyDictionary<string, string> values)
		=> Engine_PeldelixConfig.Bool(values, RealClockKey, false);

	internal string Phase => _phase;

	internal string? Error => _error;

	internal long StepsCompleted => Interlocked.Read(ref _steps);

	/// <summary>
	/// A second call returns without starting another thread.
	/// </summary>
	internal void Start()
	{
		if (_thread is not null)
			return;
		_thread = new Thread(Run) { IsBackground = true, Name = "PeldelixAndroidGuest" };
		_thread.Start();
	}

	internal void PublishController(GameControllerPacket packet)
	{
		_controller.Publish(packet);
	}

	/// <summary>
	/// An all-zero packet: disconnected, no buttons, triggers and sticks at rest.
	/// </summary>
	internal void ReleaseController()
	{
		PublishController(new GameControllerPacket(0, false, 0u, 0u, 0u, 0, 0, 0, 0));
	}

	private void Run()
	{
		try
		{
			_phase = "checking private inputs";
			if (!Directory.Exists(_options.GameRoot) || !File.Exists(Path.Combine(_options.GameRoot, "default.xex")))
				throw new InvalidDataException("game_root must contain the user's prepared default.xex and data directory");
			if (!File.Exists(_options.ModulePath))
				throw new FileNotFoundException("Android ARM64 game module is missing", _options.ModulePath);
			string saves = Engine_AppRoot.SavesDirectory;
			// Before the import: anything the game writes from here on must not be sent home.
			AndroidSaveTransfer.GameStarted = true;
			// Save import only runs if the saves directory is empty; its status shows up in
			// Describe.
			AndroidSaveImporter.Result imported = AndroidSaveImporter.ImportIfEmpty(_options.SaveImportRoot, saves);
			_import = imported.Status;
			int? bridgeAbiVersion = HostBridge.TryGetRawAbiVersion();
			// Only ABI 248 is accepted; a missing version (null) also fails.
			if (bridgeAbiVersion != 248)
				throw new InvalidDataException($"Host bridge ABI {bridgeAbiVersion}, expected {248}");
			var diagnostic = new byte[1024];
			if (PeldelixHostSetGameModulePath(_options.ModulePath, diagnostic, (nuint)diagnostic.Length) != 1)
				throw new InvalidDataException("Game module path refused: " + Decode(diagnostic));
			if (!_assets.IsMounted)
				throw new InvalidOperationException("Production texture and asset readers must be registered before native boot");
			// The callbacks are registered before Initialize, which is what the guest boot reads
			// assets through.
			HostBridge.SetAssetReader(ReadAsset, AssetSize, _assets.ReadInto);
			HostBridge.SetAssetOverrideQuery(_assets.FileIsOverride, null);
			HostBridge.SetModTextLookup(text => ModText.Text(text, null));
			HostBridge.SetAssetNameResolver((Func<uint, string>)AssetHashIndex.PathForHash);
			HostBridge.ProbeResult result;
			// With the real clock setting the guest time base mode is set to Off and the result is
			// only printed.
			if (_realClock)
			{
				var timeBase = HostBridge.TimeBase(HostBridge.TimeBaseMode.Off);
				Print($"[android] guest time base: {timeBase?.Item1.ToString() ?? "unavailable"} ({RealClockKey})");
			}
			_phase = "initializing native guest";
			result = HostBridge.Initialize(_options.GameRoot,
				new[] { "--log_file=" + Path.Combine(_appRoot, "logs", "peldelix.log") });
			if (!result.Success)
				throw new InvalidOperationException(result.Message);
			// Set only after a successful Initialize; the finally block uses it to decide whether
			// to touch the bridge.
			_initialized = true;
			_phase = "running native guest";
			var timer = Stopwatch.StartNew();
			// Fixed-timestep schedule, in milliseconds.
			var due = 0.0;
			while (true)
			{
				// Held or Away pause the guest; the schedule restarts afterwards.
				if (Held || Away)
				{
					Thread.Sleep(10);
					// Moving the schedule to now means the loop does not race to catch up on the
					// time spent paused.
					due = timer.Elapsed.TotalMilliseconds;
					continue;
				}
				// The bridge's read receipt tells the mailbox which packet the guest has taken;
				// the chosen packet goes back with its receipt.
				var read = HostBridge.GetControllerReadReceipt(0);
				var packet = _controller.SelectAcknowledged(StepsCompleted + 1, read, out ulong receipt);
				HostBridge.SetControllerStateTracked(
					0, packet.Connected, packet.Buttons, packet.LeftTrigger, packet.RightTrigger,
					packet.LeftX, packet.LeftY, packet.RightX, packet.RightY, receipt);
				bool keepRunning = HostBridge.Step();
				// Counted even for the final step that reports the guest stopped.
				Interlocked.Increment(ref _steps);
				if (!keepRunning)
				{
					_phase = "native guest stopped";
					break;
				}
				SkipRequestedMovie();
				// One guest step is 1/30 s.
				due += 1000.0 / 30;
				// Example: due 33.3 ms and 10 ms elapsed gives lead 23.3 and a 23 ms sleep; with
				// 140 ms elapsed lead is -106.7, below -100, so due resets. Between -100 and 1
				// there is no sleep and steps run back to back to catch up.
				var lead = due - timer.Elapsed.TotalMilliseconds;
				if (lead > 1)
				{
					// Sleep at most about one step.
					Thread.Sleep((int)Math.Min(lead, 34));
				}
				else if (lead < -PauseResetMilliseconds)
					due = timer.Elapsed.TotalMilliseconds;
			}
		}
		catch (Exception e)
		{
			// The thread ends here; Error and Describe carry the full exception text.
			_error = e.ToString();
			_phase = "native session failed";
		}
		finally
		{
			// Runs on a normal stop and on failure alike.
			ReleaseController();
			// Leave the pad disconnected once the guest stops.
			if (_initialized)
				HostBridge.SetControllerState(0, false, 0, 0, 0, 0, 0, 0, 0);
		}
	}


	private byte[]? ReadAsset(string path)
		=> _assets.ReadAllBytes(path);

	/// <summary>
	/// -1 tells the bridge the file does not exist.
	/// </summary>
	private long AssetSize(string path)
		=> _assets.TryGetFile(path, out _) ? _assets.FileSize(path) : -1;

	private void SkipRequestedMovie()
	{
		// Nothing happens while the host shows the movie or when the guest does not want one.
		if (HostShowsMovie || HostBridge.MovieState() != HostBridge.MoviePlayback.Wanted)
			return;
		// A size of 0 means there is no request.
		uint requestedSize = HostBridge.GetRequestedVideoSize(out uint requestedIndex);
		// A request counts as ahead when every movie is retired or its nonzero size is listed.
		bool ahead = RetireEveryMovie
			|| (requestedSize != 0 && AheadSizes?.Contains(requestedSize) == true);
		if (!ahead && !_options.SkipMovies)
			return;
		string requested = HostBridge.GetRequestedVideoName(out uint hash);
		// Without a name, the request is identified by its index.
		uint expectedHash = requested.Length != 0 ? hash : requestedIndex;
		// Timestamp in seconds for the policy's dwell timing.
		double stamp = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
		// Ahead requests take the 0.5 s policy, otherwise the longer unshown policy if the host
		// plays movies, else the configured one.
		bool finish = (ahead ? _aheadMovieSkips : HostPlaysMovies ? _unshownMovieSkips : _movieSkips)
			.ShouldFinish(true, expectedHash, requestedSize != 0 || requested.Length != 0, stamp);
		// Counted only when the bridge reports that it finished the movie.
		if (finish && HostBridge.FinishMovie() != 0)
			Interlocked.Increment(ref _moviesSkipped);
	}

	private static string Decode(byte[] bytes)
	{
		// The text ends at the first NUL byte, or the whole buffer when there is none.
		int n = Array.IndexOf(bytes, (byte)0);
		return System.Text.Encoding.UTF8.GetString(bytes, 0, n < 0 ? bytes.Length : n);
	}
}
