using System.Diagnostics;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using DotRecast.Detour;
using XivAccess.Diagnostics;

namespace XivAccess.World;

/// <summary>
/// One zone's map, under an owner that owns the one archive handle, the
/// metadata files, and the session directory. A store zone survives
/// leaving, keeps building at a measured rate, and serves every plan that
/// asks for it until its directory is too large, when the least valuable
/// files go; the current zone's deleting store goes too, and nothing
/// carries to the next one. A newly sighted zone displaces an older
/// current-zone store first.
/// </summary>
internal sealed partial class ZoneMap
{
    static readonly TimeSpan ResortInterval = TimeSpan.FromSeconds(5.0);

    readonly ArchiveZoneMaps owner;
    readonly object gate = new();
    readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly CancellationTokenSource cancel;
    TaskCompletionSource? unleased;
    TaskCompletionSource? idle;
    int leases;
    int inFlight;
    int urgent;
    Task finished = Task.CompletedTask;

    /// <summary>
    /// The build queue: sorting it needs a player, so without one the
    /// queue keeps its key order.
    /// </summary>
    int[] order = [];
    int orderAt;
    long sortedAt;
    bool exhausted;
    bool stopped;
    int storedCount;
    int builtStill;
    int builtMoving;

    public ZoneMap(ArchiveZoneMaps owner, string root, ArchiveLayoutState layout, ArchiveTileStore store,
        ZoneMapPurpose purpose, bool background, CancellationToken parent)
    {
        this.owner = owner;
        Root = root;
        Layout = layout;
        Selection = layout.SelectionKey;
        Store = store;
        Purpose = purpose;
        Background = background;
        cancel = CancellationTokenSource.CreateLinkedTokenSource(parent);
        cancel.Token.Register(Pulse);
    }

    public string Root { get; }
    public ArchiveLayoutState Layout { get; }
    public string Selection { get; }
    public ArchiveTileStore Store { get; }
    public ZoneMapPurpose Purpose { get; }
    public bool Background { get; }
    public CancellationToken Token => cancel.Token;
    public bool Retired { get; set; }
    public ArchiveZoneInputs? Inputs { get; private set; }
    public double KeyMilliseconds { get; private set; }
    public long BuildMilliseconds { get; private set; }
    public int BuiltTiles { get; private set; }
    public int InputCount { get; private set; }
    /// <summary>Planners read this while builders store tiles, so it cannot wait for a lock.</summary>
    public int StoredCount => Volatile.Read(ref storedCount);
    /// <summary>The stored file length of each tile; -1 until measured or when nothing is stored.</summary>
    public long[] Stored { get; private set; } = [];
    /// <summary>The same tiles' payload lengths; -1 until measured or when nothing is stored.</summary>
    public long[] Payload { get; private set; } = [];
    public double WorstTileMilliseconds => worstTileMilliseconds;
    public int Leases => Volatile.Read(ref leases);
    public Task Finished => finished;
    public string Failure { get; private set; } = string.Empty;
    /// <summary>A map that reached nothing stores no ready, so it is never reused.</summary>
    public bool Reusable => State != ZoneMapState.Cancelled
        && !ready.Task.IsFaulted && !ready.Task.IsCanceled;
    /// <summary>
    /// The only source an owner dispatches from.
    /// </summary>
    public PreparedZone? Prepared { get => Volatile.Read(ref prepared); set => Volatile.Write(ref prepared, value); }
    PreparedZone? prepared;
    /// <summary>
    /// The recorded view of this build; the two fields are replaced together.
    /// </summary>
    public int ObservedBuilt { get; private set; }
    public double ObservedBusy { get; private set; }
    double busyMilliseconds;
    double worstTileMilliseconds;
    /// <summary>The manifest the store held before this build wrote its own.</summary>
    ArchiveZoneManifest? previous;
    public volatile ZoneMapState State;

    public TileRange Whole => new(0, Inputs!.TilesX - 1, 0, Inputs.TilesZ - 1);
    public int StoredTiles => Stored.Count(length => length >= 0);
    public long StoredBytes => Stored.Where(length => length >= 0).Sum();
    public void Start() => finished = Task.Run(RunAsync);
    public void MarkObserved(int built, double busy) { ObservedBuilt = built; ObservedBusy = busy; }

    /// <summary>
    /// Counted apart from the waiting it answers: this is what the log says
    /// each build paused for.
    /// </summary>
    int planPauses;
    public void NotePlanPause() => Interlocked.Increment(ref planPauses);

    public void Cancel()
    {
        try
        {
            cancel.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
    public Task ReadyAsync(CancellationToken cancellation) => ready.Task.WaitAsync(cancellation);

    /// <summary>
    /// One consumer using the map; until every one is done the owner must
    /// not release the archive. A resident plan holds this so the background
    /// build winds down before its handle is freed.
    /// </summary>
    public ZoneLease Lease()
    {
        Interlocked.Increment(ref leases);
        return new ZoneLease(this);
    }

    internal void Unlease()
    {
        /// <summary>
        /// Decided under <see cref="gate"/>, which <see cref="WhenUnleasedAsync"/>
        /// decides under: left out, a release between a reader's read and its
        /// write waits on a task nobody will answer.
        /// </summary>
        if (Interlocked.Decrement(ref leases) != 0)
            return;
        lock (gate)
        {
            unleased?.TrySetResult();
            unleased = null;
        }
    }
    public Task WhenUnleasedAsync()
    {
        lock (gate)
        {
            // Read under the gate, which Unlease also takes, so a release cannot slip between this
            // check and the creation of the task below.
            if (Volatile.Read(ref leases) == 0)
                return Task.CompletedTask;
            // Reused by every waiter until the count reaches zero, when Unlease answers it and
            // clears it.
            unleased ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            return unleased.Task;
        }
    }

    /// <summary>Wakes a waiter to re-read the settings.</summary>
    public void Pulse()
    {
        lock (gate)
            Monitor.PulseAll(gate);
    }

    /// <summary>
    /// Stops new tiles and waits for the ones in hand, so a plan can build
    /// a missing tile against the archive itself. Calls nest, and a resume
    /// returns only once every counted call has been resumed. The waiting
    /// task carries the cancellation, so a plan that stops does not stay
    /// stopped behind a build that never winds down.
    /// </summary>
    public async Task<IDisposable> PauseBackgroundAsync(CancellationToken cancellation)
    {
        Task wait;
        lock (gate)
        {
            // Counted before the wait is chosen, so Next stops handing out tiles at once even
            // while tiles already in hand finish.
            urgent++;
            // With no tile in flight there is nothing to drain, so the pause takes effect
            // immediately.
            if (inFlight == 0)
                wait = Task.CompletedTask;
            else
            {
                // One task answers every pause waiting on the same drain; Work completes it and
                // clears it when inFlight reaches zero.
                idle ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                wait = idle.Task;
            }
        }
        // Created before the await so a cancelled or faulted wait still undoes the increment of
        // urgent.
        var resume = new Resume(this);
        try
        {
            await wait.WaitAsync(cancellation).ConfigureAwait(false);
        }
        catch
        {
            resume.Dispose();
            throw;
        }
        return resume;
    }

    sealed class Resume(ZoneMap map) : IDisposable
    {
        int done;

        public void Dispose()
        {
            // Exchange makes a second Dispose a no-op, so urgent is decremented once per pause
            // even when both the failure path and the caller dispose.
            if (Interlocked.Exchange(ref done, 1) != 0)
                return;
            lock (map.gate)
            {
                // Decremented under the gate and followed by PulseAll, so workers parked in Next
                // see urgent fall to zero and take tiles again.
                map.urgent--;
                Monitor.PulseAll(map.gate);
            }
            map.ReleaseGeometryIfIdle();
        }
    }

    /// <summary>
    /// The zone's geometry: held while the map is a candidate, a patch or
    /// something is being built, and dropped when it has no tiles left.
    /// Extraction takes seconds, so it happens once and everything works from
    /// memory; the keys are computed then, not when a build needs them.
    /// </summary>
    public async Task<ArchiveZoneGeometry> GeometryAsync(ArchiveMapSettings settings, CancellationToken cancellation)
    {
        // Once geometry is held, every later call returns it without extracting or taking a slot
        // again.
        if (Inputs!.Geometry is { } held)
            return held;
        var clock = Stopwatch.StartNew();
        // The slot is handed back only on failure here; on success it stays with the adopted
        // geometry and ReleaseGeometryIfIdle returns it.
        await owner.AcquireSlotAsync(this, cancellation).ConfigureAwait(false);
        try
        {
            var fresh = await ArchiveZoneInputs.ExtractAsync(owner.Source, Root, Layout, _ => { }, cancellation)
                .ConfigureAwait(false);
            if (!fresh.Usable || fresh.Geometry is null)
                throw new InvalidDataException("the zone could not be read again: " + fresh.Failure);
            await fresh.ComputeKeysAsync(
                (count, work) => ArchiveTileBuildPool.RunAsync(Root + " keys", count, settings.Workers, work,
                    null, owner.Report, cancellation)).ConfigureAwait(false);
            /// <summary>
            /// The map's keys are the ones the stored tiles were agreed to: a
            /// zone that changed between two connections is not that zone, so a
            /// miss here would be built against its own mesh while the tile
            /// beside it carries the old one's.
            /// </summary>
            if (fresh.Keys.Length != Inputs.Keys.Length
                || !fresh.Keys.Zip(Inputs.Keys).All(pair => pair.First.Input == pair.Second.Input
                    && pair.First.Hash.AsSpan().SequenceEqual(pair.Second.Hash)))
                throw new InvalidDataException("the zone's archive input changed between two reads in one session");
            // Adopted under the gate, which ReleaseGeometryIfIdle also takes, so a release cannot
            // drop it midway.
            lock (gate)
                Inputs.AdoptGeometry(fresh.Geometry);
            Journal.DebugTo(owner.Report, $"[archive timing] {Root} geometry read again for missing tiles in "
                + $"{clock.Elapsed.TotalMilliseconds:F0} ms; every key matched");
            return fresh.Geometry;
        }
        catch
        {
            owner.ReleaseSlot(this);
            throw;
        }
    }

    /// <summary>After a missing tile has been built: give the geometry back when nothing else needs it.</summary>
    public void ReleaseGeometryIfIdle()
    {
        bool release;
        lock (gate)
        {
            release = urgent == 0 && State is not (ZoneMapState.Building or ZoneMapState.Extracting);
            if (release)
                Inputs?.ReleaseGeometry();
        }
        if (release)
            owner.ReleaseSlot(this);
    }

    public void ReleaseAll()
    {
        lock (gate)
        {
            Inputs?.ReleaseGeometry();
        }
        Prepared = null;
        owner.ReleaseSlot(this);
    }

    public void RecordRouteBuild(int built, double wallMilliseconds, double busy)
    {
        lock (gate)
        {
            BuiltTiles += built;
            BuildMilliseconds += (long)wallMilliseconds;
            busyMilliseconds += busy;
        }
        // Recounted from Stored rather than incremented, so a tile that both a plan and the census
        // marked is not counted twice.
        storedCount = StoredTiles;
    }

    public MapObservation Observation()
    {
        lock (gate)
            return new MapObservation(Root, InputCount, StoredTiles, StoredBytes, BuiltTiles, busyMilliseconds,
                owner.Workers);
    }

    /// <summary>
    /// The store's record of this map: every tile of the frame with input, by its place and key, so
    /// a sweep keeps them, with what is stored and built so far. A store that cannot be written is
    /// reported; the tiles themselves stay usable.
    /// </summary>
    public void WriteManifest()
    {
        var inputs = Inputs;
        if (inputs is null || !inputs.Usable)
            return;
        var keys = new List<(int X, int Z, byte[] Data)>();
        for (var index = 0; index < inputs.Keys.Length; index++)
        {
            if (inputs.Keys[index].Input != TileInput.Triangles)
                continue;
            var (x, z) = inputs.Tile(index);
            keys.Add((x, z, inputs.Keys[index].Hash));
        }
        try
        {
            lock (gate)
                Store.WriteManifest(new ArchiveZoneManifest(Root, Selection, inputs.Territory, inputs.FrameMin,
                    inputs.FrameMax, inputs.TilesX, inputs.TilesZ, [.. keys], StoredBytes, BuildMilliseconds, DateTime.UtcNow)
                {
                    BuiltTiles = BuiltTiles,
                    Workers = owner.Workers,
                    Complete = StoredCount >= InputCount,
                    CheckedVersion = owner.GameVersion,
                });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            owner.Report.Invoke($"[map store] {Root}: the manifest could not be written: {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// What the store holds for this map, one metadata read per tile: a
    /// map reused for several questions walks its directory once instead
    /// of reasking the disk for every target on the way.
    /// </summary>
    public void Census()
    {
        var keys = Inputs!.Keys;
        for (var index = 0; index < keys.Length; index++)
        {
            // A tile without triangle input, or with nothing in the store, is marked -1 in both
            // arrays, so StoredTiles and StoredBytes skip it.
            if (keys[index].Input != TileInput.Triangles || !Store.StoredSizes(keys[index], out var length,
                    out var payload))
            {
                Stored[index] = Payload[index] = -1;
                continue;
            }
            Stored[index] = length;
            Payload[index] = ArchiveTileStore.Format1Length(payload);
        }
        storedCount = StoredTiles;
    }

    /// <summary>Tiles of the frame overlapping an XZ rectangle, or an empty range when none does.</summary>
    public TileRange Range(float minX, float maxX, float minZ, float maxZ, float padding)
    {
        var width = ArchiveNavMeshBuilder.TileWidth;
        // Tile coordinates are counted from the frame's minimum corner. With a width of 32, a
        // FrameMin.X of -100 and a padding of 4, minX = -40 gives floor((-40 - 4 + 100) / 32) = 1.
        var tx0 = (int)MathF.Floor((minX - padding - Inputs!.FrameMin.X) / width);
        var tx1 = (int)MathF.Floor((maxX + padding - Inputs.FrameMin.X) / width);
        var tz0 = (int)MathF.Floor((minZ - padding - Inputs.FrameMin.Z) / width);
        var tz1 = (int)MathF.Floor((maxZ + padding - Inputs.FrameMin.Z) / width);
        // A rectangle wholly outside the frame returns X1 < X0 and Z1 < Z0, so loops over the
        // range run zero times.
        if (tx1 < 0 || tz1 < 0 || tx0 >= Inputs.TilesX || tz0 >= Inputs.TilesZ)
            return new(0, -1, 0, -1);
        return new(Math.Max(0, tx0), Math.Min(Inputs.TilesX - 1, tx1),
            Math.Max(0, tz0), Math.Min(Inputs.TilesZ - 1, tz1));
    }

    /// <summary>Tiles of a range that have input, by index.</summary>
    public List<int> InputIndices(TileRange range)
    {
        var indices = new List<int>();
        for (var tz = range.Z0; tz <= range.Z1; tz++)
            for (var tx = range.X0; tx <= range.X1; tx++)
            {
                // Tiles are indexed row-major by Z: index = tz * TilesX + tx. Work and
                // SortByDistance invert this with % and /.
                var index = tz * Inputs!.TilesX + tx;
                if (Inputs.Keys[index].Input == TileInput.Triangles)
                    indices.Add(index);
            }
        return indices;
    }

    public int InputTiles(TileRange range) => InputIndices(range).Count;
    public bool AllStored(TileRange range) => InputIndices(range).All(index => Stored[index] >= 0);

    async Task RunAsync()
    {
        var clock = Stopwatch.StartNew();
        var workers = 0;
        try
        {
            await owner.AcquireSlotAsync(this, Token).ConfigureAwait(false);
            State = ZoneMapState.Extracting;
            var inputs = await ArchiveZoneInputs.ExtractAsync(owner.Source, Root, Layout, owner.Report, Token)
                .ConfigureAwait(false);
            /// <summary>Sized before publication, so a question that holds the owner's lock reads a census of -1s, not an empty array.</summary>
            Stored = new long[Math.Max(0, inputs.TilesX * inputs.TilesZ)];
            // Filled with -1 before Inputs is published, so a reader that sees Inputs never takes
            // an empty slot for a stored tile of length 0.
            Array.Fill(Stored, -1);
            Payload = new long[Stored.Length];
            Array.Fill(Payload, -1);
            Inputs = inputs;
            // An unusable zone still completes ready with no exception, so waiters go on to read
            // State == Failed.
            if (!inputs.Usable)
            {

                Failure = inputs.Failure;
                State = ZoneMapState.Failed;
                ready.TrySetResult();
                return;
            }
            var keyClock = Stopwatch.StartNew();
            workers = owner.Workers;
            await inputs.ComputeKeysAsync(
                (count, work) => ArchiveTileBuildPool.RunAsync(Root + " keys", count, workers, work,
                    null, owner.Report, Token)).ConfigureAwait(false);
            KeyMilliseconds = keyClock.Elapsed.TotalMilliseconds;
            InputCount = inputs.Keys.Count(key => key.Input == TileInput.Triangles);
            var storeClock = Stopwatch.StartNew();
            Census();
            var resident = storeClock.Elapsed.TotalMilliseconds;
            /// <summary>
            /// The snapshot on disk, read while nothing else uses the store:
            /// the tiles built last time carry from it into this build at a
            /// file copy; undecodable or missing counts as nothing stored.
            /// </summary>
            previous = Store.Manifest(Root, Selection);
            // Written after previous is read, so the earlier snapshot is captured before this
            // build overwrites it.
            WriteManifest();
            var manifest = storeClock.Elapsed.TotalMilliseconds - resident;
            /// <summary>A new zone's store goes before its build starts.</summary>
            if (Store.Session)
                Store.SweepUnreferenced();
            Journal.DebugTo(owner.Report, $"[map store] {Root}: {InputCount} of {inputs.TilesX * inputs.TilesZ} tiles "
                + $"of its frame have input; {StoredCount} already stored ({StoredBytes} bytes); extracted and "
                + $"keyed in {inputs.ExtractMilliseconds + KeyMilliseconds:F0} ms ({KeyMilliseconds:F0} ms of "
                + $"keys); the store read for them in {resident:F0} ms and the manifest written in "
                + $"{manifest:F0} ms; "
                + $"{(Store.Session ? "a current-zone-only map" : "a stored map")}, {Purpose.ToString().ToLowerInvariant()}");
            // Signalled before the background build, so planners can use the census and stored
            // tiles while missing ones are still being built.
            ready.TrySetResult();
            if (Background && Store.Available && StoredCount < InputCount)
            {
                State = ZoneMapState.Building;
                await BuildBackgroundAsync().ConfigureAwait(false);
            }
            // stopped set by a failing tile or write wins over the stored count, so a map halted
            // partway reports Cancelled and is not Reusable.
            State = stopped ? ZoneMapState.Cancelled
                : StoredCount >= InputCount ? ZoneMapState.Complete : ZoneMapState.Partial;
            WriteManifest();
        }
        catch (OperationCanceledException)
        {
            State = ZoneMapState.Cancelled;
            ready.TrySetCanceled();
        }
        catch (Exception exception)
        {
            Failure = exception.GetType().Name + ": " + exception.Message;
            State = ZoneMapState.Failed;
            owner.Report.Invoke("[map zone] " + Root + " stopped: " + Failure);
            ready.TrySetException(exception);
        }
        finally
        {
            /// <summary>
            /// The geometry goes once nothing needs it; a later question that
            /// needs it reads it again.
            /// </summary>
            ReleaseGeometryIfIdle();
            owner.OnMapFinished(this, clock.Elapsed);
        }
    }

    async Task BuildBackgroundAsync()
    {
        var inputs = Inputs!;
        var missing = new List<int>();
        for (var index = 0; index < inputs.Keys.Length; index++)
            if (inputs.Keys[index].Input == TileInput.Triangles && Stored[index] < 0)
                missing.Add(index);
        lock (gate)
        {
            // Only tiles that have input and were missing at census time are queued. Next rechecks
            // Stored, so a tile a plan built meanwhile is skipped.
            order = [.. missing];
            orderAt = 0;
            exhausted = false;
            if (Purpose == ZoneMapPurpose.Current)
                SortByDistance();
        }
        var workers = owner.Workers;
        var clock = Stopwatch.StartNew();
        var before = BuiltTiles;
        var trace = $"{missing.Count} tiles of {Root} in the background with up to {workers} workers";
        Journal.DebugTo(owner.Report, $"[map zone] building {missing.Count} of {InputCount} tiles of {Root} in the "
            + $"background with up to {workers} workers ({Purpose.ToString().ToLowerInvariant()}, "
            + $"{(Store.Session ? "deleted on leaving" : "kept")})");
        // One scratch per worker index, created lazily, so concurrent tiles never share Recast
        // buffers.
        var scratch = new TileBuildScratch[Math.Max(1, workers)];
        using (owner.Frames?.Measure(trace))
            await ArchiveTileBuildPool.RunQueueAsync("map build", workers, Next,
                (index, worker) => Work(index, scratch[worker] ??= new TileBuildScratch()),
                exception =>
                {
                    owner.Report.Invoke($"[map build] {Root}: a background tile failed: {exception.GetType().Name}: {exception.Message}");
                    lock (gate)
                    {
                        stopped = true;
                        if (Failure.Length == 0)
                            Failure = "a tile failed: " + exception.GetType().Name + ": " + exception.Message;
                        Monitor.PulseAll(gate);
                    }
                }).ConfigureAwait(false);
        lock (gate)
            BuildMilliseconds += (long)clock.Elapsed.TotalMilliseconds;
        // Checked after the pool drains and the time is recorded, so a cancelled build leaves
        // through RunAsync's cancellation path.
        Token.ThrowIfCancellationRequested();
        Journal.DebugTo(owner.Report, $"[map build] {Root}: background built {BuiltTiles - before} tiles in "
            + $"{clock.Elapsed.TotalSeconds:F1} s ({builtStill} standing still with up to {workers} workers, "
            + $"{builtMoving} while moving with one); {StoredCount} of {InputCount} stored; "
            + $"busy {busyMilliseconds / Math.Max(1, BuiltTiles):F1} ms per tile, worst "
            + $"{worstTileMilliseconds:F0} ms; paused for {Volatile.Read(ref planPauses)} plans"
            + (stopped ? "; stopped: " + Failure : string.Empty));
    }

    /// <summary>Hands out the next tile to build, sorting first when it is time to sort again.</summary>
    int? Next(int worker)
    {
        lock (gate)
        {
            while (true)
            {
                // Returning null tells the pool this worker is done; exhausted ends every worker
                // once the queue runs out.
                if (cancel.IsCancellationRequested || stopped || exhausted)
                    return null;
                // While any pause is outstanding no worker index qualifies, so every worker waits
                // here. Otherwise the owner sets how many may run; one worker counts as building
                // while moving.
                var allowed = urgent > 0 ? 0 : owner.Allowed(this);
                // Workers numbered at or above the allowance wait instead of ending, so raising
                // the allowance through Pulse wakes them again.
                if (worker < allowed)
                {
                    if (Purpose == ZoneMapPurpose.Current
                        && Stopwatch.GetElapsedTime(sortedAt) >= ResortInterval)
                        SortByDistance();
                    while (orderAt < order.Length)
                    {
                        var index = order[orderAt++];
                        // Tiles stored since the queue was built, for example by a plan, are
                        // passed over without counting as in flight.
                        if (Stored[index] < 0)
                        {
                            // Raised under the gate before the tile is handed out, so
                            // PauseBackgroundAsync sees it and waits for this tile to finish.
                            inFlight++;
                            if (allowed == 1)
                                builtMoving++;
                            else
                                builtStill++;
                            return index;
                        }
                    }
                    exhausted = true;
                    // Wakes workers parked in Wait so they see exhausted and return null too.
                    Monitor.PulseAll(gate);
                    return null;
                }
                // Releases the gate while waiting; a pause ending, stopped being set, cancellation
                // through Pulse or a settings change wakes it.
                Monitor.Wait(gate);
            }
        }
    }

    /// <summary>The build queue nearest first: distance to the player, measured from the tile's centre.</summary>
    void SortByDistance()
    {
        // Stamped even when no sort happens, so a missing player postpones the next try by
        // ResortInterval rather than retrying on every tile.
        sortedAt = Stopwatch.GetTimestamp();
        if (owner.PlayerXZ is not { } player || orderAt >= order.Length)
            return;
        /// <summary>Frozen for the sort's duration: the sort orders by every comparison, so one moving input is a broken sort.</summary>
        var inputs = Inputs!;
        var width = ArchiveNavMeshBuilder.TileWidth;
        float Distance(int index)
        {
            // Tile centre: with FrameMin.X = -100, a width of 32 and tx = 2, the centre X is -100
            // + 2.5 * 32 = -20. Squared distance is enough for ordering.
            var x = inputs.FrameMin.X + (index % inputs.TilesX + 0.5f) * width - player.X;
            // Player positions are XZ held in a Vector2, so player.Y carries the world Z.
            var z = inputs.FrameMin.Z + (index / inputs.TilesX + 0.5f) * width - player.Y;
            return x * x + z * z;
        }
        // Only the part not yet handed out is reordered; entries before orderAt are already taken.
        Array.Sort(order, orderAt, order.Length - orderAt, Comparer<int>.Create((a, b) => Distance(a).CompareTo(Distance(b))));
    }

    /// <summary>One tile built by Recast, stored under its key.</summary>
    void Work(int index, TileBuildScratch scratch)
    {
        try
        {
            var inputs = Inputs!;
            var geometry = inputs.Geometry
                ?? throw new InvalidOperationException("the zone geometry was released during a background build");
            var (tx, tz) = inputs.Tile(index);
            var started = Stopwatch.GetTimestamp();
            var mesh = ArchiveNavMeshBuilder.BuildTile(geometry, tx, tz, scratch);
            foreach (var note in scratch.Notes)
                owner.Report.Invoke($"[map build] {Root}: tile ({tx},{tz}): Recast: {note}");
            var milliseconds = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            long length;
            long payload;
            try
            {
                length = Store.Write(inputs.Keys[index], tx, tz, mesh, out payload);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                /// <summary>A disk that refuses every write must not drown the log while a map builds.</summary>
                lock (gate)
                {
                    if (!stopped)
                    {
                        stopped = true;
                        Failure = $"tile ({tx},{tz}) could not be stored: {exception.GetType().Name}: "
                            + exception.Message;
                        owner.Report.Invoke($"[map store] {Root}: {Failure}; the background build stops");
                    }
                    Monitor.PulseAll(gate);
                }
                // The finally below still lowers inFlight, so a pause waiting on this tile is
                // answered.
                return;
            }
            /// <summary>
            /// Before the length goes up: a planner that sees the stored mark
            /// must find the figure beside it, or the store's total is short
            /// the length of every tile written that moment, and the eviction
            /// that trusts the total removes files that are on disk.
            /// </summary>
            Payload[index] = ArchiveTileStore.Format1Length(payload);
            // Payload is written before Stored. A reader that sees Stored >= 0 may then read
            // Payload without a lock.
            Stored[index] = length;
            Interlocked.Increment(ref storedCount);
            lock (gate)
            {
                BuiltTiles++;
                busyMilliseconds += milliseconds;
                worstTileMilliseconds = Math.Max(worstTileMilliseconds, milliseconds);
            }
        }
        finally
        {
            lock (gate)
            {
                // The last tile in hand answers pending pauses and clears the task, so the next
                // pause makes a fresh one.
                if (--inFlight == 0)
                {
                    idle?.TrySetResult();
                    idle = null;
                }
            }
        }
    }
}

/// <summary>
/// A consumer's use of a map: holding the lease keeps the owner from
/// releasing the archive. Disposing releases it.
/// </summary>
internal sealed class ZoneLease(ZoneMap map) : IDisposable
{
    int done;
    public ZoneMap Map => map;

    public void Dispose()
    {
        // Exchange keeps a double Dispose from decrementing the map's lease count twice.
        if (Interlocked.Exchange(ref done, 1) == 0)
            map.Unlease();
    }
}
