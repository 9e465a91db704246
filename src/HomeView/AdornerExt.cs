/*
 * Supplies attached properties for the home view's dropdown adorner. An element's adorner width
 * and the adorned item's horizontal offset and width drive UpdateAdornerPoints, which rebuilds
 * three polygon point sets on the same element. Points outlines a 10-unit-high bar with a notch
 * centred under the adorned item, BottomPoints holds the plain bar, and InvPoints holds the notch
 * triangle alone. The remaining properties (height, content height, selection flag and submenu
 * template) are plain two-way-by-default storage with no change callback.
 */
using System.Windows;
using System.Windows.Media;

namespace TorroNix.HomeView
{
  public class AdornerExt
  {

    /// <summary>
    /// Changes to this property, AdornedOffsetX and AdornedWidth rebuild the polygons;
    /// AdornerHeight has no callback, and none of the shapes use it.
    /// </summary>
    public static readonly DependencyProperty AdornerWidthProperty =
             DependencyProperty.RegisterAttached("AdornerWidth", typeof(double), typeof(AdornerExt),
               new FrameworkPropertyMetadata(
                 0.0,
                 FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(UpdateAdornerPoints)));

    public static readonly DependencyProperty AdornerHeightProperty =
                 DependencyProperty.RegisterAttached("AdornerHeight", typeof(double), typeof(AdornerExt),
                   new FrameworkPropertyMetadata(
                     0.0,
                     FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Horizontal start of the adorned item, used directly in polygon coordinates; together with
    /// AdornedWidth it fixes the centre of the notch.
    /// </summary>
    public static readonly DependencyProperty AdornedOffsetXProperty =
           DependencyProperty.RegisterAttached("AdornedOffsetX", typeof(double), typeof(AdornerExt),
             new FrameworkPropertyMetadata(
               0.0,
               FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(UpdateAdornerPoints)));

    public static readonly DependencyProperty AdornedWidthProperty =
           DependencyProperty.RegisterAttached("AdornedWidth", typeof(double), typeof(AdornerExt),
             new FrameworkPropertyMetadata(
               0.0,
               FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(UpdateAdornerPoints)));

    /// <summary>
    /// Written by UpdateAdornerPoints; it has no change callback, so setting it from inside that
    /// callback cannot re-enter it.
    /// </summary>
    public static readonly DependencyProperty PointsProperty =
           DependencyProperty.RegisterAttached("Points", typeof(PointCollection), typeof(AdornerExt),
             new FrameworkPropertyMetadata(
               null,
               FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Triangle that fills the notch cut into Points.
    /// </summary>
    public static readonly DependencyProperty InvPointsProperty =
          DependencyProperty.RegisterAttached("InvPoints", typeof(PointCollection), typeof(AdornerExt),
            new FrameworkPropertyMetadata(
              null,
              FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Same bar as Points but without the notch.
    /// </summary>
    public static readonly DependencyProperty BottomPointsProperty =
           DependencyProperty.RegisterAttached("BottomPoints", typeof(PointCollection), typeof(AdornerExt),
             new FrameworkPropertyMetadata(
               null,
               FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));


    /// <summary>
    /// Stores a flag only; nothing in this class reads it.
    /// </summary>
    public static readonly DependencyProperty IsSelectedProperty =
      DependencyProperty.RegisterAttached("IsSelected", typeof(bool), typeof(AdornerExt),
        new FrameworkPropertyMetadata(
          false,
          FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));


    public static readonly DependencyProperty AdornerContentHeightProperty =
                DependencyProperty.RegisterAttached("AdornerContentHeight", typeof(double), typeof(AdornerExt),
                  new FrameworkPropertyMetadata(
                    0.0,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty SubMenuTemplateProperty =
                DependencyProperty.RegisterAttached("SubMenuTemplate", typeof(DataTemplate), typeof(AdornerExt),
                  new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));


    public static void SetAdornedOffsetX(DependencyObject element, double value)
    {
      element.SetValue(AdornedOffsetXProperty, value);
    }
    public static double GetAdornedOffsetX(DependencyObject element)
    {
      // The ?? 0.0 fallback keeps the unboxing cast from failing if GetValue ever yields null.
      return (double)(element.GetValue(AdornedOffsetXProperty) ?? 0.0);
    }

    public static void SetAdornerWidth(DependencyObject element, double value)
    {
      element.SetValue(AdornerWidthProperty, value);
    }
    public static double GetAdornerWidth(DependencyObject element)
    {
      return (double)(element.GetValue(AdornerWidthProperty) ?? 0.0);
    }

    public static void SetAdornedWidth(DependencyObject element, double value)
    {
      element.SetValue(AdornedWidthProperty, value);
    }
    public static double GetAdornedWidth(DependencyObject element)
    {
      return (double)(element.GetValue(AdornedWidthProperty) ?? 0.0);
    }

    public static void SetPoints(DependencyObject element, PointCollection value)
    {
      element.SetValue(PointsProperty, value);
    }

    public static double GetAdornerHeight(DependencyObject element)
    {
      return (double)(element.GetValue(AdornerHeightProperty) ?? 0.0);
    }

    public static void SetAdornerHeight(DependencyObject element, double value)
    {
      element.SetValue(AdornerHeightProperty, value);
    }

    public static double GetAdornerContentHeight(DependencyObject element)
    {
      return (double)(element.GetValue(AdornerContentHeightProperty) ?? 0.0);
    }

    public static void SetAdornerContentHeight(DependencyObject element, double value)
    {
      element.SetValue(AdornerContentHeightProperty, value);
    }

    public static PointCollection GetPoints(DependencyObject element)
    {
      return (PointCollection)element.GetValue(PointsProperty);
    }

    public static PointCollection GetBottomPoints(DependencyObject element)
    {
      return (PointCollection)element.GetValue(BottomPointsProperty);
    }
    public static void SetBottomPoints(DependencyObject element, PointCollection value)
    {
      element.SetValue(BottomPointsProperty, value);
    }

    public static PointCollection GetInvPoints(DependencyObject element)
    {
      return (PointCollection)element.GetValue(InvPointsProperty);
    }
    public static void SetInvPoints(DependencyObject element, PointCollection value)
    {
      element.SetValue(InvPointsProperty, value);
    }
    /// <summary>
    /// Rebuilds all three polygons from the current widths and offset. Example: AdornedOffsetX 40
    /// and AdornedWidth 20 give center 50, so the notch spans x 42 to 58 with its tip at (50, 0).
    /// </summary>
    static void UpdateAdornerPoints(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
      // Midpoint of the adorned item. WPF's y axis points down, so y 0 is the top edge of the bar
      // and y 10 the bottom.
      double center = GetAdornedOffsetX(element) + GetAdornedWidth(element) / 2;

      PointCollection points = new PointCollection();
      // Walks the bar clockwise and, along the bottom edge, climbs to the tip at (center, 0) and
      // back down, cutting a 16-unit-wide V from the bottom edge up to the top.
      points.Add(new Point(0.0, 0));
      points.Add(new Point(GetAdornerWidth(element), 0));
      points.Add(new Point(GetAdornerWidth(element), 10));
      points.Add(new Point(center + 8, 10));
      points.Add(new Point(center, 0));
      points.Add(new Point(center - 8, 10));
      points.Add(new Point(0.0, 10));
      points.Add(new Point(0.0, 0));
      AdornerExt.SetPoints(element, points);

      points = new PointCollection();
      points.Add(new Point(0.0, 0));
      points.Add(new Point(GetAdornerWidth(element), 0));
      points.Add(new Point(GetAdornerWidth(element), 10));
      points.Add(new Point(0.0, 10));
      points.Add(new Point(0.0, 0));
      AdornerExt.SetBottomPoints(element, points);

      points = new PointCollection();
      // Its base at y 11 reaches one unit past the bar's bottom edge at y 10.
      points.Add(new Point(center - 8, 11));
      points.Add(new Point(center, 0));
      points.Add(new Point(center + 8, 11));
      AdornerExt.SetInvPoints(element, points);
    }

    public static bool GetIsSelected(DependencyObject element)
    {
      // Cast without a fallback; the registered default of false keeps the value from being null.
      return (bool)element.GetValue(IsSelectedProperty);
    }

    public static void SetIsSelected(DependencyObject element, bool value)
    {
      element.SetValue(IsSelectedProperty, value);
    }

    public static DataTemplate GetSubMenuTemplate(DependencyObject element)
    {
      return (DataTemplate)element.GetValue(SubMenuTemplateProperty);
    }

    public static void SetSubMenuTemplate(DependencyObject element, DataTemplate value)
    {
      element.SetValue(SubMenuTemplateProperty, value);
    }
  }
}
