using Godot;
using System.Collections.Generic;
using System.Threading;

namespace Peldelix.Core
{
    /// <summary>
    /// Process-wide latch for RenderingDevice failure. Once it trips, every guard here returns
    /// false and counts as suppressed until Reset.
    /// </summary>
    public static class Engine_RdHealth
    {
        private static int _deviceLost;
        private static long _deviceLostTimestampMs;
        private static string _deviceLostReason;
        private static int _suppressedCount;
        private static System.Action _onDeviceLost;

        /// <summary>True once the first irreversible RD failure has tripped the breaker.</summary>
        public static bool IsDeviceLost => Volatile.Read(ref _deviceLost) != 0;

        /// <summary>True while running under a .NET test host.</summary>
        public static bool IsTestHost => RunningInTestHost;

        public static string DeviceLostReason => Volatile.Read(ref _deviceLostReason);

        /// <summary>Environment.TickCount64 at the trip (0 if not tripped).</summary>
        public static long DeviceLostTimestampMs => Volatile.Read(ref _deviceLostTimestampMs);

        /// <summary>How many validation calls were short-circuited after the first trip.</summary>
        public static int SuppressedCount => Volatile.Read(ref _suppressedCount);

        /// <summary>Counts one suppressed call.</summary>
        public static void NoteSuppressed()
        {
            Interlocked.Increment(ref _suppressedCount);
        }

        /// <summary>
        /// Recovery hook invoked on the first trip. Latest handler wins; off the main thread it is
        /// deferred via CallDeferred.
        /// </summary>
        public static void RegisterDeviceLostHandler(System.Action handler)
        {
            // Replaces any earlier handler; passing null unregisters.
            lock (HandlerGate) { _onDeviceLost = handler; }
        }

        /// <summary>Test-only: clear all state so trip ordering can be exercised repeatedly. Production code must not call this.</summary>
        public static void Reset()
        {
            Volatile.Write(ref _deviceLost, 0);
            Volatile.Write(ref _deviceLostTimestampMs, 0);
            Volatile.Write(ref _deviceLostReason, null);
            Volatile.Write(ref _suppressedCount, 0);
            lock (ThrottleGate) Throttled.Clear();
            lock (HandlerGate) _onDeviceLost = null;
        }

        /// <summary>Only outside a test host is the render loop halted on device loss.</summary>
        public static bool ShouldHaltRenderLoopOnDeviceLost(bool isTestHost) => !isTestHost;

        /// <summary>Rejects stale or inconsistent surface handles before they reach the RD surface API.</summary>
        public static bool ShouldAcceptSurfaceIndex(int surface, int surfaceCount) =>
            surface >= 0 && surface < surfaceCount;

        /// <summary>
        /// Array mesh add-surface guard: trip and return false when the mesh is invalid or
        /// SurfaceAddFromArrays did not attach a surface. Callers must skip visual updates on false.
        /// </summary>
        public static bool CheckArrayMeshSurfaceAdded(ArrayMesh mesh, int countBefore, string context)
        {
            if (IsDeviceLost)
            {
                Interlocked.Increment(ref _suppressedCount);
                return false;
            }
            // countBefore is the surface count read before SurfaceAddFromArrays, so an unchanged
            // count means no surface was attached and trips the latch.
            if (mesh != null && GodotObject.IsInstanceValid(mesh) && mesh.GetRid().IsValid && mesh.GetSurfaceCount() > countBefore)
                return true;
            TripDeviceLost(context, "ArrayMesh surface creation failed");
            return false;
        }

        /// <summary>
        /// Latch: the first call collapses the breaker to Lost and it stays lost until Reset.
        /// Returns true only on the call that tripped it; later calls count as suppressed.
        /// </summary>
        public static bool TripDeviceLost(string context, string detail = null)
        {
            // CompareExchange lets exactly one caller, on any thread, be the tripping one. Reason,
            // timestamp, halt and handler therefore happen once per Reset, and every later caller
            // only bumps the suppressed count.
            if (Interlocked.CompareExchange(ref _deviceLost, 1, 0) != 0)
            {
                Interlocked.Increment(ref _suppressedCount);
                return false;
            }
            var reason = string.IsNullOrEmpty(detail) ? context : $"{context}: {detail}";
            // Written after the latch flips, so a reader that already sees IsDeviceLost may
            // briefly still see a null reason or a 0 timestamp.
            Volatile.Write(ref _deviceLostReason, reason);
            Volatile.Write(ref _deviceLostTimestampMs, System.Environment.TickCount64);
            // Under a test host no error is pushed and the render loop keeps running, but the
            // latch and the handler below still apply.
            if (ShouldHaltRenderLoopOnDeviceLost(RunningInTestHost))
            {
                GD.PushError($"[rd-health] GPU device lost / RD resource creation failed ({reason}); latching circuit breaker.");
                TryHaltRenderLoop();
            }
            InvokeDeviceLostHandler();
            return true;
        }

        /// <summary>
        /// Runs the registered handler directly on the main thread or in a test host, otherwise
        /// defers it to the main thread. Handler failures are ignored.
        /// </summary>
        private static void InvokeDeviceLostHandler()
        {
            System.Action handler;
            // The handler is copied under the lock and invoked outside it, so a handler that calls
            // RegisterDeviceLostHandler or Reset cannot deadlock on HandlerGate.
            lock (HandlerGate) handler = _onDeviceLost;
            if (handler == null) return;
            try
            {
                // The catch only covers a handler run synchronously here; a deferred handler
                // throws later, outside this try.
                if (RunningInTestHost || Engine_ServerSyncs.OnMainThread)
                    handler();
                else
                    Callable.From(handler).CallDeferred();
            }
            catch { }
        }

        private static void TryHaltRenderLoop()
        {
            try
            {
                if (Engine_ServerSyncs.OnMainThread)
                    RenderingServer.RenderLoopEnabled = false;
                else
                    Callable.From(() => RenderingServer.RenderLoopEnabled = false).CallDeferred();
            }
            catch { }
        }

        public static bool CheckRdValid(Rid rid, string context)
        {
            if (IsDeviceLost)
            {
                Interlocked.Increment(ref _suppressedCount);
                return false;
            }
            if (rid.IsValid) return true;
            TripDeviceLost(context, "invalid RenderingDevice RID");
            return false;
        }

        /// <summary>
        /// Canvas-texture guard. verifyRdBacking also checks the RD backing via TextureGetRdTexture
        /// (skipped in a test host); use it for one-shot checks, not in a hot loop.
        /// </summary>
        public static bool CheckTextureValid(Rid canvasTextureRid, string context, bool verifyRdBacking = false)
        {
            if (IsDeviceLost)
            {
                Interlocked.Increment(ref _suppressedCount);
                return false;
            }
            // An invalid canvas RID trips before the RD backing is queried, so the costlier lookup
            // only runs for a valid RID.
            if (!canvasTextureRid.IsValid)
            {
                TripDeviceLost(context, "invalid canvas texture RID");
                return false;
            }
            if (verifyRdBacking && !RunningInTestHost && !RenderingServer.TextureGetRdTexture(canvasTextureRid).IsValid)
            {
                TripDeviceLost(context, "RenderingServer.TextureGetRdTexture returned invalid RID");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resource health check. Returns true when the resource is free to use; an invalid
        /// resource trips the shared device-loss latch, and firstTrip tells whether this call tripped it.
        /// </summary>
        public static bool EvaluateResourceHealth(bool ridValid, string context, out bool firstTrip)
        {
            firstTrip = false;
            if (IsDeviceLost)
            {
                Interlocked.Increment(ref _suppressedCount);
                return false;
            }
            if (ridValid)
                return true;

            firstTrip = TripDeviceLost(context, "resource validation failed");
            return false;
        }

        /// <summary>
        /// Evaluated once at type initialization; matches any process name containing "testhost",
        /// ignoring case.
        /// </summary>
        private static readonly bool RunningInTestHost = System.AppDomain.CurrentDomain.FriendlyName.Contains("testhost", System.StringComparison.OrdinalIgnoreCase);

        // Per-key throttle state behind ShouldLogThrottled; the suppressed count tells a caller
        // how many events were collapsed since the last emit.
        private static readonly object ThrottleGate = new();
        private static readonly Dictionary<string, (long LastEmitTick, int SuppressedSinceLast)> Throttled = new(System.StringComparer.Ordinal);

        private static readonly object HandlerGate = new();

        /// <summary>
        /// Returns true if the caller may emit a log line for key (and resets that key's counter),
        /// false to suppress (and increments its counter).
        /// </summary>
        public static bool ShouldLogThrottled(string key, long intervalMs, long nowTickMs, out int suppressedSinceLast)
        {
            lock (ThrottleGate)
            {
                if (!Throttled.TryGetValue(key, out var state))
                {
                    // The first sighting of a key always emits, whatever the interval.
                    Throttled[key] = (nowTickMs, 0);
                    suppressedSinceLast = 0;
                    return true;
                }

                // The interval counts from the last emit, not the last call. With interval 1000
                // and an emit at 0, calls at 400 and 900 are suppressed, and a call at 1000 emits
                // and reports 2.
                if (nowTickMs - state.LastEmitTick < intervalMs)
                {
                    Throttled[key] = (state.LastEmitTick, state.SuppressedSinceLast + 1);
                    // A suppressed call always reports 0; the count is only handed out with the
                    // next emit.
                    suppressedSinceLast = 0;
                    return false;
                }

                suppressedSinceLast = state.SuppressedSinceLast;
                Throttled[key] = (nowTickMs, 0);
                return true;
            }
        }

        /// <summary>
        /// Clears the RenderingDevice texture RID held by the texture, deferring to the main thread
        /// when called from the render thread.
        /// </summary>
        public static void ClearTextureRdRidSafely(Texture2Drd texture)
        {
            ClearTextureRdRidSafely(texture, t => t.TextureRdRid = default);
        }

        /// <inheritdoc cref="ClearTextureRdRidSafely(Texture2Drd)"/>
        public static void ClearTextureRdRidSafely(TextureLayeredRD texture)
        {
            ClearTextureRdRidSafely(texture, t => t.TextureRdRid = default);
        }

        private static void ClearTextureRdRidSafely<T>(T texture, System.Action<T> clearAction) where T : GodotObject
        {
            if (texture == null || !GodotObject.IsInstanceValid(texture))
                return;

            // Clear directly unless called from the render thread off the main thread.
            if (Engine_ServerSyncs.OnMainThread || !RenderingServer.IsOnRenderThread())
            {
                clearAction(texture);
                return;
            }

            Callable.From(() =>
            {
                // The texture can be freed before the deferred call runs, so validity is checked
                // again.
                if (GodotObject.IsInstanceValid(texture))
                    clearAction(texture);
            }).CallDeferred();
        }

        /// <summary>
        /// Reuse of a resolved RD RID needs matching texture, size and generation plus an
        /// RD-side validity check. See ResolveRdOnRenderThread.
        /// </summary>
        public static bool ShouldReuseResolvedRd(
            Rid texRid,
            Vector2I size,
            ulong generation,
            Rid cachedTexRid,
            Vector2I cachedSize,
            ulong cachedGeneration,
            Rid cachedRd,
            bool rdTextureValid) =>
            ShouldReuseResolvedRd(texRid.Id, size, generation, cachedTexRid.Id, cachedSize, cachedGeneration, cachedRd.Id, rdTextureValid);

        public static bool ShouldReuseResolvedRd(
            ulong texRidId,
            Vector2I size,
            ulong generation,
            ulong cachedTexRidId,
            Vector2I cachedSize,
            ulong cachedGeneration,
            ulong cachedRdId,
            bool rdTextureValid) =>
            texRidId != 0 &&
            cachedRdId != 0 &&
            rdTextureValid &&
            cachedTexRidId == texRidId &&
            cachedSize == size &&
            cachedGeneration == generation;

        /// <summary>
        /// Resolves a canvas texture RID to its RenderingDevice texture, reusing the cached mapping
        /// while texture and size match.
        /// </summary>
        public static Rid ResolveRdOnRenderThread(
            Rid texRid,
            Vector2I size,
            ref Rid cachedTexRid,
            ref Vector2I cachedSize,
            ref Rid cachedRd)
        {
            // Generation is 0 on both sides, so this overload reuses on texture and size alone.
            ulong cachedGeneration = 0;
            return ResolveRdOnRenderThread(texRid, size, 0, ref cachedTexRid, ref cachedSize, ref cachedGeneration, ref cachedRd);
        }

        /// <summary>
        /// Resolves a canvas texture RID to its RenderingDevice texture, reusing the cached mapping
        /// while texture, size and generation match. Returns default and clears the cache when the
        /// texture is invalid or the device is lost.
        /// </summary>
        public static Rid ResolveRdOnRenderThread(
            Rid texRid,
            Vector2I size,
            ulong generation,
            ref Rid cachedTexRid,
            ref Vector2I cachedSize,
            ref ulong cachedGeneration,
            ref Rid cachedRd,
            RenderingDevice rd = null)
        {
            if (!texRid.IsValid || IsDeviceLost)
            {
                // The cache is emptied so a later valid texture cannot reuse an RD RID resolved
                // before the failure. The generation is still recorded.
                cachedTexRid = default;
                cachedSize = default;
                cachedGeneration = generation;
                cachedRd = default;
                return default;
            }

            // Without rd, only the cached RID's own validity is checked, not whether the device
            // still holds that texture.
            bool rdTextureValid =
                cachedRd.IsValid &&
                (rd == null || rd.TextureIsValid(cachedRd));

            if (ShouldReuseResolvedRd(
                    texRid,
                    size,
                    generation,
                    cachedTexRid,
                    cachedSize,
                    cachedGeneration,
                    cachedRd,
                    rdTextureValid))
                return cachedRd;

            // The cache is refreshed even when this returns an invalid RID. The next call then
            // fails rdTextureValid and queries again instead of reusing it.
            cachedRd = RenderingServer.TextureGetRdTexture(texRid);
            cachedTexRid = texRid;
            cachedSize = size;
            cachedGeneration = generation;
            return cachedRd;
        }
    }
}
