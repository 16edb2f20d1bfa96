using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Dalamud.Bindings.ImGui;
using Dalamud.Hooking;
using Dalamud.Plugin.Services;
using XivAccess.Diagnostics;

namespace XivAccess.PluginUi;

/// <summary>A rectangle in screen coordinates, as captured.</summary>
internal readonly record struct CaptureRect(float MinX, float MinY, float MaxX, float MaxY)
{
    /// <summary>Finite, with some width and height; anything else cannot place a string.</summary>
    public bool IsUsable =>
        float.IsFinite(MinX) && float.IsFinite(MinY) && float.IsFinite(MaxX) && float.IsFinite(MaxY)
        && MaxX > MinX && MaxY > MinY;

    /// <summary>Whether <paramref name="other"/> lies wholly inside this rectangle; edges may touch.</summary>
    public bool Contains(CaptureRect other) =>
        other.MinX >= MinX && other.MinY >= MinY && other.MaxX <= MaxX && other.MaxY <= MaxY;
}

/// <summary>
/// What the arbiter decided for one captured control: the label it may be read by, or null with
/// the reason it is left unnamed.
/// </summary>
internal sealed record CaptureVerdict(uint WindowId, uint ItemId, string? Label, string Why);

/// <summary>
/// One control submission. Serial counts submissions in the frame, so text drawn between this
/// submission and the next one belongs to this control's turn. Visible is false when ImGui clipped
/// the control.
/// </summary>
internal sealed record CapturedItem(uint WindowId, uint ItemId, int Serial, nint DrawList, CaptureRect Total, bool Visible = true);

/// <summary>One string drawn: during which control's turn, where it was laid out, and its clip rectangle.</summary>
internal sealed record CapturedText(uint WindowId, int OwnerSerial, nint DrawList, string Text, CaptureRect Layout, CaptureRect Clip);

/// <summary>A label a widget's export was handed for the control it submitted.</summary>
internal sealed record CapturedExportLabel(uint WindowId, uint ItemId, string Label);

/// <summary>What the exports of one control say: one label, or labels that disagree.</summary>
internal enum ExportEvidence
{
    Claimed,
    Conflicted,
}

/// <summary>
/// Captures what ImGui draws, so controls of windows that never describe themselves (the
/// framework's Settings and Plugin Installer, other plugins) can still be named. Detours on
/// <c>ImGui::ItemAdd</c>, <c>ImFont::RenderText</c> and <c>ImGui::Checkbox</c> record each frame's
/// submissions, drawn strings and check box labels; the next frame the arbiter decides which string
/// names which control, and the named ones go to the item registry the focus reader answers from.
/// Installs only through a gate that has verified every address.
/// </summary>
internal sealed class ImGuiCapture : IDisposable
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate byte ItemAddDelegate(ImRect* bb, uint id, ImRect* navBb, int extraFlags);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate void RenderTextDelegate(nint font, nint drawList, float size, Vector2* pos, uint color,
        Vector4* clip, byte* textBegin, byte* textEnd, float wrapWidth, byte cpuFineClip);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate byte CheckboxDelegate(byte* label, byte* value);

    private const string RowWindowPrefix = "plugin_child_";
    private const string RowListMarker = "/ScrollingPlugins_";

    private readonly Journal journal;
    private readonly Configuration config;
    private readonly object sync = new();
    private Hook<ItemAddDelegate>? itemAddHook;
    private Hook<RenderTextDelegate>? renderTextHook;
    private Hook<CheckboxDelegate>? checkboxHook;
    private ImGuiItemRegistry? registry;
    private bool installAttempted;
    private string? notInstalled;
    private bool dumpRequested;

    // The frame being captured, and the finished one waiting for FlushPreviousFrame.
    private FrameCapture? capturing;
    private FrameCapture? finished;
    // The last resolved frame, which every query answers from.
    private FrameCapture? last;

    public ImGuiCapture(Journal journal, Configuration config)
    {
        this.journal = journal;
        this.config = config;
    }

    public bool Installed { get; private set; }

    /// <summary>Why installing failed after the gate allowed it; null when it did not fail.</summary>
    public string? InstallFailure { get; private set; }

    public string Status => InstallFailure is not null
        ? "plugin-window capture failed to install: " + InstallFailure
        : Installed
            ? last is null
                ? "plugin-window capture installed; nothing captured yet"
                : $"plugin-window capture installed; frame {last.Frame} held {last.Items.Count(item => item.ItemId != 0)} control(s), " +
                  $"{last.Verdicts.Values.Count(verdict => verdict.Label is not null)} named"
            : "plugin-window capture not installed";

    /// <summary>
    /// Installs the detours once, on the first call: only when "Read plugin windows" is on and the
    /// gate allows it. Later calls do nothing, so a changed option takes effect on the next launch.
    /// </summary>
    public void Install(IGameInteropProvider interop, ImGuiCaptureGate gate, ImGuiItemRegistry items)
    {
        if (installAttempted)
        {
            return;
        }

        installAttempted = true;
        registry = items;
        if (!config.ImGuiCaptureEnabled)
        {
            notInstalled = "Read plugin windows is off";
            return;
        }

        // A closed gate has already said why in the journal; nothing is touched.
        if (!gate.MayInstall)
        {
            notInstalled = gate.Reason;
            return;
        }

        try
        {
            unsafe
            {
                itemAddHook = interop.HookFromAddress<ItemAddDelegate>(gate.ItemAdd, ItemAddDetour);
                renderTextHook = interop.HookFromAddress<RenderTextDelegate>(gate.RenderText, RenderTextDetour);
                checkboxHook = interop.HookFromAddress<CheckboxDelegate>(gate.Checkbox, CheckboxDetour);
            }

            itemAddHook.Enable();
            renderTextHook.Enable();
            checkboxHook.Enable();
            Installed = true;
            journal.Line("[imgui] capture installed");
        }
        catch (Exception ex)
        {
            DisposeHooks();
            InstallFailure = $"{ex.GetType().Name}: {ex.Message}";
            journal.Line("[imgui] capture failed to install: " + InstallFailure);
        }
    }

    /// <summary>Writes what the next flushed frame captured to the journal.</summary>
    public void RequestDump() => dumpRequested = true;

    /// <summary>
    /// Resolves the last finished frame's capture and records the controls it names into the
    /// registry, under that frame, so the reader answers from them in this frame. Runs once per
    /// frame, before the reader.
    /// </summary>
    public unsafe void FlushPreviousFrame()
    {
        var context = ImGui.GetCurrentContext().Handle;
        if (context == null)
        {
            return;
        }

        FrameCapture? done;
        lock (sync)
        {
            if (capturing is not null && capturing.Frame < context->FrameCount)
            {
                finished = capturing;
                capturing = null;
            }

            done = finished;
            finished = null;
        }

        if (done is null)
        {
            if (dumpRequested && !Installed)
            {
                dumpRequested = false;
                journal.Line("[imgui dump] nothing captured: capture is not installed (" +
                             (InstallFailure ?? notInstalled ?? "not yet tried") + ")");
            }

            return;
        }

        foreach (var verdict in ImGuiCaptureArbiter.Resolve(done.Items, done.Texts, done.Exports))
        {
            done.Verdicts[(verdict.WindowId, verdict.ItemId)] = verdict;
        }

        for (var index = 0; index < context->Windows.Size; index++)
        {
            var window = context->Windows[index].Handle;
            if (window == null)
            {
                continue;
            }

            done.Windows[window->ID] = new WindowShape(
                window->ID,
                window->ParentWindow == null ? 0u : window->ParentWindow->ID,
                window->ChildId,
                Marshal.PtrToStringUTF8((nint)window->Name) ?? string.Empty,
                new CaptureRect(window->Pos.X, window->Pos.Y, window->Pos.X + window->Size.X, window->Pos.Y + window->Size.Y));
        }

        // A window that describes its own controls (the plugin's own) has recorded them already,
        // and its description wins over what was captured.
        foreach (var verdict in done.Verdicts.Values)
        {
            if (verdict.Label is null || registry is null
                || registry.RecordedIn(done.Frame, verdict.WindowId, verdict.ItemId))
            {
                continue;
            }

            var isCheckbox = done.Checks.TryGetValue((verdict.WindowId, verdict.ItemId), out var ticked);
            registry.Record(done.Frame, verdict.WindowId, verdict.ItemId, verdict.Label,
                isCheckbox ? "check box" : null,
                isCheckbox ? ticked ? AccessibilityText.Checked : AccessibilityText.NotChecked : null);
        }

        last = done;
        if (dumpRequested)
        {
            dumpRequested = false;
            Dump(done);
        }
    }

    /// <summary>
    /// Whether <paramref name="item"/> is the item through which the window <paramref name="window"/>
    /// enters one of its scrolling child windows.
    /// </summary>
    public static unsafe bool IsSettingsScrollingChild(ImGuiContext* context, uint window, uint item)
    {
        if (context == null || item == 0)
        {
            return false;
        }

        for (var index = 0; index < context->Windows.Size; index++)
        {
            var child = context->Windows[index].Handle;
            if (child != null && child->ChildId == item && child->ParentWindow != null
                && child->ParentWindow->ID == window
                && (child->Flags & ImGuiWindowFlags.ChildWindow) != 0
                && child->LastFrameActive >= context->FrameCount - 1)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether the item is the first control submitted in its window last frame.</summary>
    public bool IsFirstSettingsItem(uint window, uint item)
    {
        var first = last?.Items.FirstOrDefault(candidate => candidate.WindowId == window && candidate.ItemId != 0);
        return first is not null && item != 0 && first.ItemId == item;
    }

    /// <summary>Why the capture saw this control and left it unnamed; false when it named it or never saw it.</summary>
    public bool TryExplain(uint window, uint item, out string seen)
    {
        if (last is not null && last.Verdicts.TryGetValue((window, item), out var verdict) && verdict.Label is null)
        {
            seen = verdict.Why;
            return true;
        }

        seen = string.Empty;
        return false;
    }

    /// <summary>The Installer row's state as the capture saw it, for the journal.</summary>
    public string DescribeInstallerActionState(uint window, uint item, int frame)
    {
        if (!Fresh(frame))
        {
            return last is null ? "nothing captured yet" : $"the capture is from frame {last.Frame}, not the last one";
        }

        if (!TryRow(window, item, out var row, out _))
        {
            return "not inside a plugin row";
        }

        var submissions = Submissions(row);
        var named = submissions.Count(Named);
        var visible = submissions.Count(submission => submission.Visible);
        return $"row 0x{row.Id:x8} submitted {submissions.Count} control(s), {named} named, {visible} visible, " +
               $"{Actions(row).Count} action(s)";
    }

    /// <summary>Whether the row holding this control submitted anything besides its row button.</summary>
    public bool HasInstallerActionSubmissions(uint window, uint item, int frame)
    {
        if (!Fresh(frame) || !TryRow(window, item, out var row, out _))
        {
            return false;
        }

        var button = RowButton(row);
        return Submissions(row).Any(submission => !ReferenceEquals(submission, button));
    }

    /// <summary>
    /// The next (or previous) named action of the row from a row entry or one of its actions, when
    /// it is visible. Back from the first action is the row's entry in the plugin list.
    /// </summary>
    public bool TryGetInstallerActionStep(uint window, uint item, bool forward, int frame,
        out uint targetWindow, out uint targetItem, out CaptureRect rect)
        => TryStep(window, item, forward, frame, wantVisible: true, out targetWindow, out targetItem, out rect);

    /// <summary>As <see cref="TryGetInstallerActionStep"/>, but only when that action is clipped out of view.</summary>
    public bool TryGetInstallerClippedActionStep(uint window, uint item, bool forward, int frame,
        out uint targetWindow, out uint targetItem, out CaptureRect rect)
        => TryStep(window, item, forward, frame, wantVisible: false, out targetWindow, out targetItem, out rect);

    /// <summary>The row and the label of its first named action, for the spoken hint.</summary>
    public bool TryGetInstallerFirstActionLabel(uint window, uint item, int frame, out uint row, out string label)
    {
        row = 0;
        label = string.Empty;
        if (!Fresh(frame) || !TryRow(window, item, out var shape, out _))
        {
            return false;
        }

        var actions = Actions(shape);
        if (actions.Count == 0)
        {
            return false;
        }

        row = shape.Id;
        label = last!.Verdicts[(actions[0].WindowId, actions[0].ItemId)].Label!;
        return true;
    }

    /// <summary>The control submitted next in the same row, named or not.</summary>
    public bool TryGetInstallerFollowingSubmission(uint window, uint item, int frame,
        out uint nextWindow, out uint nextItem, out CaptureRect rect, out bool visible)
    {
        nextWindow = nextItem = 0;
        rect = default;
        visible = false;
        if (!Fresh(frame) || !TryRow(window, item, out var row, out _))
        {
            return false;
        }

        var submissions = Submissions(row);
        var at = submissions.FindIndex(submission => submission.WindowId == window && submission.ItemId == item);
        if (at < 0 || at + 1 >= submissions.Count)
        {
            return false;
        }

        var next = submissions[at + 1];
        (nextWindow, nextItem, rect, visible) = (next.WindowId, next.ItemId, next.Total, next.Visible);
        return true;
    }

    /// <summary>The named button that opens the row entered through <paramref name="entry"/> of the plugin list.</summary>
    public bool TryGetInstallerRowButton(uint scrolling, uint entry, int frame, out uint row, out uint button, out CaptureRect rect)
    {
        row = button = 0;
        rect = default;
        if (!Fresh(frame))
        {
            return false;
        }

        var shape = last!.Windows.Values.FirstOrDefault(candidate =>
            candidate.ParentId == scrolling && candidate.ChildId == entry && IsRow(candidate));
        var found = shape is null ? null : RowButton(shape);
        if (found is null)
        {
            return false;
        }

        (row, button, rect) = (shape!.Id, found.ItemId, found.Total);
        return true;
    }

    /// <summary>Whether the control was submitted last frame, and whether it was visible.</summary>
    public bool TryGetInstallerSubmittedAction(uint window, uint item, int frame, out bool visible)
    {
        var submitted = Fresh(frame) ? Find(window, item) : null;
        visible = submitted?.Visible ?? false;
        return submitted is not null;
    }

    /// <summary>The control's rectangle, when it was submitted last frame, visible and named.</summary>
    public bool TryGetInstallerVisibleAction(uint window, uint item, int frame, out CaptureRect rect)
    {
        var submitted = Fresh(frame) ? Find(window, item) : null;
        rect = submitted?.Total ?? default;
        return submitted is not null && submitted.Visible && Named(submitted);
    }

    public void Dispose()
    {
        DisposeHooks();
        Installed = false;
    }

    private void DisposeHooks()
    {
        itemAddHook?.Dispose();
        renderTextHook?.Dispose();
        checkboxHook?.Dispose();
        itemAddHook = null;
        renderTextHook = null;
        checkboxHook = null;
    }

    private unsafe byte ItemAddDetour(ImRect* bb, uint id, ImRect* navBb, int extraFlags)
    {
        var visible = itemAddHook!.Original(bb, id, navBb, extraFlags);
        // Nothing here may throw into ImGui's own code.
        try
        {
            if (CurrentFrame(out var frame, out var window) is { } capture && bb != null)
            {
                capture.Items.Add(new CapturedItem(window->ID, id, ++capture.Serial, (nint)window->DrawList,
                    new CaptureRect(bb->Min.X, bb->Min.Y, bb->Max.X, bb->Max.Y), visible != 0));
            }
        }
        catch
        {
        }

        return visible;
    }

    private unsafe void RenderTextDetour(nint font, nint drawList, float size, Vector2* pos, uint color,
        Vector4* clip, byte* textBegin, byte* textEnd, float wrapWidth, byte cpuFineClip)
    {
        renderTextHook!.Original(font, drawList, size, pos, color, clip, textBegin, textEnd, wrapWidth, cpuFineClip);
        try
        {
            if (textBegin == null || pos == null || clip == null
                || CurrentFrame(out _, out var window) is not { } capture)
            {
                return;
            }

            var text = textEnd != null
                ? Marshal.PtrToStringUTF8((nint)textBegin, (int)(textEnd - textBegin))
                : Marshal.PtrToStringUTF8((nint)textBegin) ?? string.Empty;
            // Measured with the current font, scaled to the size it was drawn at.
            var measured = ImGui.CalcTextSize(text) * (size / ImGui.GetFontSize());
            capture.Texts.Add(new CapturedText(window->ID, capture.Serial, drawList, text,
                new CaptureRect(pos->X, pos->Y, pos->X + measured.X, pos->Y + measured.Y),
                new CaptureRect(clip->X, clip->Y, clip->Z, clip->W)));
        }
        catch
        {
        }
    }

    private unsafe byte CheckboxDetour(byte* label, byte* value)
    {
        var pressed = checkboxHook!.Original(label, value);
        try
        {
            if (label != null && CurrentFrame(out _, out var window) is { } capture)
            {
                var id = ImGuiP.GetItemID();
                capture.Exports.Add(new CapturedExportLabel(window->ID, id, Marshal.PtrToStringUTF8((nint)label) ?? string.Empty));
                capture.Checks[(window->ID, id)] = value != null && *value != 0;
            }
        }
        catch
        {
        }

        return pressed;
    }

    /// <summary>The capture of the frame ImGui is drawing, begun on its first submission.</summary>
    private unsafe FrameCapture? CurrentFrame(out int frame, out ImGuiWindow* window)
    {
        var context = ImGui.GetCurrentContext().Handle;
        frame = context == null ? 0 : context->FrameCount;
        window = context == null ? null : context->CurrentWindow;
        if (window == null)
        {
            return null;
        }

        lock (sync)
        {
            if (capturing is null || capturing.Frame != frame)
            {
                // A frame nobody flushed is replaced by the newer one.
                if (capturing is not null)
                {
                    finished = capturing;
                }

                capturing = new FrameCapture(frame);
            }

            return capturing;
        }
    }

    private bool Fresh(int frame) => last is not null && last.Frame >= frame - 1;

    private CapturedItem? Find(uint window, uint item) =>
        last?.Items.FirstOrDefault(candidate => candidate.WindowId == window && candidate.ItemId == item);

    private bool Named(CapturedItem item) =>
        last!.Verdicts.TryGetValue((item.WindowId, item.ItemId), out var verdict) && verdict.Label is not null;

    private static bool IsRow(WindowShape window)
    {
        var slash = window.Name.LastIndexOf('/') + 1;
        return window.Name[slash..].StartsWith(RowWindowPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// The plugin row holding a control: the row entered through <paramref name="item"/> of a plugin
    /// list, or the row whose window (or a window inside it) the control is in.
    /// </summary>
    private bool TryRow(uint window, uint item, out WindowShape row, out bool isEntry)
    {
        row = null!;
        isEntry = false;
        if (last is null)
        {
            return false;
        }

        if (last.Windows.TryGetValue(window, out var list) && list.Name.Contains(RowListMarker, StringComparison.Ordinal))
        {
            var entered = last.Windows.Values.FirstOrDefault(candidate =>
                candidate.ParentId == window && candidate.ChildId == item && IsRow(candidate));
            if (entered is not null)
            {
                row = entered;
                isEntry = true;
                return true;
            }
        }

        // Walks up at most eight windows.
        for (var depth = 0; depth < 8 && last.Windows.TryGetValue(window, out var shape); depth++, window = shape.ParentId)
        {
            if (IsRow(shape))
            {
                row = shape;
                return true;
            }
        }

        return false;
    }

    /// <summary>The row's controls with an id, in the order they were submitted.</summary>
    private List<CapturedItem> Submissions(WindowShape row) =>
        last!.Items.Where(item => item.ItemId != 0 && Inside(item.WindowId, row.Id)).ToList();

    /// <summary>The first named control of the row with a usable rectangle: what opens it.</summary>
    private CapturedItem? RowButton(WindowShape row) =>
        Submissions(row).FirstOrDefault(item => item.Total.IsUsable && Named(item));

    /// <summary>The row's named controls after its row button.</summary>
    private List<CapturedItem> Actions(WindowShape row)
    {
        var button = RowButton(row);
        return Submissions(row).Where(item => !ReferenceEquals(item, button) && Named(item)).ToList();
    }

    private bool Inside(uint window, uint ancestor)
    {
        for (var depth = 0; depth < 8 && window != 0; depth++)
        {
            if (window == ancestor)
            {
                return true;
            }

            window = last!.Windows.TryGetValue(window, out var shape) ? shape.ParentId : 0;
        }

        return false;
    }

    private bool TryStep(uint window, uint item, bool forward, int frame, bool wantVisible,
        out uint targetWindow, out uint targetItem, out CaptureRect rect)
    {
        targetWindow = targetItem = 0;
        rect = default;
        if (!Fresh(frame) || !TryRow(window, item, out var row, out var isEntry))
        {
            return false;
        }

        var actions = Actions(row);
        var at = isEntry ? -1 : actions.FindIndex(action => action.WindowId == window && action.ItemId == item);
        if (!isEntry && at < 0)
        {
            return false;
        }

        var next = at + (forward ? 1 : -1);
        if (!forward && at == 0 && wantVisible)
        {
            // Back from the first action is the row's own entry in the plugin list.
            (targetWindow, targetItem, rect) = (row.ParentId, row.ChildId, row.Rect);
            return true;
        }

        if (next < 0 || next >= actions.Count || actions[next].Visible != wantVisible)
        {
            return false;
        }

        (targetWindow, targetItem, rect) = (actions[next].WindowId, actions[next].ItemId, actions[next].Total);
        return true;
    }

    private void Dump(FrameCapture frame)
    {
        journal.Line($"[imgui dump] frame {frame.Frame}: {frame.Items.Count} submission(s), {frame.Texts.Count} string(s), " +
                     $"{frame.Exports.Count} export label(s)");
        foreach (var window in frame.Windows.Values)
        {
            journal.Line($"[imgui dump] window 0x{window.Id:x8} \"{window.Name}\" parent 0x{window.ParentId:x8} entered by 0x{window.ChildId:x8}");
        }

        foreach (var item in frame.Items)
        {
            var said = frame.Verdicts.TryGetValue((item.WindowId, item.ItemId), out var verdict)
                ? verdict.Label is not null ? $"\"{verdict.Label}\" ({verdict.Why})" : $"unnamed: {verdict.Why}"
                : "no verdict";
            journal.Line($"[imgui dump] #{item.Serial} 0x{item.WindowId:x8}/0x{item.ItemId:x8} " +
                         $"{(item.Visible ? "visible" : "clipped")} {item.Total} -> {said}");
        }

        foreach (var text in frame.Texts)
        {
            journal.Line($"[imgui dump] text in #{text.OwnerSerial} of 0x{text.WindowId:x8}: \"{text.Text}\" at {text.Layout}");
        }
    }

    private sealed record WindowShape(uint Id, uint ParentId, uint ChildId, string Name, CaptureRect Rect);

    private sealed class FrameCapture(int frame)
    {
        public int Frame { get; } = frame;

        public int Serial { get; set; }

        public List<CapturedItem> Items { get; } = new();

        public List<CapturedText> Texts { get; } = new();

        public List<CapturedExportLabel> Exports { get; } = new();

        public Dictionary<(uint Window, uint Item), bool> Checks { get; } = new();

        public Dictionary<(uint Window, uint Item), CaptureVerdict> Verdicts { get; } = new();

        public Dictionary<uint, WindowShape> Windows { get; } = new();
    }
}
