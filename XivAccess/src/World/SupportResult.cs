namespace XivAccess.World;

/// <summary>One broad or narrow support sweep, refined into a support height.</summary>
internal readonly record struct SupportProbe(bool Hit, float Height, bool SlopeValid, SurfaceHit Surface);

/// <summary>Ground support under a candidate position, from the broad and the narrow probe.</summary>
/// <param name="HasSupport">Whether anything below passed the contact filter.</param>
/// <param name="Height">The selected support height.</param>
/// <param name="SelectedNarrow">Whether the narrow probe's height was selected.</param>
/// <param name="HeightsNear">Whether the two heights lie within <see cref="SupportQuery.HeightsNearLimit"/>.</param>
/// <param name="Refusal">Empty when support was found; otherwise why not.</param>
internal readonly record struct SupportResult(
    bool HasSupport,
    float Height,
    bool SelectedNarrow,
    bool HeightsNear,
    SupportProbe Broad,
    SupportProbe Narrow,
    int QueriesUsed,
    string Refusal)
{
    /// <summary>The probe whose height was selected.</summary>
    public SupportProbe Selected => SelectedNarrow ? Narrow : Broad;

    /// <summary>Support was found and the selected surface passes the slope rule.</summary>
    public bool HasValidSupport => HasSupport && Selected.SlopeValid;

    public static SupportResult Refused(string reason, int queries) =>
        new(false, float.NaN, false, false, default, default, queries, reason);
}

/// <summary>Proof, or its refusal, that the endpoint classifier's answer is safe.</summary>
/// <param name="Free">Whether the classifier is certified free.</param>
/// <param name="PostprocessedSelectedHeight">The height the client carries forward; NaN where the certificate does not establish it.</param>
/// <param name="Why">Which certificate held, or why none did.</param>
internal readonly record struct ClassifierCertificate(bool Free, float PostprocessedSelectedHeight, string Why)
{
    public static ClassifierCertificate Refused(string why) => new(false, float.NaN, why);
}
