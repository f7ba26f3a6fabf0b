/*
 * Places a WrapLayout's visible children left to right and starts a new line when the next child
 * would overflow the width. Measure and ArrangeChildren both call Lines to split children into
 * rows. Measure measures each child afresh, and ArrangeChildren reuses desired sizes. Rows stack
 * with LineSpacing between them and can be centred.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Until.Pages;

internal sealed class WrapLayoutManager : LayoutManager
{
    private readonly WrapLayout _layout;

    public WrapLayoutManager(WrapLayout layout) : base(layout) => _layout = layout;

    /// <summary>
    /// With maxWidth 100 and spacing 8, widths 40 and 50 share a line (98). A following 30 gives
    /// 136, which exceeds 100.5, so it starts a new line.
    /// </summary>
    private List<List<Item>> Lines(double maxWidth, bool measure)
    {
        var lines = new List<List<Item>>();
        var cur = new List<Item>();
        double curW = 0, spacing = _layout.Spacing;

        foreach (IView v in _layout)
        {
            // Collapsed views take no space and add no spacing.
            if (v.Visibility == Visibility.Collapsed) continue;
            Size d = measure
                ? v.Measure(double.IsInfinity(maxWidth) ? double.PositiveInfinity : maxWidth, double.PositiveInfinity)
                : v.DesiredSize;
            // A view's desired size may exceed the arranged width by a fraction;
            // re-measure it against `maxWidth` so it fills, never reflows.
            if (!measure && d.Width > maxWidth + 0.5) d = v.Measure(maxWidth, double.PositiveInfinity);
            // A child wider than the line is capped to the line width, so it fills one line by
            // itself.
            double w = Math.Min(d.Width, double.IsInfinity(maxWidth) ? d.Width : maxWidth);
            // The count check puts at least one item on every line, so the Max calls later never
            // see an empty line.
            if (cur.Count > 0 && (curW + spacing + w > maxWidth + 0.5))
            {
                lines.Add(cur);
                cur = new List<Item>();
                curW = 0;
            }
            curW = cur.Count == 0 ? w : curW + spacing + w;
            cur.Add(new Item(v, new Size(w, d.Height)));
        }
        if (cur.Count > 0) lines.Add(cur);
        return lines;
    }

    public override Size Measure(double widthConstraint, double heightConstraint)
    {
        var pad = _layout.Padding;
        double maxW = widthConstraint - pad.HorizontalThickness;
        // Padding wider than the constraint leaves zero width rather than a negative one.
        if (maxW < 0) maxW = 0;
        var lines = Lines(maxW, measure: true);

        double width = 0, height = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            double lw = line.Sum(it => it.Size.Width) + _layout.Spacing * (line.Count - 1);
            double lh = line.Max(it => it.Size.Height);
            width = Math.Max(width, lw);
            // LineSpacing goes only between lines, not before the first.
            height += lh + (i > 0 ? _layout.LineSpacing : 0);
        }
        width += pad.HorizontalThickness;
        height += pad.VerticalThickness;

        var v = (IView)_layout;
        // Explicit Width/Height and min/max bounds on the layout take priority over the content
        // size.
        return new Size(
            ResolveConstraints(widthConstraint, v.Width, width, v.MinimumWidth, v.MaximumWidth),
            ResolveConstraints(heightConstraint, v.Height, height, v.MinimumHeight, v.MaximumHeight));
    }

    public override Size ArrangeChildren(Rect bounds)
    {
        var pad = _layout.Padding;
        double left = bounds.Left + pad.Left, top = bounds.Top + pad.Top;
        double maxW = Math.Max(0, bounds.Width - pad.HorizontalThickness);
        var lines = Lines(maxW, measure: false);

        double y = top, usedW = 0;
        foreach (var line in lines)
        {
            double lineH = line.Max(it => it.Size.Height);
            double lineW = line.Sum(it => it.Size.Width) + _layout.Spacing * (line.Count - 1);
            // Centring uses the available width, and the offset is clamped so an overfull line
            // stays left-aligned.
            double x = _layout.Center ? Math.Max(0, (maxW - lineW) / 2) : 0;
            foreach (var it in line)
            {
                // Every item gets the full line height as its slot, whatever its own height.
                it.View.Arrange(new Rect(left + x, y, it.Size.Width, lineH));
                x += it.Size.Width + _layout.Spacing;
            }
            usedW = Math.Max(usedW, lineW);
            y += lineH + _layout.LineSpacing;
        }
        // Removes the LineSpacing added after the last line; an empty layout has height zero.
        double height = lines.Count == 0 ? 0 : y - top - _layout.LineSpacing;
        return new Size(usedW + pad.HorizontalThickness, height + pad.VerticalThickness);
    }

    /// <summary>
    /// Pairs a view with its width-capped size for one layout pass.
    /// </summary>
    private readonly record struct Item(IView View, Size Size);
}
