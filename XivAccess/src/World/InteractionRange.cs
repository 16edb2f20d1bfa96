using System.Numerics;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.Game;
using FFXIVClientStructs.FFXIV.Client.Game.Character;
using FFXIVClientStructs.FFXIV.Client.Game.Object;
using GameObject = FFXIVClientStructs.FFXIV.Client.Game.Object.GameObject;

namespace XivAccess.World;

/// <summary>
/// How far a player may stand from one target to interact with it.
///
/// Each kind of target has a set of three limits: a horizontal distance, an upper and a lower height difference.
///
/// Object kinds without limits return null, which means *ungated*.
/// </summary>
internal static class InteractionRange
{
    /// <summary>
    /// Both Reaches and CentreDistance subtract or add this, so they agree on the reach edge.
    /// </summary>
    public const float PlayerRadius = 0.5f;

    /// <summary>
    /// The status behind sky-high. While the character carries it, the height difference to the target is
    /// shifted by <see cref="SkyHighAdjustment"/>, so the caller has to ask.
    /// </summary>
    private const int SkyHighStatus = 3180;

    /// <summary>Added to the height difference to the target while sky-high is active.</summary>
    private const float SkyHighAdjustment = -50.0f;

    public static InteractLimits? For(IGameObject target, bool diving, IDataManager data)
    {
        // While the pin does not match, every target comes back ungated, the same as an unlisted
        // kind.
        if (!ClientBuildPin.Matches) return null;

        // The diving arm must stay above the plain gathering arm, since the unguarded arm listed
        // first would leave it unreachable. The diving flag changes no other kind.
        return target.ObjectKind switch
        {
            ObjectKind.EventNpc => new InteractLimits(6.0f, 5.0f, -2.0f, "quest or event NPC"),
            ObjectKind.Aetheryte => new InteractLimits(8.5f, 5.0f, -2.0f, "aetheryte"),
            ObjectKind.GatheringPoint when diving => new InteractLimits(3.5f, 4.5f, -3.0f, "gathering node, while diving"),
            ObjectKind.GatheringPoint => new InteractLimits(3.0f, 3.0f, -3.0f, "gathering node"),
            ObjectKind.Housing => new InteractLimits(6.0f, 5.0f, -2.0f, "housing object"),
            ObjectKind.EventObj => EventObject(target, data),
            _ => null,
        };
    }

    /// <summary>
    /// Reads an event object's limits out of game memory rather than using a constant, because both terms vary
    /// between objects: the first is 3.6 for ordinary objects but 2.1 once the object carries a gimmick, the
    /// second is 5, and the object's EObj sheet row adds a field to each.
    /// </summary>
    private static unsafe InteractLimits? EventObject(IGameObject target, IDataManager data)
    {
        // With no address there is nothing to read, so the object is ungated.
        if (target.Address == nint.Zero) return null;

        GameObject* go = (GameObject*)target.Address;
        float horizontal = go->GimmickId == 0 ? 3.6f : 2.1f;
        float upper = 5.0f;
        // A missing sheet or row keeps the base values.
        if (data.GetExcelSheet<Lumina.Excel.Sheets.EObj>()?.GetRowOrDefault(target.BaseId) is { } row)
        {
            horizontal += row.Unknown11;
            upper += row.Unknown12;
        }

        // The lower limit stays fixed whatever the row holds.
        return new InteractLimits(horizontal, upper, -2.0f, "event object or door");
    }

    /// <summary>
    /// Whether a player at one point may interact with a target at another, under the given limits.
    ///
    /// A target exactly at a limit is still reached. The horizontal distance is measured centre to centre, with
    /// the player's radius of 0.5 and the target's radius removed first. The height difference is taken raw,
    /// shifted only while sky-high is active.
    /// </summary>
    /// <param name="player">The player's position.</param>
    /// <param name="target">The target's position, at its centre.</param>
    /// <param name="targetRadius">The target's interaction radius.</param>
    /// <param name="limits">The limits for this target kind, from <see cref="For"/>.</param>
    /// <param name="skyHigh">Whether sky-high is active; see <see cref="HasSkyHigh"/>.</param>
    public static bool Reaches(Vector3 player, Vector3 target, float targetRadius, InteractLimits limits, bool skyHigh)
    {
        float dx = target.X - player.X;
        float dz = target.Z - player.Z;
        // For example, centres 4.0 apart with a target radius of 0.5 give 3.0. Overlapping circles
        // give a negative value, which always passes the horizontal test.
        float horizontal = MathF.Sqrt(dx * dx + dz * dz) - PlayerRadius - targetRadius;

        // For example, a target 48 above the player under sky-high gives -2, exactly an NPC's
        // lower limit, so it is still reached.
        float dy = target.Y - player.Y + (skyHigh ? SkyHighAdjustment : 0.0f);

        // Each test fails only when its value lies strictly beyond the limit.
        return !(horizontal > limits.Horizontal) && !(dy > limits.Upper) && !(limits.Lower > dy);
    }

    /// <summary>
    /// The greatest horizontal centre-to-centre distance at which the target is still reached: the horizontal
    /// limit plus the player's and the target's radius.
    /// </summary>
    public static float CentreDistance(InteractLimits limits, float targetRadius) =>
        limits.Horizontal + PlayerRadius + targetRadius;

    /// <summary>Whether the character carries the sky-high status.</summary>
    public static unsafe bool HasSkyHigh(IGameObject? player)
    {
        // A missing player or address counts as not sky-high.
        if (player is null || player.Address == nint.Zero) return false;
        BattleChara* bc = (BattleChara*)player.Address;
        ReadOnlySpan<Status> statuses = bc->StatusManager.Status;
        for (int i = 0; i < statuses.Length; i++)
        {
            if (statuses[i].StatusId == SkyHighStatus) return true;
        }

        return false;
    }
}
