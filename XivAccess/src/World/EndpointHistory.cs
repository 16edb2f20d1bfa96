/*
 * Immutable flag-and-height pair: None clears the flag and sets the height to NaN, while
 * FreshFirstDestinationEndpoint sets the flag and keeps the given height.
 */
namespace XivAccess.World;

internal readonly struct EndpointHistory
{
    private EndpointHistory(bool freshFirstEndpoint, float priorRootY)
    {
        FreshFirstEndpoint = freshFirstEndpoint;
        PriorRootY = priorRootY;
    }

    public bool FreshFirstEndpoint { get; }
    public float PriorRootY { get; }

    public static EndpointHistory None => new(false, float.NaN);

    public static EndpointHistory FreshFirstDestinationEndpoint(float priorRootY)
        => new(true, priorRootY);
}
