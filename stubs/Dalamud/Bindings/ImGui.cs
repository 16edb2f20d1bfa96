// Stand-in for the framework's ImGui bindings (Dalamud.Bindings.ImGui): the calls the plugin makes,
// over a plain interface state kept in native memory as the plugin reads it (the context, its
// windows, the focused window and item, navigation). It draws nothing. Widgets register items
// whose ids come from their labels; the host (ImGuiHost) starts and ends frames, adds and shows
// the framework's own windows, presses keys, and moves keyboard or gamepad focus between items.
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Dalamud.Bindings.ImGui;

/// <summary>A label or name as the bindings take it: from a string or from UTF-8 bytes.</summary>
public readonly partial struct ImU8String
{
    private readonly string text;

    private ImU8String(string text) => this.text = text;

    public static implicit operator ImU8String(string? text) => new(text ?? string.Empty);

    public static implicit operator ImU8String(ReadOnlySpan<byte> utf8) => new(Encoding.UTF8.GetString(utf8));

    public override string ToString() => text ?? string.Empty;
}

[Flags]
public enum ImGuiConfigFlags
{
    None = 0,
    NavEnableKeyboard = 1 << 0,
    NavEnableGamepad = 1 << 1,
}

[Flags]
public enum ImGuiWindowFlags
{
    None = 0,
    NoTitleBar = 1 << 0,
    NoMouseInputs = 1 << 9,
    NoNavInputs = 1 << 16,
    NoNavFocus = 1 << 17,
    ChildWindow = 1 << 24,
    Tooltip = 1 << 25,
    Modal = 1 << 27,
}

public enum ImGuiKey
{
    None = 0,
    Escape = 526,
    GamepadFaceRight = 618,
    GamepadFaceDown = 619,
    GamepadDpadLeft = 620,
    GamepadDpadRight = 621,
    GamepadDpadUp = 622,
    GamepadDpadDown = 623,
    GamepadL1 = 624,
    GamepadR1 = 625,
}

public enum ImGuiNavLayer
{
    MainLayer = 0,
}

public enum ImGuiInputSource
{
    None = 0,
    Mouse = 1,
    Keyboard = 2,
    Gamepad = 3,
}

[Flags]
public enum ImGuiActivateFlags
{
    None = 0,
    PreferInput = 1 << 0,
}

[Flags]
public enum ImGuiFocusedFlags
{
    None = 0,
    ChildWindows = 1 << 0,
    RootWindow = 1 << 1,
    RootAndChildWindows = RootWindow | ChildWindows,
}

[Flags]
public enum ImGuiScrollFlags
{
    None = 0,
}

[Flags]
public enum ImGuiTabBarFlags
{
    None = 0,
}

[Flags]
public enum ImGuiTabItemFlags
{
    None = 0,
    SetSelected = 1 << 1,
}

public enum ImGuiCond
{
    None = 0,
    FirstUseEver = 1 << 2,
}

public partial struct ImRect
{
    public Vector2 Min;
    public Vector2 Max;

    public ImRect(Vector2 min, Vector2 max)
    {
        Min = min;
        Max = max;
    }
}

/// <summary>A growable array in native memory.</summary>
public unsafe partial struct ImVector<T>
    where T : unmanaged
{
    public int Size;
    public int Capacity;
    public T* Data;

    public ref T this[int index] => ref Data[index];

    internal void Add(T value)
    {
        if (Size == Capacity)
        {
            Capacity = Math.Max(8, Capacity * 2);
            Data = (T*)NativeMemory.Realloc(Data, (nuint)(Capacity * sizeof(T)));
        }

        Data[Size++] = value;
    }
}

public partial struct ImGuiIO
{
    public ImGuiConfigFlags ConfigFlags;
    public Vector2 DisplaySize;
    public float DeltaTime;
}

public partial struct ImGuiStyle
{
    public float Alpha;
    public Vector2 WindowPadding;
    public Vector2 FramePadding;
    public Vector2 ItemSpacing;
}

public partial struct ImDrawVert
{
    public Vector2 Pos;
    public Vector2 Uv;
    public uint Col;
}

/// <summary>A window's draw commands; the stand-in records none.</summary>
public partial struct ImDrawList
{
    public int Flags;
}

public partial struct ImGuiWindowTempData
{
    public Vector2 CursorStartPos;
    public bool NavHasScroll;
    public short NavLayersActiveMask;
}

public unsafe partial struct ImGuiWindow
{
    public byte* Name;
    public uint ID;
    public ImGuiWindowFlags Flags;
    public Vector2 Pos;
    public Vector2 Size;
    public Vector2 Scroll;
    public uint ChildId;
    public byte HasCloseButton;
    public byte Hidden;
    public int LastFrameActive;
    public ImGuiWindowTempData DC;
    public ImRect NavRectRel_0;
    public ImDrawList* DrawList;
    public ImGuiWindow* ParentWindow;
    public ImGuiWindow* RootWindow;
}

public unsafe partial struct ImGuiPopupData
{
    public ImGuiWindow* Window;
}

public unsafe partial struct ImGuiContext
{
    public ImGuiIO IO;
    public int FrameCount;
    public ImVector<ImGuiWindowPtr> Windows;
    public ImGuiWindow* CurrentWindow;
    public ImGuiWindow* NavWindow;
    public uint NavId;
    public uint ActiveId;
    public ImGuiNavLayer NavLayer;
    public ImGuiInputSource NavInputSource;
    public uint NavActivateId;
    public uint NavActivatePressedId;
    public uint NavActivateInputId;
    public uint NavNextActivateId;
    public ImGuiActivateFlags NavNextActivateFlags;
    public ImVector<ImGuiPopupData> OpenPopupStack;
}

public unsafe partial struct ImGuiWindowPtr
{
    public ImGuiWindow* Handle;

    public ImGuiWindowPtr(ImGuiWindow* handle) => Handle = handle;

    public uint ID => Handle->ID;
}

public unsafe partial struct ImGuiContextPtr
{
    public ImGuiContext* Handle;

    public ImGuiContextPtr(ImGuiContext* handle) => Handle = handle;
}

public unsafe partial struct ImGuiIOPtr
{
    public ImGuiIO* Handle;

    public ImGuiIOPtr(ImGuiIO* handle) => Handle = handle;

    public ref ImGuiConfigFlags ConfigFlags => ref Handle->ConfigFlags;
}

/// <summary>ImGui's public calls.</summary>
public static unsafe partial class ImGui
{
    private const string Version = "1.0 stand-in";

    public static ImGuiContextPtr GetCurrentContext() => new(ImGuiHost.Context);

    public static ImGuiIOPtr GetIO() => new(&ImGuiHost.RequireContext()->IO);

    public static string GetVersion() => Version;

    /// <summary>True only when the caller's version and the sizes of the shared structures are this build's.</summary>
    public static bool DebugCheckVersionAndDataLayout(ImU8String version, nuint szIO, nuint szStyle, nuint szVec2, nuint szVec4, nuint szDrawVert, nuint szDrawIdx) =>
        version.ToString() == Version
        && szIO == (nuint)sizeof(ImGuiIO) && szStyle == (nuint)sizeof(ImGuiStyle)
        && szVec2 == (nuint)sizeof(Vector2) && szVec4 == (nuint)sizeof(Vector4)
        && szDrawVert == (nuint)sizeof(ImDrawVert) && szDrawIdx == sizeof(ushort);

    public static void SetNextWindowSize(Vector2 size, ImGuiCond cond) => ImGuiHost.NextWindowSize = size;

    public static bool Begin(ImU8String name, ref bool open) => Begin(name, ref open, ImGuiWindowFlags.None);

    public static bool Begin(ImU8String name, ref bool open, ImGuiWindowFlags flags)
    {
        var window = ImGuiHost.BeginWindow(name.ToString(), flags);
        if (ImGuiHost.TakeCloseRequest(window))
        {
            open = false;
        }

        return window->Hidden == 0;
    }

    public static void End() => ImGuiHost.EndWindow();

    public static bool IsWindowAppearing() => ImGuiHost.CurrentAppearing;

    public static bool IsWindowFocused(ImGuiFocusedFlags flags)
    {
        var context = ImGuiHost.RequireContext();
        var current = context->CurrentWindow;
        if (current == null || context->NavWindow == null)
        {
            return false;
        }

        if ((flags & ImGuiFocusedFlags.RootWindow) != 0)
        {
            current = current->RootWindow;
        }

        for (var window = context->NavWindow; window != null; window = window->ParentWindow)
        {
            if (window == current)
            {
                return true;
            }

            if ((flags & ImGuiFocusedFlags.ChildWindows) == 0)
            {
                break;
            }
        }

        return false;
    }

    public static bool IsKeyPressed(ImGuiKey key) => IsKeyPressed(key, true);

    public static bool IsKeyPressed(ImGuiKey key, bool repeat) => ImGuiHost.Pressed.Contains(key);

    public static bool IsItemFocused()
    {
        var context = ImGuiHost.RequireContext();
        return ImGuiHost.LastItemId != 0 && context->NavId == ImGuiHost.LastItemId && context->NavWindow == context->CurrentWindow;
    }

    public static void SetKeyboardFocusHere() => ImGuiHost.FocusNextItem = true;

    public static bool Button(ImU8String label) => ImGuiHost.ItemAdd(label.ToString());

    public static bool Selectable(ImU8String label) => Selectable(label, false);

    public static bool Selectable(ImU8String label, bool selected) => ImGuiHost.ItemAdd(label.ToString());

    public static bool RadioButton(ImU8String label, bool active) => ImGuiHost.ItemAdd(label.ToString());

    public static bool Checkbox(ImU8String label, ref bool value)
    {
        if (!ImGuiHost.ItemAdd(label.ToString()))
        {
            return false;
        }

        value = !value;
        return true;
    }

    /// <summary>Left and right on the focused slider step it by a hundredth of its range.</summary>
    public static bool SliderFloat(ImU8String label, ref float value, float min, float max, ImU8String format)
    {
        var step = ImGuiHost.SliderStep(label.ToString());
        if (step == 0)
        {
            return false;
        }

        var changed = Math.Clamp(value + (step * (max - min) / 100f), min, max);
        var moved = changed != value;
        value = changed;
        return moved;
    }

    public static bool SliderInt(ImU8String label, ref int value, int min, int max)
    {
        var step = ImGuiHost.SliderStep(label.ToString());
        if (step == 0)
        {
            return false;
        }

        var changed = Math.Clamp(value + step, min, max);
        var moved = changed != value;
        value = changed;
        return moved;
    }

    public static void TextWrapped(ImU8String text)
    {
    }

    public static void Separator()
    {
    }

    public static void Spacing()
    {
    }

    public static bool BeginTabBar(ImU8String id) => BeginTabBar(id, ImGuiTabBarFlags.None);

    public static bool BeginTabBar(ImU8String id, ImGuiTabBarFlags flags)
    {
        ImGuiHost.BeginTabBar(id.ToString());
        return true;
    }

    public static void EndTabBar() => ImGuiHost.EndTabBar();

    public static bool BeginTabItem(ImU8String label, ImGuiTabItemFlags flags) =>
        ImGuiHost.TabItem(label.ToString(), (flags & ImGuiTabItemFlags.SetSelected) != 0);

    public static void EndTabItem()
    {
    }

    /// <summary>The stand-in's font: every character 7 wide, 13 high.</summary>
    public static float GetFontSize() => 13f;

    public static Vector2 CalcTextSize(ImU8String text)
    {
        var lines = text.ToString().Split('\n');
        return new Vector2(lines.Max(line => line.Length) * 7f, lines.Length * GetFontSize());
    }
}

/// <summary>ImGui's internal calls.</summary>
public static unsafe partial class ImGuiP
{
    public static ImGuiWindowPtr FindWindowByName(ImU8String name) => new(ImGuiHost.FindWindow(name.ToString()));

    public static uint GetID(ImGuiWindowPtr window, ImU8String label) => ImGuiHost.Hash(label.ToString(), window.Handle->ID);

    public static uint GetIDWithSeed(ImU8String label, uint seed) => ImGuiHost.Hash(label.ToString(), seed);

    public static uint GetItemID() => ImGuiHost.LastItemId;

    public static void FocusWindow(ImGuiWindowPtr window)
    {
        var context = ImGuiHost.RequireContext();
        if (context->NavWindow != window.Handle)
        {
            context->NavWindow = window.Handle;
            context->NavId = 0;
        }
    }

    /// <summary>Focuses the window's first item of the last frame.</summary>
    public static void NavInitWindow(ImGuiWindowPtr window, bool forceReinit)
    {
        var context = ImGuiHost.RequireContext();
        context->NavWindow = window.Handle;
        if (forceReinit || context->NavId == 0)
        {
            var items = ImGuiHost.ItemsOf(window.Handle);
            context->NavId = items.Count > 0 ? items[0] : 0;
        }
    }

    public static void SetNavID(uint id, ImGuiNavLayer navLayer, uint focusScopeId, ImRect rectRel)
    {
        var context = ImGuiHost.RequireContext();
        context->NavId = id;
        context->NavLayer = navLayer;
        if (context->NavWindow != null)
        {
            context->NavWindow->NavRectRel_0 = rectRel;
        }
    }

    /// <summary>Queues the item's activation: it acts when next submitted.</summary>
    public static void ActivateItem(uint id) => ImGuiHost.RequireContext()->NavNextActivateId = id;

    /// <summary>The stand-in's focus moves at once, as the host moves it, so no move request waits to be cancelled.</summary>
    public static void NavMoveRequestCancel()
    {
    }

    /// <summary>Scrolls the window just enough to bring the rectangle's height into view.</summary>
    public static Vector2 ScrollToRect(ImGuiWindowPtr window, ImRect rect, ImGuiScrollFlags flags)
    {
        var handle = window.Handle;
        var delta = 0f;
        if (rect.Min.Y < handle->Pos.Y)
        {
            delta = rect.Min.Y - handle->Pos.Y;
        }
        else if (rect.Max.Y > handle->Pos.Y + handle->Size.Y)
        {
            delta = rect.Max.Y - (handle->Pos.Y + handle->Size.Y);
        }

        handle->Scroll.Y = Math.Max(0, handle->Scroll.Y + delta);
        return new Vector2(0, delta);
    }
}

/// <summary>
/// The stand-in's host side: the frame loop, the framework's windows and the player's keys and
/// focus moves, for a host example to set up the interface state from code.
/// </summary>
public static unsafe partial class ImGuiHost
{
    private static readonly Dictionary<uint, List<uint>> CurrentItems = new();
    private static readonly Dictionary<uint, List<uint>> LastItems = new();
    private static readonly Dictionary<uint, int> Appeared = new();
    private static readonly HashSet<uint> CloseRequests = new();
    private static readonly Stack<nint> WindowStack = new();
    private static readonly Stack<(uint Id, List<uint> Tabs)> TabBars = new();
    private static readonly Dictionary<uint, uint> SelectedTabs = new();
    private static int sliderStep;
    private static uint sliderItem;

    internal static ImGuiContext* Context { get; private set; }

    internal static Vector2? NextWindowSize { get; set; }

    internal static HashSet<ImGuiKey> Pressed { get; } = new();

    internal static uint LastItemId { get; private set; }

    internal static bool FocusNextItem { get; set; }

    internal static bool CurrentAppearing =>
        Context->CurrentWindow != null && Appeared.TryGetValue(Context->CurrentWindow->ID, out var frame) && frame == Context->FrameCount;

    /// <summary>Makes the current context, with keyboard and gamepad navigation on; frame 0.</summary>
    public static ImGuiContext* CreateContext()
    {
        DestroyContext();
        Context = (ImGuiContext*)NativeMemory.AllocZeroed((nuint)sizeof(ImGuiContext));
        Context->IO.ConfigFlags = ImGuiConfigFlags.NavEnableKeyboard | ImGuiConfigFlags.NavEnableGamepad;
        Context->IO.DisplaySize = new Vector2(1920, 1080);
        return Context;
    }

    /// <summary>Frees the context and its windows; there is no current context afterwards.</summary>
    public static void DestroyContext()
    {
        if (Context == null)
        {
            return;
        }

        for (var index = 0; index < Context->Windows.Size; index++)
        {
            var window = Context->Windows[index].Handle;
            NativeMemory.Free(window->Name);
            NativeMemory.Free(window->DrawList);
            NativeMemory.Free(window);
        }

        NativeMemory.Free(Context->Windows.Data);
        NativeMemory.Free(Context->OpenPopupStack.Data);
        NativeMemory.Free(Context);
        Context = null;
        CurrentItems.Clear();
        LastItems.Clear();
        Appeared.Clear();
        CloseRequests.Clear();
        SelectedTabs.Clear();
        Pressed.Clear();
    }

    internal static ImGuiContext* RequireContext() =>
        Context != null ? Context : throw new InvalidOperationException("no ImGui context: the host has not created one");

    /// <summary>
    /// Starts a frame: the frame count goes up, the last frame's items become what navigation
    /// moves between, and a queued activation takes effect.
    /// </summary>
    public static void NewFrame()
    {
        var context = RequireContext();
        context->FrameCount++;
        LastItems.Clear();
        foreach (var (window, items) in CurrentItems)
        {
            LastItems[window] = new List<uint>(items);
        }

        CurrentItems.Clear();
        // Focus leaves a window that was not drawn in the last frame.
        if (context->NavWindow != null && context->NavWindow->LastFrameActive < context->FrameCount - 1)
        {
            context->NavWindow = null;
            context->NavId = 0;
        }

        context->NavActivateId = context->NavActivatePressedId = context->NavActivateInputId = 0;
        if (context->NavNextActivateId != 0)
        {
            context->NavActivateId = context->NavActivatePressedId = context->NavNextActivateId;
            if ((context->NavNextActivateFlags & ImGuiActivateFlags.PreferInput) != 0)
            {
                context->NavActivateInputId = context->NavNextActivateId;
            }

            context->NavNextActivateId = 0;
            context->NavNextActivateFlags = ImGuiActivateFlags.None;
        }
    }

    /// <summary>Ends a frame: the keys and slider steps given for it are let go.</summary>
    public static void EndFrame()
    {
        Pressed.Clear();
        sliderStep = 0;
        RequireContext()->CurrentWindow = null;
    }

    /// <summary>
    /// Adds a window, as the framework or another plugin draws it: a child window names its parent
    /// and the id it has as an item there. The window is not shown until <see cref="ShowWindow"/>.
    /// </summary>
    public static ImGuiWindow* AddWindow(string name, ImGuiWindowFlags flags = ImGuiWindowFlags.None, ImGuiWindow* parent = null, uint childId = 0)
    {
        var context = RequireContext();
        var window = (ImGuiWindow*)NativeMemory.AllocZeroed((nuint)sizeof(ImGuiWindow));
        var bytes = Encoding.UTF8.GetBytes(name);
        window->Name = (byte*)NativeMemory.AllocZeroed((nuint)bytes.Length + 1);
        bytes.CopyTo(new Span<byte>(window->Name, bytes.Length));
        window->ID = Hash(name, 0);
        window->Flags = flags | (parent != null ? ImGuiWindowFlags.ChildWindow : ImGuiWindowFlags.None);
        window->HasCloseButton = (byte)(parent == null && (flags & ImGuiWindowFlags.NoTitleBar) == 0 ? 1 : 0);
        window->LastFrameActive = -1;
        window->ParentWindow = parent;
        window->RootWindow = parent != null ? parent->RootWindow : window;
        window->ChildId = childId;
        window->Size = new Vector2(400, 300);
        window->DrawList = (ImDrawList*)NativeMemory.AllocZeroed((nuint)sizeof(ImDrawList));
        context->Windows.Add(new ImGuiWindowPtr(window));
        return window;
    }

    /// <summary>Draws a window in this frame (the plugin's own windows are drawn by Begin).</summary>
    public static void ShowWindow(ImGuiWindow* window)
    {
        var context = RequireContext();
        if (window->LastFrameActive < context->FrameCount - 1)
        {
            Appeared[window->ID] = context->FrameCount;
        }

        window->LastFrameActive = context->FrameCount;
        window->Hidden = 0;
    }

    /// <summary>The window's items of the last frame, in the order they were drawn.</summary>
    public static IReadOnlyList<uint> ItemsOf(ImGuiWindow* window) =>
        window != null && LastItems.TryGetValue(window->ID, out var items) ? items : Array.Empty<uint>();

    /// <summary>Sets keyboard or gamepad focus on an item of a window, as a click or a move would.</summary>
    public static void Focus(ImGuiWindow* window, uint itemId, ImGuiInputSource source)
    {
        var context = RequireContext();
        context->NavWindow = window;
        context->NavId = itemId;
        context->NavInputSource = source;
    }

    /// <summary>
    /// Presses a key or button for this frame (between frames: for the next). Cancel (the gamepad's
    /// cancel button or Escape) first lets go of the focused item.
    /// </summary>
    public static void PressKey(ImGuiKey key)
    {
        Pressed.Add(key);
        if (key is ImGuiKey.GamepadFaceRight or ImGuiKey.Escape && RequireContext()->ActiveId == 0)
        {
            Context->NavId = 0;
        }
    }

    /// <summary>Moves the focused slider a step (+1 right, -1 left) in this frame (between frames: the next).</summary>
    public static void Adjust(int step, ImGuiInputSource source)
    {
        var context = RequireContext();
        context->NavInputSource = source;
        sliderStep = step;
        sliderItem = context->NavId;
        if (source == ImGuiInputSource.Gamepad)
        {
            Pressed.Add(step > 0 ? ImGuiKey.GamepadDpadRight : ImGuiKey.GamepadDpadLeft);
        }
    }

    /// <summary>Closes a window from its title bar: its next Begin reports it closed.</summary>
    public static void Close(string name) => CloseRequests.Add(Hash(name, 0));

    /// <summary>Whether the window was closed from its title bar, or its close button was activated.</summary>
    internal static bool TakeCloseRequest(ImGuiWindow* window) =>
        CloseRequests.Remove(window->ID)
        | (window->HasCloseButton != 0 && Context->NavActivateId != 0 && Context->NavActivateId == Hash("#CLOSE", window->ID));

    internal static ImGuiWindow* FindWindow(string name)
    {
        if (Context == null)
        {
            return null;
        }

        var id = Hash(name, 0);
        for (var index = 0; index < Context->Windows.Size; index++)
        {
            if (Context->Windows[index].Handle->ID == id)
            {
                return Context->Windows[index].Handle;
            }
        }

        return null;
    }

    internal static ImGuiWindow* BeginWindow(string name, ImGuiWindowFlags flags)
    {
        var context = RequireContext();
        var window = FindWindow(name);
        if (window == null)
        {
            window = AddWindow(name, flags);
            window->Pos = new Vector2(60, 60);
            // A new window takes focus, as it does when it first opens.
            context->NavWindow = window;
            context->NavId = 0;
        }

        if (NextWindowSize is { } size && window->LastFrameActive < 0)
        {
            window->Size = size;
        }

        NextWindowSize = null;
        ShowWindow(window);
        WindowStack.Push((nint)context->CurrentWindow);
        context->CurrentWindow = window;
        LastItemId = 0;
        return window;
    }

    internal static void EndWindow()
    {
        var context = RequireContext();
        context->CurrentWindow = WindowStack.Count > 0 ? (ImGuiWindow*)WindowStack.Pop() : null;
    }

    /// <summary>Submits an item to the current window; true when it is activated in this frame.</summary>
    internal static bool ItemAdd(string label)
    {
        var context = RequireContext();
        var window = context->CurrentWindow;
        if (window == null)
        {
            throw new InvalidOperationException("an item was submitted outside Begin and End");
        }

        var id = Hash(label, window->ID);
        Record(window, id);
        if (FocusNextItem)
        {
            FocusNextItem = false;
            context->NavWindow = window;
            context->NavId = id;
        }

        return context->NavActivateId == id;
    }

    internal static int SliderStep(string label)
    {
        ItemAdd(label);
        return sliderStep != 0 && LastItemId == sliderItem ? sliderStep : 0;
    }

    internal static void BeginTabBar(string id) => TabBars.Push((Hash(id, Context->CurrentWindow->ID), new List<uint>()));

    internal static void EndTabBar()
    {
        var (bar, tabs) = TabBars.Pop();
        if (tabs.Count > 0 && (!SelectedTabs.TryGetValue(bar, out var selected) || !tabs.Contains(selected)))
        {
            SelectedTabs[bar] = tabs[0];
        }
    }

    /// <summary>A tab is open when it was selected by a request, by activation, or as the first tab.</summary>
    internal static bool TabItem(string label, bool setSelected)
    {
        var (bar, tabs) = TabBars.Peek();
        var activated = ItemAdd(label);
        tabs.Add(LastItemId);
        if (setSelected || activated || !SelectedTabs.ContainsKey(bar))
        {
            SelectedTabs[bar] = LastItemId;
        }

        return SelectedTabs[bar] == LastItemId;
    }

    /// <summary>
    /// The id of a label: the part from "###" on when there is one, otherwise the whole label,
    /// hashed (FNV-1a) from the seed.
    /// </summary>
    internal static uint Hash(string label, uint seed)
    {
        var from = label.IndexOf("###", StringComparison.Ordinal);
        var key = from < 0 ? label : label[from..];
        var hash = 2166136261u ^ seed;
        foreach (var b in Encoding.UTF8.GetBytes(key))
        {
            hash = (hash ^ b) * 16777619u;
        }

        return hash == 0 ? 1u : hash;
    }

    private static void Record(ImGuiWindow* window, uint id)
    {
        if (!CurrentItems.TryGetValue(window->ID, out var items))
        {
            CurrentItems[window->ID] = items = new List<uint>();
        }

        if (!items.Contains(id))
        {
            items.Add(id);
        }

        LastItemId = id;
    }
}
