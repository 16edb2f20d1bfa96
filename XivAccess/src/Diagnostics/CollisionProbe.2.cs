using System.Numerics;

using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;

using XivAccess.World;

namespace XivAccess.Diagnostics;

/// <summary>
/// Surveys the collision geometry around the local player with rays and sweeps, and journals what each reports.
///
/// It does not move the player and does not alter game state.
/// </summary>
internal sealed class CollisionProbe
{
    /// <summary>How far the horizontal rays and sweeps reach, in yalms.</summary>
    private const float Reach = 25f;

    private readonly Journal log;
    private readonly IObjectTable objects;
    private readonly CollisionQuery collision;
    private readonly Dictionary<string, float> lastRayDistance = new(StringComparer.Ordinal);

    public CollisionProbe(Journal log, IObjectTable objects, CollisionQuery collision)
    {
        this.log = log;
        this.objects = objects;
        this.collision = collision;
    }

    public string Run()
    {
        // Ray results from an earlier run must not feed this run's grounding or sweep comparisons,
        // so the cache starts empty.
        lastRayDistance.Clear();
        log.Section("collision probe");

        IPlayerCharacter? player = objects.LocalPlayer;
        if (player == null)
        {
            log.Line("[collision] nothing probed — no character in the world");
            return "no character in the world, so there is no collision to probe";
        }

        Vector3 root = player.Position;
        Vector3 centre = MovementRules.BodyCentre(root);
        log.Line($"[collision] player root ({root.X:F4}, {root.Y:F4}, {root.Z:F4}) rotation {player.Rotation:F4}");
        log.Line($"[collision] module base 0x{collision.ModuleBase:X16}; vtable offsets below are relative to it");
        log.Line($"[collision] stage A blocks when (material & 0x18001000) != 0; stage B supports when (material & 0x2800) == 0x2000; both need layer bit 0");

        int total = 0;

        // Straight down first: this is the surface under the feet and the grounding question.
        total += Probe("down", centre, new Vector3(0f, -1f, 0f), 6.01f);
        // This has to run after the "down" probe, because it reads the distance Probe stored under
        // that exact label.
        ReportGrounding();

        for (int i = 0; i < 8; i++)
        {
            double angle = i * Math.PI / 4; // 45 degree steps, 8 bearings.
            // Bearing 0 points along -Z and the angle turns toward +X. For i = 2 the angle is π/2,
            // which gives a direction of (1, 0, 0) for bearing 90.
            var dir = new Vector3((float)Math.Sin(angle), 0f, (float)-Math.Cos(angle));

            // Track the plain rays so the sweep run after it can be told whether the two agree.
            string rayLabel = $"bearing {i * 45}";
            total += Probe(rayLabel, centre, dir, Reach);
        }

        for (int i = 0; i < 8; i++)
        {
            double angle = i * Math.PI / 4;
            var dir = new Vector3((float)Math.Sin(angle), 0f, (float)-Math.Cos(angle));
            // The sweeps run only after all eight rays, and the ray label must be spelled exactly
            // as in the ray loop. Otherwise CompareWithRay finds no ray distance to predict
            // against.
            total += ProbeSweep($"sweep {i * 45}", $"bearing {i * 45}", centre, dir, Reach);
        }

        ProbeNearestActor(root, centre);

        log.Line($"[collision] {total} surface(s) recorded");
        // The cache is cleared again so no ray distance outlives the run that measured it.
        lastRayDistance.Clear();
        log.Line("[collision] " + collision.Describe());
        return $"collision probe written to the journal: {total} surface(s) around you";
    }

    private void ProbeNearestActor(Vector3 root, Vector3 centre)
    {
        IGameObject? nearest = null;
        float nearestDistance = float.MaxValue;
        // With no local player this falls back to 0, so no object is skipped as being "us".
        ulong own = objects.LocalPlayer?.GameObjectId ?? 0;
        foreach (IGameObject obj in objects)
        {
            if (obj.GameObjectId == own || !obj.IsValid())
            {
                continue;
            }

            ObjectKind kind = obj.ObjectKind;
            if (kind != ObjectKind.Player && kind != ObjectKind.BattleNpc && kind != ObjectKind.EventNpc)
            {
                continue;
            }

            float distance = Vector3.Distance(obj.Position, root);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = obj;
            }
        }

        if (nearest == null)
        {
            log.Line("[collision] actors: nobody else in range, so whether characters obstruct movement is still unmeasured — run this again near other people");
            return;
        }

        log.Line($"[collision] actors: nearest is a {nearest.ObjectKind} at {nearestDistance:F2} yalms, " +
                 $"hitbox radius {nearest.HitboxRadius:F2} (which is actor spacing, NOT the movement body)");

        Vector3 actorDirection = MovementRules.BodyCentre(nearest.Position) - centre;
        float toActor = actorDirection.Length();
        // The direction is divided by this length below. A near-zero length would turn it into
        // huge or undefined components.
        if (toActor <= 0.01f)
        {
            log.Line("[collision] actors: that character is on top of us, so there is no direction to test");
            return;
        }

        // The ray reaches 15 yalms past the actor, so a miss means the whole stretch through them
        // was empty, not just too short.
        actorDirection /= toActor;
        // Reach past the character so a struck wall behind them is not mistaken for contact with them. The extra
        // margin is what makes the comparison below meaningful at all.
        const float margin = 15f;
        QueryOutcome outcome = collision.Ray(
            centre, actorDirection, toActor + margin, MaterialFilters.Anything, out SurfaceHit surface);

        if (outcome == QueryOutcome.Miss)
        {
            // An empty answer and a refused one are different things. A miss here says nothing gets in this actor's
            // way along this line, which is evidence about THIS actor — not about characters in general.
            log.Line($"[collision] actors: nothing struck within {toActor + margin:F1} yalms toward that character, " +
                     "so this ray passed through where they are standing without contact. Evidence about THIS " +
                     "actor on movement layer 1 only - not a conclusion about characters in general");
            return;
        }

        if (outcome == QueryOutcome.Refused)
        {
            log.Line("[collision] actors: REFUSED - the query did not run, so nothing is known");
            return;
        }

        // A wall struck before reaching the actor says nothing about whether they are solid, and reporting it as
        // if it did would let this read "hit the actor" without ever reaching them.
        if (surface.Distance < toActor - 0.5f)
        {
            log.Line($"[collision] actors: struck something at {surface.Distance:F2} yalms, BEFORE the character " +
                     $"at {toActor:F2} - the ray never reached them, so this run says nothing about whether " +
                     "characters are solid. Try again with a clear line to someone.");
        }
        else
        {
            // Striking something close to the actor's own distance is consistent with having hit THEM, and that
            // is the only reading available.
            log.Line($"[collision] actors: struck a surface at {surface.Distance:F2} yalms and the character is " +
                     $"at {toActor:F2} - close enough that this MAY be contact with them, so characters may be in " +
                     "the collision scene. Not conclusive from one sample.");
        }

        log.Line("[collision] actors: that surface was " + ColliderTypes.Describe(surface.VirtualTableOffset) +
                 (surface.MeshPath == null ? string.Empty : ", " + surface.MeshPath));
    }

    /// <summary>
    /// States what the straight-down ray found in terms a later reader can check, without letting this debug
    /// utility become the movement rule another part of the plugin relies on.
    /// </summary>
    private void ReportGrounding()
    {
        // Measured against the body centre the ray started at, since that is where it was cast from.
        if (!lastRayDistance.TryGetValue("down", out float distance))
        {
            log.Line("[collision] grounding: nothing below within reach, so there is no support surface to judge");
            return;
        }

        // Example: a down hit at 1.03 gives belowFeet 0.02, which is inside the 0.05 tolerance. A
        // hit at 1.50 gives 0.49, which is outside it.
        float belowFeet = distance - 1.01f;
        log.Line($"[collision] grounding: the surface below sits {belowFeet:F4} yalms from where a grounded actor's " +
                 $"would be - {(MathF.Abs(belowFeet) <= 0.05f ? "geometrically consistent with standing on it, though that is consistency and not contact: an actor passing through this height while falling satisfies it too" : "NOT consistent with standing on it (airborne, mounted, or on something else)")}. " +
                 "Either way this probe cannot confirm or refute the support rule without the actor's grounded state, which it does not read.");
    }

    private int Probe(string label, Vector3 origin, Vector3 direction, float maxDistance)
    {
        QueryOutcome outcome = collision.Ray(origin, direction, maxDistance, MaterialFilters.Anything, out SurfaceHit surface);
        if (outcome == QueryOutcome.Miss)
        {
            log.Line($"[collision] {label}: nothing within {maxDistance:F1} yalms");
            return 0;
        }

        if (outcome == QueryOutcome.Refused)
        {
            log.Line($"[collision] {label}: REFUSED - the query did not run, so nothing is known here");
            return 0;
        }

        // Only real hits are cached. A miss or a refusal leaves no entry, and later readers treat
        // that as "no ray hit".
        lastRayDistance[label] = surface.Distance;
        Describe(label, in surface);
        return 1;
    }

    /// <summary>
    /// Runs the sweep and reports it against the plain ray on the same bearing. The two are different
    /// measurements of what appears to be the same surface, and comparing them shows when they disagree.
    /// </summary>
    private int ProbeSweep(string label, string rayLabel, Vector3 origin, Vector3 direction, float maxDistance)
    {
        // The sweep radius of 0.5 has to match the 0.5 subtracted in CompareWithRay, or every
        // prediction is off by the difference.
        QueryOutcome outcome = collision.Sweep(origin, 0.5f, direction, maxDistance, MaterialFilters.Anything, out SurfaceHit surface);
        if (outcome == QueryOutcome.Miss)
        {
            // A miss is only suspicious when the ray on the same bearing struck. The ray is
            // thinner than the sweep, so the sweep should hit as well.
            bool hadRay = lastRayDistance.TryGetValue(rayLabel, out float rayDistance);
            log.Line($"[collision] {label}: nothing within {maxDistance:F1} yalms" +
                     (hadRay ? $" - but the ray on this bearing struck at {rayDistance:F3}, so the sweep FAILED its " +
                               $"prediction: either the radius did not reach the client or the filter rejected it"
                             : ", and the ray found nothing either, which is consistent"));
            return 0;
        }

        if (outcome == QueryOutcome.Refused)
        {
            log.Line($"[collision] {label}: REFUSED - the query did not run, so nothing is known here");
            return 0;
        }

        Describe(label, in surface);
        CompareWithRay(label, rayLabel, direction, in surface);
        return 1;
    }

    /// <summary>
    /// States whether the sweep agrees with the plain ray on the same bearing. The head-on prediction is the ray
    /// distance less the sweep radius; where the support normal is usable, an angle-corrected prediction divides
    /// the radius by the cosine between that normal and the direction of travel.
    /// </summary>
    private void CompareWithRay(string label, string rayLabel, Vector3 direction, in SurfaceHit surface)
    {
        if (!lastRayDistance.TryGetValue(rayLabel, out float rayDistance))
        {
            log.Line($"[collision] {label}: no ray hit on this bearing, so there is nothing to predict against");
            return;
        }

        Vector3 normal = surface.SupportNormal;
        // Example: a ray hit at 10.000 predicts a head-on sweep stop at 9.500. A sweep reporting
        // 9.600 is out by +0.100.
        float headOn = rayDistance - 0.5f;
        float measured = surface.Distance - headOn;

        // A zero normal is logged without correction, since normalizing a zero vector would only
        // produce NaN components.
        if (normal.LengthSquared() <= 0f)
        {
            log.Line($"[collision] {label}: ray {rayDistance:F3}, sweep {surface.Distance:F3}; head-on prediction " +
                     $"{headOn:F3} (out by {measured:+0.000;-0.000;0.000}); no usable normal so no angle correction");
            return;
        }

        normal = Vector3.Normalize(normal);
        Vector3 travel = Vector3.Normalize(direction);
        // The absolute value makes the result the same whichever way the normal faces. With cos
        // 0.5 and a ray at 10, the corrected prediction is 10 − 0.5 / 0.5 = 9.000.
        float cosine = MathF.Abs(Vector3.Dot(normal, travel));

        // Computed here rather than assumed zero, because a tilted wall really does move the answer.
        string corrected = cosine > 0.0001f
            ? $"{rayDistance - 0.5f / cosine:F3}"
            : "not computable at this angle";
        log.Line($"[collision] {label}: ray {rayDistance:F3}, sweep {surface.Distance:F3}; head-on prediction " +
                 $"{headOn:F3} (out by {measured:+0.000;-0.000;0.000}); angle-corrected prediction {corrected} " +
                 $"at cos {cosine:F3}");
    }

    private void Describe(string label, in SurfaceHit surface)
    {
        log.Line($"[collision] {label}: hit at ({surface.Point.X:F4}, {surface.Point.Y:F4}, {surface.Point.Z:F4}) " +
                 $"distance {surface.Distance:F4}");
        log.Line($"[collision] {label}: reported normal ({surface.ReportedNormal.X:F4}, {surface.ReportedNormal.Y:F4}, {surface.ReportedNormal.Z:F4}) " +
                 $"triangle normal ({surface.TriangleNormal.X:F4}, {surface.TriangleNormal.Y:F4}, {surface.TriangleNormal.Z:F4}) " +
                 $"support normal ({surface.SupportNormal.X:F4}, {surface.SupportNormal.Y:F4}, {surface.SupportNormal.Z:F4})");
        log.Line($"[collision] {label}: triangle v1 ({surface.V1.X:F4}, {surface.V1.Y:F4}, {surface.V1.Z:F4}) " +
                 $"v2 ({surface.V2.X:F4}, {surface.V2.Y:F4}, {surface.V2.Z:F4}) " +
                 $"v3 ({surface.V3.X:F4}, {surface.V3.Y:F4}, {surface.V3.Z:F4})");

        // Without a collider only the raw material is logged. The override, layer and rule fields
        // below are not read for such a hit.
        if (!surface.HasCollider)
        {
            log.Line($"[collision] {label}: material 0x{surface.Material:X16}, but no collider was reported");
            return;
        }

        log.Line($"[collision] {label}: raw material 0x{surface.Material:X16}, object override value 0x{surface.ObjectMaterialValue:X16} " +
                 $"mask 0x{surface.ObjectMaterialMask:X16}, effective 0x{surface.EffectiveMaterial:X16}");

        float slopeDegrees = MovementRules.SlopeDegrees(surface.SupportNormal);
        // SlopeDegrees can return NaN, and that NaN is printed as text rather than as a number.
        string slopeText = float.IsNaN(slopeDegrees) ? "n/a, the normal faces down or is degenerate" : $"{slopeDegrees:F2} deg";
        log.Line($"[collision] {label}: layer 0x{surface.LayerMask:X16} (bit0 {MovementRules.OnMovementLayer(in surface)}), " +
                 $"blocks motion {MovementRules.BlocksMotion(in surface)}, " +
                 $"support material {MovementRules.HasSupportMaterial(in surface)}, " +
                 $"support {MovementRules.IsSupport(in surface, surface.SupportNormal)} " +
                 $"(slope {slopeText} of 55.10 allowed)");
        log.Line($"[collision] {label}: layout object 0x{surface.LayoutObjectId:X16}, " +
                 $"visibility 0x{surface.VisibilityFlags:X2}, {ColliderTypes.Describe(surface.VirtualTableOffset)}");
        DescribeMesh(label, in surface);
    }

    private void DescribeMesh(string label, in SurfaceHit surface)
    {
        // The transform and bounds fields are only logged for mesh colliders, so other collider
        // types stop after the general lines.
        if (surface.Type != FFXIVClientStructs.FFXIV.Common.Component.BGCollision.ColliderType.Mesh)
        {
            return;
        }

        log.Line($"[collision] {label}: mesh path {surface.MeshPath ?? "(none)"}");
        log.Line($"[collision] {label}: world row0 ({surface.MeshWorld.M11:F6}, {surface.MeshWorld.M12:F6}, {surface.MeshWorld.M13:F6}) " +
                 $"row1 ({surface.MeshWorld.M21:F6}, {surface.MeshWorld.M22:F6}, {surface.MeshWorld.M23:F6}) " +
                 $"row2 ({surface.MeshWorld.M31:F6}, {surface.MeshWorld.M32:F6}, {surface.MeshWorld.M33:F6}) " +
                 $"translation ({surface.MeshWorld.M41:F6}, {surface.MeshWorld.M42:F6}, {surface.MeshWorld.M43:F6})");
        log.Line($"[collision] {label}: runtime SRT translation ({surface.MeshTranslation.X:F6}, {surface.MeshTranslation.Y:F6}, {surface.MeshTranslation.Z:F6}) " +
                 $"rotation ({surface.MeshRotation.X:F6}, {surface.MeshRotation.Y:F6}, {surface.MeshRotation.Z:F6}) " +
                 $"scale ({surface.MeshScale.X:F6}, {surface.MeshScale.Y:F6}, {surface.MeshScale.Z:F6})");
        log.Line($"[collision] {label}: world AABB min ({surface.MeshWorldBounds.Min.X:F4}, {surface.MeshWorldBounds.Min.Y:F4}, {surface.MeshWorldBounds.Min.Z:F4}) " +
                 $"max ({surface.MeshWorldBounds.Max.X:F4}, {surface.MeshWorldBounds.Max.Y:F4}, {surface.MeshWorldBounds.Max.Z:F4})");
    }
}
