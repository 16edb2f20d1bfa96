using System.Numerics;
using XivAccess.Diagnostics;

namespace XivAccess.World;

/// <summary>
/// Owns the per-zone navmesh maps and their stores. Each frame it learns the current zone, its layer
/// selection, where the player is and whether combat is on: the current zone's map is built in the
/// background, nearest tiles first, stored by the retention setting, and handed to plans that ask for
/// it. Keeping only the current zone uses a session store that a new zone sweeps; keeping visited
/// zones and preparing every zone use a store that stays until the player deletes it.
/// </summary>
internal sealed class ArchiveZoneMaps : IDisposable
{
    /// <summary>At most this many maps hold their extracted geometry at once.</summary>
    private const int GeometrySlots = 2;

    /// <summary>Moving more than this far between two frames counts as moving.</summary>
    private const float MovingDistance = 0.05f;

    /// <summary>How long a read of the stores' contents serves the status line.</summary>
    private static readonly TimeSpan StatusInterval = TimeSpan.FromSeconds(2);

    private readonly IArchiveRootCatalog catalog;
    private readonly Configuration config;
    private readonly ArchiveTileStore kept;
    private readonly ArchiveTileStore session;
    private readonly CancellationTokenSource lifetime = new();
    private readonly object gate = new();
    private readonly HashSet<ZoneMap> slotHolders = new();
    private readonly List<TaskCompletionSource> slotWaiters = new();
    private readonly Dictionary<string, MapObservation> observed = new(StringComparer.Ordinal);
    private readonly HashSet<string> prepareTried = new(StringComparer.Ordinal);
    private MapRetention? mode;
    private ZoneMap? planned;
    private ZoneMap? preparing;
    private Vector3? lastPosition;
    private bool inCombat;
    private bool moving;
    private int allowance = -1;
    private int plans;
    private bool prepareStopped;
    private volatile bool deleting;
    private double refusalNeeded;
    private long refusalFree = -1;
    private Task? estimating;
    private ArchiveMapEstimate.RootShape[]? shapes;
    private (DateTime At, List<(string Root, long Bytes, DateTime LastUsedUtc)> Zones)? storedZones;
    private bool disposed;

    public ArchiveZoneMaps(IArchiveFileSource source, IArchiveRootCatalog catalog, Action<string> report, Configuration config,
        string mapsDirectory, ArchiveFrameMonitor? frames)
    {
        Source = source;
        this.catalog = catalog;
        Report = report;
        this.config = config;
        Frames = frames;
        kept = new ArchiveTileStore(Path.Combine(mapsDirectory, "kept"), false);
        session = new ArchiveTileStore(Path.Combine(mapsDirectory, "session"), true);
    }

    public IArchiveFileSource Source { get; }

    public Action<string> Report { get; }

    public ArchiveFrameMonitor? Frames { get; }

    /// <summary>The current zone's map, or null before the first zone is known.</summary>
    public ZoneMap? Current { get; private set; }

    /// <summary>The player's X and Z, for building the nearest tiles first; null without a player.</summary>
    public Vector2? PlayerXZ { get; private set; }

    public int Workers => ArchiveTileBuildPool.Workers(config.MapBuildWorkers);

    /// <summary>What every root of the game is estimated to take, once worked out.</summary>
    public MapEstimate? Estimate { get; private set; }

    /// <summary>The game version manifests are checked against; empty when the catalogue cannot say.</summary>
    public string GameVersion
    {
        get
        {
            try
            {
                return catalog.GameVersion() ?? string.Empty;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                return string.Empty;
            }
        }
    }

    private ArchiveTileStore StoreFor(MapRetention retention) => retention == MapRetention.CurrentZoneOnly ? session : kept;

    public void OnUpdate(ZoneMapFrame frame)
    {
        if (disposed)
            return;
        lock (gate)
        {
            PlayerXZ = frame.Position is { } position ? new Vector2(position.X, position.Z) : null;
            moving = frame.Position is { } now && lastPosition is { } before && Vector3.Distance(now, before) > MovingDistance;
            lastPosition = frame.Position;
            inCombat = frame.InCombat;

            var retention = config.MapRetention;
            if (mode != retention)
                ChangeRetention(retention);

            // A zone is known once its root is; the map follows the zone, its layer selection and the
            // store the setting chooses.
            if (frame.Territory != 0 && !string.IsNullOrEmpty(frame.Root)
                && (Current is null || Current.Root != frame.Root || Current.Selection != frame.Layout.SelectionKey
                    || !ReferenceEquals(Current.Store, StoreFor(retention))))
            {
                if (Current is { } left)
                    Retire(left);
                Current = new ZoneMap(this, frame.Root, frame.Layout, StoreFor(retention), ZoneMapPurpose.Current, true, lifetime.Token);
                storedZones = null;
                Current.Start();
            }

            var allowed = Current is null ? 0 : Allowed(Current);
            if (allowed != allowance)
            {
                allowance = allowed;
                Current?.Pulse();
                preparing?.Pulse();
            }

            if (retention == MapRetention.PrepareAll)
                PrepareNext();
            estimating ??= Task.Run(EstimateAsync);
        }
    }

    private void ChangeRetention(MapRetention retention)
    {
        var first = mode is null;
        mode = retention;
        if (first)
            return;
        Report($"[map zone] retention is now {retention}");
        if (retention != MapRetention.PrepareAll && preparing is { } stopped)
        {
            Retire(stopped);
            preparing = null;
        }
        // Keeping only the current zone deletes what the kept store holds; the current map moves to
        // the session store on this same frame.
        if (retention == MapRetention.CurrentZoneOnly)
            StartDeleting(keepCurrent: false);
    }

    private void Retire(ZoneMap map)
    {
        map.Retired = true;
        map.Cancel();
        map.Pulse();
    }

    // Under PrepareAll, once the current zone is idle, builds the next root nobody has built yet into
    // the kept store, one at a time.
    private void PrepareNext()
    {
        if (preparing is not null || !config.MapsPrepareStarted || config.MapsPreparePaused || prepareStopped
            || refusalNeeded > 0 || deleting || inCombat
            || Current is { State: ZoneMapState.Waiting or ZoneMapState.Extracting or ZoneMapState.Building })
            return;
        IReadOnlyList<(string, uint)> roots;
        try
        {
            roots = catalog.Roots();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return;
        }
        var stored = StoredZones().Select(zone => zone.Root).ToHashSet(StringComparer.Ordinal);
        foreach (var (root, territory) in roots)
        {
            if (stored.Contains(root) || root == Current?.Root || !prepareTried.Add(root))
                continue;
            preparing = new ZoneMap(this, root, ArchiveLayoutState.Predicted(territory), kept, ZoneMapPurpose.Prepare, true,
                lifetime.Token);
            Report($"[map zone] preparing {root} for territory {territory}");
            preparing.Start();
            return;
        }
    }

    private async Task EstimateAsync()
    {
        try
        {
            var roots = catalog.Roots();
            var read = await ArchiveMapEstimate.ReadShapesAsync(Source, roots, lifetime.Token).ConfigureAwait(false);
            lock (gate)
            {
                shapes = read;
                Estimate = ArchiveMapEstimate.Compute(read, observed, Workers);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            Report($"[map zone] the map estimate could not be worked out: {error.GetType().Name}: {error.Message}");
        }
    }

    /// <summary>
    /// A lease on the map for this root and selection, once it is ready: the current zone's when it
    /// matches, else a map made for the plan that builds only what plans ask for.
    /// </summary>
    public async Task<ZoneLease> AcquireAsync(string root, ArchiveLayoutState layout, CancellationToken cancellation)
    {
        ZoneLease lease;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            ZoneMap map;
            if (Current is { Retired: false, Reusable: true } current && current.Root == root && current.Selection == layout.SelectionKey)
                map = current;
            else if (planned is { Retired: false, Reusable: true } kept && kept.Root == root && kept.Selection == layout.SelectionKey)
                map = kept;
            else
            {
                if (planned is { } old)
                    Retire(old);
                planned = map = new ZoneMap(this, root, layout, StoreFor(config.MapRetention), ZoneMapPurpose.Verify, false,
                    lifetime.Token);
                map.Start();
            }
            lease = map.Lease();
        }
        try
        {
            await lease.Map.ReadyAsync(cancellation).ConfigureAwait(false);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
        return lease;
    }

    /// <summary>A plan has started; background building gives way to it with a single worker.</summary>
    public void BeginPlan()
    {
        Interlocked.Increment(ref plans);
        Current?.Pulse();
    }

    public void EndPlan()
    {
        Interlocked.Decrement(ref plans);
        Current?.Pulse();
        preparing?.Pulse();
    }

    /// <summary>Waits until the map may hold extracted geometry; a map already holding a slot keeps it.</summary>
    public async Task AcquireSlotAsync(ZoneMap map, CancellationToken cancellation)
    {
        while (true)
        {
            TaskCompletionSource waiter;
            lock (gate)
            {
                if (slotHolders.Contains(map) || slotHolders.Count < GeometrySlots)
                {
                    slotHolders.Add(map);
                    return;
                }
                waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                slotWaiters.Add(waiter);
            }
            await waiter.Task.WaitAsync(cancellation).ConfigureAwait(false);
        }
    }

    /// <summary>Gives the map's slot back, if it holds one; calling it again does nothing.</summary>
    public void ReleaseSlot(ZoneMap map)
    {
        TaskCompletionSource[] waiting;
        lock (gate)
        {
            if (!slotHolders.Remove(map))
                return;
            waiting = [.. slotWaiters];
            slotWaiters.Clear();
        }
        foreach (var waiter in waiting)
            waiter.TrySetResult();
    }

    /// <summary>
    /// How many workers may build the map's tiles now: none in combat or for a retired map, one while
    /// the player moves or a plan runs, else the configured number. Preparing other zones waits for the
    /// current zone, for plans and for a pause.
    /// </summary>
    public int Allowed(ZoneMap map)
    {
        if (disposed || map.Retired || inCombat)
            return 0;
        if (map.Purpose == ZoneMapPurpose.Prepare)
            return config.MapsPreparePaused || prepareStopped || Volatile.Read(ref plans) > 0
                || Current is { State: ZoneMapState.Building } ? 0 : Workers;
        return moving || Volatile.Read(ref plans) > 0 ? 1 : Workers;
    }

    public void OnMapFinished(ZoneMap map, TimeSpan elapsed)
    {
        lock (gate)
        {
            if (map.Inputs is { Usable: true })
            {
                var observation = map.Observation();
                observed[map.Root] = observation;
                map.MarkObserved(observation.BuiltTiles, observation.BusyMilliseconds);
                // Measured zones replace the defaults in the estimate as they finish.
                if (shapes is not null)
                    Estimate = ArchiveMapEstimate.Compute(shapes, observed, Workers);
            }
            if (ReferenceEquals(preparing, map))
            {
                preparing = null;
                if (map.State == ZoneMapState.Cancelled && !map.Retired)
                    prepareStopped = true;
            }
            storedZones = null;
        }
        Journal.DebugTo(Report, $"[map zone] {map.Root} ({map.Purpose.ToString().ToLowerInvariant()}) finished {map.State} after "
            + $"{elapsed.TotalSeconds:F1} s: {map.StoredCount} of {map.InputCount} tiles stored"
            + (map.Failure.Length > 0 ? "; " + map.Failure : string.Empty));
        if (map.Retired && map.Leases == 0)
            map.ReleaseAll();
    }

    /// <summary>
    /// Whether preparing every map may start: the free space must hold what the estimate says the
    /// maps not yet stored will take. A refusal is kept for the status line until cleared.
    /// </summary>
    public bool MayStartPreparing(out double needed, out long free)
    {
        var stored = StoredZones().Sum(zone => zone.Bytes);
        needed = Math.Max(0, (Estimate?.TotalBytes.High ?? 0) - stored);
        try
        {
            free = new DriveInfo(Path.GetFullPath(kept.Directory)).AvailableFreeSpace;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            free = -1;
        }
        lock (gate)
        {
            if (!kept.Available || free >= 0 && needed > free)
            {
                refusalNeeded = Math.Max(needed, 1);
                refusalFree = free;
                return false;
            }
            refusalNeeded = 0;
            refusalFree = -1;
            prepareStopped = false;
            return true;
        }
    }

    /// <summary>Lets preparing go on after a failed zone stopped it.</summary>
    public void ResumeAfterStop()
    {
        lock (gate)
            prepareStopped = false;
        preparing?.Pulse();
    }

    public void ClearRefusal()
    {
        lock (gate)
        {
            refusalNeeded = 0;
            refusalFree = -1;
        }
    }

    /// <summary>Deletes every stored map the current zone is not using; it happens in the background.</summary>
    public void DeleteStoredMaps()
    {
        lock (gate)
        {
            if (preparing is { } stopped)
            {
                Retire(stopped);
                preparing = null;
            }
            StartDeleting(keepCurrent: true);
        }
    }

    private void StartDeleting(bool keepCurrent)
    {
        if (deleting)
            return;
        deleting = true;
        var spared = keepCurrent && Current is { } current && ReferenceEquals(current.Store, kept) ? current.Root : null;
        _ = Task.Run(() =>
        {
            try
            {
                foreach (var zone in kept.Zones())
                    if (zone.Root != spared)
                        kept.DeleteZone(zone.Root);
                Report($"[map store] deleted the stored maps{(spared is null ? string.Empty : ", keeping " + spared)}");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Report($"[map store] deleting the stored maps failed: {error.GetType().Name}: {error.Message}");
            }
            finally
            {
                lock (gate)
                {
                    storedZones = null;
                    prepareTried.Clear();
                }
                deleting = false;
            }
        });
    }

    // The kept store's zones, read again at most every two seconds.
    private List<(string Root, long Bytes, DateTime LastUsedUtc)> StoredZones()
    {
        lock (gate)
        {
            if (storedZones is { } known && DateTime.UtcNow - known.At < StatusInterval)
                return known.Zones;
        }
        var zones = kept.Zones();
        lock (gate)
            storedZones = (DateTime.UtcNow, zones);
        return zones;
    }

    public ZoneMapStatus Status
    {
        get
        {
            var zones = deleting ? [] : StoredZones();
            lock (gate)
            {
                var retention = config.MapRetention;
                var current = Current;
                var keepsCurrent = current is not null && ReferenceEquals(current.Store, kept) && zones.Any(zone => zone.Root == current.Root);
                var deletable = zones.Where(zone => !keepsCurrent || zone.Root != current!.Root).ToList();
                int preparable;
                try
                {
                    preparable = retention == MapRetention.PrepareAll ? catalog.Roots().Count : 0;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    preparable = 0;
                }
                var storedBytes = zones.Sum(zone => zone.Bytes);
                return new ZoneMapStatus(retention, StoreFor(retention).Available, current?.State, current?.InputCount ?? 0,
                    current?.StoredCount ?? 0, current?.Failure is { Length: > 0 } failure ? failure : null, inCombat, moving,
                    zones.Count, preparable, preparing is not null, prepareStopped, config.MapsPreparePaused, deleting,
                    refusalNeeded, refusalFree, retention == MapRetention.CurrentZoneOnly && storedBytes > 0, storedBytes,
                    zones.Count, deletable.Count, deletable.Sum(zone => zone.Bytes), keepsCurrent);
            }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
                return;
            disposed = true;
            foreach (var map in new[] { Current, planned, preparing })
                if (map is not null)
                    Retire(map);
        }
        lifetime.Cancel();
    }
}
