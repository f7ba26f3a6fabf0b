/*
 * Holds the flow's settings (spacing, line spacing and centering) as bindable properties and hands
 * measuring and arranging to WrapLayoutManager. Every property change calls InvalidateMeasure, so
 * the next layout pass redoes the wrapping with the new values. Ui.Wrap and Ui.Row construct it.
 */
namespace Until.Pages;

/// <summary>
/// Measure-based wrapping flow: children that exceed the available width
/// continue on the next line.
/// </summary>
public class WrapLayout : Layout
{
    /// <summary>
    /// Defaults to 8, the same value Ui.Wrap passes by default.
    /// </summary>
    public static readonly BindableProperty SpacingProperty = BindableProperty.Create(
        nameof(Spacing), typeof(double), typeof(WrapLayout), 8.0,
        propertyChanged: (b, _, _) => ((WrapLayout)b).InvalidateMeasure());

    public static readonly BindableProperty LineSpacingProperty = BindableProperty.Create(
        nameof(LineSpacing), typeof(double), typeof(WrapLayout), 8.0,
        propertyChanged: (b, _, _) => ((WrapLayout)b).InvalidateMeasure());

    /// <summary>
    /// Off by default; Ui.Wrap sets it from its centered flag.
    /// </summary>
    public static readonly BindableProperty CenterProperty = BindableProperty.Create(
        nameof(Center), typeof(bool), typeof(WrapLayout), false,
        propertyChanged: (b, _, _) => ((WrapLayout)b).InvalidateMeasure());

    public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    public double LineSpacing { get => (double)GetValue(LineSpacingProperty); set => SetValue(LineSpacingProperty, value); }
    public bool Center { get => (bool)GetValue(CenterProperty); set => SetValue(CenterProperty, value); }

    /// <summary>
    /// The manager is given this instance, so it can reach these properties during layout.
    /// </summary>
    protected override Microsoft.Maui.Layouts.ILayoutManager CreateLayoutManager() => new WrapLayoutManager(this);
}
