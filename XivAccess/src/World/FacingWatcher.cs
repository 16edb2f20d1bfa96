/*
 * On each update, announces two camera changes through the screen reader: a switch between first-
 * and third-person zoom, and a change in the compass direction the camera faces. Both compare
 * against state remembered from the previous update. A frame with no player, with
 * BeaconDriver.Silence returning a value, or without the manager's main camera active clears that
 * memory. The next valid frame then only records a baseline instead of speaking. The constructor
 * loads the two mode labels from the Addon sheet, and an exception in OnUpdate turns the watcher
 * off for good.
 */
using System;
using System.Linq;
using System.Numerics;
using Dalamud.Plugin.Services;
using XivAccess.Diagnostics;
using XivAccess.Speech;

namespace XivAccess.World;

internal sealed class FacingWatcher
{
    private readonly IObjectTable objects;
    private readonly BeaconDriver control;
    private readonly GameDirections directions;
    private readonly ScreenReader speech;
    private readonly Journal log;
    /// <summary>
    /// Last direction text seen. Null means no baseline, so the next direction is stored without
    /// being spoken.
    /// </summary>
    private string previous;
    /// <summary>
    /// Last known zoom mode. It is null after any interruption or an unrecognized mode, so speech
    /// needs two consecutive known modes.
    /// </summary>
    private FFXIVClientStructs.FFXIV.Client.Game.CameraZoomMode? previousMode;

    /// <summary>
    /// Index 0 holds the first-person label and index 1 the third-person label, matching the index
    /// switch in OnUpdate. A null or blank entry silences that mode's announcement.
    /// </summary>
    private readonly string[] cameraModes = new string[2];
    /// <summary>
    /// Set after any exception; the watcher then stays silent for its lifetime.
    /// </summary>
    private bool disabled;

    internal unsafe void OnUpdate()
    {
        if (disabled) return;
        try
        {
            if (objects.LocalPlayer == null || control.Silence() != null)
            {
                previous = null; previousMode = null; return;
            }
            var manager = FFXIVClientStructs.FFXIV.Client.Game.Control.CameraManager.Instance();
            var camera = (nint)manager == 0 ? null : manager->GetActiveCamera();
            // Only the manager's main camera counts; when another camera is active, the state
            // resets.
            if ((nint)camera == 0 || (nint)camera != (nint)manager->Camera)
            {
                previous = null; previousMode = null; return;
            }

            var mode = camera->ZoomMode;
            var index = mode switch
            {
                FFXIVClientStructs.FFXIV.Client.Game.CameraZoomMode.FirstPerson => 0,
                FFXIVClientStructs.FFXIV.Client.Game.CameraZoomMode.ThirdPerson => 1,
                _ => -1
            };
            // Other zoom modes clear the remembered mode, so returning from one of them to a known
            // mode is not announced.
            if (index < 0) { previousMode = null; }
            else
            {
                // Example: ThirdPerson last frame and FirstPerson now logs the change and queues
                // the label at index 0.
                if (previousMode is { } before && before != mode)
                {
                    log.Line($"[facing] camera zoom mode {previousMode} -> {mode}");
                    if (!string.IsNullOrWhiteSpace(cameraModes[index]))
                        speech.SayQueued(cameraModes[index]);
                }
                previousMode = mode;
            }

            if (!directions.Available) { previous = null; return; }
            var matrix = camera->CameraBase.SceneCamera.ViewMatrix;
            // The negated third column of the view matrix is taken as the forward vector; only its
            // X and Z parts feed the direction.
            var forward = -new Vector3(matrix.M13, matrix.M23, matrix.M33);
            // A camera pointing nearly straight up or down has almost no horizontal part (squared
            // length below 0.0001), so no direction is derived and the baseline resets.
            if (!float.IsFinite(forward.X) || !float.IsFinite(forward.Z) ||
                new Vector2(forward.X, forward.Z).LengthSquared() < 0.0001f)
            {
                previous = null; return;
            }
            var text = directions.Of(forward.X, forward.Z);
            // An empty direction leaves the previous text untouched.
            if (text.Length == 0) return;
            // Speaks only on a change from a known previous direction; the first valid frame just
            // records it.
            if (previous != null && !string.Equals(previous, text, StringComparison.Ordinal))
                speech.SayQueued(text);
            previous = text;
        }
        catch (Exception e)
        {
            // Clearing both memories and setting disabled stops all further speech from this
            // watcher after a single log line.
            disabled = true; previous = null; previousMode = null;
            log.Line("[facing] stopped after " + e.GetType().Name + ": " + e.Message);
        }
    }

    internal FacingWatcher(
        IObjectTable objects,
        BeaconDriver control,
        GameDirections directions,
        IDataManager data,
        ScreenReader speech,
        Journal log)
    {
        this.objects = objects;
        this.control = control;
        this.directions = directions;
        this.speech = speech;
        this.log = log;
        // A failed label load is logged and leaves the labels missing. That disables only mode
        // speech; direction speech is unaffected.
        try
        {
            var addons = data.GetExcelSheet<Lumina.Excel.Sheets.Addon>();
            cameraModes[0] = addons?.GetRowOrDefault(7557)?.Text.ExtractText().Trim() ?? string.Empty;
            cameraModes[1] = addons?.GetRowOrDefault(7556)?.Text.ExtractText().Trim() ?? string.Empty;
            if (cameraModes.Any(string.IsNullOrWhiteSpace))
                this.log.Line("[facing] camera mode labels are incomplete; mode speech is disabled");
        }
        catch (Exception e)
        {
            this.log.Line("[facing] camera mode labels unavailable: " + e.GetType().Name + ": " + e.Message);
        }
    }
}
