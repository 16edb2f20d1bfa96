using System;
using System.Collections.Generic;
using System.Numerics;

using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;

using XivAccess.World;

namespace XivAccess.Diagnostics;

// Fires collision queries from inside the game process, from the player's body centre, and records the answers.
//
// Every number is logged as measured, including a miss, and the two query shapes (ray and sweep) are
// compared against each other rather than assumed interchangeable.
internal sealed class CollisionProbe
{
    /// <summary>
    /// The horizontal rays and sweeps share this reach, so their results on a bearing cover the
    /// same length.
    /// </summary>
    private const float Reach = 25f;

    private readonly Journal log;
    private readonly IObjectTable objects;
    private readonly CollisionQuery collision;

    // The distance each ray probe struck at, per label, so the sweep pass on the same bearing
    // can be compared against it.
    private readonly Dictionary<string, float> lastRayDistance = new(StringComparer.Ordinal);

    public CollisionProbe(Journal log, IObjectTable objects, CollisionQuery collision)
    {
        this.log = log;
        this.objects = objects;
        this.collision = collision;
    }

    // Runs the probe and returns a short summary for the UI.
    public string Run()
    {
        // Cleared first so a ray distance left over from an earlier run can never be compared
        // against this run's sweep. A bearing that misses now would otherwise inherit a stale hit.
        this.lastRayDistance.Clear();

        this.log.DebugSection("collision probe");

        var player = this.objects.LocalPlayer;
        if (player == null)
        {
            this.log.Debug("[collision] nothing probed — no character in the world");
            return "no character in the world, so there is no collision to probe";
        }

        var root = player.Position;
        var centre = MovementRules.BodyCentre(root);

        this.log.Debug($"[collision] player root ({root.X:F4}, {root.Y:F4}, {root.Z:F4}) rotation {player.Rotation:F4}");
        this.log.Debug($"[collision] module base 0x{this.collision.ModuleBase:X16}; vtable offsets below are relative to it");
        this.log.Debug("[collision] stage A blocks when (material & 0x18001000) != 0; stage B supports when (material & 0x2800) == 0x2000; both need layer bit 0");

        var surfaces = 0;

        // Straight down from the body centre: for a grounded player this returns the ground under them.
        // If that comes back wrong there is no point reading anything into the horizontal rays.
        surfaces += this.Probe("down", centre, new Vector3(0f, -1f, 0f), 6.01f);

        // Cross-check: that same distance against where a grounded player's floor is expected.
        this.ReportGrounding();

        // Eight bearings in 45 degree steps, so every azimuth gets an answer.
        for (var i = 0; i < 8; i++)
        {
            var angle = i * Math.PI / 4.0;
            // Bearing 0 points along -Z and bearings turn toward +X. For example, i = 2 gives (1,
            // 0, 0) and i = 4 gives (0, 0, 1). The vector is unit length with no vertical
            // component.
            var direction = new Vector3((float)Math.Sin(angle), 0f, (float)-Math.Cos(angle));

            surfaces += this.Probe($"bearing {i * 45}", centre, direction, Reach);
        }

        // The same bearing set through the sweep entry. A sweep and a plain ray against the same
        // geometry can disagree about where (or whether) a surface is, so both are recorded and compared.
        for (var i = 0; i < 8; i++)
        {
            var angle = i * Math.PI / 4.0;
            var direction = new Vector3((float)Math.Sin(angle), 0f, (float)-Math.Cos(angle));

            // The ray label must be spelled exactly as in the ray loop, because it is the key into
            // lastRayDistance. This loop must also run after the ray loop, or every comparison
            // finds no ray.
            surfaces += this.ProbeSweep($"sweep {i * 45}", $"bearing {i * 45}", centre, direction, Reach);
        }

        // Whether another character obstructs a move, taken only from a ray headed straight at someone.
        this.ProbeNearestActor(root, centre);

        // Ray and sweep hits are counted separately, so one wall struck on the same bearing by
        // both counts twice. The count ranges from 0 to 17, and the actor ray is not included.
        this.log.Debug($"[collision] {surfaces} surface(s) recorded");

        // Cleared again so no distance outlives this run.
        this.lastRayDistance.Clear();

        this.log.Debug($"[collision] {this.collision.Describe()}");

        return $"collision probe written to the journal: {surfaces} surface(s) around you";
    }

    // Does another character's body obstruct a move?
    //
    // A sample teaches something only when the ray passed through where the character was standing.
    // A sample whose ray dies first on an obstacle between us says nothing about actors, and the journal
    // records that rather than reading absence into it.
    private void ProbeNearestActor(Vector3 root, Vector3 centre)
    {
        IGameObject? nearest = null;
        // Starting at float.MaxValue means the first eligible actor always becomes the nearest.
        var distance = float.MaxValue;
        var localId = this.objects.LocalPlayer?.GameObjectId ?? 0;

        foreach (var actor in this.objects)
        {
            if (actor.GameObjectId == localId)
            {
                continue;
            }

            // Only players, battle NPCs and event NPCs are candidates; other object kinds never
            // get a ray.
            if (!actor.IsValid() || actor.ObjectKind is not (ObjectKind.Player or ObjectKind.BattleNpc or ObjectKind.EventNpc))
            {
                continue;
            }

            // Nearness is judged root to root, while the ray below runs centre to centre, so the
            // logged distance and the ray length can differ.
            var d = Vector3.Distance(actor.Position, root);
            if (d < distance)
            {
                distance = d;
                nearest = actor;
            }
        }

        if (nearest == null)
        {
            this.log.Debug("[collision] actors: nobody else in range, so whether characters obstruct movement is still unmeasured — run this again near other people");

            return;
        }

        // This character's own hitbox radius is reported alongside but not used to aim: the ray is cast
        // at their body centre.
        this.log.Debug($"[collision] actors: nearest is a {nearest.ObjectKind} at {distance:F2} yalms, hitbox radius {nearest.HitboxRadius:F2} (which is actor spacing, NOT the movement body)");

        var toward = MovementRules.BodyCentre(nearest.Position) - centre;
        var length = toward.Length();
        // This guard keeps the division below away from a near-zero length, which would give an
        // unusable direction.
        if (length <= 0.01f)
        {
            this.log.Debug("[collision] actors: that character is on top of us, so there is no direction to test");

            return;
        }

        toward /= length;

        // Reaching 15 yalms past the target's centre means a miss covers the whole path through
        // them and beyond, not just up to their centre.
        var outcome = this.collision.Ray(centre, toward, length + 15f, MaterialFilters.Anything, out var hit);

        if (outcome == QueryOutcome.Refused)
        {
            this.log.Debug("[collision] actors: REFUSED - the query did not run, so nothing is known");

            return;
        }

        if (outcome == QueryOutcome.Miss)
        {
            this.log.Debug($"[collision] actors: nothing struck within {length + 15f:F1} yalms toward that character, so this ray passed through where they are standing without contact. Evidence about THIS actor on movement layer 1 only - not a conclusion about characters in general");

            return;
        }

        // A hit more than 0.5 short of the target's centre counts as an obstacle in between. For
        // example, with the target at 10 a hit at 9.4 is "before" and a hit at 9.6 "may be
        // contact".
        if (hit.Distance < length - 0.5f)
        {
            this.log.Debug($"[collision] actors: struck something at {hit.Distance:F2} yalms, BEFORE the character at {length:F2} - the ray never reached them, so this run says nothing about whether characters are solid. Try again with a clear line to someone.");
        }
        else
        {
            this.log.Debug($"[collision] actors: struck a surface at {hit.Distance:F2} yalms and the character is at {length:F2} - close enough that this MAY be contact with them, so characters may be in the collision scene. Not conclusive from one sample.");
        }

        this.log.Debug("[collision] actors: that surface was " + ColliderTypes.Describe(hit.VirtualTableOffset) + (hit.MeshPath == null ? string.Empty : ", " + hit.MeshPath));
    }

    // Compares the floor found directly below against where a grounded player's footing is expected.
    private void ReportGrounding()
    {
        // The key must match the label of the downward probe. A miss or refusal there leaves no
        // entry, which lands in this branch.
        if (!this.lastRayDistance.TryGetValue("down", out var rayDistance))
        {
            this.log.Debug("[collision] grounding: nothing below within reach, so there is no support surface to judge");

            return;
        }

        // The downward ray starts at the body centre, so a grounded actor's floor is expected 1.01 yalms below it.
        var delta = rayDistance - MovementRules.BodyCentreHeight;

        this.log.Debug($"[collision] grounding: the surface below sits {delta:F4} yalms from where a grounded actor's " +
            $"would be - " + (MathF.Abs(delta) <= 0.05f ? "geometrically consistent with standing on it, though that is consistency and not contact: an actor passing through this height while falling satisfies it too" : "NOT consistent with standing on it (airborne, mounted, or on something else)") +
            ". Either way this probe cannot confirm or refute the support rule without the actor's grounded state, which it does not read.");
    }

    private int Probe(string label, Vector3 origin, Vector3 direction, float maxDistance)
    {
        var outcome = this.collision.Ray(origin, direction, maxDistance, MaterialFilters.Anything, out var surface);

        if (outcome == QueryOutcome.Refused)
        {
            this.log.Debug($"[collision] {label}: REFUSED - the query did not run, so nothing is known here");

            return 0;
        }

        if (outcome == QueryOutcome.Miss)
        {
            this.log.Debug($"[collision] {label}: nothing within {maxDistance:F1} yalms");

            return 0;
        }

        // Only hits are stored. A miss or refusal leaves no entry, and the later sweep and
        // grounding passes read that absence as "the ray found nothing".
        this.lastRayDistance[label] = surface.Distance;

        this.Describe(label, in surface);

        return 1;
    }

    private int ProbeSweep(string label, string rayLabel, Vector3 origin, Vector3 direction, float maxDistance)
    {
        // The radius here is the 0.5 that CompareWithRay subtracts; change both together.
        var outcome = this.collision.Sweep(origin, 0.5f, direction, maxDistance, MaterialFilters.Anything, out var surface);

        if (outcome == QueryOutcome.Refused)
        {
            this.log.Debug($"[collision] {label}: REFUSED - the query did not run, so nothing is known here");

            return 0;
        }

        if (outcome == QueryOutcome.Miss)
        {
            var hadRay = this.lastRayDistance.TryGetValue(rayLabel, out var rayDistance);

            this.log.Debug($"[collision] {label}: nothing within {maxDistance:F1} yalms" + (hadRay ? $" - but the ray on this bearing struck at {rayDistance:F3}, so the sweep FAILED its " +
                "prediction: either the radius did not reach the client or the filter rejected it" : ", and the ray found nothing either, which is consistent"));

            return 0;
        }

        this.Describe(label, in surface);
        this.CompareWithRay(label, rayLabel, direction, in surface);

        return 1;
    }

    // The point of running both shapes against one body of terrain: the sweep's distance is predicted
    // from the ray's, head-on and corrected for the angle of the surface, and the difference is logged.
    private void CompareWithRay(string label, string rayLabel, Vector3 direction, in SurfaceHit surface)
    {
        if (!this.lastRayDistance.TryGetValue(rayLabel, out var ray))
        {
            this.log.Debug($"[collision] {label}: no ray hit on this bearing, so there is nothing to predict against");

            return;
        }

        var normal = surface.SupportNormal;
        // The sphere radius 0.5 must match the radius passed to Sweep. A sphere meeting a surface
        // square to its path stops 0.5 short, so a ray hit at 10 predicts 9.5.
        var headOn = ray - 0.5f;
        var difference = surface.Distance - headOn;

        // cos of the angle between the ray and the surface normal. A sphere of radius r meets a surface
        // at that angle r / cos earlier along the ray.
        if (normal.LengthSquared() <= 0f)
        {
            this.log.Debug($"[collision] {label}: ray {ray:F3}, sweep {surface.Distance:F3}; head-on prediction {headOn:F3} (out by {difference:+0.000;-0.000;0.000}); no usable normal so no angle correction");

            return;
        }

        // This runs only after the zero check, since normalising a zero normal would give NaN.
        // Normalising both vectors makes the dot product a pure cosine.
        normal = Vector3.Normalize(normal);
        direction = Vector3.Normalize(direction);

        // The absolute value makes a normal facing either way give the same cosine. For example,
        // at ray 10 and cos 0.5 the corrected prediction is 10 - 0.5 / 0.5 = 9.
        var cos = MathF.Abs(Vector3.Dot(normal, direction));
        // Below a cosine of 0.0001 the surface is almost parallel to the path and 0.5 / cos blows
        // up, so no figure is given.
        var corrected = cos > 0.0001f ? (ray - (0.5f / cos)).ToString("F3") : "not computable at this angle";

        this.log.Debug($"[collision] {label}: ray {ray:F3}, sweep {surface.Distance:F3}; head-on prediction {headOn:F3} (out by {difference:+0.000;-0.000;0.000}); " +
            $"angle-corrected prediction {corrected} at cos {cos:F3}");
    }

    private void Describe(string label, in SurfaceHit surface)
    {
        this.log.Debug($"[collision] {label}: hit at ({surface.Point.X:F4}, {surface.Point.Y:F4}, {surface.Point.Z:F4}) " +
            $"distance {surface.Distance:F4}");

        // Reported, triangle and support normals are all recorded, so that none silently stands in for
        // another when they disagree.
        this.log.Debug($"[collision] {label}: reported normal ({surface.ReportedNormal.X:F4}, {surface.ReportedNormal.Y:F4}, {surface.ReportedNormal.Z:F4}) " +
            $"triangle normal ({surface.TriangleNormal.X:F4}, {surface.TriangleNormal.Y:F4}, {surface.TriangleNormal.Z:F4}) " +
            $"support normal ({surface.SupportNormal.X:F4}, {surface.SupportNormal.Y:F4}, {surface.SupportNormal.Z:F4})");

        this.log.Debug($"[collision] {label}: triangle v1 ({surface.V1.X:F4}, {surface.V1.Y:F4}, {surface.V1.Z:F4}) " +
            $"v2 ({surface.V2.X:F4}, {surface.V2.Y:F4}, {surface.V2.Z:F4}) " +
            $"v3 ({surface.V3.X:F4}, {surface.V3.Y:F4}, {surface.V3.Z:F4})");

        // Without a collider, the override, layer, support and mesh details are not logged for
        // this hit.
        if (!surface.HasCollider)
        {
            this.log.Debug($"[collision] {label}: material 0x{surface.Material:X16}, but no collider was reported");

            return;
        }

        this.log.Debug($"[collision] {label}: raw material 0x{surface.Material:X16}, object override value 0x{surface.ObjectMaterialValue:X16} " +
            $"mask 0x{surface.ObjectMaterialMask:X16}, effective 0x{surface.EffectiveMaterial:X16}");

        var degrees = MovementRules.SlopeDegrees(surface.SupportNormal);
        // A NaN slope is shown as "n/a" rather than printed as a number.
        var slope = float.IsNaN(degrees) ? "n/a, the normal faces down or is degenerate" : $"{degrees:F2} deg";

        this.log.Debug($"[collision] {label}: layer 0x{surface.LayerMask:X16} (bit0 {MovementRules.OnMovementLayer(in surface)}), " +
            $"blocks motion {MovementRules.BlocksMotion(in surface)}, support material {MovementRules.HasSupportMaterial(in surface)}, " +
            $"support {MovementRules.IsSupport(in surface, surface.SupportNormal)} " +
            $"(slope {slope} of 55.10 allowed)");

        this.log.Debug($"[collision] {label}: layout object 0x{surface.LayoutObjectId:X16}, " +
            $"visibility 0x{surface.VisibilityFlags:X2}, {ColliderTypes.Describe(surface.VirtualTableOffset)}");

        this.DescribeMesh(label, in surface);
    }

    // Mesh colliders carry a mesh path rather than having their geometry inline, so the path and the
    // transform are what identifies which model this surface belongs to.
    private void DescribeMesh(string label, in SurfaceHit surface)
    {
        // Only mesh colliders carry a path and transform; other collider types log nothing more
        // here.
        if (surface.Type != FFXIVClientStructs.FFXIV.Common.Component.BGCollision.ColliderType.Mesh)
        {
            return;
        }

        this.log.Debug($"[collision] {label}: mesh path {surface.MeshPath ?? "(none)"}");

        // The world matrix and the runtime translation are logged side by side; they should agree.
        this.log.Debug($"[collision] {label}: world row0 ({surface.MeshWorld.M11:F6}, {surface.MeshWorld.M12:F6}, {surface.MeshWorld.M13:F6}) " +
            $"row1 ({surface.MeshWorld.M21:F6}, {surface.MeshWorld.M22:F6}, {surface.MeshWorld.M23:F6}) " +
            $"row2 ({surface.MeshWorld.M31:F6}, {surface.MeshWorld.M32:F6}, {surface.MeshWorld.M33:F6}) " +
            $"translation ({surface.MeshWorld.M41:F6}, {surface.MeshWorld.M42:F6}, {surface.MeshWorld.M43:F6})");

        this.log.Debug($"[collision] {label}: runtime SRT translation ({surface.MeshTranslation.X:F6}, {surface.MeshTranslation.Y:F6}, {surface.MeshTranslation.Z:F6}) " +
            $"rotation ({surface.MeshRotation.X:F6}, {surface.MeshRotation.Y:F6}, {surface.MeshRotation.Z:F6}) " +
            $"scale ({surface.MeshScale.X:F6}, {surface.MeshScale.Y:F6}, {surface.MeshScale.Z:F6})");

        this.log.Debug($"[collision] {label}: world AABB min ({surface.MeshWorldBounds.Min.X:F4}, {surface.MeshWorldBounds.Min.Y:F4}, {surface.MeshWorldBounds.Min.Z:F4}) " +
            $"max ({surface.MeshWorldBounds.Max.X:F4}, {surface.MeshWorldBounds.Max.Y:F4}, {surface.MeshWorldBounds.Max.Z:F4})");
    }
}
