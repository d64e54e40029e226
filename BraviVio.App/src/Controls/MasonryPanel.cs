/*
 * Lays out children in one or two columns, depending on the available width. Each normal child is
 * placed in the currently shortest column, and on a tie it goes to the left one. Full-width
 * children, and every child in single-column mode, span the whole width below the tallest column.
 * MeasureOverride computes all positions into _rects, one per child in InternalChildren order, and
 * ArrangeOverride only replays them by index.
 */
using System.Windows;
using System.Windows.Controls;

namespace BraviVio.App.Controls;

/// <summary>
/// Masonry-Raster: eine oder zwei Spalten (je nach verfügbarer Breite), jedes Element wandert in die kürzeste
/// Spalte, bei Gleichstand in die linke. Breite Elemente
/// (Attached Property "FullWidth") nehmen die volle Breite und beginnen unter der höchsten Spalte.
/// </summary>
public sealed class MasonryPanel:Panel
{
  #region Abhängigkeitseigenschaften (Bindung funktioniert sonst nicht)
  public static readonly DependencyProperty TwoColumnWidthProperty=DependencyProperty.Register(
    "TwoColumnWidth",typeof(double),typeof(MasonryPanel),new FrameworkPropertyMetadata(820d,FrameworkPropertyMetadataOptions.AffectsMeasure));
  public static readonly DependencyProperty GapProperty=DependencyProperty.Register(
    "Gap",typeof(double),typeof(MasonryPanel),new FrameworkPropertyMetadata(16d,FrameworkPropertyMetadataOptions.AffectsMeasure));
  public static readonly DependencyProperty FullWidthProperty=DependencyProperty.RegisterAttached(
    "FullWidth",typeof(bool),typeof(MasonryPanel),new FrameworkPropertyMetadata(false,FrameworkPropertyMetadataOptions.AffectsParentMeasure));
  #endregion

  #region Dienst- und Hilfsmethoden
  public static bool GetFullWidth(DependencyObject o)=>(bool)o.GetValue(FullWidthProperty);
  public static void SetFullWidth(DependencyObject o,bool v)=>o.SetValue(FullWidthProperty,v);

  public double TwoColumnWidth{get=>(double)GetValue(TwoColumnWidthProperty);set=>SetValue(TwoColumnWidthProperty,value);}
  public double Gap{get=>(double)GetValue(GapProperty);set=>SetValue(GapProperty,value);}
  #endregion

  #region Hilfs- und Diensteigenschaften
  private readonly List<Rect> _rects=new();
  /// <summary>
  /// Column count from the previous measure, kept so the breakpoint can apply hysteresis.
  /// </summary>
  private int _cols=1;
  #endregion

  protected override Size MeasureOverride(Size available)
  {
    // Under an unbounded width the layout assumes 900.
    double width=double.IsInfinity(available.Width)?900d:available.Width;
    // Once in two columns, the panel only drops back below TwoColumnWidth-40: with the default 820
    // it switches to two columns at 820 and back to one below 780, which avoids flicker right at
    // the edge.
    double breakAt=_cols==2?TwoColumnWidth-40:TwoColumnWidth;
    int cols=_cols=width>=breakAt?2:1;
    // Example: width 1000 and gap 16 give two columns of 492 each.
    double cw=(width-Gap*(cols-1))/cols;
    var heights=new double[cols];
    _rects.Clear();
    foreach(UIElement c in InternalChildren)
    {
      // The empty placeholder keeps _rects aligned with the child index that ArrangeOverride uses.
      if(c.Visibility==Visibility.Collapsed){_rects.Add(Rect.Empty);continue;}
      if(GetFullWidth(c)||cols==1)
      {
        double y=heights.Max();
        c.Measure(new Size(width,double.PositiveInfinity));
        _rects.Add(new Rect(0,y,width,c.DesiredSize.Height));
        // All columns move below the spanning child, so later children start underneath it.
        for(int i=0;i<cols;i++)heights[i]=y+c.DesiredSize.Height+Gap;
      }
      else
      {
        // IndexOf returns the first minimum, which sends ties to the left column.
        int i=Array.IndexOf(heights,heights.Min());
        c.Measure(new Size(cw,double.PositiveInfinity));
        _rects.Add(new Rect(i*(cw+Gap),heights[i],cw,c.DesiredSize.Height));
        heights[i]+=c.DesiredSize.Height+Gap;
      }
    }
    // The trailing gap is removed; with no visible children the heights stay 0, and Max keeps the
    // result at 0 instead of -Gap.
    return new Size(width,Math.Max(0,heights.Max()-Gap));
  }

  protected override Size ArrangeOverride(Size finalSize)
  {
    int i=0;
    foreach(UIElement c in InternalChildren)
    {
      // Children without a stored rect, or collapsed ones, are arranged into a zero-size rect.
      var rc=i<_rects.Count?_rects[i]:Rect.Empty;
      c.Arrange(rc.IsEmpty?new Rect():rc);
      i++;
    }
    return finalSize;
  }
}
