/*
 * Declares one operation taking two positions, a flag, a tick, a caller's step list and a sub-step
 * cap.
 */
using System.Collections.Generic;
using System.Numerics;

namespace XivAccess.World;

internal interface IStraightRuns
{
    ChainOutcome Certify(
        Vector3 from,
        Vector3 target,
        bool grounded,
        long tick,
        List<RouteStep> into,
        int maxSubSteps);
}
