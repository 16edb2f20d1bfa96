/*
 * Builds the ground sketch for the loaded territory by reading the terrain list archive through
 * Lumina and parsing it with TerrainListReader into ground tiles and zone bounds. OnUpdate and
 * EnsureCaptured both go through UpdateGuarded into Update, which runs ResetForTerritory when the
 * territory id changes and picks a list path. The path comes from the client terrain path when one
 * was found and otherwise from the TerritoryType.Bg row. StartCapture runs ReadArchiveAsync on a
 * background task, and a later Update call sees the finished task and publishes it in
 * DrainPending. The pending fields, the captured fields and failureReason are shared by these
 * steps and are read back through Status, Tiles, ZoneBounds and ArchiveRoot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Dalamud.Game;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Common.Component.BGCollision;
using FFXIVClientStructs.FFXIV.Component.GUI;
using FFXIVClientStructs.FFXIV.Client.Graphics.Kernel;
using Lumina.Data;
using Lumina.Excel;
using Lumina.Excel.Sheets;
using XivAccess.Diagnostics;

namespace XivAccess.World;

// The ground union of the loaded zone. The union comes from the zone's own terrain
// archive read through the client's Lumina handle, cached on the territory id and
// rebuilt on every zone change. A failed or mis-confirmed capture publishes nothing:
// clarity beats any guess, and "no ground sketch" is printed with the reason.
internal sealed partial class ZoneSketch : IDisposable
{
    /// <summary>
    /// Names one capture target. Update uses record value equality over territory, list path and
    /// source to tell whether a pending or failed read is for the same target; the path is compared
    /// ordinally here, but case-insensitively against capturedListPath.
    /// </summary>
    private readonly record struct CaptureRequest(
        uint Territory,
        string ListPath,
        TerrainPathSource Source);

    /// <summary>
    /// Result of one background read: List is set on success, and otherwise FailureReason says why.
    /// Milliseconds spans both the archive fetch and the parse.
    /// </summary>
    private readonly record struct CaptureAttempt(
        CaptureRequest Request,
        TerrainList? List,
        string FailureReason,
        double Milliseconds);

    /// <summary>
    /// Ambiguous makes Update drop any capture and stop, rather than fall back to the Bg path.
    /// </summary>
    private readonly record struct ClientPathResult(
        string? TerrainPath,
        string FailureReason,
        bool Ambiguous);

    private enum TerrainPathSource
    {
        ClientString,
        TerritoryTypeBg
    }

    /// <summary>
    /// Supplies the current territory id that Update compares against currentTerritory.
    /// </summary>
    private readonly IClientState clientState;
    private readonly IDataManager dataManager;
    private readonly Journal log;
    /// <summary>
    /// Null when the sheet could not be loaded; territoryTypesFailure then carries the reason that
    /// TryDeriveTerrainPath reports.
    /// </summary>
    private readonly ExcelSheet<TerritoryType>? territoryTypes;
    private readonly string territoryTypesFailure;

    private GroundTile[] tiles = [];
    private uint currentTerritory;
    /// <summary>
    /// currentTerritory starts at 0, so this flag forces the first Update to run ResetForTerritory
    /// even when the first territory seen is also 0.
    /// </summary>
    private bool territoryObserved;
    private bool captured;
    /// <summary>
    /// Set once per territory by ResetForTerritory and reused on every later frame.
    /// </summary>
    private string? derivedTerrainPath;
    /// <summary>
    /// Assigned only when the client lookup returns a path, so a later frame without one keeps the
    /// earlier path until the territory changes.
    /// </summary>
    private string? clientTerrainPath;
    /// <summary>
    /// Set by ComparePathSources when the two sources disagree, and appended to Status.
    /// </summary>
    private string? pathWarning;
    /// <summary>
    /// Keeps the path comparison and the ignored-scene line to one log entry per territory;
    /// ResetForTerritory clears both flags.
    /// </summary>
    private bool pathComparisonLogged;
    private bool ignoredSceneLogged;
    private string? capturedListPath;
    private TerrainPathSource capturedPathSource;
    private double capturedMilliseconds;
    /// <summary>
    /// pendingCapture, pendingCancellation and pendingRequest are set together in StartCapture and
    /// cleared together by CancelPending or DrainPending.
    /// </summary>
    private Task<CaptureAttempt>? pendingCapture;
    private CancellationTokenSource? pendingCancellation;
    private CaptureRequest? pendingRequest;
    /// <summary>
    /// Blocks OnUpdate from restarting a read that failed for the identical request; EnsureCaptured
    /// ignores it, and StartCapture or a success clears it.
    /// </summary>
    private CaptureRequest? lastFailedRequest;
    /// <summary>
    /// Last message logged by UpdateGuarded, so an exception that repeats on every frame is logged
    /// only once.
    /// </summary>
    private string? lastUnexpectedFailure;
    private string failureReason = "not captured yet";
    private string derivationFailure = "the TerritoryType.Bg fallback has not been checked yet";
    private string clientPathFailure = "the client terrain path has not been checked yet";
    private bool disposed;
    private static nint cachedModuleBase;

    public ZoneSketch(IClientState clientState, IDataManager dataManager, Journal log)
    {
        this.clientState = clientState;
        this.dataManager = dataManager;
        this.log = log;
        try
        {
            // Loading the sheet can throw as well as return null; both outcomes are turned into a
            // readable reason instead of failing construction.
            this.territoryTypes = dataManager.GetExcelSheet<TerritoryType>();
            this.territoryTypesFailure =
                this.territoryTypes is null ? "Lumina returned no TerritoryType sheet" : string.Empty;
        }
        catch (Exception exception)
        {
            this.territoryTypes = null;
            this.territoryTypesFailure =
                $"the TerritoryType sheet could not be loaded " +
                $"({exception.GetType().Name}: {exception.Message})";
        }
    }

    // The captured ground tiles. Empty until a capture lands.
    public IReadOnlyList<GroundTile> Tiles => this.tiles;

    // Zone bounds read from the captured terrain list, or null without a capture.
    public (Vector3 Min, Vector3 Max)? ZoneBounds { get; private set; }
    // The zone archive root ("bg/ffxiv/.../zXXoutXX") whose terrain section the
    // collision set was built from, or null before/without a capture.
    public string? ArchiveRoot =>
        this.captured && this.capturedListPath is { } list &&
            list.EndsWith("/collision/list.pcb", StringComparison.Ordinal)
            ? list[..^"/collision/list.pcb".Length]
            : null;
    /// <summary>
    /// Reports 0 whenever nothing is captured, even though currentTerritory may be non-zero.
    /// </summary>
    public uint CapturedTerritory => this.captured ? this.currentTerritory : 0;

    public string Status => this.captured
        ? $"territory {this.currentTerritory}: {this.tiles.Length} ground tiles read from " +
            $"{this.capturedListPath}; path source: {this.CapturedSource()}; archive read and strict parse " +
            $"took {this.capturedMilliseconds:F1} ms off the framework thread" +
            (this.pathWarning is null ? string.Empty : ". " + this.pathWarning)
        : "no ground sketch: " + this.failureReason;

    /// <summary>
    /// The per-frame entry point. It does not retry a request that has already failed.
    /// </summary>
    public void OnUpdate() => this.UpdateGuarded(retrySameFailure: false);
    /// <summary>
    /// Same as OnUpdate, but it restarts a read whose identical request failed before.
    /// </summary>
    public void EnsureCaptured() => this.UpdateGuarded(retrySameFailure: true);

    private void UpdateGuarded(bool retrySameFailure)
    {
        // Any exception from Update cancels the pending read and clears the capture, so a
        // half-finished attempt never stays published.
        try
        {
            this.Update(retrySameFailure);
            // Only a clean pass clears the last message, so the same failure is logged again if it
            // returns after a success.
            this.lastUnexpectedFailure = null;
        }
        catch (Exception exception)
        {
            this.CancelPending();
            this.ClearCapture();
            var message =
                $"zone-sketch update failed ({exception.GetType().Name}: {exception.Message}); " +
                "nothing from this attempt was retained";
            this.failureReason = message;
            if (!string.Equals(this.lastUnexpectedFailure, message, StringComparison.Ordinal))
            {
                this.lastUnexpectedFailure = message;
                this.log.Line("[zone sketch] FAILED: " + message);
            }
        }
    }

    private void Update(bool retrySameFailure)
    {
        // After Dispose, only the reason text changes; no new read is started.
        if (this.disposed)
        {
            this.failureReason = "the zone sketch has been disposed";
            return;
        }

        var territory = this.clientState.TerritoryType;
        // A territory change cancels the old read and clears the capture before anything else, so
        // tiles from one zone are never reported under another id.
        if (!this.territoryObserved || territory != this.currentTerritory)
            this.ResetForTerritory(territory);
        if (territory == 0)
        {
            this.failureReason =
                "the current territory id is zero, so there is no territory archive row to read";
            return;
        }

        var resolvedClientPath = this.FindClientTerrainPath();
        this.clientPathFailure = resolvedClientPath.FailureReason;
        // The lookup signals a scene from another territory only through this phrase in its reason
        // text; the check matches that text.
        if (!this.ignoredSceneLogged &&
            resolvedClientPath.FailureReason.Contains("does not belong to territory",
                StringComparison.Ordinal))
        {
            this.ignoredSceneLogged = true;
            this.log.Line("[zone sketch] ignored unrelated scene: " + resolvedClientPath.FailureReason);
        }
        if (resolvedClientPath.Ambiguous)
        {
            // Continuing with the fallback here would mix two different scenes into
            // one false zone.
            this.CancelPending();
            this.ClearCapture();
            this.failureReason = resolvedClientPath.FailureReason;
            return;
        }
        if (resolvedClientPath.TerrainPath is { } terrainPath)
            this.clientTerrainPath = terrainPath;
        this.ComparePathSources();

        string path;
        TerrainPathSource source;
        // The client path wins whenever one is known, and the Bg path is used only without it.
        if (this.clientTerrainPath is { } clientPath)
        {
            path = clientPath;
            source = TerrainPathSource.ClientString;
        }
        else if (this.derivedTerrainPath is { } derivedPath)
        {
            path = derivedPath;
            source = TerrainPathSource.TerritoryTypeBg;
        }
        else
        {
            this.failureReason =
                $"client path unavailable: {this.clientPathFailure}; " +
                $"TerritoryType.Bg fallback unavailable: {this.derivationFailure}";
            return;
        }

        var listPath = ListPath(path);
        var request = new CaptureRequest(territory, listPath, source);
        // The same list is already published, so there is nothing to do; this check ignores case.
        if (this.captured &&
            string.Equals(this.capturedListPath, listPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // A different list is wanted, so the old tiles are dropped before the new read finishes
        // and are never shown alongside the new target.
        if (this.captured)
            this.ClearCapture();

        if (this.pendingCapture is not null)
        {
            // The pending read targets something else: it is cancelled, and the code falls through
            // to start the right one.
            if (this.pendingRequest is { } activeRequest && activeRequest != request)
            {
                this.CancelPending();
            }
            else
            {
                if (!this.pendingCapture.IsCompleted)
                {
                    this.failureReason =
                        $"archive read in progress for {listPath} ({SourcePhrase(source)})";
                    return;
                }
                // The read for this request has finished. It is published or recorded as failed,
                // and any restart waits for a later call.
                this.DrainPending();
                return;
            }
        }

        // The identical request already failed, so OnUpdate does not start it again on every
        // frame.
        if (!retrySameFailure && this.lastFailedRequest is { } failedRequest &&
            failedRequest == request)
        {
            return;
        }

        this.StartCapture(request);
    }

    private void ResetForTerritory(uint territory)
    {
        // The pending read is cancelled and all per-territory state is reset before the new id is
        // stored, so DrainPending cannot publish a read for the old zone.
        this.CancelPending();
        this.ClearCapture();
        this.territoryObserved = true;
        this.currentTerritory = territory;
        this.failureReason = "the territory changed and its terrain archive has not been read yet";
        this.derivedTerrainPath = null;
        this.derivationFailure = "the TerritoryType.Bg fallback has not been checked yet";
        this.clientTerrainPath = null;
        this.clientPathFailure = "the client terrain path has not been checked yet";
        this.pathWarning = null;
        this.pathComparisonLogged = false;
        this.ignoredSceneLogged = false;
        this.lastFailedRequest = null;
        this.lastUnexpectedFailure = null;

        // Territory 0 has no row, so derivation is skipped and derivationFailure keeps its "not
        // checked yet" text.
        if (territory != 0)
            this.derivedTerrainPath = this.TryDeriveTerrainPath(territory, out this.derivationFailure);
    }

    /// <summary>
    /// Turns the Bg field into an archive root. For example, "ffxiv/r/k/level/k" gives marker index
    /// 9, designation "k", root "ffxiv/r/k" and root name "k", and the result is "bg/ffxiv/r/k". A
    /// null return always comes with a failure text.
    /// </summary>
    private string? TryDeriveTerrainPath(uint territory, out string failure)
    {
        try
        {
            if (this.territoryTypes is null)
            {
                failure = this.territoryTypesFailure;
                return null;
            }
            if (this.territoryTypes.GetRowOrDefault(territory) is not { } row)
            {
                failure = $"TerritoryType row {territory} is absent";
                return null;
            }

            var bg = row.Bg.ExtractText();
            if (string.IsNullOrWhiteSpace(bg))
            {
                failure = $"TerritoryType row {territory} has an empty Bg field";
                return null;
            }
            var levelMarker = bg.LastIndexOf("/level/", StringComparison.Ordinal);
            // Rejects a Bg with no root before /level/, a Bg without /level/ (index -1), and a Bg
            // where /level/ appears more than once.
            if (levelMarker <= 0 ||
                levelMarker != bg.IndexOf("/level/", StringComparison.Ordinal))
            {
                failure = $"TerritoryType row {territory} Bg '{bg}' is not one root followed by /level/<name>";
                return null;
            }

            var designation = bg[(levelMarker + "/level/".Length)..];
            var root = bg[..levelMarker];
            var slash = root.LastIndexOf('/');
            var rootName = slash < 0 ? root : root[(slash + 1)..];
            // The archive root and the level designation name are expected to be the
            // same segment. A diverging designation means the directory conventions
            // don't hold.
            if (designation.Length == 0 ||
                designation.Contains('/') ||
                !string.Equals(designation, rootName, StringComparison.Ordinal))
            {
                failure =
                    $"TerritoryType row {territory} Bg '{bg}' does not end in /level/<root-name> exactly";
                return null;
            }

            failure = string.Empty;
            // Bg rows carry no "bg/" prefix, so it is added here to form a path that ListPath can
            // extend.
            return "bg/" + root;
        }
        catch (Exception exception)
        {
            failure =
                $"TerritoryType row {territory} could not be read " +
                $"({exception.GetType().Name}: {exception.Message})";
            return null;
        }
    }

    private void ComparePathSources()
    {
        // Runs once per territory, and only after both paths are known.
        if (this.pathComparisonLogged || this.clientTerrainPath is null ||
            this.derivedTerrainPath is null)
        {
            return;
        }

        var clientList = ListPath(this.clientTerrainPath);
        var derivedList = ListPath(this.derivedTerrainPath);
        this.pathComparisonLogged = true;
        // The paths are compared as full list paths, ignoring case, so a trailing slash or an
        // explicit /collision ending does not count as a disagreement.
        if (string.Equals(clientList, derivedList, StringComparison.OrdinalIgnoreCase))
        {
            this.log.Line(
                $"[zone sketch] territory {this.currentTerritory} path sources agree: " +
                $"client PathBaseString and inferred TerritoryType.Bg both resolve to {clientList}");
            return;
        }

        this.pathWarning =
            $"WARNING: client PathBaseString resolves to {clientList}, but inferred TerritoryType.Bg " +
            $"resolves to {derivedList}; the client path was ignored because it belongs to another scene";
        this.log.Line("[zone sketch] " + this.pathWarning);
    }

    private void StartCapture(CaptureRequest request)
    {
        // The token source is kept so that CancelPending can stop this read if the target or
        // territory changes first.
        var cancellation = new CancellationTokenSource();
        this.pendingCancellation = cancellation;
        this.pendingRequest = request;
        this.lastFailedRequest = null;
        // The task starts on this thread, and its result is picked up later by DrainPending;
        // nothing here waits for it.
        this.pendingCapture = this.ReadArchiveAsync(request, cancellation.Token);
        this.failureReason =
            $"archive read in progress for {request.ListPath} ({SourcePhrase(request.Source)})";
        this.log.Line(
            $"[zone sketch] reading {request.ListPath} off the framework thread; " +
            $"path source: {SourcePhrase(request.Source)}");
    }

    private async Task<CaptureAttempt> ReadArchiveAsync(
        CaptureRequest request,
        CancellationToken cancellationToken)
    {
        byte[]? data = null;
        var watch = Stopwatch.StartNew();
        try
        {
            // The archive bytes are read once into a local; the strict parse then runs
            // off the caller's framework/update thread. Lumina returning null simply
            // means "no such file".
            var fileResource = await this.dataManager.GetFileAsync<FileResource>(
                    request.ListPath,
                    cancellationToken)
                .ConfigureAwait(false);
            // A null resource is not an error here: null data goes to TryRead, and its failure
            // text becomes the reason.
            data = fileResource?.Data;
            return await Task.Run(() =>
            {
                // Skips the parse if the read was cancelled while the file was loading; the thrown
                // exception lands in the OperationCanceledException handler below.
                cancellationToken.ThrowIfCancellationRequested();
                if (!TerrainListReader.TryRead(data, out var terrainList, out var failure))
                {
                    watch.Stop();
                    return new CaptureAttempt(
                        request,
                        List: null,
                        failure,
                        watch.Elapsed.TotalMilliseconds);
                }
                watch.Stop();
                return new CaptureAttempt(
                    request,
                    terrainList,
                    FailureReason: string.Empty,
                    watch.Elapsed.TotalMilliseconds);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            watch.Stop();
            return new CaptureAttempt(
                request,
                List: null,
                "the archive read was cancelled before it produced a complete terrain list",
                watch.Elapsed.TotalMilliseconds);
        }
        catch (Exception exception)
        {
            watch.Stop();
            return new CaptureAttempt(
                request,
                List: null,
                $"archive read failed ({exception.GetType().Name}: {exception.Message})",
                watch.Elapsed.TotalMilliseconds);
        }
    }

    private void DrainPending()
    {
        var task = this.pendingCapture;
        var request = this.pendingRequest;
        // Returns without change until the task has finished, so the caller's thread never blocks
        // on GetResult.
        if (task is null || request is null || !task.IsCompleted)
            return;

        CaptureAttempt attempt;
        try
        {
            attempt = task.GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            attempt = new CaptureAttempt(
                request.Value,
                List: null,
                $"the background archive task faulted ({exception.GetType().Name}: {exception.Message})",
                Milliseconds: 0);
        }

        // Pending state is cleared before the checks below, so even a discarded or failed result
        // frees the slot for the next request.
        this.pendingCapture = null;
        this.pendingRequest = null;
        this.pendingCancellation?.Dispose();
        this.pendingCancellation = null;
        // A result for a territory other than the current one is dropped without touching the
        // state of the current zone.
        if (attempt.Request.Territory != this.currentTerritory)
        {
            return;
        }

        if (attempt.List is not { } list)
        {
            // Recording the failed request stops OnUpdate from re-reading the same list on every
            // frame.
            this.lastFailedRequest = attempt.Request;
            this.failureReason =
                $"{attempt.FailureReason} for {attempt.Request.ListPath} " +
                $"({SourcePhrase(attempt.Request.Source)}); failed captures are eligible for retry";
            this.log.Line("[zone sketch] FAILED: " + this.failureReason);
            return;
        }

        // Tiles, bounds and path are published together on the calling thread and only after a
        // full parse, so readers never see a partial list.
        this.tiles = list.Tiles;
        this.ZoneBounds = (list.Min, list.Max);
        this.captured = true;
        this.capturedListPath = attempt.Request.ListPath;
        this.capturedPathSource = attempt.Request.Source;
        this.capturedMilliseconds = attempt.Milliseconds;
        this.lastFailedRequest = null;
        this.failureReason = string.Empty;
        this.log.Line(
            $"[zone sketch] captured territory {this.currentTerritory}: {this.tiles.Length} tiles, " +
            $"zone ({list.Min.X:R}, {list.Min.Y:R}, {list.Min.Z:R}) to " +
            $"({list.Max.X:R}, {list.Max.Y:R}, {list.Max.Z:R}), {attempt.Request.ListPath}, " +
            $"path source: {this.CapturedSource()}, {attempt.Milliseconds:F1} ms off the framework thread");
    }

    private void CancelPending()
    {
        try
        {
            // Cancel can throw from registered callbacks; the source is still disposed and the
            // pending fields cleared either way.
            this.pendingCancellation?.Cancel();
        }
        catch { }
        this.pendingCancellation?.Dispose();
        this.pendingCancellation = null;
        // The abandoned task is no longer referenced, and its result is never read.
        this.pendingCapture = null;
        this.pendingRequest = null;
    }

    private void ClearCapture()
    {
        this.captured = false;
        this.tiles = [];
        this.ZoneBounds = null;
        this.capturedListPath = null;
        this.capturedMilliseconds = 0;
    }

    private string CapturedSource()
    {
        if (this.capturedPathSource == TerrainPathSource.ClientString)
            return SourcePhrase(TerrainPathSource.ClientString);

        // A Bg capture counts as confirmed only when a client path is known and resolves to the
        // same list path, ignoring case.
        var confirmed = this.clientTerrainPath is not null &&
            this.capturedListPath is not null &&
            string.Equals(
                ListPath(this.clientTerrainPath),
                this.capturedListPath,
                StringComparison.OrdinalIgnoreCase);
        return confirmed
            ? "inferred TerritoryType.Bg fallback, confirmed equal to client ColliderStreamed.PathBaseString"
            : "inferred TerritoryType.Bg fallback; no client PathBaseString was available to compare";
    }

    private static string SourcePhrase(TerrainPathSource source) =>
        source == TerrainPathSource.ClientString
            ? "client ColliderStreamed.PathBaseString"
            : "inferred TerritoryType.Bg fallback (/level/<name> stripped)";

    /// <summary>
    /// For example, "bg/a/b/" gives "bg/a/b/collision/list.pcb", and "bg/a/b/collision" gives
    /// "bg/a/b/collision/list.pcb".
    /// </summary>
    private static string ListPath(string terrainPath)
    {
        var trimmed = terrainPath.TrimEnd('/');
        return trimmed.EndsWith("/collision", StringComparison.OrdinalIgnoreCase) ?
            trimmed + "/list.pcb" :
            trimmed + "/collision/list.pcb";
    }

    public void Dispose()
    {
        // A second call does nothing. Update checks the flag, so it does not start a new read
        // after disposal.
        if (this.disposed)
            return;
        this.disposed = true;
        this.CancelPending();
    }

    // The tile covering a point whose height span lies nearest to nearY.
    public GroundTile? TileAt(float x, float z, float nearY)
    {
        GroundTile? best = null;
        var bestGap = float.MaxValue;
        foreach (var tile in this.tiles)
        {
            if (!tile.Covers(x, z))
                continue;
            var gap = nearY < tile.Min.Y ? tile.Min.Y - nearY
                : nearY > tile.Max.Y ? nearY - tile.Max.Y : 0f;
            if (gap < bestGap)
            {
                bestGap = gap;
                best = tile;
            }
        }
        return best;
    }

    /// <summary>
    /// Returns true only when a captured tile covers (x, z); in every other case it returns null.
    /// </summary>
    public bool? TerrainCovers(float x, float z)
    {
        // Before territory-load, absence of tiles is unknown, not proof of a hole.
        if (this.tiles.Length == 0)
            return null;

        foreach (var tile in this.tiles)
            if (tile.Covers(x, z))
                return true;
        return null;
    }

    private static nint ModuleBase()
    {
        if (cachedModuleBase != 0)
            return cachedModuleBase;
        try
        {
            using var process = Process.GetCurrentProcess();
            cachedModuleBase = process.MainModule?.BaseAddress ?? 0;
        }
        catch { }
        return cachedModuleBase;
    }
}
