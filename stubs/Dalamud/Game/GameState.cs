// Stand-in for the framework's view of the game (objects, client state, conditions, targets,
// gamepad, addon lifecycle, game data): the interfaces with the members the plugin calls, and plain
// implementations that hold the state the host example gives them.
using System.Collections;
using System.Numerics;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Game.ClientState.GamePad;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.NativeWrapper;
using Dalamud.Game.Text.SeStringHandling;
using Lumina;
using Lumina.Data;
using Lumina.Excel;

namespace Dalamud.Game.Text.SeStringHandling
{
    /// <summary>Game text; the stand-in keeps plain text.</summary>
    public sealed partial class SeString
    {
        public SeString(string text)
        {
            TextValue = text;
        }

        public string TextValue { get; }

        public override string ToString() => TextValue;

        public static implicit operator SeString(string text) => new(text);
    }
}

namespace Dalamud.Game.ClientState.Objects.Enums
{
    public enum ObjectKind : byte
    {
        None = 0,
        Player = 1,
        BattleNpc = 2,
        EventNpc = 3,
        Treasure = 4,
        Aetheryte = 5,
        GatheringPoint = 6,
        EventObj = 7,
        Housing = 12,
    }

    [Flags]
    public enum StatusFlags : byte
    {
        None = 0,
        InCombat = 2,
    }
}

namespace Dalamud.Game.ClientState.Objects.Types
{
    public partial interface IGameObject
    {
        nint Address { get; }

        uint BaseId { get; }

        ulong GameObjectId { get; }

        float HitboxRadius { get; }

        bool IsTargetable { get; }

        SeString Name { get; }

        ObjectKind ObjectKind { get; }

        Vector3 Position { get; }

        float Rotation { get; }

        bool IsValid();
    }

    public partial interface ICharacter : IGameObject
    {
        uint CurrentHp { get; }

        uint MaxHp { get; }
    }

    public partial interface IBattleChara : ICharacter
    {
        uint CastActionId { get; }

        ulong CastTargetObjectId { get; }

        uint EntityId { get; }

        bool IsCasting { get; }
    }

    /// <summary>One object of the stand-in game: the host sets what the game would.</summary>
    public partial class GameObject : IBattleChara
    {
        public nint Address { get; set; }

        public uint BaseId { get; set; }

        public ulong GameObjectId { get; set; }

        public float HitboxRadius { get; set; } = 0.5f;

        public bool IsTargetable { get; set; } = true;

        public SeString Name { get; set; } = new(string.Empty);

        public ObjectKind ObjectKind { get; set; }

        public Vector3 Position { get; set; }

        public float Rotation { get; set; }

        public uint CurrentHp { get; set; }

        public uint MaxHp { get; set; }

        public uint CastActionId { get; set; }

        public ulong CastTargetObjectId { get; set; }

        public uint EntityId { get; set; }

        public bool IsCasting { get; set; }

        /// <summary>Whether the object is still in the game's object table.</summary>
        public bool Present { get; set; } = true;

        /// <summary>
        /// Validity here is only the Present flag the host sets, not a check against the game's
        /// memory as in the framework; an object the host has not marked as gone stays valid
        /// whatever else it holds.
        /// </summary>
        public bool IsValid() => Present;
    }
}

namespace Dalamud.Game.ClientState.Objects.SubKinds
{
    public partial interface IPlayerCharacter : IBattleChara
    {
        StatusFlags StatusFlags { get; }
    }

    /// <summary>The stand-in game's player.</summary>
    public sealed partial class PlayerCharacter : GameObject, IPlayerCharacter
    {
        public PlayerCharacter()
        {
            ObjectKind = ObjectKind.Player;
        }

        public StatusFlags StatusFlags { get; set; }
    }
}

namespace Dalamud.Game.ClientState.Conditions
{
    public enum ConditionFlag
    {
        None = 0,
        Unconscious = 2,
        OccupiedInEvent = 31,
        OccupiedInQuestEvent = 32,
        BetweenAreas = 45,
        LoggingOut = 50,
        BetweenAreas51 = 51,
    }
}

namespace Dalamud.Game.ClientState.GamePad
{
    [Flags]
    public enum GamepadButtons : ushort
    {
        None = 0,
        DpadUp = 1,
        DpadDown = 2,
        DpadLeft = 4,
        DpadRight = 8,
        North = 16,
        South = 32,
        West = 64,
        East = 128,
        L1 = 256,
        L2 = 512,
        L3 = 1024,
        R1 = 2048,
        R2 = 4096,
        R3 = 8192,
        Start = 16384,
        Select = 32768,
    }
}

namespace Dalamud.Game.NativeWrapper
{
    /// <summary>The address of one of the game's windows (an AtkUnitBase).</summary>
    public readonly partial record struct AtkUnitBasePtr(nint Address);
}

namespace Dalamud.Game.Addon.Lifecycle
{
    public enum AddonEvent
    {
        PostSetup,
        PreFinalize,
        PostRefresh,
        PostClose,
        PostShow,
        PostHide,
        PostFocusChanged,
    }
}

namespace Dalamud.Game.Addon.Lifecycle.AddonArgTypes
{
    /// <summary>Which window an addon event is about.</summary>
    public partial class AddonArgs
    {
        public string AddonName { get; init; } = string.Empty;

        public AtkUnitBasePtr Addon { get; init; }
    }
}

namespace Dalamud.Plugin.Services
{
    public partial interface IObjectTable : IEnumerable<IGameObject>
    {
        IPlayerCharacter? LocalPlayer { get; }

        IGameObject? SearchById(ulong gameObjectId);
    }

    public partial interface IClientState
    {
        ushort TerritoryType { get; }

        uint MapId { get; }
    }

    public partial interface ICondition
    {
        bool this[ConditionFlag flag] { get; }

        bool Any(params ConditionFlag[] flags);
    }

    public partial interface ITargetManager
    {
        IGameObject? Target { get; }

        IGameObject? SoftTarget { get; }
    }

    public partial interface IGamepadState
    {
        bool EnableGamepadNav { get; set; }

        /// <summary>Non-zero in the frame a button went down.</summary>
        float Pressed(GamepadButtons button);

        /// <summary>Non-zero while a button is held.</summary>
        float Raw(GamepadButtons button);
    }

    public partial interface IAddonLifecycle
    {
        delegate void AddonEventDelegate(AddonEvent type, AddonArgs args);

        void RegisterListener(AddonEvent eventType, AddonEventDelegate handler);

        void UnregisterListener(AddonEvent eventType, AddonEventDelegate handler);
    }

    public partial interface IDataManager
    {
        ExcelModule Excel { get; }

        GameData GameData { get; }

        ExcelSheet<T>? GetExcelSheet<T>()
            where T : struct, IExcelRow;

        /// <summary>Reads a file of the game's archive; a missing file faults the task with FileNotFoundException.</summary>
        Task<T> GetFileAsync<T>(string path, CancellationToken cancellationToken)
            where T : FileResource;
    }

    /// <summary>The stand-in game's objects; the player is the local player.</summary>
    public sealed partial class ObjectTable : IObjectTable
    {
        public List<IGameObject> Objects { get; } = new();

        public IPlayerCharacter? LocalPlayer { get; set; }

        public IGameObject? SearchById(ulong gameObjectId) =>
            this.FirstOrDefault(candidate => candidate.GameObjectId == gameObjectId);

        public IEnumerator<IGameObject> GetEnumerator() =>
            (LocalPlayer == null ? Objects : Objects.Prepend(LocalPlayer)).Where(candidate => candidate.IsValid()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed partial class ClientState : IClientState
    {
        public ushort TerritoryType { get; set; }

        public uint MapId { get; set; }
    }

    public sealed partial class Condition : ICondition
    {
        public HashSet<ConditionFlag> Set { get; } = new();

        public bool this[ConditionFlag flag] => Set.Contains(flag);

        public bool Any(params ConditionFlag[] flags) => flags.Any(Set.Contains);
    }

    public sealed partial class TargetManager : ITargetManager
    {
        public IGameObject? Target { get; set; }

        public IGameObject? SoftTarget { get; set; }
    }

    /// <summary>The controller: the host holds buttons down and lets them go; a press lasts one frame.</summary>
    public sealed partial class GamepadState : IGamepadState
    {
        private GamepadButtons held;
        private GamepadButtons pressed;

        public bool EnableGamepadNav { get; set; } = true;

        public float Pressed(GamepadButtons button) => (pressed & button) == button && button != 0 ? 1f : 0f;

        public float Raw(GamepadButtons button) => (held & button) == button && button != 0 ? 1f : 0f;

        /// <summary>Holds <paramref name="buttons"/> from the next frame on.</summary>
        public void Hold(GamepadButtons buttons)
        {
            pressed |= buttons & ~held;
            held |= buttons;
        }

        public void Release(GamepadButtons buttons) => held &= ~buttons;

        /// <summary>Ends a frame: presses last only the frame they happened in.</summary>
        public void EndFrame() => pressed = GamepadButtons.None;
    }

    /// <summary>Keeps the registered addon listeners and calls them when the host raises an event.</summary>
    public sealed partial class AddonLifecycle : IAddonLifecycle
    {
        private readonly List<(AddonEvent Type, IAddonLifecycle.AddonEventDelegate Handler)> listeners = new();

        public void RegisterListener(AddonEvent eventType, IAddonLifecycle.AddonEventDelegate handler) => listeners.Add((eventType, handler));

        public void UnregisterListener(AddonEvent eventType, IAddonLifecycle.AddonEventDelegate handler) => listeners.Remove((eventType, handler));

        public void Raise(AddonEvent eventType, AddonArgs args)
        {
            foreach (var (type, handler) in listeners.ToArray())
            {
                if (type == eventType)
                {
                    handler(eventType, args);
                }
            }
        }
    }

    /// <summary>The game's data: its sheets, and the archive's files by path.</summary>
    public sealed partial class DataManager : IDataManager
    {
        public ExcelModule Excel { get; } = new();

        public GameData GameData { get; set; } = new(new DirectoryInfo(Path.Combine(AppContext.BaseDirectory, "game", "sqpack")));

        /// <summary>The archive's files, by their path in the archive.</summary>
        public Dictionary<string, byte[]> Files { get; } = new(StringComparer.OrdinalIgnoreCase);

        public ExcelSheet<T>? GetExcelSheet<T>()
            where T : struct, IExcelRow => Excel.GetSheet<T>();

        /// <summary>
        /// Unlike the framework, which reads the file from the game's archive through its game
        /// data, this stub looks the path up only in Files, which the host fills, with the case of
        /// the path ignored, and never touches GameData. Cancellation is checked once, before the
        /// lookup. A found file is made with the parameterless constructor of T and loaded from the
        /// stored bytes, and the task is already complete when it is returned.
        /// </summary>
        public Task<T> GetFileAsync<T>(string path, CancellationToken cancellationToken)
            where T : FileResource
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Files.TryGetValue(path, out var data))
            {
                return Task.FromException<T>(new FileNotFoundException("The game archive has no file " + path, path));
            }
            var file = Activator.CreateInstance<T>();
            file.Data = data;
            file.LoadFile();
            return Task.FromResult(file);
        }
    }
}
