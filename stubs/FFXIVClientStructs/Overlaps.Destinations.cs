// Stand-in for the game's object structures (GameObject, BattleChara), which the routes part owns:
// only the members the destination code reads, kept apart so the lead can fold them into the
// owner's file. An object's memory is made by the stand-in game and its address given to the
// framework's object.
using FFXIVClientStructs.FFXIV.Client.Game;

namespace FFXIVClientStructs.FFXIV.Client.Game.Object
{
    public partial struct GameObject
    {
        /// <summary>Non-zero when the object carries a gimmick, which shortens its interaction reach.</summary>
        public uint GimmickId;

        /// <summary>Zero while the game draws the object.</summary>
        public int RenderFlags;
    }
}

namespace FFXIVClientStructs.FFXIV.Client.Game.Character
{
    public partial struct BattleChara
    {
        public FFXIVClientStructs.FFXIV.Client.Game.Object.GameObject GameObject;
        public StatusManager StatusManager;
    }
}

namespace FFXIVClientStructs.FFXIV.Client.Game.Character
{
    /// <summary>How the character moves: 2 while diving.</summary>
    public enum MovementStateOptions : byte
    {
        Normal = 0,
        Swimming = 1,
        Diving = 2,
    }

    public partial struct MoveControllerState
    {
        public MovementStateOptions MovementState;
    }

    public partial struct Character
    {
        public FFXIVClientStructs.FFXIV.Client.Game.Object.GameObject GameObject;
        public MoveControllerState MoveController;
    }
}
