// Stand-in for the game's memory structures the destination catalogue and the warp gates read (the
// map's quest markers, the quest manager, player and UI state, the event framework, inventories):
// each is a block of unmanaged memory the stand-in game creates with Create() and fills through the
// fields; Instance() is null until then, as the game's are before it has loaded them.
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using FFXIVClientStructs.FFXIV.Application.Network.WorkDefinitions;
using FFXIVClientStructs.FFXIV.Client.Game.Character;
using FFXIVClientStructs.FFXIV.Client.System.String;
using FFXIVClientStructs.STD;
using FFXIVClientStructs.STD.Helper;

namespace FFXIVClientStructs
{
    /// <summary>One zeroed block of unmanaged memory per structure type, standing for the game's single instance.</summary>
    internal static unsafe class GameInstance<T>
        where T : unmanaged
    {
        public static T* Pointer;

        public static T* Create()
        {
            if (Pointer == null)
                Pointer = (T*)NativeMemory.AllocZeroed((nuint)sizeof(T));
            return Pointer;
        }

        public static void Remove()
        {
            NativeMemory.Free(Pointer);
            Pointer = null;
        }
    }
}

namespace FFXIVClientStructs.STD
{
    /// <summary>A native vector: First up to Last are the elements.</summary>
    public unsafe partial struct StdVector<T>
        where T : unmanaged
    {
        public T* First;
        public T* Last;
        public T* End;

        public long LongCount => First == null ? 0 : Last - First;

        public Span<T> AsSpan() => First == null ? Span<T>.Empty : new Span<T>(First, (int)LongCount);

        /// <summary>Replaces the elements with copies of <paramref name="items"/> in new unmanaged memory.</summary>
        public void Assign(ReadOnlySpan<T> items)
        {
            First = (T*)NativeMemory.AllocZeroed((nuint)(items.Length * sizeof(T)));
            items.CopyTo(new Span<T>(First, items.Length));
            Last = End = First + items.Length;
        }
    }

    /// <summary>
    /// A native circular doubly linked list whose Head is a sentinel node; Size counts the nodes
    /// after it.
    /// </summary>
    public unsafe partial struct StdList<T>
        where T : unmanaged
    {
        public StdListNode<T>* Head;
        public ulong Size;

        /// <summary>The list itself, read through its operations.</summary>
        [UnscopedRef]
        public ref StdList<T> WithOps => ref this;

        /// <summary>Links copies of <paramref name="items"/> after a new sentinel.</summary>
        public void Assign(ReadOnlySpan<T> items)
        {
            Head = (StdListNode<T>*)NativeMemory.AllocZeroed((nuint)sizeof(StdListNode<T>));
            Head->Next = Head->Previous = Head;
            foreach (var item in items)
            {
                var node = (StdListNode<T>*)NativeMemory.AllocZeroed((nuint)sizeof(StdListNode<T>));
                node->Value = item;
                node->Previous = Head->Previous;
                node->Next = Head;
                Head->Previous->Next = node;
                Head->Previous = node;
            }
            Size = (ulong)items.Length;
        }
    }
}

namespace FFXIVClientStructs.STD.Helper
{
    public unsafe partial struct StdListNode<T>
        where T : unmanaged
    {
        public StdListNode<T>* Next;
        public StdListNode<T>* Previous;
        public T Value;
    }
}

namespace FFXIVClientStructs.FFXIV.Application.Network.WorkDefinitions
{
    /// <summary>One accepted quest: its id (the quest row's low 16 bits) and current sequence.</summary>
    public partial struct QuestWork
    {
        public ushort QuestId;
        public byte Sequence;
    }
}

namespace FFXIVClientStructs.FFXIV.Client.Game
{
    [InlineArray(30)]
    public struct QuestWorkArray30
    {
        private QuestWork element;
    }

    [InlineArray(751)]
    public struct CompletedQuestBytes751
    {
        private byte element;
    }

    /// <summary>The character's quests: the accepted ones and a bit per completed quest, most significant bit first.</summary>
    public unsafe partial struct QuestManager
    {
        public QuestWorkArray30 NormalQuestsArray;
        public CompletedQuestBytes751 CompletedQuestsArray;

        [UnscopedRef]
        public Span<QuestWork> NormalQuests => NormalQuestsArray;

        [UnscopedRef]
        public Span<byte> CompletedQuests => CompletedQuestsArray;

        public static QuestManager* Instance() => GameInstance<QuestManager>.Pointer;

        public static QuestManager* Create() => GameInstance<QuestManager>.Create();
    }

    public partial struct Status
    {
        public ushort StatusId;
    }

    [InlineArray(60)]
    public struct StatusArray60
    {
        private Status element;
    }

    public partial struct StatusManager
    {
        public StatusArray60 StatusArray;

        [UnscopedRef]
        public Span<Status> Status => StatusArray;
    }

    public enum InventoryType : uint
    {
        Currency = 2000,
    }

    public unsafe partial struct InventoryItem
    {
        public static readonly nint StaticVirtualTablePointer = Marshal.AllocHGlobal(8);

        public void* VirtualTable;
        public uint ItemId;
        public int Quantity;
        public bool IsSymbolic;
    }

    public unsafe partial struct InventoryContainer
    {
        public static readonly nint StaticVirtualTablePointer = Marshal.AllocHGlobal(8);

        public void* VirtualTable;
        public InventoryItem* Items;
        public InventoryType Type;
        public int Size;
    }

    public unsafe partial struct InventoryManager
    {
        public InventoryContainer* Inventories;

        public static InventoryManager* Instance() => GameInstance<InventoryManager>.Pointer;

        public static InventoryManager* Create() => GameInstance<InventoryManager>.Create();
    }

    public unsafe partial struct ContentInventoryManager
    {
        public void* VirtualTable;
        public void* Contents;

        public static ContentInventoryManager* Instance() => GameInstance<ContentInventoryManager>.Pointer;

        public static ContentInventoryManager* Create() => GameInstance<ContentInventoryManager>.Create();
    }
}

namespace FFXIVClientStructs.FFXIV.Client.Game.Event
{
    /// <summary>The game's event system; its handler map is read by raw offsets only on the pinned build.</summary>
    public unsafe partial struct EventFramework
    {
        public fixed byte Data[512];

        public static EventFramework* Instance() => GameInstance<EventFramework>.Pointer;

        public static EventFramework* Create() => GameInstance<EventFramework>.Create();
    }
}

namespace FFXIVClientStructs.FFXIV.Client.Game.Control
{
    public unsafe partial struct Control
    {
        [FieldOffset(0x7700)] public BattleChara* LocalPlayer;

        /// <summary>The control instance (Routes.Objects.cs), for the host to fill.</summary>
        public static Control* Create() => Instance();
    }
}

namespace FFXIVClientStructs.FFXIV.Client.Game.UI
{
    [InlineArray(32)]
    public struct ClassJobLevelArray32
    {
        private short element;
    }

    /// <summary>The character's own state once the game has loaded it: loaded flag and class levels.</summary>
    public unsafe partial struct PlayerState
    {
        public bool IsLoaded;
        public ClassJobLevelArray32 ClassJobLevelsArray;

        [UnscopedRef]
        public Span<short> ClassJobLevels => ClassJobLevelsArray;

        public static PlayerState* Instance() => GameInstance<PlayerState>.Pointer;

        public static PlayerState* Create() => GameInstance<PlayerState>.Create();
    }

    /// <summary>The game's UI state, whose unlock bit arrays are read by raw offsets only on the pinned build.</summary>
    public unsafe partial struct UIState
    {
        public fixed byte Data[4096];

        public static UIState* Instance() => GameInstance<UIState>.Pointer;

        public static UIState* Create() => GameInstance<UIState>.Create();
    }

    /// <summary>One place a map marker points at.</summary>
    public partial struct MapMarkerData
    {
        public uint LevelId;
        public uint IconId;
        public float X;
        public float Y;
        public float Z;
        public float Radius;
        public uint TerritoryTypeId;
        public uint MapId;
        /// <summary>0 for a marker with a circle (a quest area), others for points.</summary>
        public byte MarkerType;
    }

    /// <summary>One quest marker of the map: its objective, label, whether it is drawn, and its places.</summary>
    public partial struct MarkerInfo
    {
        public uint ObjectiveId;
        public Utf8String Label;
        public StdVector<MapMarkerData> MarkerData;
        public bool ShouldRender;
    }

    [InlineArray(30)]
    public struct MarkerInfoArray30
    {
        private MarkerInfo element;
    }

    /// <summary>The map agent's quest markers: accepted objectives, and the list of unaccepted offers.</summary>
    public unsafe partial struct Map
    {
        public MarkerInfoArray30 QuestMarkersArray;
        public StdList<MarkerInfo> UnacceptedQuestMarkers;

        [UnscopedRef]
        public Span<MarkerInfo> QuestMarkers => QuestMarkersArray;

        public static Map* Instance() => GameInstance<Map>.Pointer;

        public static Map* Create() => GameInstance<Map>.Create();
    }
}
