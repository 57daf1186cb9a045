// Purpose: Holds the two diagnostic toggle actions, performance and debug, until disposed.

using System;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Keeps the performance and debug toggle actions, both required to be non-null at construction,
/// and runs the matching one on each toggle call until Dispose drops them.
/// </summary>
public sealed class AndroidDiagnosticActions : IDisposable
{
	private Action _performance;

	private Action _debug;

	public AndroidDiagnosticActions(Action performance, Action debug)
	{
		_performance = performance ?? throw new ArgumentNullException(nameof(performance));
		_debug = debug ?? throw new ArgumentNullException(nameof(debug));
	}

	/// <summary>
	/// After Dispose the field is null, so a toggle does nothing instead of throwing.
	/// </summary>
	public void TogglePerformance() => _performance?.Invoke();

	public void ToggleDebug() => _debug?.Invoke();

	public void Dispose()
	{
		_performance = null;
		_debug = null;
	}
}
