namespace XivAccess.Audio;

/// Linear distance curve for one point sound. Inner is always zero; Max is a
/// positive finite distance at and beyond which the sound is silent; Floor,
/// in [0, 1], is the gain at Inner. Direct gain decreases linearly from that
/// floor at Inner to exactly zero at Max.
internal readonly record struct PointSoundCurve(float Inner, float Max, float Floor)
{
    private const float DescriptorFloor = 1f;

    internal static PointSoundCurve Linear(float max) =>
        new(Inner: 0f, max, DescriptorFloor);

    internal bool Valid => Inner == 0f && float.IsFinite(Max) && Max > 0f &&
        float.IsFinite(Floor) && Floor >= 0f && Floor <= 1f;

    /// Direct-sound gain for one nonnegative finite distance.
    internal float DirectGain(float distance)
    {
        // An invalid curve, or a NaN, infinite or negative distance, yields silence instead of
        // throwing.
        if (!Valid || !float.IsFinite(distance) || distance < 0f) return 0f;
        if (distance >= Max) return 0f;
        // Valid guarantees Max - Inner > 0. Example: Max 20, Floor 1, distance 5 gives (1 - 5/20)
        // * 1 = 0.75.
        return (1f - (distance - Inner) / (Max - Inner)) * Floor;
    }
}
