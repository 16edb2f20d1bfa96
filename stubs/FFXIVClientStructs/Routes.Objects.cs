// Stand-in for the game's object and movement structures: the character (with its movement
// controller, timeline container and flags), the battle character and the control instance, at
// the offsets the plugin reads (a character's render flags are its game object's). The host allocates the player with BattleChara.Allocate, sets its
// fields, and hands the address to the stand-in framework's game object.
using System.Runtime.InteropServices;

namespace FFXIVClientStructs.FFXIV.Client.Game.Object
{
    [StructLayout(LayoutKind.Explicit, Size = 0x1A0)]
    public unsafe partial struct GameObject
    {
        /// <summary>Non-zero when the object carries a gimmick, which shortens its interaction reach.</summary>
        [FieldOffset(0x80)] public uint GimmickId;
        /// <summary>Zero while the game draws the object.</summary>
        [FieldOffset(0x124)] public int RenderFlags;
    }
}

namespace FFXIVClientStructs.FFXIV.Client.Game.Character
{
    using FFXIVClientStructs.FFXIV.Client.Game.Object;

    public enum MovementStateOptions
    {
        Normal = 0,
        Diving = 2,
    }

    /// <summary>The character's movement controller.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 0x400)]
    public unsafe partial struct MoveController
    {
        [FieldOffset(0x10)] public MovementStateOptions MovementState;
        /// <summary>Non-zero while a jump or fall is under way.</summary>
        [FieldOffset(208)] public byte JumpFallPhase;
        /// <summary>Picks the movement handler slot of the control instance (1 to 10; 0 for none).</summary>
        [FieldOffset(1009)] public byte HandlerSelector;
    }

    [StructLayout(LayoutKind.Explicit, Size = 0x1000)]
    public unsafe partial struct Character
    {
        [FieldOffset(0)] public GameObject GameObject;
        [FieldOffset(0x120)] public byte RelationFlags;
        [FieldOffset(0x124)] public int RenderFlags;
        /// <summary>The timeline container; null while it is not active.</summary>
        [FieldOffset(1416)] public int* Timeline;
        [FieldOffset(0x600)] public MoveController MoveController;

        /// <summary>A character of the stand-in game in its ordinary walking state: timeline active, no jump, no handler.</summary>
        public static Character* Allocate()
        {
            var character = (Character*)NativeMemory.AllocZeroed((nuint)sizeof(Character));
            character->Timeline = (int*)NativeMemory.AllocZeroed(sizeof(int));
            return character;
        }
    }

    [StructLayout(LayoutKind.Explicit, Size = 0x1800)]
    public unsafe partial struct BattleChara
    {
        [FieldOffset(0)] public Character Character;
        [FieldOffset(0x1000)] public StatusManager StatusManager;

        /// <summary>A battle character of the stand-in game (the player): its character walking as Character.Allocate's, no statuses.</summary>
        public static BattleChara* Allocate()
        {
            var chara = (BattleChara*)NativeMemory.AllocZeroed((nuint)sizeof(BattleChara));
            chara->Character.Timeline = (int*)NativeMemory.AllocZeroed(sizeof(int));
            return chara;
        }
    }
}

namespace FFXIVClientStructs.FFXIV.Client.Game.Control
{
    /// <summary>The game's control instance.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 0x7800)]
    public unsafe partial struct Control
    {
        [FieldOffset(28835)] public byte DisplacementNormContext;
        /// <summary>Ten movement handler slots; a non-zero slot holds a live handler.</summary>
        [FieldOffset(30160)] public fixed long MovementHandlers[10];

        private static Control* instance;

        public static Control* Instance()
        {
            if (instance == null)
            {
                instance = (Control*)NativeMemory.AllocZeroed((nuint)sizeof(Control));
            }
            return instance;
        }
    }
}
