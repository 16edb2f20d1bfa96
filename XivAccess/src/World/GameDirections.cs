using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Plugin.Services;
using Dalamud.Utility;
using Lumina.Excel.Sheets;
using XivAccess.Diagnostics;

namespace XivAccess.World;

// Spoken compass directions, in the game's own words, e.g. "North".
internal sealed class GameDirections
{
    /// <summary>
    /// Only Confirmed counts; no words, a pending check and a refuted check all keep directions
    /// silent.
    /// </summary>
    public bool Available => state == Verification.Confirmed;

    public static GameDirections Load(IDataManager data, Journal log)
    {
        try
        {
            var sheet = data.GetExcelSheet<Addon>();
            if (sheet == null)
            {
                log.Line("[directions] the Addon sheet did not load — direction will not be spoken");
                return new GameDirections([], log);
            }

            var words = new List<string>(8);
            for (var i = 0u; i < 8; i++)
            {
                // A missing row or missing text becomes an empty word, so it takes the same path
                // as a blank row.
                var word = sheet.GetRowOrDefault(FirstRow + i)?.Text.ExtractText() ?? "";
                // One blank row drops all eight words, because `Of` indexes all eight by position
                // and a partial set would leave holes.
                if (string.IsNullOrWhiteSpace(word))
                {
                    log.Line($"[directions] row {FirstRow + i} was empty — direction will not be spoken");
                    return new GameDirections([], log);
                }

                words.Add(word.Trim());
            }

            // Read straight out of the game.
            log.Line("[directions] the game's own compass words: " + string.Join(", ", words));
            // Exactly eight words reach here, so the constructor starts the state at Unchecked.
            return new GameDirections([.. words], log);
        }
        catch (Exception e)
        {
            log.Line($"[directions] could not be read ({e.GetType().Name}) — direction will not be spoken");
            return new GameDirections([], log);
        }
    }

    // Direction is only spoken once this has said, from the player's own position, that -Z
    // really is North and +X really is East.
    //
    // The probe steps 50 yalms along each axis and reads both coordinates back through
    // MapUtil.WorldToMap, the game's own projection. Two checks, one per axis: a single angle
    // would leave a 90 degree confusion between "-Z is north" and "-Z is east".
    public void Verify(IObjectTable objects, IClientState clientState, IDataManager data)
    {
        // The check settles once. After Confirmed or Refuted, later calls do nothing, and NoWords
        // never gets checked at all.
        if (state != Verification.Unchecked) return;

        try
        {
            var player = objects.LocalPlayer;
            // No player yet: the state stays Unchecked so a later call tries again.
            if (player == null) return;

            var map = data.GetExcelSheet<Map>()?.GetRowOrDefault(clientState.MapId);
            // No map row: same as above, left unsettled for a retry.
            if (map == null) return;

            var here = player.Position;
            var hereOnMap = MapUtil.WorldToMap(new(here.X, here.Z), map.Value);
            var northward = MapUtil.WorldToMap(new(here.X, here.Z - ProbeDistance), map.Value);
            var eastward = MapUtil.WorldToMap(new(here.X + ProbeDistance, here.Z), map.Value);

            // Comparisons are strict, so a probe that leaves the map coordinate unchanged counts
            // as a refutation.
            var northIsNegativeZ = northward.Y < hereOnMap.Y;
            var eastIsPositiveX = eastward.X > hereOnMap.X;

            if (northIsNegativeZ && eastIsPositiveX)
            {
                state = Verification.Confirmed;
                log.Line($"[directions] confirmed on map {clientState.MapId}: world -Z is north "
                         + $"(map Y {hereOnMap.Y:F2} -> {northward.Y:F2}) and world +X is east "
                         + $"(map X {hereOnMap.X:F2} -> {eastward.X:F2}); direction words are now spoken");
            }
            else
            {
                state = Verification.Refuted;
                log.Line($"[directions] REFUTED on map {clientState.MapId}: stepping {ProbeDistance} yalms "
                         + $"along world -Z moved map Y {hereOnMap.Y:F2} -> {northward.Y:F2} and along world +X moved "
                         + $"map X {hereOnMap.X:F2} -> {eastward.X:F2}. One of the axis assumptions is wrong, so no "
                         + "direction will be spoken at all until it is corrected.");
            }
        }
        catch (Exception e)
        {
            // Not settled: try again next tick rather than condemning the run to silence on a
            // momentary zone-loading state.
            log.Line($"[directions] check could not run this tick ({e.GetType().Name})");
        }
    }

    // One line, so a status report shows why a word is or is not spoken.
    public string Status() => state switch
    {
        Verification.NoWords => "no compass words",
        Verification.Unchecked => "compass not yet checked, so no directions are spoken",
        Verification.Confirmed => "compass confirmed",
        _ => "compass REFUTED — directions silenced",
    };

    // The eight words clockwise from North.
    //
    // Empty when the words are absent, the check refuted, or it has not settled yet — a caller
    // adding a direction unconditionally reports one that is not there, which is worse than
    // silence.
    public string Of(float worldX, float worldZ)
    {
        if (!Available) return "";

        // A fraction of a full turn clockwise from -Z. For example, (0, -10) gives Atan2(0, 10) =
        // 0, which is North, and (10, 0) gives 0.25, which is words[2].
        double turn = Math.Atan2(worldX, -worldZ) / (2 * Math.PI);
        // Atan2 returns values in (-pi, pi], so the fraction lands in (-0.5, 0.5]. Shifting the
        // negatives up puts every result in [0, 1).
        if (turn < 0) turn++;
        // Math.Round rounds halves to even, so a bearing exactly between two words goes to the
        // even index. The % 8 folds values near a full turn back to North, e.g. 0.97 * 8 = 7.76
        // rounds to 8, which becomes 0.
        return words[(int)Math.Round(turn * 8) % 8];
    }

    private enum Verification { NoWords, Unchecked, Confirmed, Refuted }

    // Long enough that the rounding of the projection cannot plausibly decide it either way.
    private const float ProbeDistance = 50;
    private const uint FirstRow = 102104;

    private readonly string[] words;
    private readonly Journal log;
    private Verification state;

    private GameDirections(string[] words, Journal log)
    {
        this.words = words;
        this.log = log;
        // Any count other than eight means no words, and the check never runs.
        state = words.Length == 8 ? Verification.Unchecked : Verification.NoWords;
    }
}
