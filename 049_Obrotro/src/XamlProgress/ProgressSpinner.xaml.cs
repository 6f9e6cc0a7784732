/*
 * Animates a spinner by starting eight fade storyboards, Fade1 to Fade8, one after another on a
 * 0.1-second DispatcherTimer. Each tick restarts the next storyboard and wraps after the last.
 * _runningStoryboards records which storyboards have been begun, so only those are removed later.
 * The timer runs only while the control is visible; it stops, and all storyboards are removed,
 * when the control hides or unloads.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Collections.Generic;

namespace XamlProgress
{
    public partial class ProgressSpinner : UserControl
    {
        /// <summary>
        /// White by default; the constructor swaps in the system control text brush when high
        /// contrast is on.
        /// </summary>
        public static readonly DependencyProperty DotBrushProperty =
                        DependencyProperty.Register("DotBrush",
                                                    typeof(Brush),
                                                    typeof(ProgressSpinner),
                                                    new UIPropertyMetadata(Brushes.White));

        public Brush DotBrush
        {
            get { return (Brush)GetValue(DotBrushProperty); }
            set { SetValue(DotBrushProperty, value); }
        }

        private IList<Storyboard> _storyboards;
        private bool[] _runningStoryboards;
        private int nextFade = 0;
        private DispatcherTimer _timer;

        public ProgressSpinner()
        {
            InitializeComponent();

            _storyboards = new List<Storyboard>();

            for (int i = 1; i <= 8; i++)
            {
                // FindResource throws if any of Fade1 to Fade8 is missing from the resources, so
                // construction fails in that case.
                _storyboards.Add((Storyboard)FindResource("Fade" + i));
            }

            _runningStoryboards = new bool[_storyboards.Count];
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(.1);
            _timer.Tick += Tick;

            // Visibility changes and Loaded can each start or stop the timer; Unloaded only stops
            // it.
            IsVisibleChanged += (s, e) => StartStopTimer();
            Loaded += (s, e) => StartStopTimer();
            Unloaded += (s, e) => StopTimer();


            if (SystemParameters.HighContrast)
            {
                DotBrush = SystemColors.ControlTextBrush;
            }
        }

        private void StartStopTimer()
        {
            if (IsVisible)
                StartTimer();
            else
                StopTimer();
        }

        private void StopTimer()
        {
            // Storyboards are removed only when the timer was running, so a second stop call does
            // nothing.
            if (_timer.IsEnabled)
            {
                _timer.Stop();
                for (int i = 0; i < _storyboards.Count; i++)
                    StopStoryboard(i);

            }
        }

        private void StartTimer()
        {
            if (!_timer.IsEnabled)
                _timer.Start();
        }

        private void Tick(object sender, EventArgs e)
        {
            int thisFade = nextFade;

            StopStoryboard(thisFade);

            // Begun as controllable so that the later Remove(this) call can stop and clear it.
            _storyboards[thisFade].Begin(this, true);
            _runningStoryboards[thisFade] = true;

            // With eight storyboards the index runs from 0 to 7 and then (7 + 1) % 8 = 0, so one
            // full cycle takes 0.8 seconds.
            nextFade = (thisFade + 1) % _storyboards.Count;
        }

        private void StopStoryboard(int fade)
        {
            if (!_runningStoryboards[fade])
                return;

            _storyboards[fade].Remove(this);
            _runningStoryboards[fade] = false;
        }
    }
}
/*********************** End of File ************************/
