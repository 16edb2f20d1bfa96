/*
 * Turns an RGB colour into a spoken name such as "dark brown" or "light muted blue". Of takes
 * lightness and saturation from the extreme channels and names near-neutral colours on a grey
 * scale. Otherwise it gets a hue from Hue, checks hand-named brown and olive bands, then falls
 * back to HueName with lightness and saturation words in front.
 */
using System;

namespace XivAccess.Ui;

/// <summary>
/// A colour as a name a player can use to tell two themes apart.
/// </summary>
/// <remarks>
/// A hex value says nothing. A picker that lets the player type an exact value
/// but says nothing about a colour is a picker that lets them mistype it.
/// </remarks>
internal static class ColorName
{
    public static string Of(int red, int green, int blue)
    {
        var max = Math.Max(red, Math.Max(green, blue));
        var min = Math.Min(red, Math.Min(green, blue));
        var delta = max - min;
        // Lightness is the mean of the extreme channels scaled to 0..1 for channels of 0 to 255.
        // Saturation is delta over max, and 0 for black, where max is zero.
        var lightness = (max + min) / 510.0;
        var saturation = max == 0 ? 0 : (double)delta / max;

        // Either test alone makes a colour grey. So (10,10,20), with saturation 0.5 but delta 10,
        // reads as "black" rather than a dark blue.
        if (saturation < 0.1 || delta < 12)
        {
            if (lightness < 0.08)
                return "black";
            if (lightness < 0.22)
                return "very dark grey";
            if (lightness < 0.40)
                return "dark grey";
            if (lightness < 0.60)
                return "grey";
            if (lightness < 0.78)
                return "light grey";
            if (lightness < 0.94)
                return "pale grey";
            return "white";
        }

        // Example: (120,80,40) has delta 80, saturation 0.67, lightness 0.31 and hue 30, so it
        // lands in the brown band as "dark brown".
        var hue = Hue(red, green, blue, max, delta);

        // Brown and olive are what low-saturation oranges and dark yellows
        // are called by hand.
        if (hue >= 14 && hue < 45 && saturation < 0.75)
        {
            if (lightness < 0.20)
                return "very dark brown";
            if (lightness < 0.38)
                return "dark brown";
            if (lightness < 0.58)
                return "brown";
            if (lightness < 0.78)
                return "tan";
            if (lightness < 0.90)
                return "pale tan";
            return "cream";
        }

        // Only dark, not too vivid yellows are olive; brighter ones fall through to HueName.
        if (hue >= 45 && hue < 72 && lightness < 0.55 && saturation < 0.85)
        {
            if (lightness < 0.30)
                return "dark olive";
            return "olive";
        }

        var name = HueName(hue);
        var lightWord = lightness < 0.18 ? "very dark "
            : lightness < 0.36 ? "dark "
            : lightness < 0.68 ? string.Empty
            : lightness < 0.84 ? "light "
            : "pale ";
        var saturationWord = saturation < 0.30 ? "muted " : string.Empty;
        return lightWord + saturationWord + name;
    }

    private static double Hue(int red, int green, int blue, int max, int delta)
    {
        if (delta == 0)
            return 0;

        double hue;
        if (max == red)
            hue = 60 * (((double)(green - blue) / delta) % 6);
        else if (max == green)
            hue = 60 * (((double)(blue - red) / delta) + 2);
        else
            hue = 60 * (((double)(red - green) / delta) + 4);
        // The red case can go negative because % keeps the sign: (255,0,128) gives about -30,
        // which becomes 330 and is named pink.
        return hue < 0 ? hue + 360 : hue;
    }

    private static string HueName(double hue)
    {
        if (hue < 14)
            return "red";
        if (hue < 45)
            return "orange";
        if (hue < 72)
            return "yellow";
        if (hue < 100)
            return "yellow green";
        if (hue < 155)
            return "green";
        if (hue < 190)
            return "teal";
        if (hue < 215)
            return "cyan";
        if (hue < 258)
            return "blue";
        if (hue < 278)
            return "indigo";
        if (hue < 318)
            return "purple";
        if (hue < 358)
            return "pink";
        // Hues from 358 up wrap back to red, matching the band below 14.
        return "red";
    }
}
