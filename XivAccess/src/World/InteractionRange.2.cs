using System.Numerics;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.Game.Character;
using GameObject = FFXIVClientStructs.FFXIV.Client.Game.Object.GameObject;
using Lumina.Excel.Sheets;

namespace XivAccess.World;

// How close the client lets the player's character get to a thing and still act on it:
// a horizontal limit, and an Upper and Lower limit on the height difference.
internal static class InteractionRange
{
    // The player's own collision radius.
    public const float PlayerRadius = 0.5f;
    private const int SkyHighStatus = 3180;
    private const float SkyHighAdjustment = -50;
    // An event object's EObj row is its base id minus this.
    private const uint EventObjectRowBase = 2000000;

    // What the client does depends on the target's kind, not on the target.
    public static InteractLimits? For(IGameObject target, bool diving, IDataManager data) => target.ObjectKind switch
    {
        ObjectKind.EventNpc => new(6, 5, -2, "quest or event NPC"),
        ObjectKind.Aetheryte => new(8.5f, 5, -2, "aetheryte"),
        ObjectKind.GatheringPoint => diving ? new(3.5f, 4.5f, -3, "gathering node, while diving")
                                            : new(3, 3, -3, "gathering node"),
        ObjectKind.Housing => new(6, 5, -2, "housing object"),
        ObjectKind.EventObj => EventObject(target, data),
        _ => null,
    };

    // 2.1 off a gimmick, 3.6 off anything else, plus the object's own row adjustments.
    private static unsafe InteractLimits? EventObject(IGameObject target, IDataManager data)
    {
        // A zero address means there is no game object to read the gimmick from.
        if (target.Address == nint.Zero) return null;
        var gimmick = (GameObject*)target.Address;
        // A GimmickId of zero takes the larger 3.6, and any non-zero id takes 2.1.
        float adjustment = gimmick->GimmickId == 0 ? 3.6f : 2.1f;
        var radius = 5f;

        // A BaseId below the base wraps around as a uint into a very large row id.
        var row = data.GetExcelSheet<EObj>()?.GetRowOrDefault(target.BaseId - EventObjectRowBase);
        // Without a row, the base 3.6 or 2.1 adjustment and the radius of 5 stand.
        if (row is { } eobj)
        {
            adjustment += eobj.Unknown11;
            radius += eobj.Unknown12;
        }

        return new(adjustment, radius, -2, "event object or door");
    }

    public static bool Reaches(Vector3 player, Vector3 target, float targetRadius, InteractLimits limits,
                               bool skyHigh)
    {
        var dx = target.X - player.X;
        var dz = target.Z - player.Z;
        // Measured edge to edge, so overlapping bodies give a negative distance that still passes.
        // For example, centres 7 apart with a target radius of 0.5 give 6, which is just within an
        // event NPC's 6.
        var horizontalDistance = MathF.Sqrt(dx * dx + dz * dz) - PlayerRadius - targetRadius;
        // With the status, the height difference drops by 50. A target 48 above the player counts
        // as -2, which sits inside the -2 to 5 band.
        var heightDifference = target.Y - player.Y + (skyHigh ? SkyHighAdjustment : 0);

        // All three bounds are inclusive.
        return horizontalDistance <= limits.Horizontal
            && heightDifference <= limits.Upper
            && heightDifference >= limits.Lower;
    }

    // The centre distance above which `Reaches` cannot hold, whatever the player's relative
    // height.
    public static float CentreDistance(InteractLimits limits, float targetRadius) =>
        limits.Horizontal + PlayerRadius + targetRadius;

    public static unsafe bool HasSkyHigh(IGameObject? player)
    {
        if (player == null || player.Address == nint.Zero) return false;
        // Reads the object's memory as a BattleChara to walk its status list.
        var chara = (BattleChara*)player.Address;
        var status = chara->StatusManager.Status;
        for (var i = 0; i < status.Length; i++)
            if (status[i].StatusId == SkyHighStatus) return true;
        return false;
    }
}
