/*
 * Draws an ImGui window that lists travel destinations from the finder's current snapshot, with
 * one tab per non-empty category, and hands the player's pick to callers through TakeChoice. Other
 * threads post open or toggle requests through Post. Draw applies the latest request first, then
 * draws the body, and after End it writes back the open flag, folding in Escape, Close and a
 * chosen entry through closeRequested. Bumpers, nav focus on a tab header and RequestOpenOn all
 * switch tabs through SelectTab, which also marks that tab's first entry for keyboard focus. Every
 * tab, entry and button is recorded in the registry under the window id and frame count captured
 * during Draw.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Dalamud.Bindings.ImGui;
using XivAccess.Diagnostics;
using XivAccess.World;

namespace XivAccess.PluginUi;

/// <summary>
/// The destinations window.
///
/// <list type="number">
///   <item><description>Every entry is a keyboard-reachable item, one tab per category. Gamepad
///   bumpers switch between the tabs.</description></item>
///   <item><description>The window focuses its first entry when it appears, and again when a tab is
///   switched to.</description></item>
///   <item><description>Each item is also recorded in the same registry the game's own windows use, so
///   the reader hears it through the same channel as everything else.</description></item>
/// </list>
/// The list is built by <see cref="DestinationFinder"/>.
/// </summary>
internal sealed class DestinationWindow
{
    /// <summary>
    /// The part after ### is the ImGui ID, so the window keeps its identity whatever the visible
    /// title says.
    /// </summary>
    private const string WindowTitle = "Where to?###XivAccessDestinations";

    /// <summary>
    /// Kinds stored in request. Post overwrites it, so only the latest pending request survives.
    /// </summary>
    private const int NoRequest = 0;
    private const int RequestOpen = 1;
    private const int RequestToggle = 2;

    private readonly DestinationFinder finder;
    private readonly ImGuiItemRegistry registry;
    private readonly CursorSound sound;
    private readonly Journal journal;

    // These catch a window that is open but that ImGui skipped drawing.
    private int skippedFrames;
    /// <summary>
    /// Never reset, so the skipped-draw line is written at most once per instance.
    /// </summary>
    private bool loggedSkipped;

    // Open state. Written from other threads, so it is read and written through Volatile.
    private bool open;
    /// <summary>
    /// Set during a frame by Escape, Close, the empty-state button or a chosen entry, and folded
    /// into open at the end of Draw.
    /// </summary>
    private bool closeRequested;
    /// <summary>
    /// Captured on each drawn frame for Record. A value of 0 turns Record into a no-op.
    /// </summary>
    private uint windowId;
    private int frameCount;
    /// <summary>
    /// Section passed to the registry: the category name while entries are drawn, and null for tab
    /// headers and buttons.
    /// </summary>
    private string? section;

    private int request;
    /// <summary>
    /// Set by DrawCategory and cleared when TakeChoice exchanges it for null.
    /// </summary>
    private DestinationChoice? choice;

    /// <summary>
    /// The category whose tab ImGui last reported as shown, or -1 before any tab has been drawn.
    /// </summary>
    private int openCategory = -1;
    /// <summary>
    /// The category whose first entry should take keyboard focus. It stays set until DrawCategory
    /// applies it.
    /// </summary>
    private int pendingFocusCategory = -1;
    /// <summary>
    /// Maps tab header item IDs to categories as tabs are drawn, so HandleFocusedTab can see when
    /// nav focus sits on a header. Entries are never removed.
    /// </summary>
    private readonly Dictionary<uint, int> tabIdToCategory = new Dictionary<uint, int>();
    private int requestedCategory = -1;
    /// <summary>
    /// The category to force selected in the next tab bar. It is cleared after EndTabBar and when
    /// the window closes.
    /// </summary>
    private int pendingTab = -1;

    public DestinationWindow(DestinationFinder finder, ImGuiItemRegistry registry, CursorSound sound, Journal journal)
    {
        this.finder = finder;
        this.registry = registry;
        this.sound = sound;
        this.journal = journal;
    }

    public bool IsOpen => System.Threading.Volatile.Read(ref open);

    /// <summary>
    /// When set, any request closes the window instead of showing it.
    /// </summary>
    public bool Disabled { get; set; }

    /// <summary>
    /// Asks for the window to be shown or hidden, from whatever thread is convenient.
    /// </summary>
    public void RequestToggleWindow() => Post(RequestToggle, -1);

    /// <summary>
    /// Opens the window if needed and switches to the given category's tab.
    /// </summary>
    public void RequestOpenOn(DestinationCategory category) => Post(RequestOpen, (int)category);

    private void Post(int kind, int category)
    {
        // The category is stored before the kind, so ApplyRequest, which reads the kind first,
        // finds its category already in place.
        System.Threading.Interlocked.Exchange(ref requestedCategory, category);
        System.Threading.Interlocked.Exchange(ref request, kind);
    }

    /// <summary>The destination the player chose this frame, or null. Read once.</summary>
    public DestinationChoice? TakeChoice() => System.Threading.Interlocked.Exchange(ref choice, null);

    public unsafe void Draw()
    {
        // Requests are applied before the open check, so a request posted while the window is
        // closed opens it in this same call.
        ApplyRequest();
        if (!open)
        {
            return;
        }

        ImGui.SetNextWindowSize(new Vector2(460, 420), ImGuiCond.FirstUseEver);

        // Passed by ref so ImGui's own close button can clear it.
        bool windowOpen = open;
        bool drawn = ImGui.Begin(WindowTitle, ref windowOpen, ImGuiWindowFlags.None);
        // Reset after Begin so that only actions from this frame close the window.
        closeRequested = false;
        try
        {
            // Begin still needs a matching End when it returns false. The finally block handles
            // that.
            if (!drawn)
            {
                NoteSkippedFrame();
                return;
            }

            skippedFrames = 0;

            // When the context or its current window is missing, the ID falls back to 0, which
            // disables recording.
            ImGuiContext* context = ImGui.GetCurrentContext().Handle;
            windowId = context != null && context->CurrentWindow != null
                ? context->CurrentWindow->ID
                : 0u;
            frameCount = context != null ? context->FrameCount : 0;

            // True on the first frame the window is shown. It is used to focus the first entry.
            bool appearing = ImGui.IsWindowAppearing();
            if (ImGui.IsWindowFocused(ImGuiFocusedFlags.RootAndChildWindows) && ImGui.IsKeyPressed(ImGuiKey.Escape))
            {
                closeRequested = true;
                sound.Cancel();
            }

            DrawBody(appearing);
        }
        finally
        {
            ImGui.End();
            // For example, pressing Close leaves windowOpen true but closeRequested true, so open
            // becomes false.
            System.Threading.Volatile.Write(ref open, windowOpen && !closeRequested);
            if (!open)
            {
                // Keeps a stale tab switch from applying when the window reopens.
                pendingTab = -1;
            }
        }
    }

    /// <summary>
    /// Records that the window is open but ImGui never got to draw it.
    ///
    /// <para>Logged once, after three skipped frames in a row.</para>
    /// </summary>
    private void NoteSkippedFrame()
    {
        // Draw resets this count on every drawn frame, so the line is logged on the third skipped
        // frame in a row.
        skippedFrames++;
        if (loggedSkipped || skippedFrames < 3)
        {
            return;
        }

        loggedSkipped = true;
        try
        {
            journal.Line("[nav window] open but ImGui skipped drawing it — collapsed, clipped or off-screen. "
                + "This is what made the reader re-announce the same entry repeatedly before 0.89.");
        }
        catch
        {
        }
    }

    private void ApplyRequest()
    {
        // Exchanging with NoRequest consumes the request, so each one is applied only once.
        int asked = System.Threading.Interlocked.Exchange(ref request, NoRequest);
        if (asked == NoRequest)
        {
            return;
        }

        // The category is consumed even when Disabled, so an old one cannot ride along with a
        // later toggle.
        int category = System.Threading.Interlocked.Exchange(ref requestedCategory, -1);

        if (Disabled)
        {
            System.Threading.Volatile.Write(ref open, false);
            return;
        }

        if (asked == RequestToggle)
        {
            System.Threading.Volatile.Write(ref open, !open);
        }
        else
        {
            System.Threading.Volatile.Write(ref open, true);
        }

        // Toggle requests post -1, so only RequestOpenOn moves to a tab, and only when the result
        // is open. Like any tab switch it focuses the tab's first entry, also in a window already open.
        if (open && category >= 0)
        {
            SelectTab(category);
        }
    }

    private void DrawBody(bool appearing)
    {
        // Read once, so every tab in this frame shows the same snapshot.
        DestinationSnapshot snapshot = finder.Snapshot;
        IReadOnlyList<DestinationCategory> categories = snapshot.NonEmptyCategories();
        if (categories.Count == 0)
        {
            section = null;
            // With no categories, the window shows a single button that closes it, focused when
            // the window appears.
            if (appearing)
            {
                ImGui.SetKeyboardFocusHere();
            }
            if (Button("Nothing to travel to here"))
            {
                closeRequested = true;
            }
            DrawFooter();
            return;
        }

        // These run before the tab bar so a pendingTab set this frame becomes SetSelected in
        // DrawTab.
        HandleBumpers(categories);
        HandleFocusedTab();

        // One tab per category, drawn only when it has something.
        if (!ImGui.BeginTabBar("##xivaccess-destinations", ImGuiTabBarFlags.None))
        {
            DrawFooter();
            return;
        }

        try
        {
            for (int i = 0; i < categories.Count; i++)
            {
                DrawTab(snapshot, categories, i, appearing);
            }
        }
        finally
        {
            ImGui.EndTabBar();
            // Consumed by this tab bar even when its category is no longer listed.
            pendingTab = -1;
        }

        DrawFooter();
    }

    private void HandleBumpers(IReadOnlyList<DestinationCategory> categories)
    {
        if (!ImGuiFocusReader.GamepadNavigationOn)
        {
            return;
        }

        // Switching needs at least two tabs and focus on this window or its children.
        if (categories.Count < 2 || !ImGui.IsWindowFocused(ImGuiFocusedFlags.RootAndChildWindows))
        {
            return;
        }

        bool previous = ImGui.IsKeyPressed(ImGuiKey.GamepadL1);
        bool next = ImGui.IsKeyPressed(ImGuiKey.GamepadR1);
        // Pressing both bumpers or neither does nothing.
        if (previous == next)
        {
            return;
        }

        int current = -1;
        for (int i = 0; i < categories.Count; i++)
        {
            if ((int)categories[i] == openCategory)
            {
                current = i;
                break;
            }
        }

        if (current < 0)
        {
            // When the open tab is not in the list, next starts from -1 and lands on index 0,
            // while previous starts from 0 and lands on the last tab.
            current = next ? -1 : 0;
        }

        // Adding Count keeps C#'s negative remainder in range. For example, with 3 tabs and
        // current 0, previous gives (-1 % 3 + 3) % 3 = 2.
        int target = ((current + (next ? 1 : -1)) % categories.Count + categories.Count) % categories.Count;
        SelectTab((int)categories[target]);
        sound.Request();
    }

    private unsafe void HandleFocusedTab()
    {
        if (tabIdToCategory.Count == 0)
        {
            return;
        }

        ImGuiContext* context = ImGui.GetCurrentContext().Handle;
        if (context == null || context->NavId == 0)
        {
            return;
        }

        // Nav focus resting on the open tab's header is a no-op, so the sound does not repeat
        // every frame.
        if (!tabIdToCategory.TryGetValue(context->NavId, out int category) || category == openCategory)
        {
            return;
        }

        SelectTab(category);
        sound.Request();
    }

    private void SelectTab(int category)
    {
        // pendingTab is cleared by the next tab bar, while pendingFocusCategory waits until that
        // category's entries are drawn.
        pendingTab = category;
        pendingFocusCategory = category;
    }

    private void DrawTab(DestinationSnapshot snapshot, IReadOnlyList<DestinationCategory> categories, int index, bool appearing)
    {
        DestinationCategory category = categories[index];
        ImGuiTabItemFlags flags = pendingTab == (int)category ? ImGuiTabItemFlags.SetSelected : ImGuiTabItemFlags.None;
        string name = NameOf(category);
        // The ID after ### is the category number, so the tab stays the same item even if its name
        // changes.
        bool shown = ImGui.BeginTabItem($"{name}###xivaccess-tab-{(int)category}", flags);
        try
        {
            section = null;
            // Recorded right after BeginTabItem so GetItemID returns the header, for example with
            // position "2 of 5".
            Record(name, null, null, null, $"{index + 1} of {categories.Count}");
            tabIdToCategory[ImGuiP.GetItemID()] = (int)category;

            if (shown)
            {
                openCategory = (int)category;
                DrawCategory(snapshot, category, appearing);
            }
        }
        finally
        {
            if (shown)
            {
                // EndTabItem is called only when BeginTabItem returned true.
                ImGui.EndTabItem();
            }
        }
    }

    private void DrawCategory(DestinationSnapshot snapshot, DestinationCategory category, bool appearing)
    {
        IReadOnlyList<Destination> items = snapshot.For(category);
        section = NameOf(category);

        for (int i = 0; i < items.Count; i++)
        {
            Destination destination = items[i];

            if (i == 0 && (appearing || pendingFocusCategory == (int)category))
            {
                // Focus is requested before the first Selectable so that it lands on that item.
                ImGui.SetKeyboardFocusHere();
                pendingFocusCategory = -1;
            }

            string visible = destination.Describe();
            // The ID is built from the Key, so changes to the described text do not change the
            // item's identity.
            bool selected = ImGui.Selectable(visible + $"###xivaccess-dest-{destination.Key}");
            Record(visible, null, null, null, $"{i + 1} of {items.Count}");

            if (selected)
            {
                // The loop goes on drawing, and the window closes when Draw writes back open at
                // the end of the frame.
                System.Threading.Interlocked.Exchange(ref choice, new DestinationChoice(destination, snapshot.Territory));
                sound.Confirm();
                closeRequested = true;
                journal.Line($"[nav] chose \"{destination.Name}\" ({destination.Key}) from {NameOf(category)}");
            }
        }
    }

    private void DrawFooter()
    {
        section = null;
        ImGui.Spacing();
        ImGui.Separator();
        if (Button("Close"))
        {
            closeRequested = true;
        }
    }

    private static string NameOf(DestinationCategory category) => category switch
    {
        DestinationCategory.Quests => "Quests",
        DestinationCategory.AvailableQuests => "Available quests",
        DestinationCategory.ZoneTransitions => "Zone transitions",
        DestinationCategory.Aetherytes => "Aetherytes",
        DestinationCategory.Nearby => "NPCs nearby",
        DestinationCategory.Objects => "Objects",
        _ => "Gathering points",
    };

    private bool Button(string label)
    {
        bool pressed = ImGui.Button(label);
        // Buttons are recorded with no position, and suppressPosition is set.
        Record(label, null, null, null, null, true);
        if (pressed)
        {
            sound.Confirm();
        }
        return pressed;
    }

    private void Record(string label, string? role, string? value, string? description, string? position, bool suppressPosition = false)
    {
        if (windowId == 0)
        {
            return;
        }

        // GetItemID refers to the last item submitted, so every Record call must directly follow
        // the item it describes.
        registry.Record(frameCount, windowId, ImGuiP.GetItemID(), ImGuiFocusReader.VisibleLabel(label), role, value, description, section, position, suppressPosition);
    }
}
