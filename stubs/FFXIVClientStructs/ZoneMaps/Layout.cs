// Stand-in for the game's territory and layout state (GameMain, LayoutWorld, LayoutManager): the fields the
// plugin's layer-selection watcher reads, in zeroed memory the host example fills through the fields.
// Instance() is null until the host sets it up with Create(), as the game has none before it loads.
using System.Runtime.InteropServices;

namespace FFXIVClientStructs.FFXIV.Client.Game
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct GameMain
    {
        [StructLayout(LayoutKind.Sequential)]
        public partial struct Festival
        {
            public ushort Id;
            public ushort Phase;
        }

        public uint CurrentTerritoryTypeId;
        public uint TerritoryLoadState;
        public uint CurrentTerritoryFilterKey;
        public uint TransitionTerritoryFilterKey;
        public ushort CurrentContentFinderConditionId;
        private fixed uint festivals[8];

        public Span<Festival> ActiveFestivals
        {
            get
            {
                fixed (uint* start = festivals)
                    return new Span<Festival>(start, 8);
            }
        }

        private static GameMain* instance;

        public static GameMain* Instance() => instance;

        /// <summary>Gives the stand-in game its GameMain, zeroed.</summary>
        public static GameMain* Create() => instance != null ? instance : instance = (GameMain*)NativeMemory.AllocZeroed((nuint)sizeof(GameMain));
    }
}

namespace FFXIVClientStructs.FFXIV.Client.LayoutEngine
{
    using FFXIVClientStructs.FFXIV.Client.Game;

    /// <summary>A count of queued entries, as the game's vectors give it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public partial struct LayoutQueue
    {
        public long LongCount;
    }

    /// <summary>
    /// The active layout. Its size covers the raw offsets the watcher reads (the housing variant at 404,
    /// the layer count at 0x230, the per-load override count at 0x2C8); named fields sit before them.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 0x300)]
    public unsafe partial struct LayoutManager
    {
        [FieldOffset(0x00)] public int InitState;
        [FieldOffset(0x04)] public int Type;
        [FieldOffset(0x08)] public uint TerritoryTypeId;
        [FieldOffset(0x0C)] public uint CfcId;
        [FieldOffset(0x10)] public uint LayerFilterKey;
        [FieldOffset(0x14)] public int HousingType;
        [FieldOffset(0x18)] public uint FestivalStatus;
        [FieldOffset(0x1C)] public bool InsideFestivalTransitionLayerUpdate;
        [FieldOffset(0x20)] public LayoutQueue FestivalLayersToAdd;
        [FieldOffset(0x28)] public LayoutQueue FestivalLayersToRemove;
        [FieldOffset(0x30)] private fixed uint festivals[8];

        public Span<GameMain.Festival> ActiveFestivals
        {
            get
            {
                fixed (uint* start = festivals)
                    return new Span<GameMain.Festival>(start, 8);
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct LayoutWorld
    {
        public LayoutManager* ActiveLayout;

        private static LayoutWorld* instance;

        public static LayoutWorld* Instance() => instance;

        /// <summary>Gives the stand-in game its layout world, with an active layout, zeroed.</summary>
        public static LayoutWorld* Create()
        {
            if (instance == null)
            {
                instance = (LayoutWorld*)NativeMemory.AllocZeroed((nuint)sizeof(LayoutWorld));
                instance->ActiveLayout = (LayoutManager*)NativeMemory.AllocZeroed((nuint)sizeof(LayoutManager));
            }
            return instance;
        }
    }
}
