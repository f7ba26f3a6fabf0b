using System;
using Microsoft.Maui.Graphics;

namespace Until;

public sealed class RingDrawable : IDrawable
{
    /// <summary>0..1 progress, rendered as a clockwise fill.</summary>
    public double Progress { get; set; }

    public Color Accent { get; set; } = Colors.White;
    public Color Track { get; set; } = Color.FromArgb("#3DFFFFFF");
    public Color Fill { get; set; } = Color.FromArgb("#1FFFFFFF");
    public float Stroke { get; set; } = 6f;

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        float d = Math.Min(dirtyRect.Width, dirtyRect.Height);
        // A square no wider than two strokes leaves no room for the ring, so nothing is drawn.
        if (d <= Stroke * 2)
        {
            return;
        }

        // Half the stroke keeps the line inside the square, plus one pixel of margin; Stroke 6 on
        // a 100 square gives inset 4 and size 92.
        float inset = (Stroke / 2f) + 1f;
        // Centres the square on the longer axis before insetting.
        float x = dirtyRect.X + ((dirtyRect.Width - d) / 2f) + inset;
        float y = dirtyRect.Y + ((dirtyRect.Height - d) / 2f) + inset;
        float size = d - (inset * 2);

        canvas.FillColor = Fill;
        canvas.FillEllipse(x, y, size, size);

        canvas.StrokeSize = Stroke;
        canvas.StrokeLineCap = LineCap.Round;
        canvas.StrokeColor = Track;
        canvas.DrawEllipse(x, y, size, size);

        // Out-of-range progress is clamped, and values within 0.001 of either end snap to empty or
        // full.
        double progress = Math.Clamp(Progress, 0d, 1d);
        if (progress <= 0.001)
        {
            return;
        }

        canvas.StrokeColor = Accent;

        if (progress >= 0.999)
        {
            // Rounded caps at a full revolution leave a stray bump at the seam.
            canvas.DrawEllipse(x, y, size, size);
            return;
        }

        // MAUI's coordinate mapping folds the arc's rotation into its sweep direction
        // (their "(360 - sweep) % 360"), so a positive sweep draws counterclockwise on
        // screen. Start at 12 o'clock and sweep negative to fill clockwise.
        float startAngle = 90f;
        // Progress 0.25 gives endAngle 0, a quarter turn clockwise to three o'clock.
        float endAngle = 90f - (float)(progress * 360d);
        canvas.DrawArc(x, y, size, size, startAngle, endAngle, clockwise: true, closed: false);
    }
}
