namespace XivAccess.World;

/// <summary>The state of the route guide, with the names its readers of two generations use.</summary>
internal enum GuideState
{
    Idle,
    Preparing,
    Searching,
    Guiding,
    WaitingForPosition,
    Drop,
    Failed,

    // A route is being prepared or searched for: no aim yet, but one is coming.
    EngineIdle = Preparing,
    EngineReady = Searching,
    Following = Guiding,
}
