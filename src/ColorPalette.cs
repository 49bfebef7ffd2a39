/*
 * Chooses a number of colors that are far apart in hue and readable on a dark console. Terminals
 * below 8-bit color get picks spaced through six basic colors. Otherwise RGB lines from ColorLines
 * are filtered down to bright, saturated entries, and each pick is the closest unused entry to an
 * evenly spaced hue.
 */
namespace show;

using Spectre.Console;
using Spectre.Console.Rendering;

public static class ColorPalette
{
    // picks colors that are all unique enough to tell apart
    public static List<Color> Pick(int count)
    {
        // no color or only the basic 16: a generic palette they can all render
        if (AnsiConsole.Profile.Capabilities.ColorSystem < ColorSystem.EightBit)
        {
            var generic = new[] { Color.Red, Color.Yellow, Color.Lime, Color.Aqua, Color.Blue, Color.Fuchsia };
            var start = Random.Shared.Next(generic.Length);
            // With 3 requested, step is 6 / 3 = 2, so a start of 1 gives indices 1, 3 and 5. With
            // more than 6 requested, step is 1 and colors repeat after six.
            var step = Math.Max(1, generic.Length / Math.Max(count, 1));
            var result = new List<Color>();
            for (int i = 0; i < count; i++) result.Add(generic[(start + i * step) % generic.Length]);
            return result;
        }

        var palette = new List<Color>();
        foreach (var line in ColorLines())
        {
            var parts = line.Split(',');
            // Lines must have four comma-separated fields; the first is ignored and the last three
            // are red, green and blue.
            if (parts.Length != 4) continue;
            byte r = byte.Parse(parts[1]), g = byte.Parse(parts[2]), b = byte.Parse(parts[3]);
            // For example, (200, 190, 170) has hi 200 and lo 170, and a spread of 30 drops it as
            // too gray.
            byte hi = Math.Max(r, Math.Max(g, b)), lo = Math.Min(r, Math.Min(g, b));
            // drop anything too dark or too gray to read on a black background
            if (hi < 180 || hi - lo < 60) continue;
            palette.Add(new Color(r, g, b));
        }
        // If filtering leaves nothing, six fixed colors keep the hue matching below from running
        // on an empty list.
        if (palette.Count == 0) palette.AddRange(new[] { Color.Green, Color.Yellow, Color.Aqua, Color.Red, Color.Fuchsia, Color.Blue });

        // evenly spaced hues from a random start, each matched to the nearest unused palette color
        double hue = Random.Shared.NextDouble() * 360d;
        var used = new HashSet<int>();
        var chosen = new List<Color>();
        for (int i = 0; i < count; i++)
        {
            // With count 4 and a starting hue of 10, the targets are 10, 100, 190 and 280.
            var target = (hue + i * 360d / count) % 360d;
            int best = -1;
            double bestDistance = double.MaxValue;
            for (int j = 0; j < palette.Count; j++)
            {
                // Used entries are skipped until every entry has been used once, after which any
                // entry may repeat.
                if (used.Contains(j) && used.Count < palette.Count) continue;
                var d = Math.Abs(System.Drawing.Color.FromArgb(palette[j].R, palette[j].G, palette[j].B).GetHue() - target);
                // Takes the shorter way round the hue circle: hues 350 and 10 are 20 apart, not
                // 340.
                d = Math.Min(d, 360 - d);
                if (d < bestDistance) { bestDistance = d; best = j; }
            }
            used.Add(best);
            chosen.Add(palette[best]);
        }
        return chosen;
    }

    static string[] ColorLines()
    {
        // an external Colors.txt takes precedence over the embedded one
        var file = Path.Combine(AppContext.BaseDirectory, "Colors.txt");
        // The external file is read whole, while embedded lines are split on newlines with empty
        // entries removed.
        if (System.IO.File.Exists(file)) return System.IO.File.ReadAllLines(file);
        using var stream = typeof(ColorPalette).Assembly.GetManifestResourceStream("show.Colors.txt");
        if (stream == null) return Array.Empty<string>();
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

}
