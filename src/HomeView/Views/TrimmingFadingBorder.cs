/*
 * Lets a single child keep its full natural width while showing only the width the layout grants,
 * and fades out the child's right edge when it does not fit. MeasureOverride measures the child
 * with unbounded width and reports that width capped at the available width. ArrangeOverride lets
 * Border arrange the child, then UpdateDisplayWidth compares the child's desired width with the
 * arranged width, sets or clears an opacity mask, and publishes the outcome through IsTrimmed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TorroNix.HomeView.Views
{
  internal class TrimmingFadingBorder : Border
  {
    /// <summary>
    /// Width of the fade zone at the visible right edge, 15 by default; it affects measure and
    /// arrange, so changing it reruns layout and rebuilds the mask.
    /// </summary>
    public static readonly DependencyProperty TrimmingSizeProperty = DependencyProperty.Register(nameof(TrimmingSize), typeof(double), typeof(TrimmingFadingBorder), new FrameworkPropertyMetadata(15.0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));
    /// <summary>
    /// Only this class can write IsTrimmed, through this key; IsTrimmedProperty is the public
    /// read-only handle.
    /// </summary>
    private static readonly DependencyPropertyKey IsTrimmedPropertyKey = DependencyProperty.RegisterReadOnly(nameof(IsTrimmed), typeof(bool), typeof(TrimmingFadingBorder), new PropertyMetadata(false));
    public static readonly DependencyProperty IsTrimmedProperty = IsTrimmedPropertyKey.DependencyProperty;

    public TrimmingFadingBorder() : base()
    {
    }
   
    public double TrimmingSize
    {
      get { return (double)(base.GetValue(TrimmingSizeProperty)); }
      set { this.SetValue(TrimmingSizeProperty, value); }
    }

    public bool IsTrimmed
    {
      get { return (bool)GetValue(IsTrimmedProperty); }

      private set
      {
        this.SetValue(IsTrimmedPropertyKey, value);
      }
    }

    protected override Size MeasureOverride(Size avSize)
    {
      var oChild = VisualTreeHelper.GetChildrenCount(this) > 0 ? VisualTreeHelper.GetChild(this, 0) as UIElement : null;
      if (oChild == null) return new Size();

      var oChildAvSize = avSize;
      // Infinite width makes the child report its untrimmed width in DesiredSize, which
      // UpdateDisplayWidth later compares with the arranged width.
      oChildAvSize.Width = double.PositiveInfinity;

      oChild.Measure(oChildAvSize);

      var availableSize = oChild.DesiredSize;
      availableSize.Width = Math.Min(oChild.DesiredSize.Width, avSize.Width);

      return availableSize;
    }

    protected override Size ArrangeOverride(Size avSize)
    {
      var first = VisualTreeHelper.GetChildrenCount(this) > 0 ? VisualTreeHelper.GetChild(this, 0) as UIElement : null;

      var size = base.ArrangeOverride(avSize);

      this.UpdateDisplayWidth(first as FrameworkElement, size.Width);

      return size;
    }

    private void UpdateDisplayWidth(FrameworkElement child, double width)
    {
      Brush maskBrush = null;
      try
      {
        if (child == null)
          return;

        var childWidth = child.DesiredSize.Width;
        var displayWidth = width;

        if (double.IsNaN(childWidth) ||
            double.IsNaN(displayWidth) ||
            double.IsInfinity(childWidth) ||
            double.IsInfinity(displayWidth))
          return;

        // Without overflow the mask stays null, and the finally block removes any earlier mask.
        if (childWidth <= displayWidth)
        {
          return;
        }

        // setup a brush styling the text trimming
        var brush = new LinearGradientBrush();
        brush.StartPoint = new Point(0.0, 0.5);
        brush.EndPoint = new Point(1.0, 0.5);
        brush.GradientStops.Add(new GradientStop(Colors.Black, 0.0));
        // Stop offsets are fractions of the child's width. With a child of 200, a display of 150
        // and TrimmingSize 15, the child is opaque up to 0.675 and transparent from 0.75, so it
        // fades over the last 15 visible units.
        brush.GradientStops.Add(new GradientStop(Colors.Black, (displayWidth - TrimmingSize) / childWidth));
        brush.GradientStops.Add(new GradientStop(Colors.Transparent, displayWidth / childWidth));
        brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1.0));

        maskBrush = brush;
      }
      finally
      {
        // This runs on every path, including the early returns, so a mask from an earlier arrange
        // is always replaced or removed and IsTrimmed matches it.
        if (child != null)
          child.OpacityMask = maskBrush;
        IsTrimmed = maskBrush != null;
      }
    }
  }
}
