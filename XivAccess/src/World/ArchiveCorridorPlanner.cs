/*
 * Finds a walkable route between two points in a territory by building Detour navigation meshes
 * from its map tiles and querying them. Plans and ahead-of-time preparations each take the single
 * worker semaphore, hold a lease on the map, and are bracketed by BeginPlan and EndPlan on the
 * zone maps. A plan uses the whole zone when it is fully stored and fits the memory budget.
 * Otherwise it builds a bounded mesh around the endpoints, then tries the whole zone if that fits,
 * or else doubles the margin until a route appears or the budget or the whole zone is reached.
 * PrepareAsync reads stored tiles, hands missing ones to BuildAsync, and records the mesh as the
 * map's Prepared so later passes can reuse it. Query turns a mesh into turn points, checkpoints
 * and doors, or a refusal whose text NoRoute reads to decide whether a wider pass could help.
 */
using System.Diagnostics;
using System.Numerics;
using DotRecast.Core.Numerics;
using DotRecast.Detour;
using Lumina.Data;
using Lumina.Data.Files;
using XivAccess.Diagnostics;

namespace XivAccess.World;

/// <summary>
/// Plans archive routes on navigation meshes built from a territory's stored
/// tiles. A bounded pass runs around the endpoints first. The whole zone is
/// used when it fits the map memory budget. Otherwise the corridor is widened
/// step by step.
/// </summary>
internal sealed class ArchiveCorridorPlanner : IDisposable {
    /// <summary>
    /// Half-width added around the endpoints' bounding rectangle for the first bounded pass. For
    /// endpoints at X 100 and 150, the pass covers X 20 to 230.
    /// </summary>
    private const float FirstPassMargin = 80;
    /// <summary>
    /// Extra distance passed to map.Range each time a rectangle is turned into a tile range, for
    /// both the first pass and every widened pass.
    /// </summary>
    private const float GeometryClipPadding = 3;
    /// <summary>
    /// Each widening step multiplies the margin by this, so successive margins are 160, 320, 640
    /// and so on.
    /// </summary>
    private const float WideningFactor = 2;
    // A built tile occupies roughly four times the payload it stores on disk.
    private const double ResidentPerStoredByte = 4;
    // The mean payload assumed for a tile when no tile of the territory has been measured yet.
    private const double UnbuiltTileBytes = 40652.8;

    /// <summary>
    /// Receives every log line. It is also passed to Journal.DebugTo and to the tile build pool.
    /// </summary>
    private readonly Action<string> report;
    /// <summary>
    /// Read into a fresh ArchiveMapSettings on each plan and each prepare-ahead, so a changed
    /// setting applies to the next job.
    /// </summary>
    private readonly Configuration config;
    /// <summary>
    /// Supplies the current map, leases on maps, and the BeginPlan/EndPlan bracketing that every
    /// job here goes through.
    /// </summary>
    private readonly ArchiveZoneMaps maps;
    /// <summary>
    /// Optional. When null, BuildAsync's `using` gets a null disposable and no frame measurement is
    /// taken.
    /// </summary>
    private readonly ArchiveFrameMonitor? frames;

    // The map asked about last: one ask per map is enough.
    private ZoneMap? preparedAheadFor;

    // One job at a time, in arrival order.
    private readonly SemaphoreSlim worker = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose. Its token stops waits for the worker, the plan's Task.Run, lease
    /// acquisition, and, through linked sources, every build.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    public ArchiveCorridorPlanner(Action<string> report, Configuration config, ArchiveZoneMaps maps,
                                  ArchiveFrameMonitor? frames = null) {
        this.report = report;
        this.config = config;
        this.maps = maps;
        this.frames = frames;
    }

    /// <summary>
    /// Only cancels. A job waiting for the worker or building then ends through its
    /// OperationCanceledException handler, and EndPlan still runs.
    /// </summary>
    public void Dispose() => this.lifetime.Cancel();

    // Once the current map is complete and its whole zone is stored, its
    // whole-zone mesh is prepared before the next plan asks for it.
    public void PrepareAhead() {
        // Skips when there is no map, when this map was already asked about, or when the map is
        // not the complete, unretired current-purpose map. It also skips when a whole-zone mesh is
        // already prepared.
        var map = this.maps.Current;
        if (map is null || ReferenceEquals(map, this.preparedAheadFor) || map.Purpose != ZoneMapPurpose.Current
            || map.State != ZoneMapState.Complete || map.Retired || map.Prepared is { Whole: true }) {
            return;
        }

        // Recorded before the job starts, so later calls for the same map start nothing more, even
        // if the job returns early.
        this.preparedAheadFor = map;
        var settings = ArchiveMapSettings.From(this.config);
        // Paired with EndPlan in the outer finally of PrepareAheadAsync. That finally runs on
        // every path, including cancellation of the wait.
        this.maps.BeginPlan();
        // Fire-and-forget: the method returns at once, and failures are reported from inside the
        // task.
        _ = Task.Run(() => this.PrepareAheadAsync(map, settings));
    }

    private async Task PrepareAheadAsync(ZoneMap map, ArchiveMapSettings settings) {
        try {
            // If this wait is cancelled, the worker was never taken. The exception skips the inner
            // try, so Release is not called for a semaphore that was never acquired.
            await this.worker.WaitAsync(this.lifetime.Token).ConfigureAwait(false);
            try {
                // Checked before and after taking the lease, because the map can be retired while
                // this job waits for the worker or the lease.
                if (map.Retired) {
                    return;
                }

                using var lease = map.Lease();
                if (map.Retired || map.Inputs is not { Usable: true } inputs) {
                    return;
                }

                // The checks are repeated under the worker lock. A plan that ran meanwhile may
                // have stored tiles, changed the estimate, or already prepared a whole-zone mesh
                // for these same inputs.
                var whole = map.Whole;
                var estimated = Estimate(map, whole);
                if (estimated > settings.BudgetBytes || !map.AllStored(whole)
                    || map.Prepared is { Whole: true } prepared && ReferenceEquals(prepared.Zone, inputs)) {
                    return;
                }

                // The build stops if the planner is disposed or the map's own token is cancelled.
                using var cancel = CancellationTokenSource.CreateLinkedTokenSource(this.lifetime.Token, map.Token);
                Journal.DebugTo(this.report, $"[archive corridor] {map.Root} is ready: preparing its whole-zone mesh before the next plan, "
                            + $"{map.InputTiles(whole)} tiles stored, about {Megabytes(estimated)} MB resident, "
                            + $"within the {Megabytes(settings.BudgetBytes)} MB map memory budget");
                // The mesh is kept on map.Prepared by PrepareAsync, and the next plan's whole-zone
                // pass reuses it instead of rebuilding.
                await this.PrepareAsync(map, whole, true, (inputs.MinX, inputs.MaxX, inputs.MinZ, inputs.MaxZ),
                                "whole-zone ahead", settings, cancel.Token).ConfigureAwait(false);
            } finally {
                // Runs on every exit after the worker was taken, including the early returns
                // above, and before the worker is released.
                map.ReleaseGeometryIfIdle();
                this.worker.Release();
            }
        } catch (OperationCanceledException) {
            // Cancellation is silent. The finally below still calls EndPlan.
            return;
        } catch (Exception error) {
            // This runs ahead of anything waiting, so a failure costs the next
            // plan nothing more than what it would have cost without this.
            this.report($"[archive corridor] preparing {map.Root}'s whole-zone mesh ahead failed "
                        + $"({error.GetType().Name}: {error.Message}); the next plan loads it instead");
        } finally {
            // Closes the BeginPlan made in PrepareAhead.
            this.maps.EndPlan();
        }
    }

    // Whether the mesh already prepared for this layout covers both endpoints,
    // so planning now needs no build. Nothing is built or awaited here.
    public bool HasPreparedArea(string root, ArchiveLayoutState layout, Vector3 start, Vector3 goal) {
        // Reads the map's current Prepared mesh without taking the worker lock.
        var prepared = this.maps.Current?.Prepared;
        // True when the prepared mesh has the same root and selection key and is either whole-zone
        // or holds both endpoints at least 20 yalms inside its rectangle. Unlike the planner's own
        // reuse check, it does not compare the mesh's inputs.
        return root is not null && prepared is not null && prepared.Root == root
               && prepared.Selection == layout.SelectionKey && (prepared.Whole
                                                                || InsidePreparedArea(start, prepared)
                                                                && InsidePreparedArea(goal, prepared));
    }

    public Task<ArchiveCorridor> PlanAsync(string root, ArchiveLayoutState layout, Vector3 start, Vector3 goal,
                                           ArrivalArea arrival, float bodyRadius, CancellationToken cancellation) {
        // Settings are taken from the configuration at call time and stay fixed for this plan.
        var settings = ArchiveMapSettings.From(this.config);
        return this.PlanAsync(root, layout, start, goal, arrival, bodyRadius, settings, cancellation);
    }

    internal Task<ArchiveCorridor> PlanAsync(string root, ArchiveLayoutState layout, Vector3 start, Vector3 goal,
                                             ArrivalArea arrival, float bodyRadius, ArchiveMapSettings settings,
                                             CancellationToken cancellation) {
        // Called synchronously, before the task is queued. It is paired with EndPlan in the task's
        // finally.
        this.maps.BeginPlan();
        return Task.Run(async () => {
            try {
                // Only one plan or prepare-ahead runs at a time. The caller's cancellation token
                // is not used for this wait; the lifetime token is.
                await this.worker.WaitAsync(this.lifetime.Token).ConfigureAwait(false);
                try {
                    return await this.PlanLockedAsync(root, layout, start, goal, arrival, bodyRadius, settings,
                                   cancellation).ConfigureAwait(false);
                } finally {
                    this.worker.Release();
                }
            } catch (OperationCanceledException) {
                // Any cancellation, from the lifetime, the map, or a build, becomes an empty
                // corridor with this text. NoRoute does not treat that text as something a wider
                // pass could change.
                return new ArchiveCorridor(Array.Empty<Vector3>(), "the archive plan was cancelled", 0, 0, 0, 0,
                    Array.Empty<ArchiveDoor>());
            } catch (Exception error) {
                // Any other exception is reported and returned as an empty corridor with its type
                // and message, so callers never see the exception itself.
                var failure = $"archive planning failed ({error.GetType().Name}: {error.Message})";
                this.report($"[archive corridor] {failure}");
                return new ArchiveCorridor(Array.Empty<Vector3>(), failure, 0, 0, 0, 0, Array.Empty<ArchiveDoor>());
            } finally {
                this.maps.EndPlan();
            }
        }, this.lifetime.Token);
    }

    private async Task<ArchiveCorridor> PlanLockedAsync(string root, ArchiveLayoutState layout, Vector3 start,
                                                        Vector3 goal, ArrivalArea arrival, float bodyRadius,
                                                        ArchiveMapSettings settings, CancellationToken cancellation) {
        // Rejects a root that does not start with "bg/" or that contains "..", non-finite
        // endpoints, and arrival or body sizes that are not finite and positive. The finite checks
        // must come first, because a NaN radius passes the `<= 0` test.
        if (!root.StartsWith("bg/", StringComparison.Ordinal) || root.Contains("..", StringComparison.Ordinal)
                                                             || !ArchiveZoneInputs.Finite(start)
                                                             || !ArchiveZoneInputs.Finite(goal)
                                                             || !float.IsFinite(arrival.Radius)
                                                             || !float.IsFinite(arrival.Above)
                                                             || !float.IsFinite(arrival.Below)
                                                             || !float.IsFinite(bodyRadius) || arrival.Radius <= 0
                                                             || arrival.Above <= 0 || arrival.Below <= 0
                                                             || bodyRadius <= 0) {
            // A new stopwatch is used here, so the reported time is close to zero.
            return this.Refuse(Stopwatch.StartNew(), "bounded",
                "the archive root, endpoint, or arrival settings were invalid");
        }

        var watch = Stopwatch.StartNew();
        // The lease is taken with the lifetime token only. The caller's cancellation is first
        // looked at after the lease is held.
        using var lease = await this.maps.AcquireAsync(root, layout, this.lifetime.Token).ConfigureAwait(false);
        var map = lease.Map;
        // Builds listen to the lifetime and to the map's token. The caller's cancellation is never
        // passed into a build; it is only polled between steps.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(this.lifetime.Token, map.Token);
        var building = linked.Token;
        // Returns early only if some mesh is already prepared. With nothing prepared, a cancelled
        // plan still builds and queries its first pass, leaving that mesh on the map, and then
        // returns cancelled.
        if (cancellation.IsCancellationRequested && map.Prepared is not null) {
            return new ArchiveCorridor(Array.Empty<Vector3>(), "the archive plan was cancelled", 0, 0, 0, 0,
                Array.Empty<ArchiveDoor>());
        }

        try {
            var inputs = map.Inputs;
            // Unusable inputs end the plan with the inputs' own failure text. Nothing is built.
            if (!inputs.Usable) {
                return this.Refuse(watch, "whole-zone", inputs.Failure);
            }

            // With the map's whole zone stored and within budget, the whole-zone
            // pass runs first; otherwise the first pass covers the endpoints.
            var whole = map.Whole;
            // The estimate uses stored payloads where known and the zone's mean elsewhere.
            var estimated = Estimate(map, whole);
            var wholeFits = estimated <= settings.BudgetBytes;
            // Three conditions send the plan straight to the whole zone: FirstPassOnly is off, the
            // estimate fits the budget, and every whole-zone tile is stored.
            if (!settings.FirstPassOnly && wholeFits && map.AllStored(whole)) {
                // Logs only when a new whole-zone mesh will be built. A mesh already prepared for
                // these same inputs is reused by PrepareAsync.
                if (map.Prepared is not { Whole: true } prepared || !ReferenceEquals(prepared.Zone, inputs)) {
                    Journal.DebugTo(this.report, $"[archive corridor] {root} is fully prepared: {map.InputTiles(whole)} tiles "
                                + $"stored, about {Megabytes(estimated)} MB resident, within the "
                                + $"{Megabytes(settings.BudgetBytes)} MB map memory budget; "
                                + $"planning on the whole zone");
                }

                var wholeZone = await this.PrepareAsync(map, whole, true, (inputs.MinX, inputs.MaxX, inputs.MinZ, inputs.MaxZ),
                    "whole-zone", settings, building).ConfigureAwait(false);
                // A whole-zone answer is final; there is no wider pass to try.
                return this.Query(wholeZone, "whole-zone", start, goal, arrival, bodyRadius, settings.Workers, building);
            }

            // The first pass's rectangle is the endpoints' bounding box grown by 80 yalms on each
            // side.
            var margin = FirstPassMargin;
            var minX = Math.Min(start.X, goal.X) - margin;
            var maxX = Math.Max(start.X, goal.X) + margin;
            var minZ = Math.Min(start.Z, goal.Z) - margin;
            var maxZ = Math.Max(start.Z, goal.Z) + margin;
            var first = map.Prepared;
            // An existing mesh is reused only if it was built from this same inputs object and is
            // whole-zone or holds both endpoints at least 20 yalms inside. The reused mesh may be
            // an earlier widened one.
            if (first is not null && ReferenceEquals(first.Zone, inputs)
                                  && (first.Whole || InsidePreparedArea(start, first)
                                                  && InsidePreparedArea(goal, first))) {
                Journal.DebugTo(this.report, $"[archive corridor] reused the prepared {root} "
                            + $"{(first.Whole ? "whole-zone" : "bounded")} mesh "
                            + $"after {watch.Elapsed.TotalMilliseconds:F0} ms");
            } else {
                // If no tile in the padded range has input, no geometry lies near the endpoints.
                // The plan is refused without building.
                var firstRange = map.Range(minX, maxX, minZ, maxZ, GeometryClipPadding);
                if (map.InputTiles(firstRange) == 0) {
                    return this.Refuse(watch, "bounded", "no archive triangles entered the requested corridor");
                }

                // The whole flag is set when the bounded range turns out to equal the whole zone.
                // The result is then treated as whole-zone, and the plan does not widen
                // afterwards.
                first = await this.PrepareAsync(map, firstRange, firstRange == whole, (minX, maxX, minZ, maxZ),
                    "bounded", settings, building).ConfigureAwait(false);
            }

            var firstLabel = first.Whole ? "whole-zone" : "bounded";
            var firstResult = this.Query(first, firstLabel, start, goal, arrival, bodyRadius, settings.Workers, building);
            // Checked after the query, so the prepared mesh stays on the map even though this
            // plan's answer is thrown away.
            if (cancellation.IsCancellationRequested) {
                return new ArchiveCorridor(Array.Empty<Vector3>(), "the archive plan was cancelled", 0, 0, 0, 0,
                    Array.Empty<ArchiveDoor>());
            }

            // The first answer stands in three cases: the pass was already whole-zone,
            // FirstPassOnly is set, or the failure is not one NoRoute says a wider mesh could
            // change.
            if (first.Whole || settings.FirstPassOnly || !NoRoute(firstResult)) {
                return firstResult;
            }

            // The whole zone is the next pass, and it is only tried when it fits the budget.
            estimated = Estimate(map, whole);
            // The estimate is recomputed because the first pass may have read or built tiles.
            // Those tiles replace the assumed mean with measured payloads and shift the zone's
            // mean.
            wholeFits = estimated <= settings.BudgetBytes;
            if (wholeFits) {
                Journal.DebugTo(this.report, "[archive corridor] the bounded pass could not prove a complete corridor; "
                                             + "retrying across the territory terrain bounds");
                // The whole zone's answer is returned whether or not it found a route.
                var second = await this.PrepareAsync(map, whole, true, (inputs.MinX, inputs.MaxX, inputs.MinZ, inputs.MaxZ),
                    "whole-zone", settings, building).ConfigureAwait(false);
                return this.Query(second, "whole-zone", start, goal, arrival, bodyRadius, settings.Workers, building);
            }

            Journal.DebugTo(this.report, $"[archive corridor] the bounded pass could not prove a complete corridor; the whole zone "
                        + $"would need about {Megabytes(estimated)} MB, over the {Megabytes(settings.BudgetBytes)} MB "
                        + $"map memory budget, so the corridor is widened step by step");

            // The spent pass's answer stands when the next one cannot run.
            var result = firstResult;
            // Each round doubles the margin, builds that range, and queries it. The loop stops
            // when a query gives an answer NoRoute does not count as retryable, or when the next
            // range is the whole zone or over budget.
            do {
                margin *= WideningFactor;
                var wideMinX = Math.Min(start.X, goal.X) - margin;
                var wideMaxX = Math.Max(start.X, goal.X) + margin;
                var wideMinZ = Math.Min(start.Z, goal.Z) - margin;
                var wideMaxZ = Math.Max(start.Z, goal.Z) + margin;
                var range = map.Range(wideMinX, wideMaxX, wideMinZ, wideMaxZ, GeometryClipPadding);
                // The same estimate as for the whole zone, limited to this range's tiles.
                var rangeBytes = Estimate(map, range);
                // Reaching the whole zone also stops widening, because the whole zone was already
                // found to be over budget.
                if (range == whole || rangeBytes > settings.BudgetBytes) {
                    Journal.DebugTo(this.report, $"[archive corridor] widening to a {margin:F0}-yalm margin would need about "
                                + $"{Megabytes(rangeBytes)} MB, over the {Megabytes(settings.BudgetBytes)} MB map memory "
                                + $"budget; the last pass's answer stands");
                    // The answer from the previous round stands. For the first widening, that is
                    // the bounded pass's refusal.
                    return result;
                }

                Journal.DebugTo(this.report, $"[archive corridor] widening the corridor to a {margin:F0}-yalm margin: "
                            + $"{map.InputTiles(range)} tiles, about {Megabytes(rangeBytes)} MB");
                // whole is false, so PrepareAsync reuses a mesh only for exactly these bounds, or
                // a whole-zone mesh.
                var prepared = await this.PrepareAsync(map, range, false, (wideMinX, wideMaxX, wideMinZ, wideMaxZ),
                    "widened", settings, building).ConfigureAwait(false);
                result = this.Query(prepared, "widened", start, goal, arrival, bodyRadius, settings.Workers, building);
                // As after the first pass, the mesh just built stays on the map while the
                // cancelled plan returns empty.
                if (cancellation.IsCancellationRequested) {
                    return new ArchiveCorridor(Array.Empty<Vector3>(), "the archive plan was cancelled", 0, 0, 0, 0,
                        Array.Empty<ArchiveDoor>());
                }
            } while (NoRoute(result));

            return result;
        } finally {
            // Runs on every exit after the lease is taken, including refusals and exceptions.
            map.ReleaseGeometryIfIdle();
        }
    }

    // Reads the range's tiles from the map's store, builds the missing ones,
    // and fills a navigation mesh with every tile that has polygons.
    private async Task<PreparedZone> PrepareAsync(ZoneMap map, TileRange range, bool whole,
                                                  (float MinX, float MaxX, float MinZ, float MaxZ) rectangle, string pass,
                                                  ArchiveMapSettings settings, CancellationToken cancellation) {
        // A retry with the same bounds reuses the mesh; an unstored tile is built below.
        if (map.Prepared is { } done && ReferenceEquals(done.Zone, map.Inputs)
                                     && (done.Whole || !whole && done.MinX == rectangle.MinX
                                                    && done.MaxX == rectangle.MaxX && done.MinZ == rectangle.MinZ
                                                    && done.MaxZ == rectangle.MaxZ)) {
            // A whole-zone request reuses only a whole-zone mesh. A bounded request reuses a
            // whole-zone mesh or one whose rectangle matches exactly, with float equality. Either
            // way the mesh must come from the current inputs object.
            return done;
        }

        var clock = Stopwatch.StartNew();
        var inputs = map.Inputs;
        // Indices of the tiles in the range that have input. data and missing are indexed by
        // position in this list, not by tile index.
        var wanted = map.InputIndices(range);
        var data = new DtMeshData?[wanted.Count];
        var missing = new List<int>();
        var refused = 0;
        var read = 0;
        long readBytes = 0;
        for (var i = 0; i < wanted.Count; i++) {
            // Cancellation is checked once per tile read, so a large range can be abandoned
            // partway through reading.
            cancellation.ThrowIfCancellationRequested();
            var index = wanted[i];
            var (x, z) = inputs.Tile(index);
            // Data and Empty both count as read: the returned tile goes into data, and its stored
            // size and payload length are recorded on the map for later estimates.
            switch (map.Store.Read(inputs.Keys[index], x, z, out var tile, out var stored, out var payload)) {
                case TileRead.Data:
                case TileRead.Empty:
                    data[i] = tile;
                    map.Payload[index] = ArchiveTileStore.Format1Length(payload);
                    map.Stored[index] = stored;
                    read++;
                    readBytes += stored;
                    break;
                case TileRead.Refused:
                    refused++;
                    // Stored is set to -1, so Estimate treats the tile as unbuilt and the resident
                    // total counts nothing for it. The position goes to missing so the tile is
                    // built.
                    map.Stored[index] = -1;
                    missing.Add(i);
                    break;
                default:
                    // Every other read result is handled like a refusal but is not counted as
                    // refused in the log.
                    map.Stored[index] = -1;
                    missing.Add(i);
                    break;
            }
        }
        var readMilliseconds = clock.Elapsed.TotalMilliseconds;

        if (missing.Count > 0) {
            // Building happens only when some tile could not be read. A fully stored range skips
            // geometry loading altogether.
            await this.BuildAsync(map, wanted, missing, data, settings, cancellation).ConfigureAwait(false);
        }

        // Only tiles with polygons are non-null. The mesh is created with exactly that many tiles.
        var present = data.Count(tile => tile is not null);
        var mesh = ArchiveNavMeshBuilder.CreateMesh(inputs.Origin, present);
        long resident = 0;
        for (var i = 0; i < wanted.Count; i++) {
            // Entries of -1 count as zero. A tile that was built but could not be stored keeps -1,
            // so it adds nothing to the resident total.
            resident += Math.Max(0, map.Stored[wanted[i]]);
            if (data[i] is { } tile) {
                ArchiveNavMeshBuilder.AddTile(mesh, tile);
            }
        }

        Journal.DebugTo(this.report, $"[archive timing] {pass} navigation mesh: {present} tiles with polygons of "
                    + $"{wanted.Count} with input in tiles X [{range.X0},{range.X1}], Z [{range.Z0},{range.Z1}]; "
                    + $"{read} read from the map store ({readBytes} bytes in {readMilliseconds:F0} ms), "
                    + $"{missing.Count} built ({refused} of them refused by the store); "
                    + $"ready in {clock.Elapsed.TotalMilliseconds:F0} ms");
        var prepared = new PreparedZone(inputs, mesh, whole, rectangle.MinX, rectangle.MaxX, rectangle.MinZ,
            rectangle.MaxZ, present, resident);
        // Replaces whatever mesh the map held before. Reuse checks in the planner and in
        // PrepareAhead read this field.
        map.Prepared = prepared;
        return prepared;
    }

    private async Task BuildAsync(ZoneMap map, List<int> wanted, List<int> missing, DtMeshData?[] data,
                                  ArchiveMapSettings settings, CancellationToken cancellation) {
        var inputs = map.Inputs;
        // Background work on the map is paused until this method returns, which is when the pause
        // handle is disposed.
        using var paused = await map.PauseBackgroundAsync(cancellation).ConfigureAwait(false);
        var geometry = await map.GeometryAsync(settings, cancellation).ConfigureAwait(false);
        var clock = Stopwatch.StartNew();
        var milliseconds = new double[missing.Count];
        var allocated = new long[missing.Count];
        var empty = 0;
        var unstored = 0;
        long written = 0;
        // Used only for the log text. For 8 configured workers and 3 missing tiles, the log says 3
        // workers, but the pool still receives 8.
        var workers = Math.Min(settings.Workers, missing.Count);
        var pass = $"{missing.Count} tiles of {inputs.Root} with {workers} workers";
        // Per-worker scratch, reused across the tiles one worker builds.
        var scratch = new TileBuildScratch[Math.Max(1, settings.Workers)];
        using (this.frames?.Measure(pass)) {
        // Items run concurrently. Each one writes only its own slots in milliseconds, allocated
        // and data, and shared counters change only through Interlocked.
        await ArchiveTileBuildPool.RunAsync(inputs.Root, missing.Count, settings.Workers, (item, worker) => {
            var i = missing[item];
            var index = wanted[i];
            var (x, z) = inputs.Tile(index);
            // The allocation counter is per thread, so the difference covers only this tile's
            // build and store on this worker.
            var before = GC.GetAllocatedBytesForCurrentThread();
            var build = Stopwatch.GetTimestamp();
            var work = scratch[worker] ??= new TileBuildScratch();
            var tile = ArchiveNavMeshBuilder.BuildTile(geometry, x, z, work);
            foreach (var note in work.Notes) {
                this.report($"[map build] {inputs.Root}: tile ({x},{z}): Recast: {note}");
            }
            milliseconds[item] = Stopwatch.GetElapsedTime(build).TotalMilliseconds;
            allocated[item] = GC.GetAllocatedBytesForCurrentThread() - before;
            data[i] = tile;
            if (tile is null) {
                Interlocked.Increment(ref empty);
            }
            try {
                // The tile is written to the store even when it has no polygons. The returned
                // count becomes the tile's Stored size and adds to the total written.
                var count = map.Store.Write(inputs.Keys[index], x, z, tile, out var payload);
                map.Payload[index] = ArchiveTileStore.Format1Length(payload);
                map.Stored[index] = count;
                Interlocked.Add(ref written, count);
            } catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
                // The built tiles survive in memory for this plan either way; only
                // persisting failed, and the next plan builds this tile again.
                if (Interlocked.Increment(ref unstored) == 1) {
                    this.report($"[map store] could not store tile ({x},{z}) of {inputs.Root}: "
                                + $"{error.GetType().Name}: {error.Message}; built tiles stay in memory only");
                }
            }
        }, () => GC.GetGCMemoryInfo().HeapSizeBytes > settings.BudgetBytes, this.report, cancellation)
                       .ConfigureAwait(false);
        }
        // Records the tile count, the wall-clock time, and the per-tile times summed across
        // workers.
        map.RecordRouteBuild(missing.Count, clock.Elapsed.TotalMilliseconds, milliseconds.Sum());
        // Sorted only for the quantiles below. The pairing between a slot and its tile is no
        // longer needed. missing is never empty here, so [^1] always has an element.
        Array.Sort(milliseconds);
        Array.Sort(allocated);
        if (Journal.Developer) {
            Journal.DebugTo(this.report, $"[map build] {inputs.Root}: built {missing.Count} tiles ({empty} without polygons) "
                        + $"in {clock.Elapsed.TotalMilliseconds:F0} ms with {workers} workers; per tile "
                        + $"p50 {Quantile(milliseconds, 0.50):F1} ms, p90 {Quantile(milliseconds, 0.90):F1}, "
                        + $"max {milliseconds[^1]:F1}; allocated per tile p50 {Quantile(allocated, 0.50) / 1_048_576.0:F1} MB, "
                        + $"max {allocated[^1] / 1_048_576.0:F1}; stored {written} bytes"
                        + (unstored > 0 ? $", {unstored} tiles could not be stored" : string.Empty));
        }

        // Written after every build, including one where some tiles could not be stored.
        map.WriteManifest();
    }

    // Bytes the range holds resident once built: stored payload for tiles
    // that have one, the territory's own measured mean for the rest, times
    // the build's roughly fourfold expansion.
    private static long Estimate(ZoneMap map, TileRange range) {
        // Example: a range of 10 tiles, 6 of them measured with 240,000 payload bytes between
        // them. The zone has 20 measured tiles totalling 1,000,000 bytes, so the mean is 50,000.
        // The estimate is (240,000 + 4 × 50,000) × 4 = 1,760,000.
        double stored = 0;
        var unbuilt = 0;
        foreach (var index in map.InputIndices(range)) {
            // A tile counts as measured only when both its stored size and its payload length are
            // non-negative.
            if (map.Stored[index] >= 0 && map.Payload[index] >= 0) {
                stored += map.Payload[index];
            } else {
                unbuilt++;
            }
        }
        int measured = 0;
        double known = 0;
        // The mean is taken over every measured tile of the territory, not only those in the
        // range.
        for (var index = 0; index < map.Stored.Length; index++) {
            if (map.Stored[index] >= 0 && map.Payload[index] >= 0) {
                measured++;
                known += map.Payload[index];
            }
        }
        // With nothing measured, 4 unbuilt tiles come to 4 × 40,652.8 × 4 = 650,444.8, which
        // truncates to 650,444.
        var mean = measured > 0 ? known / measured : UnbuiltTileBytes;
        // The double is capped at long.MaxValue before the cast.
        return (long)Math.Min(long.MaxValue, (stored + unbuilt * mean) * ResidentPerStoredByte);
    }

    /// <summary>
    /// Integer division, so the value floors: 1,760,000 bytes is reported as 1 MB.
    /// </summary>
    private static long Megabytes(long bytes) => bytes / 1_048_576;

    /// <summary>
    /// Nearest-rank quantile on a sorted array. For 10 entries, p50 reads index ceil(5) − 1 = 4 and
    /// p90 reads index 8. For a single entry, every fraction reads index 0.
    /// </summary>
    private static double Quantile(double[] sorted, double fraction) =>
        sorted[Math.Clamp((int)Math.Ceiling(fraction * sorted.Length) - 1, 0, sorted.Length - 1)];

    private static long Quantile(long[] sorted, double fraction) =>
        sorted[Math.Clamp((int)Math.Ceiling(fraction * sorted.Length) - 1, 0, sorted.Length - 1)];

    /// <summary>
    /// Works entirely on the prepared mesh and its zone's inputs. Every refusal goes through
    /// RefuseEndpoints, which attaches the connectivity found so far.
    /// </summary>
    private ArchiveCorridor Query(PreparedZone prepared, string pass, Vector3 start, Vector3 goal,
                                  ArrivalArea arrival, float bodyRadius, int workers, CancellationToken cancellation) {
        var watch = Stopwatch.StartNew();
        var connectivity = ArchiveConnectivity.Unknown;
        var navMesh = prepared.Mesh;
        var triangles = prepared.Zone.Triangles;
        var omitted = prepared.Zone.Omitted;
        var geometryBounds = prepared.Zone.Boxes;
        var conditionalDoors = prepared.Zone.Doors;
        var unknown = prepared.Zone.Unknown;
        var query = new ArchivePortalQuery(navMesh);
        var filter = new DtQueryDefaultFilter();
        // Each endpoint is looked up within three yalms of its marker.
        var extents = new RcVec3f(3, 3, 3);

        // A missing start polygon yields a refusal that NoRoute counts as retryable, so a wider
        // mesh can be tried.
        var startFound = query.FindNearestPoly(ToRecast(start), extents, filter, out var startRef, out var startPoint, out _);
        if (!startFound.Succeeded() || startRef == 0) {
            return RefuseEndpoints("the archive mesh has no start polygon", 0, 0, triangles);
        }

        long goalRef;
        RcVec3f goalPoint;
        var goalFound = default(DtStatus);
        // Area arrivals look for the goal with an area search from the start, rather than a
        // nearest-polygon lookup at the marker.
        if (arrival.HorizontalOnly || arrival.SearchArea) {
            // Collection counts and pause time are sampled around the search so the log can show
            // how much garbage collection it caused.
            var gen0 = GC.CollectionCount(0);
            var gen1 = GC.CollectionCount(1);
            var gen2 = GC.CollectionCount(2);
            var pausedBefore = GC.GetTotalPauseDuration();
            var reached = ArchiveAreaSearch.TryFind(query, filter, startRef, startPoint, start, goal, arrival,
                out goalRef, out goalPoint, out var counts, workers);
            Journal.DebugTo(this.report, $"[archive timing] area endpoint search: {counts.GenerateMs:F0} ms generating "
                        + $"{counts.Candidates} candidates, {counts.EvaluateMs:F0} ms evaluating {counts.FindPaths} in "
                        + $"{counts.Batches} batches at up to {workers} workers ({counts.FindPathMs:F0} ms of polygon searches "
                        + $"summed over the workers, {(counts.FindPaths > 0 ? counts.FindPathMs / counts.FindPaths : 0):F1} ms "
                        + $"each), {counts.BoundMs:F0} ms in the bound's portal search; collections during it gen0 "
                        + $"{GC.CollectionCount(0) - gen0}, gen1 {GC.CollectionCount(1) - gen1}, gen2 {GC.CollectionCount(2) - gen2}, "
                        + $"paused {(GC.GetTotalPauseDuration() - pausedBefore).TotalMilliseconds:F0} ms"
                        + (counts.ColumnOverflows > 0
                            ? $"; {counts.ColumnOverflows} sample columns held more polygons than were asked"
                            : string.Empty));
            if (!reached) {
                Journal.DebugTo(this.report, $"[archive corridor] area endpoint search found {counts.Candidates} "
                            + $"polygon candidates and {counts.Reachable} complete paths inside the "
                            + $"{arrival.Radius:F1}-yalm arrival area after {watch.Elapsed.TotalMilliseconds:F0} ms; "
                            + $"{counts.Evaluated} could still be shortest and took {counts.FindPaths} polygon searches");
                // NotJoined is set only when candidates existed but none could be reached. With no
                // candidates, connectivity stays Unknown.
                if (counts.Candidates > 0) {
                    connectivity = ArchiveConnectivity.NotJoined;
                }

                return RefuseEndpoints("the archive mesh has no reachable area polygon"
                                       + (counts.ColumnOverflows > 0
                                           ? $" ({counts.ColumnOverflows} sample columns held more polygons than were asked)"
                                           : string.Empty), 0, 0, triangles);
            }

            connectivity = ArchiveConnectivity.Joined;
            Journal.DebugTo(this.report, $"[archive corridor] area endpoint: ({goalPoint.X:F2},{goalPoint.Y:F2},{goalPoint.Z:F2}) "
                        + $"inside the {arrival.Radius:F1}-yalm arrival area; {counts.Evaluated} of {counts.Candidates} polygon "
                        + $"candidates could still be shortest, {counts.Reachable} complete paths from {counts.FindPaths} "
                        + $"polygon searches and {counts.PortalsExpanded} portals of the bound");
            // For horizontal-only arrivals, the area result is refined. Among up to 16,384
            // polygons joined to it within the arrival radius of the marker, the point nearest the
            // marker is chosen.
            if (arrival.HorizontalOnly) {
                var list = new long[16384];
                var parent = new long[list.Length];
                var cost = new float[list.Length];
                var center = ToRecast(goal);
                var circle = query.FindPolysAroundCircle(goalRef, center, arrival.Radius, filter, list, parent, cost,
                    out var found, list.Length);
                // Nearest by horizontal distance first, ties by height.
                var best = goalRef;
                var bestPoint = goalPoint;
                var bestHorizontal = Horizontal(goalPoint, center);
                var bestVertical = MathF.Abs(goalPoint.Y - center.Y);
                // If the circle search failed, nothing here changes, and the area search's polygon
                // and point are kept.
                for (var i = 0; circle.Succeeded() && i < found; i++) {
                    var closest = query.ClosestPointOnPoly(list[i], center, out var point, out _);
                    if (!closest.Succeeded()) {
                        continue;
                    }

                    var horizontal = Horizontal(point, center);
                    var vertical = MathF.Abs(point.Y - center.Y);
                    // Example: a point 0.9 yalms out and 5 yalms off in height beats one 1.0 out
                    // and 0.5 off. Between two points both 1.0 out, the one 0.5 off in height
                    // beats the one 3 off.
                    if (horizontal < bestHorizontal || (horizontal == bestHorizontal && vertical < bestVertical)) {
                        bestHorizontal = horizontal;
                        bestVertical = vertical;
                        best = list[i];
                        bestPoint = point;
                    }
                }

                Journal.DebugTo(this.report, $"[archive corridor] quest area centre: nearest reachable ground "
                            + $"({bestPoint.X:F2},{bestPoint.Y:F2},{bestPoint.Z:F2}), {bestHorizontal:F2} yalms from the "
                            + $"centre, among {found} polygons joined inside the circle"
                            + (found == list.Length ? " (the polygon list was full)" : string.Empty)
                            + (circle.Succeeded() ? string.Empty : $"; the circle search failed ({circle})"));
                goalRef = best;
                goalPoint = bestPoint;
            }
        } else {
            goalFound = query.FindNearestPoly(ToRecast(goal), extents, filter, out goalRef, out goalPoint, out _);
        }

        // && binds tighter than ||. The refusal fires when a plain lookup failed, or when any
        // lookup left goalRef at 0.
        if (!arrival.HorizontalOnly && !arrival.SearchArea && !goalFound.Succeeded() || goalRef == 0) {
            Journal.DebugTo(this.report, $"[archive corridor] endpoint lookup: start ({start.X:F2},{start.Y:F2},{start.Z:F2}) "
                        + $"ok={startFound.Succeeded()} ref={startRef} "
                        + $"nearest=({startPoint.X:F2},{startPoint.Y:F2},{startPoint.Z:F2}); "
                        + $"goal ({goal.X:F2},{goal.Y:F2},{goal.Z:F2}) ok={goalFound.Succeeded()} ref={goalRef} "
                        + $"nearest=({goalPoint.X:F2},{goalPoint.Y:F2},{goalPoint.Z:F2}); "
                        + $"search half-extents (3,3,3), input triangles {triangles}, "
                        + $"mesh tiles {navMesh.GetMaxTiles()}, elapsed {watch.Elapsed.TotalMilliseconds:F0} ms");
            return RefuseEndpoints("the archive mesh has no start or destination polygon", 0, 0, triangles);
        }

        var polygons = new long[4096];
        // The corridor holds at most 4,096 polygons.
        var corridor = query.FindCorridor(startRef, goalRef, startPoint, goalPoint, filter, polygons,
            out var polygonCount, polygons.Length);
        // A partial corridor that fills the buffer may be cut short, so it is refused. A shorter
        // partial corridor goes on to the end check below.
        if (!corridor.Succeeded() || polygonCount == 0 || corridor.IsPartial() && polygonCount == polygons.Length) {
            return RefuseEndpoints("the archive polygon search did not return a bounded corridor");
        }

        // The corridor stopped short of the goal polygon. It is accepted only if the last
        // polygon's boundary point nearest the goal lies inside the arrival area.
        if (polygons[polygonCount - 1] != goalRef) {
            var boundary = query.ClosestPointOnPolyBoundary(polygons[polygonCount - 1], goalPoint, out var edge);
            // Horizontal distance from the boundary point to the marker, used in the refusal text.
            var reach = MathF.Sqrt((edge.X - goal.X) * (edge.X - goal.X) + (edge.Z - goal.Z) * (edge.Z - goal.Z));
            if (!boundary.Succeeded() || !arrival.Contains(new Vector3(edge.X, edge.Y, edge.Z), goal)) {
                // Before refusing, a drop off an open edge of the start's connected polygons is
                // tried as a way down to the goal.
                if (TrySelectDescent(out var drop)) {
                    watch.Stop();
                    Journal.DebugTo(this.report, $"[archive corridor] conditional descent from ({drop.Edge.X:F2},{drop.Edge.Y:F2},{drop.Edge.Z:F2}) to "
                                + $"({drop.Landing.X:F2},{drop.Landing.Y:F2},{drop.Landing.Z:F2}); "
                                + $"the continuation reaches the destination area through {drop.ContinuationPolygons} polygons; "
                                + $"the actual landing and each continuation leg need live checks");
                    // A descent is returned with no turn points and no failure text. The drop
                    // carries the continuation, and connectivity is Joined.
                    return new ArchiveCorridor(Array.Empty<Vector3>(), string.Empty, 0, unknown.Length, triangles,
                               watch.Elapsed.TotalMilliseconds, Array.Empty<ArchiveDoor>()) {
                        ConditionalDrop = drop,
                        Connectivity = ArchiveConnectivity.Joined,
                    };
                }

                // A buffer-filling partial corridor was already refused above, so this sets
                // NotJoined on every path that reaches it.
                if (!corridor.IsPartial() || polygonCount < polygons.Length) {
                    connectivity = ArchiveConnectivity.NotJoined;
                }

                // The text lists up to 10 geometry boxes whose centre lies within 12 yalms of the
                // marker in both X and Z.
                return RefuseEndpoints($"the archive corridor ends {reach:F2} horizontal and "
                                       + $"{MathF.Abs(edge.Y - goal.Y):F2} vertical yalms from the marker, "
                                       + $"outside its arrival area at ({edge.X:F2},{edge.Y:F2},{edge.Z:F2}); "
                                       + $"nearby boxes {string.Join("; ", geometryBounds.Where(box => Math.Abs((box.Item2.X + box.Item3.X) * 0.5f - goal.X) < 12
                                                                                                        && Math.Abs((box.Item2.Z + box.Item3.Z) * 0.5f - goal.Z) < 12)
                                           .Select(box => $"{box.Item1} X[{box.Item2.X:F1},{box.Item3.X:F1}] Z[{box.Item2.Z:F1},{box.Item3.Z:F1}]").Take(10))}");
            }

            // The end point moves to the boundary point, so the straight path ends on the mesh
            // inside the arrival area.
            goalPoint = edge;
        }

        connectivity = ArchiveConnectivity.Joined;
        var straight = new DtStraightPath[4096];
        // A usable path needs at least the start and end points. A result that fills the
        // 4,096-entry buffer may be cut short and is refused.
        var channel = query.FindStraightPath(startPoint, goalPoint, polygons, polygonCount, straight, out var count,
            straight.Length, 0);
        if (!channel.Succeeded() || count < 2 || count == straight.Length) {
            return RefuseEndpoints("the archive corridor did not yield bounded turn points");
        }

        var conflicts = 0;
        string? firstConflict = null;
        // Counts boxes, not segments: after the first segment passing within 0.5 yalms of a box,
        // the inner loop breaks.
        foreach (var box in omitted) {
            for (var index = 1; index < count; index++) {
                if (!SegmentNearBounds(straight[index - 1].pos, straight[index].pos, box.Item2, box.Item3, 0.5f)) {
                    continue;
                }

                conflicts++;
                firstConflict ??= $"{box.Item1} at X [{box.Item2.X:F2},{box.Item3.X:F2}], "
                                  + $"Y [{box.Item2.Y:F2},{box.Item3.Y:F2}], "
                                  + $"Z [{box.Item2.Z:F2},{box.Item3.Z:F2}], segment {index}";
                break;
            }
        }

        if (conflicts > 0) {
            return RefuseEndpoints($"{conflicts} omitted collision bounds cross the archive corridor; "
                        + $"first {firstConflict}", conflicts, unknown.Length, triangles);
        }

        var turns = new Vector3[count];
        for (var index = 0; index < count; index++) {
            turns[index] = new Vector3(straight[index].pos.X, straight[index].pos.Y, straight[index].pos.Z);
        }

        // A door is attached when its box lies within 0.5 yalms of any segment, seen from above.
        var doors = conditionalDoors.Where(door => Enumerable.Range(1, count - 1).Any(index => SegmentNearBounds(
                straight[index - 1].pos, straight[index].pos, door.Min, door.Max, 0.5f))).ToArray();
        // Given to the checkpoint builder, which reads the turns and doors from it. The elapsed
        // time is left at 0.
        var proposed = new ArchiveCorridor(turns, string.Empty, 0, unknown.Length, triangles, 0, doors);
        var largestCorrection = 0f;
        var largestAt = default(Vector3);
        // The corridor polygon each turn point lies on, searched forward from the previous turn's.
        var cornerPolygon = new int[count];
        var searchFrom = 0;
        for (var index = 1; index < count; index++) {
            var matched = Array.IndexOf(polygons, straight[index].refs, searchFrom, polygonCount - searchFrom);
            // A turn with no polygon reference, or one not found ahead, maps to the last corridor
            // polygon. Entry 0 stays 0, the start polygon.
            cornerPolygon[index] = straight[index].refs != 0 && matched >= 0 ? matched : polygonCount - 1;
            searchFrom = cornerPolygon[index];
        }

        var largestPathCorrection = 0f;
        var largestPathAt = default(Vector3);
        // MeshHeight gives heights for checkpoints and PathMeshHeight for the polyline. A failure
        // here is refused with text NoRoute does not count as retryable.
        if (!ArchiveCheckpoints.TryBuild(proposed, bodyRadius, MeshHeight, out var checkpoints, out var path, out var failure,
                PathMeshHeight)) {
            return RefuseEndpoints("archive checkpoints could not be placed: " + failure, 0, unknown.Length, triangles);
        }

        watch.Stop();
        Journal.DebugTo(this.report, $"[archive corridor] proposed {turns.Length} turn points through {triangles} triangles in "
                    + $"{watch.Elapsed.TotalMilliseconds:F0} ms; "
                    + $"{doors.Length} conditional Auto door boxes, {unknown.Length} unknown assets; "
                    + $"{checkpoints.Length} terrain-height checkpoints, largest height correction "
                    + $"{largestCorrection:F2} at ({largestAt.X:F2},{largestAt.Z:F2}); polyline of {path.Length} points, "
                    + $"largest polyline height correction {largestPathCorrection:F2} at "
                    + $"({largestPathAt.X:F2},{largestPathAt.Z:F2})");
        return new ArchiveCorridor(turns, string.Empty, 0, unknown.Length, triangles, watch.Elapsed.TotalMilliseconds,
            doors) {
            Checkpoints = checkpoints,
            Path = path,
        };

        // The mesh height at a point. A point on a chord of the corridor is
        // answered from the polygons between that chord's two turns, without a
        // height limit; any other point from the whole corridor within six
        // yalms. Failing those, the nearest polygon directly beneath or above.
        float? MeshHeight(Vector3 point) {
            // Corrections are measured from point.Y and tracked in largestCorrection and
            // largestAt, which the success log reports.
            var center = ToRecast(point);
            var firstPolygon = 0;
            var lastPolygon = polygonCount - 1;
            var tolerance = 6f;
            // The first chord the point lies on, within 0.01 yalms, narrows the search to the
            // polygons between that chord's turns and removes the 6-yalm limit.
            for (var i = 1; i < count; i++) {
                if (OnChord(point, straight[i - 1].pos, straight[i].pos)) {
                    firstPolygon = cornerPolygon[i - 1];
                    lastPolygon = cornerPolygon[i];
                    tolerance = float.PositiveInfinity;
                    break;
                }
            }

            float? answer = null;
            // The surface closest in height to the point wins. Polygons whose height lookup fails
            // or is not finite are skipped.
            for (var i = firstPolygon; i <= lastPolygon; i++) {
                var heightFound = query.GetPolyHeight(polygons[i], center, out var height);
                if (heightFound.Succeeded() && float.IsFinite(height) && MathF.Abs(height - point.Y) <= tolerance
                    && (answer is null || MathF.Abs(height - point.Y) < MathF.Abs(answer.Value - point.Y))) {
                    answer = height;
                }
            }

            if (answer is { } at) {
                var lift = MathF.Abs(at - point.Y);
                if (lift > largestCorrection) {
                    largestCorrection = lift;
                    largestAt = point;
                }
                return at;
            }

            // The fallback looks for a polygon within 0.2 yalms across and 6 up or down. The point
            // it finds must be within 0.15 horizontally and 6 vertically, or there is no height.
            var near = query.FindNearestPoly(center, new RcVec3f(0.2f, 6, 0.2f), filter, out var polyRef,
                out var heightPoint, out _);
            if (!near.Succeeded() || polyRef == 0 || !float.IsFinite(heightPoint.Y)
                || MathF.Abs(heightPoint.X - point.X) > 0.15f || MathF.Abs(heightPoint.Z - point.Z) > 0.15f
                || MathF.Abs(heightPoint.Y - point.Y) > 6) {
                return null;
            }

            var nearLift = MathF.Abs(heightPoint.Y - point.Y);
            if (nearLift > largestCorrection) {
                largestCorrection = nearLift;
                largestAt = point;
            }
            return heightPoint.Y;
        }

        // The same measurement as MeshHeight, with the largest correction of the
        // polyline kept apart from that of the checkpoints.
        float? PathMeshHeight(Vector3 point) {
            // The checkpoint statistics are saved and restored around the shared call, so polyline
            // points update only the path's own largest correction.
            var checkpointLargest = largestCorrection;
            var checkpointAt = largestAt;
            var height = MeshHeight(point);
            if (height is { } found && MathF.Abs(found - point.Y) > largestPathCorrection) {
                largestPathCorrection = MathF.Abs(found - point.Y);
                largestPathAt = point;
            }
            largestCorrection = checkpointLargest;
            largestAt = checkpointAt;
            return height;
        }

        // When the start's connected polygons do not include the destination,
        // looks for a short drop off one of their open edges onto a polygon
        // from which the arrival area is reached, and keeps the shortest.
        bool TrySelectDescent(out ArchiveDrop selected) {
            selected = default;
            // Breadth-first walk over polygon links from the start. It gathers the polygons joined
            // to it and gives up once more than 512 are found.
            var component = new HashSet<long> { startRef };
            var pending = new Queue<long>();
            pending.Enqueue(startRef);
            while (pending.Count > 0) {
                cancellation.ThrowIfCancellationRequested();
                if (component.Count > 512) {
                    this.report("[archive corridor] the disconnected start component exceeds the bounded descent inspection");
                    return false;
                }

                var current = pending.Dequeue();
                navMesh.GetTileAndPolyByRefUnsafe(current, out var tile, out var poly);
                var link = poly.firstLink;
                while (link != DtDetour.DT_NULL_LINK) {
                    var next = tile.links[link].refs;
                    if (next != 0 && component.Add(next)) {
                        pending.Enqueue(next);
                    }

                    link = tile.links[link].next;
                }
            }
            // A start that is linked to the goal polygon needs no descent.
            if (component.Contains(goalRef)) {
                return false;
            }

            var shortest = float.PositiveInfinity;
            // One placement per landing polygon and edge midpoint is tried once.
            var considered = new HashSet<(long Landing, int X, int Z)>();
            var continuations = 0;

            foreach (var upperRef in component) {
                navMesh.GetTileAndPolyByRefUnsafe(upperRef, out var tile, out var poly);
                var center = navMesh.GetPolyCenter(upperRef);
                // Only edges with no neighbour are used as places to drop from.
                for (var side = 0; side < poly.vertCount; side++) {
                    if (poly.neis[side] != 0) {
                        continue;
                    }

                    // Vertex indices are multiplied by 3 to address the flat x, y, z vertex array.
                    // The edge's midpoint is the drop-off point.
                    var vertex0 = poly.verts[side] * 3;
                    var vertex1 = poly.verts[(side + 1) % poly.vertCount] * 3;
                    var upperX = (tile.data.verts[vertex0] + tile.data.verts[vertex1]) * 0.5f;
                    var upperY = (tile.data.verts[vertex0 + 1] + tile.data.verts[vertex1 + 1]) * 0.5f;
                    var upperZ = (tile.data.verts[vertex0 + 2] + tile.data.verts[vertex1 + 2]) * 0.5f;
                    // The outward direction is taken from the polygon centre to the edge midpoint
                    // in X and Z. A zero-length direction normalises to NaN and is skipped.
                    var normal = Vector2.Normalize(new Vector2(upperX - center.X, upperZ - center.Z));
                    if (!float.IsFinite(normal.X) || !float.IsFinite(normal.Y)) {
                        continue;
                    }

                    var upperPoint = new RcVec3f(upperX, upperY, upperZ);
                    var upperCorridor = new long[4096];
                    // The walk from the start must end on the edge's own polygon, or this edge is
                    // skipped.
                    var reachedUpper = query.FindCorridor(startRef, upperRef, startPoint, upperPoint, filter,
                        upperCorridor, out var upperPolygonCount, upperCorridor.Length);
                    if (!reachedUpper.Succeeded() || upperPolygonCount == 0
                                                  || upperCorridor[upperPolygonCount - 1] != upperRef) {
                        continue;
                    }

                    var upperStraight = new DtStraightPath[4096];
                    var straightUpper = query.FindStraightPath(startPoint, upperPoint, upperCorridor,
                        upperPolygonCount, upperStraight, out var upperTurns, upperStraight.Length, 0);
                    if (!straightUpper.Succeeded() || upperTurns == 0) {
                        continue;
                    }

                    var upperLength = Length(upperStraight, upperTurns);
                    // Landings are sampled 0.5 to 6 yalms out from the edge in 0.5 steps, and 1 to
                    // 8 yalms below it, with a search box 0.2 wide and 0.3 tall.
                    for (var depth = 1; depth <= 12; depth++) {
                        var distance = depth * 0.5f;
                        var landingX = upperX + normal.X * distance;
                        var landingZ = upperZ + normal.Y * distance;
                        for (var fall = 1; fall <= 8; fall++) {
                            var landingFound = query.FindNearestPoly(new RcVec3f(landingX, upperY - fall,
                                landingZ), new RcVec3f(0.2f, 0.3f, 0.2f), filter, out var landingRef,
                                out var landing, out _);
                            // A landing must be outside the start's polygons, between 0.6 and 8
                            // yalms below the edge, and within 0.2 of the sample across. The key
                            // on a 0.1 grid comes last, so only otherwise valid landings are
                            // recorded. A midpoint at (12.34, 56.78) gives (123, 567).
                            if (!landingFound.Succeeded() || landingRef == 0 || component.Contains(landingRef)
                                                          || upperY - landing.Y < 0.6f
                                                          || upperY - landing.Y > 8
                                                          || MathF.Abs(landing.X - landingX) > 0.2f
                                                          || MathF.Abs(landing.Z - landingZ) > 0.2f
                                                          || !considered.Add((landingRef, (int)(upperX * 10),
                                                              (int)(upperZ * 10)))) {
                                continue;
                            }

                            var lowerCorridor = new long[4096];
                            // A lower walk that fills its buffer may be cut short and is skipped.
                            var reachedLower = query.FindCorridor(landingRef, goalRef, landing, goalPoint, filter,
                                lowerCorridor, out var lowerPolygonCount, lowerCorridor.Length);
                            if (!reachedLower.Succeeded() || lowerPolygonCount == 0
                                                          || lowerPolygonCount == lowerCorridor.Length) {
                                continue;
                            }

                            // As for the main corridor, the lower walk must end with a boundary
                            // point inside the arrival area.
                            var boundaryFound = query.ClosestPointOnPolyBoundary(lowerCorridor[lowerPolygonCount - 1],
                                goalPoint, out var lowerBoundary);
                            if (!boundaryFound.Succeeded()
                                || !arrival.Contains(new Vector3(lowerBoundary.X, lowerBoundary.Y, lowerBoundary.Z), goal)) {
                                continue;
                            }

                            var lowerStraight = new DtStraightPath[4096];
                            var straightLower = query.FindStraightPath(landing, lowerBoundary, lowerCorridor,
                                lowerPolygonCount, lowerStraight, out var lowerTurns, lowerStraight.Length, 0);
                            if (!straightLower.Succeeded() || lowerTurns == 0) {
                                continue;
                            }

                            // Both walked legs and the drop segment itself must clear every
                            // omitted box by the body radius, seen from above.
                            if (CrossesOmitted(upperStraight, upperTurns) || CrossesOmitted(lowerStraight, lowerTurns)
                                || omitted.Any(bounds => SegmentNearBounds(upperPoint, landing,
                                    bounds.Item2, bounds.Item3, bodyRadius))) {
                                continue;
                            }

                            var lowerPoints = Enumerable.Range(0, lowerTurns)
                                .Select(index => new Vector3(lowerStraight[index].pos.X, lowerStraight[index].pos.Y,
                                    lowerStraight[index].pos.Z))
                                .ToArray();
                            // Doors for the continuation use the body radius as the margin, where
                            // the main corridor uses 0.5.
                            var lowerDoors = conditionalDoors.Where(door => Enumerable.Range(1, lowerTurns - 1).Any(index => SegmentNearBounds(
                                lowerStraight[index - 1].pos, lowerStraight[index].pos, door.Min, door.Max, bodyRadius))).ToArray();
                            // The lower leg's heights come from HeightBeneathOrAbove. MeshHeight only answers along the
                            // main corridor.
                            if (!ArchiveCheckpoints.TryBuild(new ArchiveCorridor(lowerPoints, string.Empty, 0, unknown.Length,
                                    triangles, 0, lowerDoors), bodyRadius, HeightBeneathOrAbove, out var continuation, out var pathPoints, out _, null)) {
                                continue;
                            }

                            // Walked length to the edge, the step out to the landing, and the lower leg.
                            var total = upperLength + distance + Length(lowerStraight, lowerTurns);
                            continuations++;
                            if (total < shortest) {
                                shortest = total;
                                selected = new ArchiveDrop(
                                    new Vector3(upperX, upperY, upperZ),
                                    new Vector3(landing.X, landing.Y, landing.Z),
                                    lowerPolygonCount, continuation, pathPoints);
                            }
                        }
                    }
                }
            }
            Journal.DebugTo(this.report, $"[archive corridor] {component.Count} start polygons, {considered.Count} inspected lower "
                        + $"candidates, {continuations} conditional continuations within the arrival area");
            // True when at least one continuation passed every check. selected then holds the
            // shortest.
            return continuations > 0;
        }

        // This is the same beneath-or-above lookup as MeshHeight's last step, with no corridor and no
        // correction statistics.
        float? HeightBeneathOrAbove(Vector3 point) {
            // Accepts a surface within 0.15 yalms horizontally and 6 vertically of the point, and
            // otherwise returns null.
            var found = query.FindNearestPoly(ToRecast(point), new RcVec3f(0.2f, 6, 0.2f), filter,
                out var polyRef, out var resolved, out _);
            return found.Succeeded() && polyRef != 0 && float.IsFinite(resolved.Y)
                                     && MathF.Abs(resolved.X - point.X) <= 0.15f
                                     && MathF.Abs(resolved.Z - point.Z) <= 0.15f
                                     && MathF.Abs(resolved.Y - point.Y) <= 6
                ? resolved.Y : null;
        }

        // With one turn or none, the index range is empty and nothing crosses.
        bool CrossesOmitted(DtStraightPath[] legs, int legCount) => omitted.Any(bounds => Enumerable.Range(1, legCount - 1)
            .Any(index => SegmentNearBounds(legs[index - 1].pos, legs[index].pos, bounds.Item2, bounds.Item3, bodyRadius)));

        // Appends both endpoints to the log text, and copies the connectivity reached so far onto
        // the refusal.
        ArchiveCorridor RefuseEndpoints(string why, int crossing = 0, int uncertain = 0, int included = 0) =>
            this.Refuse(watch, pass, why, crossing, uncertain, included,
                $" from ({start.X:F2},{start.Y:F2},{start.Z:F2}) to ({goal.X:F2},{goal.Y:F2},{goal.Z:F2})") with {
                    Connectivity = connectivity,
                };
    }

    private ArchiveCorridor Refuse(Stopwatch watch, string pass, string why, int crossing = 0,
                                   int uncertain = 0, int included = 0, string ends = "") {
        // Stops the caller's stopwatch, so the reported time covers the pass up to this refusal.
        watch.Stop();
        this.report($"[archive corridor] {pass} pass: {why}{ends} after {watch.Elapsed.TotalMilliseconds:F0} ms; "
                    + $"{included} triangles, {crossing} crossing omitted bounds, {uncertain} unknown assets");
        // The refusal carries no turns and no doors. The why text is the failure that NoRoute
        // inspects.
        return new ArchiveCorridor(Array.Empty<Vector3>(), why, crossing, uncertain, included,
            watch.Elapsed.TotalMilliseconds, Array.Empty<ArchiveDoor>());
    }

    /// <summary>
    ///     A plan could not read the territory's layouts: it stops with the
    ///     reason stated rather than building over nothing.
    /// </summary>
    internal static ArchiveLayouts NoLayouts(string why) => new(why, [], [], string.Empty, 0);

    // Which layers of the territory's layout files would be created for the
    // given layout state, or why the layouts could not be read.
    public static async Task<string> PredictLayers(IArchiveFileSource source, string root,
                                                   ArchiveLayoutState state, CancellationToken cancellation) {
        // Returns the failure if there is one, and the layer summary otherwise.
        var layouts = await ReadLayouts(source, root, state, cancellation).ConfigureAwait(false);
        return layouts.Failure.Length > 0 ? layouts.Failure : layouts.Summary;
    }

    // Reads every layout file the territory scene names and classifies each
    // file's layers against the layout state.
    internal static async Task<ArchiveLayouts> ReadLayouts(IArchiveFileSource source, string root,
                                                           ArchiveLayoutState state, CancellationToken cancellation) {
        // The scene is named after the root's last segment. A root "bg/a/b/c" reads
        // "bg/a/b/c/level/c.lvb".
        var name = root[(root.LastIndexOf('/') + 1)..];
        var scenePath = root + "/level/" + name + ".lvb";
        var resource = await source.Read<FileResource>(scenePath, cancellation).ConfigureAwait(false);
        if (resource is null) {
            return NoLayouts("the territory scene " + scenePath + " was absent");
        }

        ArchiveScene scene;
        try {
            // Only InvalidDataException is turned into a stated refusal; other exceptions
            // propagate.
            scene = ArchiveLayoutReader.Scene(resource.Data);
        } catch (InvalidDataException error) {
            return NoLayouts("the territory scene " + scenePath + " could not be read: " + error.Message);
        }

        // Scenes that embed layer groups, or list no external ones, are refused.
        if (!scene.ExternalLayerGroups || scene.EmbeddedLayerGroups != 0) {
            return NoLayouts("the territory scene " + scenePath + " embeds its layer groups, which the planner does not read");
        }

        var selection = ArchiveLayerSelection.Choose(scene, state);
        var files = new List<ArchiveLayoutFile>();
        var unknown = new List<string>();
        var summary = new List<string>();
        var haveBase = false;
        var loadedLayers = 0;
        foreach (var path in scene.LayerGroups) {
            cancellation.ThrowIfCancellationRequested();
            // The base background layout is the one file whose absence or read failure ends the
            // read.
            var isBase = path == root + "/level/bg.lgb";
            LgbFile? lgb;
            // For other files, a failed read is recorded and skipped. Cancellation and failures of
            // the base file propagate.
            try {
                lgb = await source.Read<LgbFile>(path, cancellation).ConfigureAwait(false);
            } catch (Exception error) when (error is not OperationCanceledException && !isBase) {
                // One extra file's bad parse must leave everything else readable.
                unknown.Add($"layout could not be read: {path} ({error.GetType().Name})");
                summary.Add(Path.GetFileName(path) + " unreadable");
                continue;
            }

            if (lgb is null) {
                // The base file alone is required.
                if (isBase) {
                    return NoLayouts("the territory base background layout was absent");
                }

                unknown.Add("layout is absent: " + path);
                summary.Add(Path.GetFileName(path) + " absent");
                continue;
            }

            // Set once the base file has been read, whatever its position in the scene's list.
            haveBase |= isBase;
            var instances = ArchiveLayoutReader.LgbInstances(lgb.Data, lgb.Layers);
            var layers = ArchiveLayoutReader.LgbLayers(lgb.Data, lgb.Layers);
            var loads = new LayerLoad[layers.Length];
            var reasons = new string[layers.Length];
            // Each layer is classified once against the selection chosen from the scene and state,
            // and its reason is kept beside it.
            for (var layer = 0; layer < layers.Length; layer++) {
                loads[layer] = selection.Classify(layers[layer], out reasons[layer]);
            }

            var loaded = loads.Count(load => load == LayerLoad.Loaded);
            var unknownCount = loads.Count(load => load == LayerLoad.Unknown);
            loadedLayers += loaded;
            // Example: 9 layers with 5 loaded and 1 unknown read "5 created, 3 not, 1 unknown".
            summary.Add($"{Path.GetFileName(path)} {loaded} created, {layers.Length - loaded - unknownCount} not, {unknownCount} unknown");
            files.Add(new ArchiveLayoutFile(path, lgb, instances, layers, loads, reasons));
        }

        // A scene that never lists the base layout is refused after every other file has been
        // read.
        if (!haveBase) {
            return NoLayouts("the territory scene does not list its base background layout");
        }

        // The live layer count is formatted with the invariant culture when the state is ready,
        // and is otherwise described as unverified.
        return new ArchiveLayouts(string.Empty, [.. files], [.. unknown],
            $"scene {scenePath}: {selection.Description}; {string.Join(", ", summary)}; {loadedLayers} layers "
            + $"created, the live layout holds {(state.Ready ? state.Layers.ToString(System.Globalization.CultureInfo.InvariantCulture) : "an unverified count")}",
            loadedLayers);
    }

    private static RcVec3f ToRecast(Vector3 point) => new(point.X, point.Y, point.Z);

    // Whether the point lies on the chord, within a small tolerance.
    private static bool OnChord(Vector3 point, RcVec3f a, RcVec3f b) {
        // Projects the point onto the segment, clamped to its ends, and accepts a squared distance
        // of 0.0001 or less, which is 0.01 yalms.
        var origin = new Vector3(a.X, a.Y, a.Z);
        var delta = new Vector3(b.X, b.Y, b.Z) - origin;
        var lengthSquared = delta.LengthSquared();
        // Written as a negated comparison so a zero-length or NaN chord returns false.
        if (!(lengthSquared > 0)) {
            return false;
        }

        var progress = Math.Clamp(Vector3.Dot(point - origin, delta) / lengthSquared, 0, 1);
        return Vector3.DistanceSquared(origin + delta * progress, point) <= 0.0001f;
    }

    /// <summary>
    /// Distance in X and Z only; height is ignored.
    /// </summary>
    private static float Horizontal(RcVec3f a, RcVec3f b) =>
        MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));

    /// <summary>
    /// Requires a 20-yalm inset. For a rectangle with X 20 to 230, X from 40 to 210 is accepted.
    /// </summary>
    private static bool InsidePreparedArea(Vector3 point, PreparedZone area) =>
        point.X >= area.MinX + 20 && point.X <= area.MaxX - 20
        && point.Z >= area.MinZ + 20 && point.Z <= area.MaxZ - 20;

    // Whether the segment passes within the margin of the bounds, seen from above.
    private static bool SegmentNearBounds(RcVec3f a, RcVec3f b, Vector3 minimum, Vector3 maximum, float margin) {
        // Clips the segment against the box grown by the margin on X and then Z, keeping the
        // fraction of the segment inside. Height is not checked.
        var low = 0f;
        var high = 1f;
        if (!Clip(a.X, b.X - a.X, minimum.X - margin, maximum.X + margin, ref low, ref high)
            || !Clip(a.Z, b.Z - a.Z, minimum.Z - margin, maximum.Z + margin, ref low, ref high)) {
            return false;
        }

        return low <= high;
    }

    private static bool Clip(float start, float delta, float minimum, float maximum, ref float low, ref float high) {
        // A segment parallel to this axis is inside only if its start lies between the limits.
        if (MathF.Abs(delta) < 1e-6f) {
            return start >= minimum && start <= maximum;
        }

        // Fractions along the segment where it crosses each limit. Start 0 with delta 10 against
        // limits 2 and 4 gives 0.2 and 0.4.
        var enter = (minimum - start) / delta;
        var exit = (maximum - start) / delta;
        if (enter > exit) {
            (enter, exit) = (exit, enter);
        }

        // Narrows the shared interval, so the second axis clips what the first left.
        low = MathF.Max(low, enter);
        high = MathF.Min(high, exit);
        return low <= high;
    }

    // Whether a refusal is one that a wider mesh could change. Anything else
    // (a genuine answer, or a cancelled plan) stands.
    internal static bool NoRoute(ArchiveCorridor first) =>
        !first.HasPath && (first.OmittedBounds != 0
                           || first.Failure.StartsWith("the archive corridor ends", StringComparison.Ordinal)
                           || first.Failure.StartsWith("the archive polygon search", StringComparison.Ordinal)
                           || first.Failure.StartsWith("the archive mesh has no reachable area", StringComparison.Ordinal)
                           || first.Failure.StartsWith("the archive mesh has no start", StringComparison.Ordinal));

    /// <summary>
    /// Sums horizontal segment lengths. With fewer than two points the length is 0.
    /// </summary>
    internal static float Length(DtStraightPath[] path, int count) {
        float result = 0;
        for (var index = 1; index < count; index++) {
            result += Horizontal(path[index - 1].pos, path[index].pos);
        }

        return result;
    }
}
