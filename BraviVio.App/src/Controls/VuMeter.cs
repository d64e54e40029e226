/*
 * Draws a two-channel segmented level meter directly in OnRender. Levels and peaks are expected
 * between 0 and 1 and are clamped. Segment colours run from the accent colour through gold to live
 * red. Below the bars, an optional dB scale from -48 to 0 is drawn. Colours come from application
 * resources with built-in fallbacks. Label texts are formatted once and then reused from a cache.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace BraviVio.App.Controls;

/// <summary>
/// Retro-VU-Meter: zwei Kanalzeilen mit N Segmenten (Akzentfarbe links → Gold → Live-Rot rechts),
/// der Peak wird als einzelnes Segment markiert, darunter eine dB-Skala.
/// </summary>
public sealed class VuMeter:FrameworkElement
{
  #region Abhängigkeitseigenschaften (Bindung funktioniert sonst nicht)
  /// <summary>
  /// Every level property is a double that defaults to 0 and triggers a redraw when it changes.
  /// </summary>
  private static DependencyProperty Reg(string name)=>DependencyProperty.Register(
    name,typeof(double),typeof(VuMeter),new FrameworkPropertyMetadata(0d,FrameworkPropertyMetadataOptions.AffectsRender));
  public static readonly DependencyProperty LeftProperty=Reg("Left");
  public static readonly DependencyProperty RightProperty=Reg("Right");
  public static readonly DependencyProperty PeakLeftProperty=Reg("PeakLeft");
  public static readonly DependencyProperty PeakRightProperty=Reg("PeakRight");
  public static readonly DependencyProperty SegmentsProperty=DependencyProperty.Register(
    "Segments",typeof(int),typeof(VuMeter),new FrameworkPropertyMetadata(36,FrameworkPropertyMetadataOptions.AffectsRender));
  public static readonly DependencyProperty ShowLabelsProperty=DependencyProperty.Register(
    "ShowLabels",typeof(bool),typeof(VuMeter),new FrameworkPropertyMetadata(true,FrameworkPropertyMetadataOptions.AffectsRender));
  #endregion

  #region Zugriffseigenschaften (auf Bindung gesetzt)
  public double Left{get=>(double)GetValue(LeftProperty);set=>SetValue(LeftProperty,value);}
  public double Right{get=>(double)GetValue(RightProperty);set=>SetValue(RightProperty,value);}
  public double PeakLeft{get=>(double)GetValue(PeakLeftProperty);set=>SetValue(PeakLeftProperty,value);}
  public double PeakRight{get=>(double)GetValue(PeakRightProperty);set=>SetValue(PeakRightProperty,value);}
  public int Segments{get=>(int)GetValue(SegmentsProperty);set=>SetValue(SegmentsProperty,value);}
  public bool ShowLabels{get=>(bool)GetValue(ShowLabelsProperty);set=>SetValue(ShowLabelsProperty,value);}
  #endregion

  #region Hilfs- und Diensteigenschaften
  private Typeface? _face;
  /// <summary>
  /// The key is text plus size; an entry is reused only with the same brush instance and DPI, and
  /// is otherwise replaced.
  /// </summary>
  private readonly Dictionary<string,(FormattedText Ft,Brush Brush,double Dpi)> _labels=new();
  #endregion

  private Typeface Face=>_face??=new Typeface(TryFindResource("Font.Body") as FontFamily??SystemFonts.MessageFontFamily,
    FontStyles.Normal,FontWeights.Normal,FontStretches.Normal);

  // Beschriftungen ändern sich nie: je Text, Größe, Pinsel und DPI einmal formatiert,
  // in jedem Frame nur noch gezeichnet statt neu erzeugt.
  private FormattedText Label(string s,double size,Brush brush,double dpi)
  {
    string k=s+"|"+size;
    if(_labels.TryGetValue(k,out var e)&&ReferenceEquals(e.Brush,brush)&&e.Dpi==dpi)return e.Ft;
    var ft=new FormattedText(s,CultureInfo.InvariantCulture,FlowDirection.LeftToRight,
      Face,size,brush,dpi);
    _labels[k]=(ft,brush,dpi);
    return ft;
  }

  /// <summary>
  /// Reports 44 in height with labels and 26 without; the width fills the available space, or 300
  /// when the space is unbounded.
  /// </summary>
  protected override Size MeasureOverride(Size availableSize)
    =>new(double.IsInfinity(availableSize.Width)?300:availableSize.Width,ShowLabels?44:26);

  // Pegel 0 … 1 über die ganze Breite; die Skala darunter reicht von -48 dB bis 0 dB.
  protected override void OnRender(DrawingContext dc)
  {
    double w=ActualWidth,h=ActualHeight;
    if(w<40||h<10)return;
    double labelW=ShowLabels?16:0;
    // Example with labels at h=44: each bar is 12 high, the right channel starts at y=18, and the
    // scale at y=33.
    double barH=ShowLabels?(h-14)/2-3:(h-4)/2;

    var text=TryBrush("Brush.TextFaint",Colors.Gray);
    var off=TryColor("Color.PanelHover",Color.FromRgb(40,25,60));
    var low=TryColor("Color.Accent",Color.FromRgb(157,78,221));
    var mid=TryColor("Color.AccentBright",Color.FromRgb(199,125,255));
    var hot=TryColor("Color.Gold",Color.FromRgb(233,196,106));
    var clip=TryColor("Color.Live",Color.FromRgb(255,61,113));

    double dpi=VisualTreeHelper.GetDpi(this).PixelsPerDip;
    void DrawChannel(DrawingContext dc,string name,double y,double level,double peak)
    {
      if(ShowLabels)
      {
        var ft=Label(name,11,text,dpi);
        dc.DrawText(ft,new Point(2,y+(barH-ft.Height)/2));
      }
      // At least eight segments are drawn, whatever Segments is set to.
      int n=Math.Max(8,Segments);
      // Example: w=300, a 16-wide label column and 36 segments give segments about 5.94 wide.
      double gap=2,sw=(w-labelW-gap*(n-1))/n;
      // Level 0.5 with 36 segments lights 18 segments, indices 0 to 17.
      int lit=(int)Math.Round(Math.Clamp(level,0,1)*n);
      // A peak of 0 gives -1, so no marker is drawn; a peak of 1 marks the last segment, 35.
      int peakAt=(int)Math.Round(Math.Clamp(peak,0,1)*n)-1;
      for(int i=0;i<n;i++)
      {
        // f runs from 0 for the first segment to 1 for the last, so the colour bands follow
        // relative position, not the segment count.
        double f=(double)i/(n-1);
        // bis 62 % Akzentfarbe, bis 88 % zum Gold, danach zum Live-Rot
        var c=f<0.62 ? Lerp(low,mid,f/0.62) : f<0.88 ? Lerp(mid,hot,(f-0.62)/0.26) : Lerp(hot,clip,(f-0.88)/0.12);
        bool on=i<lit||i==peakAt;
        // A new frozen brush is made per segment and frame; unlit segments use the panel colour at
        // 55 % opacity.
        var brush=new SolidColorBrush(on?c:off);if(!on)brush.Opacity=0.55;brush.Freeze();
        dc.DrawRoundedRectangle(brush,null,new Rect(labelW+i*(sw+gap),y,Math.Max(1,sw),barH),1.5,1.5);
      }
    }
    DrawChannel(dc,"L",0,Left,PeakLeft);
    DrawChannel(dc,"R",barH+6,Right,PeakRight);

    if(ShowLabels)
    {
      // dB-Skala unten, linear in dB verteilt
      double yTop=2*barH+9;
      int[] marks={-48,-36,-24,-12,-6,0};
      foreach(int m in marks)
      {
        // Marks are placed linearly in dB: -12 lands at 75 % of the width to the right of the
        // label column.
        double x=labelW+(m+48.0)/48*(w-labelW);
        var ft=Label(m==0?"0 dB":m.ToString(),9.5,text,dpi);
        // Labels are centred on their mark but kept between the label column and the right edge.
        dc.DrawText(ft,new Point(Math.Min(w-ft.Width,Math.Max(labelW,x-ft.Width/2)),yTop));
      }
    }
  }

  /// <summary>
  /// t is clamped to 0 … 1, and each channel is truncated to a byte.
  /// </summary>
  private static Color Lerp(Color a,Color b,double t){t=Math.Clamp(t,0,1);return Color.FromRgb((byte)(a.R+(b.R-a.R)*t),(byte)(a.G+(b.G-a.G)*t),(byte)(a.B+(b.B-a.B)*t));}
  private Color TryColor(string key,Color fallback)=>TryFindResource(key) is Color c?c:fallback;
  private Brush TryBrush(string key,Color fallback)=>TryFindResource(key) as Brush??new SolidColorBrush(fallback);
}
