using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Until.Services;

/// <summary>
/// Twelve curated background gradients. A "custom" background carries NO
/// gradient; its solid colour lives in the caller's state.
/// Shared by the form's swatch strip and the list's card tint.
///
/// Card legibility: light bases are drawn with dark text (IsLight); darker
/// pairs may be deepened by a per-pair veil (a multiply toward black) so white
/// text keeps its contrast. Brush and Mid derive from the same rendered Pair,
/// so every caller paints the same stops.
/// </summary>
public static class Palette
{
    /// <summary>
    /// Position is the index callers store. Legibility must stay index-for-index with this array,
    /// so add, remove or reorder both together.
    /// </summary>
    public static readonly (string A, string B)[] Gradients =
    {
        ("#FF7E5F", "#FF3D77"), // coral / hot pink
        ("#2BC0E4", "#4A6CF7"), // sky / indigo
        ("#43E97B", "#2BC0E4"), // mint / sky
        ("#B06AB3", "#6A3DE8"), // orchid / violet
        ("#FFC36B", "#FF7E5F"), // amber / coral
        ("#3FE0C5", "#3A8DFF"), // aqua / blue
        ("#F857A6", "#FF5858"), // pink / red
        ("#11998E", "#38EF7D"), // deep teal / mint
        ("#F7971E", "#FFD200"), // tangerine / gold
        ("#8E2DE2", "#4A00E0"), // violet / indigo
        ("#FF9A8B", "#FF6A88"), // peach / flamingo
        ("#89F7FE", "#66A6FF"), // ice / periwinkle
    };

    // Per pair, index-for-index with Gradients: light base (dark text) and the
    // veil that deepens both stops toward black.
    private static readonly (bool Light, float Veil)[] Legibility =
    {
        (false, 0.28f),
        (false, 0.35f),
        (true, 0f),
        (false, 0.12f),
        (true, 0f),
        (true, 0f),
        (false, 0.22f),
        (true, 0f),
        (true, 0f),
        (false, 0f),
        (true, 0f),
        (true, 0f),
    };

    /// <summary>
    /// Legibility is indexed with the same clamped index, so it needs at least this many entries.
    /// </summary>
    public static int Count => Gradients.Length;

    /// <summary>
    /// Out-of-range indexes clamp instead of throwing: -3 gives pair 0 and 99 gives pair 11.
    /// </summary>
    private static int Clamp(int index) =>
        Math.Clamp(index, 0, Gradients.Length - 1);

    /// <summary>Light base → auto picker draws dark text.</summary>
    public static bool IsLight(int index) => Legibility[Clamp(index)].Light;

    /// <summary>Rendered stops, deepened by the pair's veil.</summary>
    public static (Color A, Color B) Pair(int index)
    {
        var i = Clamp(index);
        var (a, b) = Gradients[i];
        var veil = Legibility[i].Veil;
        return (Deepen(Color.FromArgb(a), veil),
                Deepen(Color.FromArgb(b), veil));
    }

    /// <summary>
    /// Scales each RGB channel by (1 − veil) and keeps alpha. With a veil of 0.28 a channel of 1.0
    /// becomes 0.72, and a veil of 0 returns the colour unchanged.
    /// </summary>
    private static Color Deepen(Color c, float veil) =>
        veil <= 0f ? c : new Color(c.Red * (1f - veil), c.Green * (1f - veil), c.Blue * (1f - veil), c.Alpha);

    /// <summary>A curated background gradient as a paint brush — the card face and
    /// the picker swatch both derive from here, so they agree by construction.</summary>
    public static LinearGradientBrush Brush(int index)
    {
        var (first, second) = Pair(index);
        // The diagonal runs top-left to bottom-right in relative coordinates. Each call builds a
        // new brush.
        return new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
            GradientStops = new GradientStopCollection
            {
                new GradientStop(first, 0),
                new GradientStop(second, 1),
            },
        };
    }

    /// <summary>The gradient's middle (the two rendered stops' mean), for solid
    /// elements that must track a gradient background.</summary>
    public static Color Mid(int index)
    {
        // Averages the already veiled stops, so Mid tracks what Brush paints. The three-float
        // constructor makes the result opaque.
        var (first, second) = Pair(index);
        return new Color((first.Red + second.Red) / 2f, (first.Green + second.Green) / 2f, (first.Blue + second.Blue) / 2f);
    }
}
