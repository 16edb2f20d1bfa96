// Stand-in for the game's UI manager and the windows (addons) the plugin reads
// (FFXIVClientStructs FFXIV.Client.UI), and the controller keybind table (FFXIV.Client.System.Input).
// Every addon starts with an AtkUnitBase; the window's own members follow it.
using global::System.Runtime.InteropServices;
using FFXIVClientStructs.FFXIV.Component.GUI;
using FFXIVClientStructs.Interop;
using InteropGenerator.Runtime;

namespace FFXIVClientStructs.FFXIV.Client.UI
{
    /// <summary>The game's windows: every loaded window, the focused ones, and where the cursor is.</summary>
    public unsafe partial struct RaptureAtkUnitManager
    {
        private static RaptureAtkUnitManager* instance;

        public AtkUnitList AllLoadedUnitsList;
        public AtkUnitList FocusedUnitsList;
        public AtkUnitBase* FocusedAddon;
        public AtkResNode* CursorFocusNode;
        public AddonOperationGuide* AddonOperationGuide;

        public static RaptureAtkUnitManager* Instance()
        {
            if (instance == null)
            {
                instance = (RaptureAtkUnitManager*)NativeMemory.AllocZeroed((nuint)sizeof(RaptureAtkUnitManager));
                instance->AllLoadedUnitsList.EntriesPointer = (Pointer<AtkUnitBase>*)NativeMemory.AllocZeroed((nuint)(sizeof(Pointer<AtkUnitBase>) * AtkUnitList.Capacity));
                instance->FocusedUnitsList.EntriesPointer = (Pointer<AtkUnitBase>*)NativeMemory.AllocZeroed((nuint)(sizeof(Pointer<AtkUnitBase>) * AtkUnitList.Capacity));
            }
            return instance;
        }

        /// <summary>The loaded window of that name, or null.</summary>
        public AtkUnitBase* GetAddonByName(string name)
        {
            for (var i = 0; i < AllLoadedUnitsList.Count; i++)
            {
                var unit = AllLoadedUnitsList.EntriesPointer[i].Value;
                if (unit != null && unit->NameString == name)
                {
                    return unit;
                }
            }
            return null;
        }
    }

    /// <summary>The row of one action in the action menu.</summary>
    public partial struct ActionInfo
    {
        public uint ActionId;
        public uint IconId;
        public CStringPointer ActionText;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AddonActionMenu
    {
        public AtkUnitBase AtkUnitBase;
        public AtkComponentList* ActionList;
        public AtkResNode* ActionContentsContainer;
        public AtkComponentScrollBar* Scrollbar;
        public ActionInfo* ActionsPointer;
        public int ActionCount;

        public Span<ActionInfo> Actions => ActionsPointer == null ? Span<ActionInfo>.Empty : new Span<ActionInfo>(ActionsPointer, ActionCount);

        public ushort Id => AtkUnitBase.Id;

        public AtkResNode** CollisionNodeList => AtkUnitBase.CollisionNodeList;

        public uint CollisionNodeListCount => AtkUnitBase.CollisionNodeListCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AddonActionCrossEditor
    {
        public AtkUnitBase AtkUnitBase;
        public AtkTextNode* HeadingText;
        public AtkTextNode* InstructionText;
        public AtkTextNode* SelectedActionText;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AddonArmouryBoard
    {
        public AtkUnitBase AtkUnitBase;
        public AtkTextNode* CategoryLabelNode;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AddonSelectOk
    {
        public AtkUnitBase AtkUnitBase;
        public AtkTextNode* PromptText;
    }

    /// <summary>The dialogue box: the speaker's name (node 220) and the words (node 228).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AddonTalk
    {
        public AtkUnitBase AtkUnitBase;
        public AtkTextNode* AtkTextNode220;
        public AtkTextNode* AtkTextNode228;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AddonOperationGuide
    {
        public AtkUnitBase AtkUnitBase;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AddonCastBarEnemy
    {
        public AtkUnitBase AtkUnitBase;
        public CastBarInfoArray CastBarInfo;
        public CastBarNodeArray CastBarNodes;

        public bool IsReady => AtkUnitBase.IsReady;

        public bool IsVisible => AtkUnitBase.IsVisible;

        /// <summary>One enemy's cast: whose it is, and how far along (255 when no cast shows).</summary>
        public partial struct CastBarInfo_
        {
            public uint EntityId;
            public byte Progress;
        }

        public partial struct ObjectIdValue
        {
            public uint ObjectId;
        }

        /// <summary>One bar on screen: the enemy it shows, the bar and the cast's name.</summary>
        public partial struct CastBarNode_
        {
            public ObjectIdValue ObjectId;
            public AtkResNode* CastBarNode;
            public AtkTextNode* CastNameTextNode;
        }

        [global::System.Runtime.CompilerServices.InlineArray(10)]
        public partial struct CastBarInfoArray
        {
            private CastBarInfo_ element;
        }

        [global::System.Runtime.CompilerServices.InlineArray(10)]
        public partial struct CastBarNodeArray
        {
            private CastBarNode_ element;
        }
    }
}

namespace FFXIVClientStructs.FFXIV.Client.System.Input
{
    public enum SeVirtualKey : byte
    {
        NO_KEY = 0,
        PAD_DPAD_UP = 0x8C,
        PAD_DPAD_DOWN = 0x8D,
        PAD_DPAD_LEFT = 0x8E,
        PAD_DPAD_RIGHT = 0x8F,
        PAD_BUTTON_Y = 0x90,
        PAD_BUTTON_A = 0x91,
        PAD_BUTTON_X = 0x92,
        PAD_BUTTON_B = 0x93,
        PAD_STICK_L = 0x96,
        PAD_STICK_R = 0x97,
        PAD_START = 0x98,
        PAD_BACK = 0x99,
    }

    [Flags]
    public enum GamepadModifierFlag : byte
    {
        NoModifier = 0,
        LB = 1,
        RB = 2,
        LT = 4,
        RT = 8,
    }

    /// <summary>One input of an action: the key and the controller modifiers held with it.</summary>
    public partial struct KeySetting
    {
        public SeVirtualKey Key;
        public GamepadModifierFlag GamepadModifier;
    }

    /// <summary>One action's bindings: two controller slots.</summary>
    public partial struct Keybind
    {
        public GamepadSettingPair GamepadSettingsPair;

        [global::System.Diagnostics.CodeAnalysis.UnscopedRef]
        public Span<KeySetting> GamepadSettings => GamepadSettingsPair;

        [global::System.Runtime.CompilerServices.InlineArray(2)]
        public partial struct GamepadSettingPair
        {
            private KeySetting element;
        }
    }

    public unsafe partial struct InputData
    {
        public Keybind* Keybinds;
        public int NumKeybinds;
    }

    /// <summary>The game's input state: its table of keybinds.</summary>
    public unsafe partial struct UIInputData
    {
        private static UIInputData* instance;

        public InputData InputData;

        public static UIInputData* Instance() => instance;

        /// <summary>Stand-in game: sets the keybind table (one entry per action).</summary>
        public static void SetKeybinds(ReadOnlySpan<Keybind> keybinds)
        {
            if (instance == null)
            {
                instance = (UIInputData*)NativeMemory.AllocZeroed((nuint)sizeof(UIInputData));
            }
            var table = (Keybind*)NativeMemory.AllocZeroed((nuint)(sizeof(Keybind) * Math.Max(1, keybinds.Length)));
            keybinds.CopyTo(new Span<Keybind>(table, keybinds.Length));
            instance->InputData.Keybinds = table;
            instance->InputData.NumKeybinds = keybinds.Length;
        }
    }
}
