/*
 * Scrolls a single line of text sideways when it is wider than its viewport, and leaves it still
 * otherwise. Text changes, load and size changes each queue UpdateMarquee on the dispatcher, so
 * measuring runs after layout rather than inside the callback. UpdateMarquee always stops the
 * previous storyboard first, then either pins the strip at left 0 or shows a second copy plus a
 * gap and builds a looping Canvas.Left animation that a one-second timer starts. The strip moves
 * by exactly one text width plus the gap, so the second copy lands where the first began and the
 * loop restarts without a jump.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;


namespace PlayHub
{
  public partial class MarqueeText : UserControl
  {
      /// <summary>
      /// Every change to Text goes through OnTextChanged; the empty-string default leaves the strip
      /// static.
      /// </summary>
      public static readonly DependencyProperty TextProperty =
          DependencyProperty.Register(
              nameof(Text),
              typeof(string),
              typeof(MarqueeText),
              new PropertyMetadata(string.Empty, OnTextChanged));

      public string Text
      {
          get => (string)GetValue(TextProperty);
          set => SetValue(TextProperty, value);
      }

      /*
       * Active seamless carousel. Null means the current text is static.
       
      */
      private Storyboard? _storyboard;

      public MarqueeText()
      {
          InitializeComponent();
      }

      private static void OnTextChanged(
          DependencyObject d,
          DependencyPropertyChangedEventArgs e)
      {
          // Changes made before load are skipped because the control has no measured width yet.
          if (d is MarqueeText marquee && marquee.IsLoaded)
          {
              marquee.Dispatcher.BeginInvoke(
                  new Action(marquee.UpdateMarquee));
          }
      }

      private void UserControl_Loaded(object sender, RoutedEventArgs e)
      {
          Dispatcher.BeginInvoke(new Action(UpdateMarquee));
      }

      private void UserControl_SizeChanged(
          object sender,
          SizeChangedEventArgs e)
      {
          Dispatcher.BeginInvoke(new Action(UpdateMarquee));
      }

      /*
       * Measure and start only after this path has a committed width and a
       * measurable translation. Never animate with From = 0, To = 0.
       
      */
      private void UpdateMarquee()
      {
          StopAnimation();
          if (string.IsNullOrWhiteSpace(Text))
          {
              Canvas.SetLeft(TextStrip, 0.0);
              TextB.Visibility = Visibility.Collapsed;
              GapText.Visibility = Visibility.Collapsed;
              return;
          }

          TextA.Measure(new Size(
              double.PositiveInfinity,
              double.PositiveInfinity));
          var textWidth = TextA.DesiredSize.Width;
          var containerWidth = Viewport.ActualWidth;

          // Zero width means layout has not committed yet; the strip is parked at 0 and a later
          // size change queues another pass.
          if (containerWidth <= 0 || textWidth <= 0)
          {
              Canvas.SetLeft(TextStrip, 0.0);
              return;
          }

          if (textWidth <= containerWidth)
          {
              TextB.Visibility = Visibility.Collapsed;
              GapText.Visibility = Visibility.Collapsed;
              Canvas.SetLeft(TextStrip, 0.0);
              return;
          }

          TextB.Visibility = Visibility.Visible;
          GapText.Visibility = Visibility.Visible;
          GapText.Measure(new Size(
              double.PositiveInfinity,
              double.PositiveInfinity));
          var visualGap = GapText.DesiredSize.Width;
          // Example: text 300 wide and a gap 40 wide give a 340 shift over 10 seconds, after which
          // the copy sits exactly where the original started.
          var translation = textWidth + visualGap;
          var marqueeAnimation = new DoubleAnimation
          {
              From = 0,
              To = -translation,
              Duration = TimeSpan.FromSeconds(10),
              RepeatBehavior = RepeatBehavior.Forever
          };

          _storyboard = new Storyboard();
          _storyboard.Children.Add(marqueeAnimation);
          Storyboard.SetTarget(marqueeAnimation, TextStrip);
          Storyboard.SetTargetProperty(
              marqueeAnimation,
              new PropertyPath("(Canvas.Left)"));
          Canvas.SetLeft(TextStrip, 0.0);

          var beginTimer = new DispatcherTimer
          {
              Interval = TimeSpan.FromSeconds(1)
          };
          // The timer stops itself so Begin runs once; the one-second wait holds the text still
          // before scrolling starts.
          beginTimer.Tick += (s, e) =>
          {
              beginTimer.Stop();
              _storyboard?.Begin();
          };
          beginTimer.Start();
      }

      private void StopAnimation()
      {
          _storyboard?.Stop();
          _storyboard = null;
          Canvas.SetLeft(TextStrip, 0.0);
      }
  }
}
