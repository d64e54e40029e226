/*
 * Shows one line of text that scrolls endlessly from right to left once it is wider than the
 * control. Two copies of the text sit side by side with a fixed gap between them. A
 * TranslateTransform is moved by exactly one copy's width plus the gap, so each restart at zero
 * looks seamless. Text changes, loading and width changes all lead to Update, which chooses
 * between one static, width-clipped copy and the running animation. Stop removes the animation,
 * and the text size is measured with a throwaway TextBlock that uses the control's font settings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BraviVio.App.Controls;

/// <summary>
/// Text in fester Zeilenhöhe, der bei Überlänge endlos von rechts nach links scrollt – zwei hintereinander
/// liegende Kopien mit einer Lücke dazwischen, nach einer kurzen Pause nahtlos wiederholt.
/// </summary>
public sealed class MarqueeText : ContentControl
{
  #region Abhängigkeitseigenschaften (Bindung funktioniert sonst nicht)
  public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
    "Text", typeof(string), typeof(MarqueeText), new PropertyMetadata("", (d, _) => ((MarqueeText)d).TextChanged()));
  #endregion

  #region Eigenschaften
  public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
  public double Speed { get; set; } = 44;       // DIP pro Sekunde
  public TimeSpan Pause { get; set; } = TimeSpan.FromSeconds(1.6);
  #endregion

  #region Hilfs- und Diensteigenschaften
  private const double Gap = 48;

  private readonly Canvas _canvas;
  private readonly StackPanel _strip;
  private readonly TextBlock _first, _second;
  private readonly TranslateTransform _shift;
  /// <summary>
  /// Cycle length (text width plus gap) that the current animation was built for; -1 means no
  /// animation is running.
  /// </summary>
  private double _animatedFor;
  #endregion

  /// <summary>
  /// Builds the strip of both copies on a clipping canvas, which lets the strip be wider than the
  /// control, and hooks loading and resizing to Update.
  /// </summary>
  public MarqueeText()
  {
    _first = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
    _second = new TextBlock { Visibility = Visibility.Collapsed };
    _shift = new TranslateTransform();
    _strip = new StackPanel { Orientation = Orientation.Horizontal, RenderTransform = _shift };
    _strip.Children.Add(_first);
    _strip.Children.Add(_second);
    _canvas = new Canvas { ClipToBounds = true };
    _canvas.Children.Add(_strip);
    Content = _canvas;
    _animatedFor = -1;
    Loaded += OnLoaded;
    Unloaded += OnUnloaded;
    SizeChanged += OnSizeChanged;
  }

  /// <summary>
  /// Resetting _animatedFor forces Update to rebuild the animation even when the new text happens
  /// to have the same cycle length as the old one.
  /// </summary>
  private void TextChanged() { _first.Text = Text ?? ""; _second.Text = Text ?? ""; _animatedFor = -1; InvalidateMeasure(); Update(); }

  private Size NaturalSize()
  {
    var probe = new TextBlock { Text = _first.Text, FontFamily = FontFamily, FontSize = FontSize, FontWeight = FontWeight, FontStyle = FontStyle, FontStretch = FontStretch };
    probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
    return probe.DesiredSize;
  }

  protected override Size MeasureOverride(Size constraint)
  {
    var natural = NaturalSize();
    _canvas.Height = natural.Height;
    base.MeasureOverride(constraint);
    // The returned width is never more than the text needs, and it is capped by the constraint: a
    // 350-wide text in a 200 constraint reports 200, and with unbounded width it reports 350.
    return new Size(double.IsInfinity(constraint.Width) ? natural.Width : Math.Min(constraint.Width, natural.Width), natural.Height);
  }

  private void Update()
  {
    if(!IsLoaded) return;
    var width = ActualWidth;
    if(width <= 0) return;
    var natural = NaturalSize().Width;
    // The half-DIP tolerance absorbs rounding; when the system turns client-area animation off,
    // overlong text stays still and is clipped.
    if(natural <= width + 0.5 || !SystemParameters.ClientAreaAnimation)
    {
      Stop();
      _second.Visibility = Visibility.Collapsed; _first.Width = width; return;
    }
    _first.Width = double.NaN; _second.Visibility = Visibility.Visible;
    _second.Margin = new Thickness(Gap, 0,0,0);
    var cycle = natural + Gap;
    // Width changes that leave the cycle unchanged keep the running animation, so resizing does
    // not restart the scroll.
    if(Math.Abs(cycle - _animatedFor) < 0.5) return;
    _animatedFor = cycle;
    // Example: text width 300 plus gap 48 gives a cycle of 348, which at 44 DIP/s takes about 7.9
    // s, after a 1.6 s pause.
    var dur = TimeSpan.FromSeconds(cycle / Speed);
    var animation = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
    animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
    animation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(Pause)));
    // At -cycle the second copy stands exactly where the first one started, so jumping back to 0
    // on repeat looks unchanged.
    animation.KeyFrames.Add(new LinearDoubleKeyFrame(-cycle, KeyTime.FromTimeSpan(Pause + dur)));
    _shift.BeginAnimation(TranslateTransform.XProperty, animation);
  }

  private void Stop() { _animatedFor = -1; _shift.BeginAnimation(TranslateTransform.XProperty, null); _shift.X = 0; }

  private void OnSizeChanged(object sender, SizeChangedEventArgs e) { if(e.WidthChanged) Update(); }
  private void OnLoaded(object sender, RoutedEventArgs e) => Update();
  private void OnUnloaded(object sender, RoutedEventArgs e) => Stop();
}
