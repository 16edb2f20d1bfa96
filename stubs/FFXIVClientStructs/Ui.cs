// Stand-in for the game's UI memory structures (FFXIVClientStructs: FFXIV.Component.GUI, the unit
// manager and stage, text as the game stores it, and the interop helpers the plugin reads them
// through). The structures live in native memory the stand-in game allocates (see UiWindows.cs), so
// the plugin reads them through pointers as it reads the game's.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using FFXIVClientStructs.FFXIV.Client.System.String;
using FFXIVClientStructs.Interop;
using InteropGenerator.Runtime;

namespace InteropGenerator.Runtime
{
    /// <summary>A pointer to a NUL-terminated byte string.</summary>
    public unsafe partial struct CStringPointer
    {
        public byte* Value;

        public CStringPointer(byte* value)
        {
            Value = value;
        }
    }
}

namespace FFXIVClientStructs.Interop
{
    /// <summary>A pointer kept as a value, so it can sit in a span.</summary>
    public unsafe partial struct Pointer<T>
        where T : unmanaged
    {
        public T* Value;
    }
}

namespace FFXIVClientStructs.FFXIV.Client.System.String
{
    /// <summary>The game's text: a UTF-8 buffer with its length.</summary>
    public unsafe partial struct Utf8String
    {
        public CStringPointer StringPtr;
        public long BufSize;
        public long BufUsed;
        public long StringLength;
        private byte usingInlineBuffer;

        public bool IsUsingInlineBuffer => usingInlineBuffer != 0;

        public ReadOnlySpan<byte> AsSpan() =>
            StringPtr.Value == null || StringLength <= 0 ? ReadOnlySpan<byte>.Empty : new ReadOnlySpan<byte>(StringPtr.Value, (int)StringLength);

        public override string ToString() => Encoding.UTF8.GetString(AsSpan());

        /// <summary>Stand-in game: replaces the text with <paramref name="bytes"/> (game text bytes, payloads included).</summary>
        public void SetBytes(ReadOnlySpan<byte> bytes)
        {
            if (StringPtr.Value != null)
            {
                NativeMemory.Free(StringPtr.Value);
            }
            var buffer = (byte*)NativeMemory.AllocZeroed((nuint)bytes.Length + 1);
            bytes.CopyTo(new Span<byte>(buffer, bytes.Length));
            StringPtr = new CStringPointer(buffer);
            BufSize = bytes.Length + 1;
            BufUsed = bytes.Length + 1;
            StringLength = bytes.Length;
        }

        /// <summary>Stand-in game: replaces the text.</summary>
        public void SetString(string text) => SetBytes(Encoding.UTF8.GetBytes(text));
    }
}

namespace FFXIVClientStructs.FFXIV.Component.GUI
{
    public enum NodeType : ushort
    {
        Res = 1,
        Image = 2,
        Text = 3,
        NineGrid = 4,
        Counter = 5,
        Collision = 8,

        /// <summary>Component nodes have a type of 1000 or more.</summary>
        Component = 1001,
    }

    [Flags]
    public enum NodeFlags : uint
    {
        None = 0,
        AnchorTop = 1,
        AnchorLeft = 2,
        AnchorBottom = 4,
        AnchorRight = 8,
        Visible = 16,
        Enabled = 32,
        Clip = 64,
        Fill = 128,
        HasCollision = 256,
        RespondToMouse = 512,
        Focusable = 1024,
        Droppable = 2048,
    }

    public enum ComponentType : byte
    {
        Base = 0,
        Button = 1,
        Window = 2,
        CheckBox = 3,
        RadioButton = 4,
        GaugeBar = 5,
        Slider = 6,
        TextInput = 7,
        NumericInput = 8,
        List = 9,
        DropDownList = 10,
        Tab = 11,
        TreeList = 12,
        ScrollBar = 13,
        ListItemRenderer = 14,
        Icon = 15,
        IconText = 16,
        DragDrop = 17,
        GuildLeveCard = 18,
        TextNineGrid = 19,
        JournalCanvas = 20,
        Multipurpose = 21,
        Map = 22,
        Preview = 23,
        HoldButton = 24,
    }

    public partial struct ByteColor
    {
        public byte A;
    }

    /// <summary>The nodes a window or component owns: a flat list and the root of its tree.</summary>
    public unsafe partial struct AtkUldManager
    {
        public AtkResNode** NodeList;
        public ushort NodeListCount;
        public AtkResNode* RootNode;
    }

    /// <summary>Every node starts with this.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AtkResNode
    {
        /// <summary>
        /// Unlike the library, which gives this node an explicit, fixed layout matching the game's
        /// memory, this stub lays out only the fields shown, one after another, so offsets and size
        /// differ from the game's node.
        /// </summary>
        public NodeType Type;
        public uint NodeId;
        public NodeFlags NodeFlags;
        public AtkResNode* ParentNode;
        public AtkResNode* ChildNode;
        public AtkResNode* PrevSiblingNode;
        public AtkResNode* NextSiblingNode;
        public float X;
        public float Y;
        public float ScreenX;
        public float ScreenY;
        public ByteColor Color;
        public short AddRed;
        public short AddGreen;
        public short AddBlue;

        public bool IsVisible() => (NodeFlags & NodeFlags.Visible) != 0;

        public AtkTextNode* GetAsAtkTextNode() => Type == NodeType.Text ? (AtkTextNode*)Unsafe.AsPointer(ref this) : null;

        public AtkImageNode* GetAsAtkImageNode() => Type == NodeType.Image ? (AtkImageNode*)Unsafe.AsPointer(ref this) : null;

        public AtkCollisionNode* GetAsAtkCollisionNode() => Type == NodeType.Collision ? (AtkCollisionNode*)Unsafe.AsPointer(ref this) : null;

        public AtkComponentNode* GetAsAtkComponentNode() => (ushort)Type >= 1000 ? (AtkComponentNode*)Unsafe.AsPointer(ref this) : null;

        /// <summary>The node's component as a button, when it is a button, check box or radio button.</summary>
        public AtkComponentButton* GetAsAtkComponentButton()
        {
            var node = GetAsAtkComponentNode();
            if (node == null || node->Component == null)
            {
                return null;
            }
            return node->Component->GetComponentType() is ComponentType.Button or ComponentType.CheckBox or ComponentType.RadioButton
                ? (AtkComponentButton*)node->Component
                : null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AtkTextNode
    {
        public AtkResNode AtkResNode;
        public Utf8String NodeText;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AtkCollisionNode
    {
        public AtkResNode AtkResNode;
        public AtkComponentBase* LinkedComponent;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AtkComponentNode
    {
        public AtkResNode AtkResNode;
        public AtkComponentBase* Component;
    }

    /// <summary>A picture node: which part of which parts list it draws.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AtkImageNode
    {
        public AtkResNode AtkResNode;
        public AtkUldPartsList* PartsList;
        public ushort PartId;
    }

    public unsafe partial struct AtkUldPartsList
    {
        public AtkUldPart* Parts;
        public uint PartCount;
    }

    public unsafe partial struct AtkUldPart
    {
        public AtkUldAsset* UldAsset;
    }

    public unsafe partial struct AtkUldAsset
    {
        public uint Id;
        public AtkTexture AtkTexture;
    }

    public unsafe partial struct AtkTexture
    {
        public AtkTextureResource* Resource;
    }

    /// <summary>A loaded texture: the icon it came from (0 for none) and its file in the game archive.</summary>
    public unsafe partial struct AtkTextureResource
    {
        public uint IconId;
        public CStringPointer FileName;
    }

    public partial struct AtkCursorNavigationInfo
    {
        public byte Index;
        public byte UpIndex;
        public byte DownIndex;
        public byte LeftIndex;
        public byte RightIndex;
    }

    /// <summary>Every component starts with this.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AtkComponentBase
    {
        public AtkUldManager UldManager;
        public AtkCursorNavigationInfo CursorNavigationInfo;
        public AtkComponentNode* OwnerNode;
        public ComponentType ComponentKind;

        public ComponentType GetComponentType() => ComponentKind;

        /// <summary>The text node of this id in the component's own node list.</summary>
        public AtkTextNode* GetTextNodeById(uint nodeId)
        {
            for (var i = 0; i < UldManager.NodeListCount && UldManager.NodeList != null; i++)
            {
                var node = UldManager.NodeList[i];
                if (node != null && node->NodeId == nodeId)
                {
                    return node->GetAsAtkTextNode();
                }
            }
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AtkComponentButton
    {
        public AtkComponentBase AtkComponentBase;
        public AtkTextNode* ButtonTextNode;
        private byte isChecked;
        private byte isEnabled;

        public bool IsChecked { get => isChecked != 0; set => isChecked = value ? (byte)1 : (byte)0; }

        public bool IsEnabled { get => isEnabled != 0; set => isEnabled = value ? (byte)1 : (byte)0; }

        public AtkComponentNode* OwnerNode => AtkComponentBase.OwnerNode;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AtkComponentCheckBox
    {
        public AtkComponentButton AtkComponentButton;

        public AtkTextNode* ButtonTextNode => AtkComponentButton.ButtonTextNode;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AtkComponentDropDownList
    {
        public AtkComponentBase AtkComponentBase;
        public AtkComponentCheckBox* Checkbox;
        public AtkComponentList* List;

        public AtkComponentNode* OwnerNode => AtkComponentBase.OwnerNode;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AtkComponentList
    {
        public AtkComponentBase AtkComponentBase;
        public int ListLength;
        public int SelectedItemIndex;

        /// <summary>One label per item (null when the list draws its items itself).</summary>
        public CStringPointer* ItemLabels;

        /// <summary>One renderer per item, in item order.</summary>
        public AtkComponentListItemRenderer** ItemRenderers;

        public AtkComponentNode* OwnerNode => AtkComponentBase.OwnerNode;

        public AtkComponentListItemRenderer* GetItemRenderer(int index) =>
            ItemRenderers == null || index < 0 || index >= ListLength ? null : ItemRenderers[index];
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AtkComponentListItemRenderer
    {
        public AtkComponentButton AtkComponentButton;

        public AtkComponentNode* OwnerNode => AtkComponentButton.AtkComponentBase.OwnerNode;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AtkComponentWindow
    {
        public AtkComponentBase AtkComponentBase;

        public AtkComponentNode* OwnerNode => AtkComponentBase.OwnerNode;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AtkComponentScrollBar
    {
        public AtkComponentBase AtkComponentBase;

        public AtkComponentNode* OwnerNode => AtkComponentBase.OwnerNode;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AtkComponentSlider
    {
        public AtkComponentBase AtkComponentBase;
        public int Value;
        public int MinValue;
        public int MaxValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AtkComponentNumericInput
    {
        public AtkComponentBase AtkComponentBase;
        public int Value;
        public CStringPointer Suffix;
    }

    /// <summary>What a drag-and-drop slot holds: its kind and ids (Int2 is the action of an action slot).</summary>
    public partial struct AtkDragDropPayloadContainer
    {
        public int Int1;
        public int Int2;
    }

    public unsafe partial struct AtkDragDropInterface
    {
        public AtkDragDropPayloadContainer* PayloadContainer;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AtkComponentDragDrop
    {
        public AtkComponentBase AtkComponentBase;
        public AtkDragDropInterface AtkDragDropInterface;
    }

    /// <summary>A text input: the text the field holds.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AtkComponentTextInput
    {
        public AtkComponentBase AtkComponentBase;
        public Utf8String Text;
    }

    /// <summary>A window: its name, its nodes, and where its cursor is.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct AtkUnitBase
    {
        public fixed byte Name[32];
        public AtkUldManager UldManager;
        public AtkResNode* RootNode;
        public AtkComponentNode* WindowNode;
        public AtkResNode** CollisionNodeList;
        public uint CollisionNodeListCount;
        public AtkResNode* CursorTarget;
        public AtkResNode* FocusNode;
        public ushort Id;
        private byte isReady;
        private byte isVisible;

        public bool IsReady { get => isReady != 0; set => isReady = value ? (byte)1 : (byte)0; }

        public bool IsVisible { get => isVisible != 0; set => isVisible = value ? (byte)1 : (byte)0; }

        public string NameString
        {
            get
            {
                fixed (byte* name = Name)
                {
                    return Marshal.PtrToStringUTF8((nint)name) ?? string.Empty;
                }
            }
        }

        public AtkResNode* GetNodeById(uint nodeId)
        {
            for (var i = 0; i < UldManager.NodeListCount && UldManager.NodeList != null; i++)
            {
                var node = UldManager.NodeList[i];
                if (node != null && node->NodeId == nodeId)
                {
                    return node;
                }
            }
            return null;
        }
    }

    public unsafe partial struct AtkTooltipManager
    {
        /// <summary>The node the game is showing a tooltip for now.</summary>
        public AtkResNode* TargetNode;

        /// <summary>The tooltips attached to nodes.</summary>
        public AtkTooltipInfo* Tooltips;
        public int TooltipCount;
    }

    /// <summary>A tooltip attached to a node, and its text.</summary>
    public unsafe partial struct AtkTooltipInfo
    {
        public AtkResNode* Node;
        public CStringPointer Text;
    }

    public unsafe partial struct AtkStage
    {
        private static AtkStage* instance;

        public AtkTooltipManager TooltipManager;

        public static AtkStage* Instance()
        {
            // Unlike the library, which returns the game's own stage, this stub allocates a zeroed
            // stage on the first call and returns that same block on every later call.
            if (instance == null)
            {
                instance = (AtkStage*)NativeMemory.AllocZeroed((nuint)sizeof(AtkStage));
            }
            return instance;
        }
    }

    /// <summary>A list of windows.</summary>
    public unsafe partial struct AtkUnitList
    {
        public const int Capacity = 256;

        public Pointer<AtkUnitBase>* EntriesPointer;
        public ushort Count;

        /// <summary>
        /// Unlike the library, where the 256 entries sit inline in the list, this stub points to a
        /// separate array and gives an empty span while none is allocated.
        /// </summary>
        public Span<Pointer<AtkUnitBase>> Entries => EntriesPointer == null ? Span<Pointer<AtkUnitBase>>.Empty : new Span<Pointer<AtkUnitBase>>(EntriesPointer, Capacity);
    }
}
