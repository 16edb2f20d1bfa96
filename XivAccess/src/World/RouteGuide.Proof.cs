using System.Diagnostics;
using System.Numerics;

namespace XivAccess.World;

// Detour proofing: a warp within this area is taken only once the whole-zone map shows where it
// leads. Its holder is planned from the player (a holder the map cannot reach is left to a live
// search, and the proof goes on); then the way on from its landing, to each onward target in
// turn until one is reached; then that the landing does not join ground the player left earlier.
// Each plan runs off the game thread, one at a time.
internal sealed partial class RouteGuide
{
    private void UpdateDetourProof(DetourProof proof, uint territory, bool grounded)
    {
        if (proofId != proof.Id)
        {
            CancelProof();
            proofId = proof.Id;
            proofHolderByMap = false;
            proofPlans = 0;
            proofPlanMs = 0;
            proofReasons.Clear();
            proofBeganTicks = Stopwatch.GetTimestamp();
            proofStartedTicks = proofBeganTicks;
        }

        if (territory != proof.Territory)
        {
            Unproven(proof, "the zone changed before " + proof.Warp.Label + " could be proven");
            return;
        }

        if (proofTask == null)
        {
            // The archive is used only if it was captured for this territory. Without one the
            // proof waits up to 10 seconds.
            var root = zoneSketch.CapturedTerritory == territory ? zoneSketch.ArchiveRoot : null;
            if (root == null)
            {
                if (Stopwatch.GetElapsedTime(proofStartedTicks).TotalSeconds >= 10)
                    Unproven(proof, "the territory archive was not available: " + zoneSketch.Status);
                else
                    Mute("waiting for the territory archive to check " + proof.Warp.Label);
                return;
            }

            Vector3 start;
            Vector3 goal;
            ArrivalArea area;
            if (proofStage == ProofHolder)
            {
                var player = objects.LocalPlayer;
                if (player == null)
                {
                    Mute("the character is unavailable while checking " + proof.Warp.Label);
                    return;
                }
                if (!grounded)
                {
                    Mute("waiting for a grounded position before checking " + proof.Warp.Label);
                    return;
                }
                start = player.Position;
                goal = proof.Holder.Position;
                area = proof.HolderArea;
            }
            else if (proofTarget < proof.Targets.Length)
            {
                start = proof.Landing;
                goal = proof.Targets[proofTarget].Destination.Position;
                area = proof.Targets[proofTarget].Area;
            }
            else
            {
                // Past the targets, proofTarget counts the earlier departures.
                start = proof.Landing;
                goal = proof.Departures[proofTarget - proof.Targets.Length];
                area = DepartureArea();
            }

            proofCancellation = new CancellationTokenSource();
            proofPlanStartedTicks = Stopwatch.GetTimestamp();
            proofTask = archivePlanner.PlanAsync(root, layoutWatcher.Current, start, goal, area, 0.5f, proofCancellation.Token);
            Mute($"checking on the map whether {proof.Warp.Label} leads on to {DescribeTargets(proof)}");
            return;
        }

        if (!proofTask.IsCompleted) return;

        proofPlans++;
        proofPlanMs += Stopwatch.GetElapsedTime(proofPlanStartedTicks).TotalMilliseconds;
        ArchiveCorridor corridor;
        try
        {
            // GetResult rethrows the planner's exception, or the cancellation.
            corridor = proofTask.GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Unproven(proof, $"the map check of {proof.Warp.Label} stopped ({ex.GetType().Name}: {ex.Message})");
            return;
        }
        proofTask = null;
        proofCancellation?.Dispose();
        proofCancellation = null;

        if (proofStage == ProofHolder)
        {
            proofHolderByMap = corridor.HasPath;
            if (!corridor.HasPath)
                proofReasons.Add($"the map has no walk to {proof.Holder.Name} ({corridor.Failure})");
            proofStage = ProofOnward;
            proofTarget = 0;
            return;
        }

        if (proofTarget < proof.Targets.Length)
        {
            if (!corridor.HasPath)
            {
                proofReasons.Add($"no way on from the landing to {proof.Targets[proofTarget].Destination.Name} ({corridor.Failure})");
                if (++proofTarget < proof.Targets.Length) return;
                Unproven(proof, $"{proof.Warp.Label} leads nowhere onward on the map: " + string.Join("; ", proofReasons));
                return;
            }
            // One onward target reached is enough; the departures come next.
            proofTarget = proof.Targets.Length;
        }
        else if (corridor.HasPath)
        {
            Unproven(proof, $"the landing of {proof.Warp.Label} joins ground you left earlier, so it would lead back");
            return;
        }
        else
        {
            proofTarget++;
        }

        if (proofTarget - proof.Targets.Length >= proof.Departures.Length)
            Proven(proof);
    }
}
