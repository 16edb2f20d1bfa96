/*
 * Builds a small world for the destination tests from in-memory Dalamud and Lumina objects. It
 * holds Excel rows for two territories, one map and one Level row, and an object table with the
 * player at the origin plus seven objects. Quest markers are written into a Map obtained from
 * Map.Create. Finder and Transitions build new services over this shared state on every call, so
 * later changes to Objects, Client or Config reach them.
 */
using System.Numerics;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.STD;
using Lumina.Excel;
using Lumina.Excel.Sheets;
using XivAccess.Diagnostics;
using XivAccess.World;

namespace XivAccess.Tests.Destinations;

/// <summary>
/// A small stand-in game for the destination tests: two zones (1, a town, and 2, a field) with a
/// player in the town, an aetheryte, two NPCs (one not targetable), a crate and a drawn event object,
/// a gathering node, and quest markers on the map.
/// </summary>
internal sealed unsafe class StandInGame
{
    public const ushort Town = 1;
    public const ushort Field = 2;

    public DataManager Data { get; } = new();
    public ObjectTable Objects { get; } = new();
    /// <summary>
    /// MapId 1 matches Map row 1, whose territory is the town.
    /// </summary>
    public ClientState Client { get; } = new() { TerritoryType = Town, MapId = 1 };
    public Condition Conditions { get; } = new();
    public Configuration Config { get; } = new();
    /// <summary>
    /// Each instance logs to its own file named with a new Guid, so tests do not write to the same
    /// log.
    /// </summary>
    public Journal Journal { get; } = new(Path.Combine(Path.GetTempPath(), $"xivaccess-destinations-{Guid.NewGuid():N}.log"));
    public PlayerCharacter Player { get; } = new() { GameObjectId = 1, Name = "Player", Position = new Vector3(0, 0, 0) };

    public StandInGame()
    {
        var excel = Data.Excel;
        excel.Add(new PlaceName { RowId = 10, Name = "Old Town" });
        excel.Add(new PlaceName { RowId = 20, Name = "Green Field" });
        excel.Add(new TerritoryType { RowId = Town, Bg = "town/t1/level/t1", PlaceName = new RowRef<PlaceName>(excel, 10) });
        excel.Add(new TerritoryType { RowId = Field, Bg = "field/f1/level/f1", PlaceName = new RowRef<PlaceName>(excel, 20) });
        excel.Add(new Map { RowId = 1, TerritoryType = new RowRef<TerritoryType>(excel, Town), SizeFactor = 100 });
        // Level row 500 places object 1005, the Quest Giver, at (30, 0, 0) in the town; both quest
        // markers point at this row.
        excel.Add(new Level { RowId = 500, X = 30, Y = 0, Z = 0, Type = 8, Object = new RowRef(1005), Territory = new RowRef<TerritoryType>(excel, Town) });
        Objects.LocalPlayer = Player;

        Add(ObjectKind.Aetheryte, 1001, "Aetheryte Plaza", new Vector3(0, 0, -40));
        Add(ObjectKind.EventNpc, 1002, "Guard", new Vector3(10, 0, 0));
        // Add returns the object so the Statue can be made untargetable, which keeps it out of the
        // Nearby list.
        Add(ObjectKind.EventNpc, 1003, "Statue", new Vector3(5, 0, 0)).IsTargetable = false;
        // Drawn: the Crate gets zeroed game memory, so its render flags are clear; the Hidden
        // Switch below has no address and is left out.
        Add(ObjectKind.EventObj, 1004, "Crate", new Vector3(0, 0, 8), drawn: true);
        Add(ObjectKind.EventNpc, 1005, "Quest Giver", new Vector3(30, 0, 0));
        Add(ObjectKind.GatheringPoint, 1006, "Mineral Deposit", new Vector3(-20, 0, 0));
        Add(ObjectKind.EventObj, 1007, "Hidden Switch", new Vector3(0, 0, 3), drawn: false);

        var map = FFXIVClientStructs.FFXIV.Client.Game.UI.Map.Create();
        // The accepted objective fills slot 0 of the quest markers with the label the finder later
        // reports.
        map->QuestMarkers[0] = Marker(7, "Talk to the Quest Giver", 500, new Vector3(30, 0, 0), Town, 0, 0);
        // A single unaccepted marker, which the finder reports as a side-quest offer.
        map->UnacceptedQuestMarkers.Assign([Marker(9, "A New Errand", 500, new Vector3(30, 0, 0), Town, 71221, 0)]);
    }

    /// <summary>An object of the object table; a drawn object gets game memory with its render flags clear.</summary>
    public GameObject Add(ObjectKind kind, uint id, string name, Vector3 position, bool drawn = false)
    {
        // BaseId is set to the same number as GameObjectId.
        var obj = new GameObject { ObjectKind = kind, GameObjectId = id, BaseId = id, Name = name, Position = position };
        if (drawn)
            obj.Address = (nint)System.Runtime.InteropServices.NativeMemory.AllocZeroed(
                (nuint)sizeof(FFXIVClientStructs.FFXIV.Client.Game.Object.GameObject));
        Objects.Objects.Add(obj);
        return obj;
    }

    private static FFXIVClientStructs.FFXIV.Client.Game.UI.MarkerInfo Marker(uint objective, string label, uint level,
        Vector3 at, uint territory, uint icon, byte type)
    {
        // ShouldRender is set, and the marker's one data entry carries the level, position and
        // territory given.
        var marker = new FFXIVClientStructs.FFXIV.Client.Game.UI.MarkerInfo { ObjectiveId = objective, ShouldRender = true };
        marker.Label.SetString(label);
        marker.MarkerData.Assign([new FFXIVClientStructs.FFXIV.Client.Game.UI.MapMarkerData
        {
            LevelId = level, IconId = icon, X = at.X, Y = at.Y, Z = at.Z, TerritoryTypeId = territory, MarkerType = type,
        }]);
        return marker;
    }

    /// <summary>
    /// The layout delegate reads Client.TerritoryType each time it is called and always reports the
    /// layout as unverified.
    /// </summary>
    public ZoneTransitionMap Transitions() => new(Data, Journal, new WarpPassages(Data, Journal),
        new WarpGate(Data, new QuestSessionWatcher(new SigScanner(), Journal), Journal),
        () => ArchiveLayoutState.Unverified("no layout in the stand-in", Client.TerritoryType));

    /// <summary>
    /// A fresh Transitions is built for each finder, over the same Data and Journal.
    /// </summary>
    public DestinationFinder Finder() => new(Journal, Objects, Client, GameDirections.Load(Data, Journal), Config, Transitions(), Data);
}
