using System;

namespace XivAccess.Ui;

// The shade in words for an RGB colour.
//
// Worked out from hue, lightness and saturation rather than looked up in a
// list, so any colour gets a name. A greyscale colour has no hue, so it is
// answered from its brightness alone.
internal static class ColorName
{
    public static string Of(int red, int green, int blue)
    {
        int hi = Math.Max(red, Math.Max(green, blue));
        int lo = Math.Min(red, Math.Min(green, blue));
        int delta = hi - lo;
        // Pure red (255, 0, 0) gives hi 255 and lo 0, so light is 255/510 = 0.5.
        double light = (hi + lo) / 510.0;                     // 0 black .. 1 white
        double saturation = hi == 0 ? 0 : delta / (double)hi; // chroma over the top of the range

        // Below this much chroma there is no hue to name.
        if (saturation < 0.10 || delta < 12)
        {
            if (light < 0.08) return "black";
            if (light < 0.22) return "very dark grey";
            if (light < 0.40) return "dark grey";
            if (light < 0.60) return "grey";
            if (light < 0.78) return "light grey";
            if (light < 0.94) return "pale grey";
            return "white";
        }

        // For (255, 128, 0), red is the top, so hue = 60 × 128/255 ≈ 30.1. Saturation is 1.0, so
        // this is not a brown, and light is 0.5. The result is "orange".
        double hue = Hue(red, green, blue, hi, delta);

        // Muted oranges read as browns, named by their lightness alone.
        if (hue >= 14 && hue < 45 && saturation < 0.75)
        {
            if (light < 0.20) return "very dark brown";
            if (light < 0.38) return "dark brown";
            if (light < 0.58) return "brown";
            if (light < 0.78) return "tan";
            if (light < 0.90) return "pale tan";
            return "cream";
        }
        // Dark or duller yellows become olive instead of a yellow name.
        if (hue >= 45 && hue < 72 && light < 0.55 && saturation < 0.85)
            return light < 0.30 ? "dark olive" : "olive";

        var basic = HueName(hue);

        string lightness = light < 0.18 ? "very dark " : light < 0.36 ? "dark " :
                           light < 0.68 ? string.Empty : light < 0.84 ? "light " : "pale ";

        // Only a clearly clouded shade earns a word, which keeps the everyday
        // reading to "dark red" rather than "very dark desaturated red".
        var muted = saturation < 0.30 ? "muted " : string.Empty;
        return lightness + muted + basic;
    }

    private static double Hue(int red, int green, int blue, int max, int delta)
    {
        if (delta == 0)
            return 0;     // not reachable from Of — a zero delta is greyscale
        double hue = max == red ? 60 * (((green - blue) / (double)delta) % 6)
                   : max == green ? 60 * ((blue - red) / (double)delta + 2)
                   : 60 * ((red - green) / (double)delta + 4);
        // The red-top branch goes negative when blue exceeds green. For example, (255, 0, 5) gives
        // −1.2, which becomes 358.8 and reads as red.
        return hue < 0 ? hue + 360 : hue;
    }

    // Named by where the hue falls on a colour wheel.
    private static string HueName(double hue)
    {
        if (hue < 14) return "red";
        if (hue < 45) return "orange";
        if (hue < 72) return "yellow";
        if (hue < 100) return "yellow green";
        if (hue < 155) return "green";
        if (hue < 190) return "teal";
        if (hue < 215) return "cyan";
        if (hue < 258) return "blue";
        if (hue < 278) return "indigo";
        if (hue < 318) return "purple";
        if (hue < 358) return "pink";
        // Hues of 358 and above close the wheel back to red.
        return "red";
    }
}
