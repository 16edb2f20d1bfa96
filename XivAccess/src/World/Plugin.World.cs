/*
 * Turns the game's current territory into a set of captured ground tiles. Each OnUpdate or
 * EnsureCaptured call picks a terrain path, preferring the client's scene string and falling back
 * to one inferred from the TerritoryType.Bg row, then starts one background archive read for that
 * path's collision list. ReadArchiveAsync reads and strictly parses the list off the framework
 * thread. Later update calls poll the pending task, and DrainPending moves its result into the
 * shared fields that Tiles, ZoneBounds, Status, TileAt and TerrainCovers read. A territory change
 * cancels any pending read and clears the capture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Dalamud.Game;
using Dalamud.Plugin.Services;
using Lumina.Data;
using Lumina.Excel;
using Lumina.Excel.Sheets;
using XivAccess.Diagnostics;

namespace XivAccess.World
{
    /// <summary>
    /// Reads the current zone's collision terrain list from the game archive off the
    /// framework thread and keeps its ground tiles and overall bounds, for point lookups
    /// and a status line. The terrain path comes from the client's scene string when it
    /// is available, otherwise from the zone's TerritoryType.Bg row.
    /// </summary>
    internal sealed partial class ZoneSketch : IDisposable
    {
        /// <summary>
        /// Identifies one capture. Two requests are equal only when territory, list path and source
        /// all match, and that equality decides whether a pending read is kept or cancelled and
        /// whether a failed request is skipped.
        /// </summary>
        private readonly record struct CaptureRequest(uint Territory, string ListPath, TerrainPathSource Source);

        /// <summary>
        /// Outcome of one background read, carried back to the framework side. List is non-null
        /// only after a successful parse, and FailureReason is empty both on success and in the
        /// terrainless case.
        /// </summary>
        private readonly record struct CaptureAttempt(
            CaptureRequest Request,
            TerrainList? List,
            string FailureReason,
            double Milliseconds)
        {
            /// <summary>The terrain list is absent from the archive but its scene is present:
            /// nothing to read, not a failure.</summary>
            public bool Terrainless { get; init; }
        }

        /// <summary>
        /// Result of the client terrain path lookup. When Ambiguous is set, Update drops any
        /// capture and stops for this call instead of using the fallback.
        /// </summary>
        private readonly record struct ClientPathResult(string? TerrainPath, string FailureReason, bool Ambiguous);

        /// <summary>
        /// Where a request's terrain path came from. It changes status and log wording, and only a
        /// TerritoryTypeBg path lets a missing list count as terrainless.
        /// </summary>
        private enum TerrainPathSource
        {
            ClientString,
            TerritoryTypeBg,
        }

        private readonly IClientState clientState;
        private readonly IDataManager dataManager;
        private readonly Journal log;
        /// <summary>
        /// Loaded once in the constructor. When it is null, territoryTypesFailure holds the reason,
        /// and every later derivation reports that reason.
        /// </summary>
        private readonly ExcelSheet<TerritoryType>? territoryTypes;
        private readonly string territoryTypesFailure;
        private uint currentTerritory;
        /// <summary>
        /// Lets the first update run ResetForTerritory even for territory zero, which is also
        /// currentTerritory's default value.
        /// </summary>
        private bool territoryObserved;
        /// <summary>
        /// Set only by DrainPending for an attempt matching currentTerritory. terrainless is
        /// meaningful only while captured is true.
        /// </summary>
        private bool captured;
        private bool terrainless;
        /// <summary>
        /// derivedTerrainPath is computed once per territory in ResetForTerritory.
        /// clientTerrainPath keeps the last non-null client path for the territory, so a later
        /// lookup that yields no path still uses it.
        /// </summary>
        private string? derivedTerrainPath;
        private string? clientTerrainPath;
        /// <summary>
        /// pathWarning is set by ComparePathSources, which compares the two sources at most once
        /// per territory.
        /// </summary>
        private string? pathWarning;
        private bool pathComparisonLogged;
        /// <summary>
        /// Limits the unrelated-scene debug line to once per territory.
        /// </summary>
        private bool ignoredSceneLogged;
        /// <summary>
        /// Snapshot of the request behind the current capture. Status and CapturedSource use it to
        /// describe where the tiles came from.
        /// </summary>
        private string? capturedListPath;
        private TerrainPathSource capturedPathSource;
        private double capturedMilliseconds;
        /// <summary>
        /// The in-flight read, its cancellation source and the request it serves. StartCapture sets
        /// all three together, and DrainPending or CancelPending clears them together.
        /// </summary>
        private Task<CaptureAttempt>? pendingCapture;
        private CancellationTokenSource? pendingCancellation;
        private CaptureRequest? pendingRequest;
        /// <summary>
        /// The last request whose read finished without a list. OnUpdate does not start that same
        /// request again until the request changes or the territory resets.
        /// </summary>
        private CaptureRequest? lastFailedRequest;
        /// <summary>
        /// Keeps the same exception message from being logged on every tick. Any update that
        /// completes without throwing clears it.
        /// </summary>
        private string? lastUnexpectedFailure;
        private bool disposed;

        private GroundTile[] tiles = Array.Empty<GroundTile>();
        /// <summary>
        /// Status text shown while nothing is captured, rewritten as Update passes each stage.
        /// </summary>
        private string failureReason = "not captured yet";
        private string derivationFailure = "the TerritoryType.Bg fallback has not been checked yet";
        private string clientPathFailure = "the client terrain path has not been checked yet";
        /// <summary>
        /// Shared by all instances. Zero means either not read yet or the read failed, so
        /// ModuleBase tries again in both cases.
        /// </summary>
        private static nint cachedModuleBase;

        /// <summary>
        /// Loads the TerritoryType sheet once. An exception or a null sheet becomes
        /// territoryTypesFailure instead of being thrown, so construction never fails on sheet
        /// problems.
        /// </summary>
        public ZoneSketch(IClientState clientState, IDataManager dataManager, Journal log)
        {
            this.clientState = clientState;
            this.dataManager = dataManager;
            this.log = log;
            try
            {
                territoryTypes = dataManager.GetExcelSheet<TerritoryType>();
                territoryTypesFailure = territoryTypes is null
                    ? "Lumina returned no TerritoryType sheet"
                    : string.Empty;
            }
            catch (Exception exception)
            {
                territoryTypes = null;
                territoryTypesFailure = "the TerritoryType sheet could not be loaded " +
                    $"({exception.GetType().Name}: {exception.Message})";
            }
        }

        /// <summary>Captured ground tiles for the zone (read from the game's terrain data).</summary>
        public IReadOnlyList<GroundTile> Tiles => tiles;

        /// <summary>The zone's overall ground bounding box, or null before capture.</summary>
        public (Vector3 Min, Vector3 Max)? ZoneBounds { get; private set; }

        /// <summary>
        /// The captured terrain list path without its <c>/collision/list.pcb</c> suffix.
        /// Null before a capture or when the captured list path does not end that way.
        /// </summary>
        public string? ArchiveRoot =>
            captured &&
            capturedListPath is { } path &&
            path.EndsWith("/collision/list.pcb", StringComparison.Ordinal)
                ? path[..^"/collision/list.pcb".Length]
                : null;

        /// <summary>
        /// The territory these tiles were captured for, or zero before a capture.
        /// </summary>
        public uint CapturedTerritory => captured ? currentTerritory : 0;

        /// <summary>
        /// Covers three cases. With nothing captured it shows failureReason. With a terrainless
        /// capture it names the absent list. Otherwise it reports tile count, list path, path
        /// source, timing and any pathWarning.
        /// </summary>
        public string Status => !captured || terrainless
            ? captured
                ? $"territory {currentTerritory}: a scene with no terrain list ({capturedListPath} is not in the " +
                    "archive); no ground tiles"
                : $"no ground sketch: {failureReason}"
            : $"territory {currentTerritory}: {tiles.Length} ground tiles read from {capturedListPath}; " +
            $"path source: {CapturedSource()}; archive read and strict parse took {capturedMilliseconds:F1} ms off " +
            $"the framework thread{(pathWarning is null ? string.Empty : ". " + pathWarning)}";

        /// <summary>
        /// Per-tick entry point. It does not restart a request whose last read failed.
        /// </summary>
        public void OnUpdate()
        {
            UpdateGuarded(false);
        }

        /// <summary>
        /// Like OnUpdate, but it retries a request that last failed. It still returns without
        /// waiting, so tiles appear only after a later call drains the finished read.
        /// </summary>
        public void EnsureCaptured()
        {
            UpdateGuarded(true);
        }

        /// <summary>
        /// Any exception from Update cancels the pending read and clears the capture, so no
        /// half-updated state is reported. The message is logged only when it differs from the
        /// previous one, so a failure repeating every tick logs once.
        /// </summary>
        private void UpdateGuarded(bool retrySameFailure)
        {
            try
            {
                Update(retrySameFailure);
                lastUnexpectedFailure = null;
            }
            catch (Exception exception)
            {
                CancelPending();
                ClearCapture();
                var reason = "zone-sketch update failed " +
                    $"({exception.GetType().Name}: {exception.Message}); " +
                    "nothing from this attempt was retained";
                failureReason = reason;
                if (!string.Equals(lastUnexpectedFailure, reason, StringComparison.Ordinal))
                {
                    lastUnexpectedFailure = reason;
                    log.Line("[zone sketch] FAILED: " + reason);
                    log.Line($"[zone sketch] exception detail: {exception}");
                }
            }
        }

        private void Update(bool retrySameFailure)
        {
            // After Dispose, updates only set the reason and never start reads.
            if (disposed)
            {
                failureReason = "the zone sketch has been disposed";
                return;
            }
            var territory = clientState.TerritoryType;
            // Checking the territory id alone would miss a first territory of zero, since zero
            // matches the field's default.
            if (!territoryObserved || territory != currentTerritory)
                ResetForTerritory(territory);
            // Territory zero has no TerritoryType row; ResetForTerritory also skips derivation for
            // it.
            if (territory == 0)
            {
                failureReason = "the current territory id is zero, so there is no territory archive row to read";
                return;
            }

            // The client path is looked up again on every call, unlike the Bg path, which is
            // derived once per territory.
            var clientResult = FindClientTerrainPath();
            clientPathFailure = clientResult.FailureReason;
            // This phrase is how an unrelated-scene result is recognised, and only the first such
            // result per territory is logged.
            if (!ignoredSceneLogged &&
                clientResult.FailureReason.Contains("does not belong to territory", StringComparison.Ordinal))
            {
                ignoredSceneLogged = true;
                log.Debug($"[zone sketch] ignored unrelated scene: {clientResult.FailureReason}");
            }

            // An ambiguous client path blocks capture entirely, even when a Bg-derived path
            // exists.
            if (clientResult.Ambiguous)
            {
                CancelPending();
                ClearCapture();
                failureReason = clientResult.FailureReason;
                return;
            }
            // A null path on this call keeps the client path found earlier for the territory.
            if (clientResult.TerrainPath is { } clientPath)
                clientTerrainPath = clientPath;
            ComparePathSources();

            string terrainPath;
            TerrainPathSource source;
            // Whenever both paths exist, the client string wins over the derived path.
            if (clientTerrainPath is { } resolvedClientPath)
            {
                terrainPath = resolvedClientPath;
                source = TerrainPathSource.ClientString;
            }
            else if (derivedTerrainPath is { } derivedPath)
            {
                terrainPath = derivedPath;
                source = TerrainPathSource.TerritoryTypeBg;
            }
            else
            {
                failureReason = $"client path unavailable: {clientPathFailure}; " +
                    $"TerritoryType.Bg fallback unavailable: {derivationFailure}";
                return;
            }

            var listPath = ListPath(terrainPath);
            var request = new CaptureRequest(territory, listPath, source);
            // List paths are compared ignoring case, so a path that differs only in case does not
            // trigger a recapture.
            if (captured && string.Equals(capturedListPath, listPath, StringComparison.OrdinalIgnoreCase))
                return;
            // A different list path for the same territory drops the old tiles before the new read
            // starts.
            if (captured)
                ClearCapture();
            if (pendingCapture is not null)
            {
                // A pending read for a different request is cancelled and a new read starts below.
                // A pending read for this same request is only polled.
                if (pendingRequest is { } currentRequest && currentRequest != request)
                {
                    CancelPending();
                }
                else
                {
                    // Still running: report progress and poll again on a later call.
                    if (!pendingCapture.IsCompleted)
                    {
                        failureReason = $"archive read in progress for {listPath} ({SourcePhrase(source)})";
                        return;
                    }
                    // Finished: DrainPending stores the result, and this call ends without
                    // starting another read.
                    DrainPending();
                    return;
                }
            }
            // Only OnUpdate skips a request that just failed. With retrySameFailure true, or once
            // the request differs, a new read starts.
            if (!retrySameFailure && lastFailedRequest is { } failedRequest && failedRequest == request)
                return;

            StartCapture(request);
        }

        /// <summary>
        /// Cancels and clears everything tied to the old territory, including failure and logging
        /// memory, then derives the Bg path once for a nonzero territory.
        /// </summary>
        private void ResetForTerritory(uint territory)
        {
            CancelPending();
            ClearCapture();
            territoryObserved = true;
            currentTerritory = territory;
            failureReason = "the territory changed and its terrain archive has not been read yet";
            derivedTerrainPath = null;
            derivationFailure = "the TerritoryType.Bg fallback has not been checked yet";
            clientTerrainPath = null;
            clientPathFailure = "the client terrain path has not been checked yet";
            pathWarning = null;
            pathComparisonLogged = false;
            ignoredSceneLogged = false;
            lastFailedRequest = null;
            lastUnexpectedFailure = null;
            if (territory != 0)
                derivedTerrainPath = TryDeriveTerrainPath(territory, out derivationFailure);
        }

        /// <summary>
        /// Accepts only a Bg of the form root/level/leaf whose leaf equals root's last segment. For
        /// example, 'a/b/zone/level/zone' returns 'bg/a/b/zone'. Each rejection sets failure and
        /// returns null, and an exception while reading the row is caught and reported the same
        /// way.
        /// </summary>
        private string? TryDeriveTerrainPath(uint territory, out string failure)
        {
            try
            {
                if (territoryTypes is null)
                {
                    failure = territoryTypesFailure;
                    return null;
                }
                var row = territoryTypes.GetRowOrDefault(territory);
                if (!row.HasValue)
                {
                    failure = $"TerritoryType row {territory} is absent";
                    return null;
                }
                var bgText = row.Value.Bg.ExtractText();
                if (string.IsNullOrWhiteSpace(bgText))
                {
                    failure = $"TerritoryType row {territory} has an empty Bg field";
                    return null;
                }
                const string marker = "/level/";
                var markerIndex = bgText.LastIndexOf(marker, StringComparison.Ordinal);
                // Rejects a marker at index zero and any Bg with more than one /level/, since the
                // first and last occurrences must be the same.
                if (markerIndex <= 0 || markerIndex != bgText.IndexOf(marker, StringComparison.Ordinal))
                {
                    failure = $"TerritoryType row {territory} Bg '{bgText}' is not one root followed by " +
                        "/level/<name>";
                    return null;
                }
                var afterLevel = bgText[(markerIndex + marker.Length)..];
                var beforeLevel = bgText[..markerIndex];
                var finalSlash = beforeLevel.LastIndexOf('/');
                var expectedLeaf = finalSlash >= 0 ? beforeLevel[(finalSlash + 1)..] : beforeLevel;
                // 'a/zone/level/other' fails here, because the name after /level/ must equal the
                // last segment before it.
                if (afterLevel.Length == 0 || afterLevel.Contains('/') ||
                    !string.Equals(afterLevel, expectedLeaf, StringComparison.Ordinal))
                {
                    failure = $"TerritoryType row {territory} Bg '{bgText}' does not end in /level/<root-name> exactly";
                    return null;
                }
                failure = string.Empty;
                return "bg/" + beforeLevel;
            }
            catch (Exception exception)
            {
                failure = $"TerritoryType row {territory} could not be read " +
                    $"({exception.GetType().Name}: {exception.Message})";
                return null;
            }
        }

        private void ComparePathSources()
        {
            // Compares only once both paths exist, and at most once per territory.
            if (pathComparisonLogged || clientTerrainPath is null || derivedTerrainPath is null) return;
            var clientList = ListPath(clientTerrainPath);
            var derivedList = ListPath(derivedTerrainPath);
            pathComparisonLogged = true;
            // The comparison uses full list paths and ignores case, so trailing-slash and
            // /collision variants agree.
            if (string.Equals(clientList, derivedList, StringComparison.OrdinalIgnoreCase))
            {
                log.Debug($"[zone sketch] territory {currentTerritory} path sources agree: " +
                    $"client PathBaseString and inferred TerritoryType.Bg both resolve to {clientList}");
                return;
            }
            // Status appends this warning, and it stays until the territory changes.
            pathWarning = $"WARNING: client PathBaseString resolves to {clientList}, but inferred TerritoryType.Bg " +
                $"resolves to {derivedList}; the client path was ignored because it belongs to another scene";
            log.Line("[zone sketch] " + pathWarning);
        }

        /// <summary>
        /// Clearing lastFailedRequest means a retried request is judged only by its new outcome.
        /// ReadArchiveAsync runs on this thread until its first await.
        /// </summary>
        private void StartCapture(CaptureRequest request)
        {
            var cancellation = new CancellationTokenSource();
            pendingCancellation = cancellation;
            pendingRequest = request;
            lastFailedRequest = null;
            pendingCapture = ReadArchiveAsync(request, cancellation.Token);
            failureReason = $"archive read in progress for {request.ListPath} ({SourcePhrase(request.Source)})";
            log.Debug($"[zone sketch] reading {request.ListPath} off the framework thread; " +
                $"path source: {SourcePhrase(request.Source)}");
        }

        /// <summary>
        /// Catches cancellation and every other exception and returns them as a failed
        /// CaptureAttempt, so DrainPending always receives a result. A missing list goes to the
        /// terrainless check. Otherwise the bytes are parsed inside Task.Run so the parse also
        /// stays off the framework thread. The elapsed time covers both the read and the parse.
        /// </summary>
        private async Task<CaptureAttempt> ReadArchiveAsync(CaptureRequest request, CancellationToken cancellationToken)
        {
            var watch = Stopwatch.StartNew();
            try
            {
                FileResource? archiveFile;
                try
                {
                    archiveFile = await dataManager.GetFileAsync<FileResource>(request.ListPath, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (FileNotFoundException)
                {
                    // A FileNotFoundException is treated the same as a null file.
                    archiveFile = null;
                }
                var data = archiveFile?.Data;
                if (archiveFile is null)
                {
                    var terrainless = await Terrainless(request, cancellationToken).ConfigureAwait(false);
                    watch.Stop();
                    return terrainless
                        ? new CaptureAttempt(
                            request,
                            null,
                            string.Empty,
                            watch.Elapsed.TotalMilliseconds) { Terrainless = true }
                        : new CaptureAttempt(
                            request,
                            null,
                            "the terrain list is not in the archive, and its scene is not a scene with no terrain",
                            watch.Elapsed.TotalMilliseconds);
                }

                return await Task.Run(
                        () =>
                        {
                            // A cancellation that arrives before the parse starts skips the parse.
                            cancellationToken.ThrowIfCancellationRequested();
                            if (!TerrainListReader.TryRead(data, out var list, out var failureReason))
                            {
                                watch.Stop();
                                return new CaptureAttempt(
                                    request,
                                    null,
                                    failureReason,
                                    watch.Elapsed.TotalMilliseconds);
                            }
                            watch.Stop();
                            return new CaptureAttempt(
                                request,
                                list,
                                string.Empty,
                                watch.Elapsed.TotalMilliseconds);
                        },
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                watch.Stop();
                return new CaptureAttempt(
                    request,
                    null,
                    "the archive read was cancelled before it produced a complete terrain list",
                    watch.Elapsed.TotalMilliseconds);
            }
            catch (Exception exception)
            {
                watch.Stop();
                return new CaptureAttempt(
                    request,
                    null,
                    $"archive read failed ({exception.GetType().Name}: {exception.Message})",
                    watch.Elapsed.TotalMilliseconds);
            }
        }

        /// <summary>
        /// Whether a missing terrain list belongs to a scene that simply has no terrain.
        /// Only asked after the list file came back missing, and only for a
        /// TerritoryType.Bg fallback path ending in <c>/collision/list.pcb</c>.
        /// </summary>
        private async Task<bool> Terrainless(CaptureRequest request, CancellationToken cancellationToken)
        {
            // Client-string paths, and lists without the standard suffix, are reported as a plain
            // failure and never as terrainless.
            if (request.Source != TerrainPathSource.TerritoryTypeBg ||
                !request.ListPath.EndsWith("/collision/list.pcb", StringComparison.Ordinal))
                return false;
            // For example, 'bg/x/zone/collision/list.pcb' gives the scene path 'bg/x/zone'.
            var scenePath = request.ListPath[..^"/collision/list.pcb".Length];
            return await ArchiveZoneInputs
                .IsTerrainless(new DalamudArchiveFileSource(dataManager), scenePath, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Acts only on a completed task with a recorded request. GetResult rethrows a fault, which
        /// becomes a failed attempt with zero time.
        /// </summary>
        private void DrainPending()
        {
            var task = pendingCapture;
            var requestSnapshot = pendingRequest;
            if (task is null || requestSnapshot is not { } requestValue || !task.IsCompleted)
                return;

            CaptureAttempt attempt;
            try
            {
                attempt = task.GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                attempt = new CaptureAttempt(
                    requestValue,
                    null,
                    $"the background archive task faulted ({exception.GetType().Name}: {exception.Message})",
                    0);
            }
            // The pending fields are cleared before the territory check, so a result for an old
            // territory is dropped and not kept as pending.
            pendingCapture = null;
            pendingRequest = null;
            pendingCancellation?.Dispose();
            pendingCancellation = null;
            if (attempt.Request.Territory != currentTerritory)
                return;

            // A terrainless scene counts as captured with no tiles and no bounds, so Update does
            // not read it again.
            if (attempt.Terrainless)
            {
                tiles = Array.Empty<GroundTile>();
                ZoneBounds = null;
                captured = true;
                terrainless = true;
                capturedListPath = attempt.Request.ListPath;
                capturedPathSource = attempt.Request.Source;
                capturedMilliseconds = attempt.Milliseconds;
                lastFailedRequest = null;
                failureReason = string.Empty;
                log.Debug($"[zone sketch] captured territory {currentTerritory} as a scene with no terrain list: " +
                    $"{attempt.Request.ListPath} is not in the archive and the scene file is; no ground tiles");
                return;
            }
            // Recording lastFailedRequest stops OnUpdate from restarting this exact request every
            // tick, while EnsureCaptured can still retry it.
            if (attempt.List is not { } list)
            {
                lastFailedRequest = attempt.Request;
                failureReason = $"{attempt.FailureReason} for {attempt.Request.ListPath} " +
                    $"({SourcePhrase(attempt.Request.Source)}); failed captures are eligible for retry";
                log.Line("[zone sketch] FAILED: " + failureReason);
                return;
            }
            // The parsed list's tiles and its min and max become the capture, and ZoneBounds is
            // set only here.
            tiles = list.Tiles;
            ZoneBounds = (list.Min, list.Max);
            captured = true;
            capturedListPath = attempt.Request.ListPath;
            capturedPathSource = attempt.Request.Source;
            capturedMilliseconds = attempt.Milliseconds;
            lastFailedRequest = null;
            failureReason = string.Empty;
            log.Debug($"[zone sketch] captured territory {currentTerritory}: {tiles.Length} tiles, " +
                $"zone ({list.Min.X:R}, {list.Min.Y:R}, {list.Min.Z:R}) to " +
                $"({list.Max.X:R}, {list.Max.Y:R}, {list.Max.Z:R}), " +
                $"{attempt.Request.ListPath}, path source: {CapturedSource()}, " +
                $"{attempt.Milliseconds:F1} ms off the framework thread");
        }

        /// <summary>
        /// Exceptions from Cancel, such as ones thrown by registered callbacks, are swallowed
        /// because the source is disposed and dropped right after. The task is not awaited, and its
        /// eventual result is abandoned.
        /// </summary>
        private void CancelPending()
        {
            try
            {
                pendingCancellation?.Cancel();
            }
            catch
            {
            }
            pendingCancellation?.Dispose();
            pendingCancellation = null;
            pendingCapture = null;
            pendingRequest = null;
        }

        /// <summary>
        /// Leaves capturedPathSource and failureReason alone; callers set the reason themselves.
        /// </summary>
        private void ClearCapture()
        {
            captured = false;
            terrainless = false;
            tiles = Array.Empty<GroundTile>();
            ZoneBounds = null;
            capturedListPath = null;
            capturedMilliseconds = 0;
        }

        /// <summary>
        /// For a Bg-derived capture, reports whether the known client path resolves to the same
        /// list path, compared ignoring case.
        /// </summary>
        private string CapturedSource()
        {
            if (capturedPathSource == TerrainPathSource.ClientString)
                return SourcePhrase(TerrainPathSource.ClientString);
            if (clientTerrainPath is not null && capturedListPath is not null &&
                string.Equals(
                    ListPath(clientTerrainPath),
                    capturedListPath,
                    StringComparison.OrdinalIgnoreCase))
                return "inferred TerritoryType.Bg fallback, confirmed equal to client " +
                    "ColliderStreamed.PathBaseString";
            return "inferred TerritoryType.Bg fallback; no client PathBaseString was available to compare";
        }

        private static string SourcePhrase(TerrainPathSource source)
        {
            return source == TerrainPathSource.ClientString
                ? "client ColliderStreamed.PathBaseString"
                : "inferred TerritoryType.Bg fallback (/level/<name> stripped)";
        }

        /// <summary>
        /// Trailing slashes are trimmed first. Both 'bg/x/zone/' and 'bg/x/zone/collision' become
        /// 'bg/x/zone/collision/list.pcb'.
        /// </summary>
        private static string ListPath(string terrainPath)
        {
            var trimmed = terrainPath.TrimEnd('/');
            return trimmed.EndsWith("/collision", StringComparison.OrdinalIgnoreCase)
                ? trimmed + "/list.pcb"
                : trimmed + "/collision/list.pcb";
        }

        /// <summary>
        /// Safe to call more than once. It cancels the pending read, after which Update starts no
        /// new reads, and the captured tiles stay readable.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            CancelPending();
        }

        /// <summary>
        /// The captured tile covering (x, z) whose vertical extent lies nearest to nearY,
        /// or null when no captured tile covers the point.
        /// </summary>
        public GroundTile? TileAt(float x, float z, float nearY)
        {
            GroundTile? best = null;
            var bestDist = float.MaxValue;
            foreach (var tile in tiles)
            {
                if (!tile.Covers(x, z)) continue;
                // Vertical distance from nearY to the tile's Min.Y to Max.Y range, zero inside it.
                // For example, nearY 10 against a tile spanning 2 to 6 gives 4. Strict less-than
                // keeps the first tile on ties.
                var dy = nearY < tile.Min.Y ? tile.Min.Y - nearY : (nearY > tile.Max.Y ? nearY - tile.Max.Y : 0);
                if (dy < bestDist)
                {
                    bestDist = dy;
                    best = tile;
                }
            }
            return best;
        }

        /// <summary>
        /// True when a captured tile contains the point; null when nothing is captured or
        /// no captured tile contains it.
        /// </summary>
        public bool? TerrainCovers(float x, float z)
        {
            // Returns null, not false, both when nothing is captured and when no tile covers the
            // point, so callers only ever get true or null.
            if (tiles.Length == 0) return null;
            foreach (var tile in tiles)
            {
                if (tile.Covers(x, z)) return true;
            }
            return null;
        }

        /// <summary>
        /// Base address of the game process's main module, cached after the first read;
        /// zero when it cannot be read.
        /// </summary>
        private static nint ModuleBase()
        {
            // A nonzero cached base is returned without touching the process again.
            if (cachedModuleBase != 0) return cachedModuleBase;
            try
            {
                // A failed read is swallowed and leaves the cache at zero, so the next call tries
                // again.
                cachedModuleBase = Process.GetCurrentProcess().MainModule?.BaseAddress ?? 0;
            }
            catch
            {
            }
            return cachedModuleBase;
        }
    }
}
