/*
 * Runs the zone-map pipeline against made-up zones. It covers the strict mesh reader, tile keys
 * and the on-disk tile store, the retention of stored maps, and corridor planning through a door.
 * xUnit creates a fresh instance for each test, so each test gets its own temp folder and a
 * DataManager seeded with zones z1 and z2, and Dispose deletes that folder. Report collects log
 * lines, which the corridor test prints when it fails.
 */
using System.Numerics;
using Dalamud.Plugin.Services;
using XivAccess.World;
using Xunit;

namespace XivAccess.Tests.ZoneMaps;

public sealed class ZoneMapsTests : IDisposable
{
    /// <summary>
    /// A unique folder per instance, so the stores written by one test never see another test's
    /// files.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("xivaccess-maps-").FullName;
    private readonly List<string> lines = new();
    private readonly DataManager data = new();

    public ZoneMapsTests()
    {
        MadeUpZone.Add(data, "z1");
        MadeUpZone.Add(data, "z2", 1);
    }

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>
    /// Report is handed to the maps, frame monitor and planner, which may call it off the test
    /// thread; the lock keeps concurrent List.Add calls from racing.
    /// </summary>
    private void Report(string line)
    {
        lock (lines)
            lines.Add(line);
    }

    [Fact]
    public void PcbReaderRefusesMalformedFiles()
    {
        // An 8 by 8 floor in 4-unit cells is 2 by 2 cells with two triangles each, which gives the
        // 8 triangles checked below.
        var good = MadeUpZone.Pcb(MadeUpZone.FloorGrid(0, 0, 8, 8, 4));
        Assert.Equal(8, StrictPcbReader.Parse(good).Triangles.Length);

        // Each corruption works on its own clone, so the good bytes stay intact for later entries
        // and the extent checks.
        byte[] Broken(Action<byte[]> change)
        {
            var copy = (byte[])good.Clone();
            change(copy);
            return copy;
        }

        // The first entry drops the last four bytes; each other entry overwrites one byte or float
        // at a fixed offset, and Parse must throw InvalidDataException for every one of them.
        var malformed = new[]
        {
            good[..^4],
            Broken(bytes => bytes[4] = 2),
            Broken(bytes => bytes[12] = 9),
            Broken(bytes => bytes[16] = 1),
            Broken(bytes => bytes[64 + 9 * 12] = 200),
            Broken(bytes => BitConverter.TryWriteBytes(bytes.AsSpan(32), float.NaN)),
        };
        foreach (var bytes in malformed)
            Assert.Throws<InvalidDataException>(() => StrictPcbReader.Parse(bytes));

        // A refused mesh still gives its extent when the root bounds read, and none when they do not.
        Assert.Equal((Vector3.Zero, new Vector3(8, 0, 8)), StrictPcbReader.Extent(malformed[2]));
        // With NaN written at offset 32 the root bounds no longer read, and a copy cut to 32 bytes
        // stops before that same spot.
        Assert.Null(StrictPcbReader.Extent(malformed[5]));
        Assert.Null(StrictPcbReader.Extent(good[..32]));
    }

    [Fact]
    public void TileKeysFollowTheirInputAndTilesSurviveTheStore()
    {
        // The floor is 24 by 12 and only vertices with X at least 20 are raised by lift, so only
        // the tiles that reach that strip see different input.
        ArchiveZoneGeometry Geometry(float lift)
        {
            var vertices = new List<float>();
            var indices = new List<int>();
            foreach (var (a, b, c) in MadeUpZone.FloorGrid(0, 0, 24, 12, 4))
                foreach (var corner in new[] { a, b, c })
                {
                    // Corners are never shared: each gets a fresh vertex whose index is the float
                    // count divided by three (x, y, z).
                    indices.Add(vertices.Count / 3);
                    vertices.AddRange([corner.X, corner.X >= 20 ? lift : 0, corner.Z]);
                }
            return ArchiveNavMeshBuilder.Prepare(vertices, indices, Enumerable.Repeat(true, indices.Count / 3).ToArray(), 0, 0, 30, 12, 0, 0);
        }

        var flat = Geometry(0);
        var raised = Geometry(0.3f);
        // Tile 0 never reaches the raised strip, so its key matches between flat and raised, while
        // tile 1's key changes. Tile 2 holds no triangles and reports None.
        var near = ArchiveNavMeshBuilder.Key(flat, 0, 0);
        Assert.Equal(TileInput.Triangles, near.Input);
        Assert.Equal(near.Hex, ArchiveNavMeshBuilder.Key(raised, 0, 0).Hex);
        Assert.NotEqual(ArchiveNavMeshBuilder.Key(flat, 1, 0).Hex, ArchiveNavMeshBuilder.Key(raised, 1, 0).Hex);
        Assert.Equal(TileInput.None, ArchiveNavMeshBuilder.Key(flat, 2, 0).Input);

        var store = new ArchiveTileStore(folder, false);
        var tile = ArchiveNavMeshBuilder.BuildTile(flat, 0, 0, new TileBuildScratch());
        Assert.NotNull(tile);
        // Write returns the stored length and gives the payload size; Read must report the same
        // pair back.
        var length = store.Write(near, 0, 0, tile, out var written);
        Assert.Equal(TileRead.Data, store.Read(near, 0, 0, out var read, out var stored, out var payload));
        Assert.Equal((length, written), (stored, payload));
        Assert.Equal(tile.verts, read!.verts);
        // Only the first vertCount entries of each polygon's index array are compared.
        Assert.Equal(tile.polys.Select(poly => poly.verts[..poly.vertCount]), read.polys.Select(poly => poly.verts[..poly.vertCount]));
        // StoredSizes finds the file by key alone and reports the same length that Write returned.
        Assert.True(store.StoredSizes(near, out var sized, out _) && sized == length);

        // Another key finds nothing; a tile stored without polygons reads empty; a damaged file is refused.
        var other = ArchiveNavMeshBuilder.Key(flat, 1, 0);
        Assert.Equal(TileRead.Missing, store.Read(other, 1, 0, out _, out _, out _));
        store.Write(other, 1, 0, null, out _);
        Assert.Equal(TileRead.Empty, store.Read(other, 1, 0, out var none, out _, out _));
        Assert.Null(none);
        // The file for near exists, but reading it as tile (1, 0) is refused, so a stored tile is
        // tied to its coordinates as well as its key.
        Assert.Equal(TileRead.Refused, store.Read(near, 1, 0, out _, out _, out _));
        // Tiles live at tiles/<key hex>.tile; cutting six bytes off the end must make the read
        // refuse the file.
        var path = Path.Combine(folder, "tiles", near.Hex + ".tile");
        File.WriteAllBytes(path, File.ReadAllBytes(path)[..^6]);
        Assert.Equal(TileRead.Refused, store.Read(near, 0, 0, out _, out _, out _));
    }

    [Fact]
    public async Task RetentionKeepsOrDropsStoredMaps()
    {
        // The made-up source fills both source parameters.
        var source = new MadeUpZone.Source(data);
        var config = new Configuration { MapRetention = MapRetention.KeepVisited };
        using var maps = new ArchiveZoneMaps(source, source, Report, config, folder, new ArchiveFrameMonitor(Report));

        // Visit sends one frame that places the player at (5, 0, 10) in the named zone. It waits
        // up to 60 s for that map to finish and requires the Complete state.
        async Task Visit(string name)
        {
            maps.OnUpdate(new ZoneMapFrame(MadeUpZone.Territory, MadeUpZone.Territory, MadeUpZone.Root(name),
                ArchiveLayoutState.Predicted(MadeUpZone.Territory), new Vector3(5, 0, 10), false));
            await maps.Current!.Finished.WaitAsync(TimeSpan.FromSeconds(60));
            Assert.Equal(ZoneMapState.Complete, maps.Current.State);
        }

        // Waits about 2 s, polls for up to 100 × 50 ms while a deletion runs, then waits again, so
        // the status is read after writes and deletions have settled.
        async Task<ZoneMapStatus> Settled()
        {
            await Task.Delay(2100);
            for (var wait = 0; maps.Status.Deleting && wait < 100; wait++)
                await Task.Delay(50);
            await Task.Delay(2100);
            return maps.Status;
        }

        await Visit("z1");
        await Visit("z2");
        var kept = await Settled();
        // Both visited zones are kept, but only z1 can be deleted because the player stands in z2.
        Assert.Equal((2, 1, true), (kept.StoredZones, kept.DeletableZones, kept.KeepsCurrent));

        // Deleting the stored maps spares the zone the player is in.
        maps.DeleteStoredMaps();
        var spared = await Settled();
        Assert.Equal((1, 0), (spared.StoredZones, spared.DeletableZones));

        // Keeping only the current zone empties the kept store; the session store then holds one zone.
        config.MapRetention = MapRetention.CurrentZoneOnly;
        await Visit("z2");
        // Under CurrentZoneOnly the kept store empties, and the session tile folder holds exactly
        // the current map's stored tiles.
        Assert.Equal(0, (await Settled()).StoredZones);
        var sessionTiles = Directory.GetFiles(Path.Combine(folder, "session", "tiles"));
        Assert.Equal(maps.Current!.StoredCount, sessionTiles.Length);
        // Moving to z1 replaces the session store: one zone file remains, and none of z2's tile
        // files survive.
        await Visit("z1");
        Assert.Single(Directory.GetFiles(Path.Combine(folder, "session", "zones")));
        Assert.Empty(Directory.GetFiles(Path.Combine(folder, "session", "tiles")).Intersect(sessionTiles));
    }

    [Fact]
    public async Task CorridorCrossesTheZoneThroughItsDoor()
    {
        var source = new MadeUpZone.Source(data);
        var config = new Configuration();
        using var maps = new ArchiveZoneMaps(source, source, Report, config, folder, new ArchiveFrameMonitor(Report));
        using var planner = new ArchiveCorridorPlanner(Report, config, maps);
        // Start and goal sit on opposite sides of the door, which spans X = 20.
        var start = new Vector3(4, 0, 10);
        var goal = new Vector3(34, 0, 10);
        var corridor = await planner.PlanAsync(MadeUpZone.Root(), ArchiveLayoutState.Predicted(MadeUpZone.Territory), start, goal,
            new ArrivalArea(1, 2, 2), 0.5f, CancellationToken.None);

        // On failure, the message carries the planner's reason and every reported log line.
        Assert.True(corridor.HasPath, corridor.Failure + "\n" + string.Join("\n", lines));
        Assert.True(Vector3.Distance(start, corridor.Points[0]) < 0.01f && Vector3.Distance(goal, corridor.Points[^1]) < 0.01f);
        var door = Assert.Single(corridor.ConditionalDoors);
        Assert.Equal(MadeUpZone.DoorInstance, door.RootInstanceId);
        Assert.True(door.Min.X < 20 && door.Max.X > 20 && door.TriggerWorld.HasValue);
        // The door is crossed once, after an approach held before it, and the last checkpoint is the goal.
        var crossing = Assert.Single(corridor.Checkpoints, point => point.DoorAfter == door.Key);
        Assert.True(crossing.Position.X > 20);
        Assert.Contains(corridor.Checkpoints, point => point.DoorApproach && point.Position.X < 20);
        Assert.True(Vector3.Distance(goal, corridor.Checkpoints[^1].Position) < 0.1f);
        // The path is denser than the checkpoints taken from it.
        Assert.True(corridor.Path.Length > corridor.Checkpoints.Length);

        // The plan stored the tiles it built, and a later plan reads them back.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(folder, "session", "tiles")));
        // Plans the reverse trip over the same zone, reading the tiles stored by the first plan.
        var again = await planner.PlanAsync(MadeUpZone.Root(), ArchiveLayoutState.Predicted(MadeUpZone.Territory), goal, start,
            new ArrivalArea(1, 2, 2), 0.5f, CancellationToken.None);
        Assert.True(again.HasPath, again.Failure);
    }

    [Fact]
    public async Task PlannerRefusesWhenNoPathJoins()
    {
        var source = new MadeUpZone.Source(data);
        var config = new Configuration();
        using var maps = new ArchiveZoneMaps(source, source, Report, config, folder, new ArchiveFrameMonitor(Report));
        using var planner = new ArchiveCorridorPlanner(Report, config, maps);
        // The goal at X = 55 lies where no path joins the start, so the planner must report
        // NotJoined, a failure text and no checkpoints.
        var corridor = await planner.PlanAsync(MadeUpZone.Root(), ArchiveLayoutState.Predicted(MadeUpZone.Territory),
            new Vector3(4, 0, 10), new Vector3(55, 0, 10), new ArrivalArea(1, 2, 2), 0.5f, CancellationToken.None);

        Assert.False(corridor.HasPath);
        Assert.Equal(ArchiveConnectivity.NotJoined, corridor.Connectivity);
        Assert.StartsWith("the archive corridor ends", corridor.Failure);
        Assert.Empty(corridor.Checkpoints);
    }
}
