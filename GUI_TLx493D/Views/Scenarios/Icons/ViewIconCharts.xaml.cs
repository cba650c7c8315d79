/*
 * Plays a small three-line chart animation on hover: entering the control grows the X, Y and Z
 * series from one point to five, and leaving shrinks them back to one. The constructor builds the
 * series, seeds each with its first sample and binds series_collect through DataContext. Each
 * mouse event first stops any running animation via cancel_animations, then starts a new thread
 * that adds or removes one point per step through the Dispatcher. Both directions resume from the
 * current point count, so a quick reversal picks up mid-way.
 */
namespace GUI_TLx493D.Views.Scenarios.Icons {
    using System;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Controls;

    using LiveCharts;
    using LiveCharts.Wpf;
    using LiveCharts.Configurations;

    public partial class ViewIconCharts : UserControl {

        /// <summary>
        /// Number of samples in each points_ array and also the X-axis maximum, since the mapper
        /// places sample i at x = i + 1 and the fifth sample lands at 5.
        /// </summary>
        private const int NUM_POINTS = 5;

        private const int ADD_POINT_DELAY_MS = 80;
        private const int CHART_DELAY_MS = 0;

        
        private LineSeries series_x;
        private LineSeries series_y;
        private LineSeries series_z;
        public SeriesCollection series_collect { get; set; }
        /// <summary>
        /// Preset samples per axis; each array must hold at least NUM_POINTS values because the
        /// enter loop indexes them up to NUM_POINTS - 1.
        /// </summary>
        private double[]  points_x = new double[] {  100, 180,  20,  80,  90 };
        private double[]  points_y = new double[] { 20,  110, 120, 110, 110 };
        private double[]  points_z = new double[] { -130, -125, -120, -118, -122 };
        

        private Thread th_animate_enter;
        private Thread th_animate_leave;

        public ViewIconCharts() {
            InitializeComponent();
            chart_x.AxisX[0].MaxValue = NUM_POINTS;

            series_x = new LiveCharts.Wpf.LineSeries() {
                Title = "X [mT]",
                Values = new ChartValues<double>(),
                Fill = Brushes.Transparent,
                PointGeometry = null,
                Stroke = Brushes.Red
            };
            series_y = new LiveCharts.Wpf.LineSeries() {
                Title = "Y [mT]",
                Values = new ChartValues<double>(),
                Fill = Brushes.Transparent,
                PointGeometry = null,
                Stroke = Brushes.Green
            };
            series_z = new LiveCharts.Wpf.LineSeries() {
                Title = "Z [mT]",
                Values = new ChartValues<double>(),
                Fill = Brushes.Transparent,
                PointGeometry = null,
                Stroke = Brushes.Blue
            };
            // The mapper takes X from the value's position, not from stored data, so with one
            // sample the chart shows a point at x = 1.
            series_collect = new SeriesCollection(Mappers.Xy<double>().X((v, i) => i + 1).Y((v, i) => v)) {
                series_x, series_y, series_z
            };


            chart_x.DisableAnimations = true;
            // Seeding one value keeps the chart non-empty at rest; the leave loop stops at one
            // value to preserve this.
            series_x.Values.Add(points_x[0]);
            series_y.Values.Add(points_y[0]);
            series_z.Values.Add(points_z[0]);

            this.DataContext = this;
        }

        private void ViewScenarioIconCharts_XML_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) {
            cancel_animations();
            th_animate_enter = new Thread(handle_animation_enter);
            th_animate_enter.Start();
        }

        private void ViewScenarioIconCharts_XML_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) {
            cancel_animations();
            th_animate_leave = new Thread(handle_animation_leave);
            th_animate_leave.Start();
        }

        private void handle_animation_enter() {

            try {
                // Starting from the current Count resumes a partial build: after two points, i
                // starts at 2 and adds samples 2, 3 and 4.
                for (int i = series_x.Values.Count; i < NUM_POINTS; i++) {
                    // Invoke blocks until the UI thread has run the adds, so i still holds this
                    // step's value when the lambda reads it.
                    this.Dispatcher.Invoke(new Action(() => {
                        series_x.Values.Add(points_x[i]);
                        series_y.Values.Add(points_y[i]);
                        series_z.Values.Add(points_z[i]);
                    }));
                    // An Interrupt from cancel_animations surfaces here as
                    // ThreadInterruptedException, ending the loop with the series left at its
                    // current length.
                    Thread.Sleep(ADD_POINT_DELAY_MS);
                }
            } catch (ThreadInterruptedException) { return; }
        }

        private void handle_animation_leave() {

            try {
                // Removes from the end of all three series together so they stay the same length,
                // until only the seed point remains.
                while (series_x.Values.Count > 1) {
                    this.Dispatcher.Invoke(new Action(() => {
                        series_x.Values.RemoveAt(series_x.Values.Count - 1);
                        series_y.Values.RemoveAt(series_y.Values.Count - 1);
                        series_z.Values.RemoveAt(series_z.Values.Count - 1);
                    }));
                    Thread.Sleep(ADD_POINT_DELAY_MS);
                }
            } catch (ThreadInterruptedException) { return; }
        }

        /// <summary>
        /// Interrupts each animation thread that is still running and waits for it to end, so a
        /// newly started thread does not edit the series alongside the old one.
        /// </summary>
        private void cancel_animations() {

            if (th_animate_leave != null && th_animate_leave.ThreadState != System.Threading.ThreadState.Stopped) {
                th_animate_leave.Interrupt();
                th_animate_leave.Join();
            }

            if (th_animate_enter != null && th_animate_enter.ThreadState != System.Threading.ThreadState.Stopped) {
                th_animate_enter.Interrupt();
                th_animate_enter.Join();
            }
        }
    }
}
