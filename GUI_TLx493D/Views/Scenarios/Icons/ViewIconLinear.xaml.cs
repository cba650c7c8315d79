/*
 * Animates three small charts on hover: a sine and a cosine trace are drawn point by point on
 * enter and erased point by point on leave, while a dot moves in step along a diagonal line in a
 * third chart. The constructor precomputes every sample into 13-entry arrays, seeds the line chart
 * and binds the three series collections through DataContext. Mouse events go to an AnimationIcons
 * built from animation_enter and animation_leave, which share animation_index so either direction
 * resumes where the other stopped.
 */
namespace GUI_TLx493D.Views.Scenarios.Icons {
    using System;
    using System.Linq;
    using System.Windows;
    using System.Threading;
    using System.Windows.Media;
    using System.Windows.Controls;

    using LiveCharts;
    using LiveCharts.Wpf;
    using LiveCharts.Configurations;

    using RALVEREL.Views;

    public partial class ViewIconLinear : UserControl {
        
        /// <summary>
        /// Flat samples placed before and after the wave; with 9 wave points this fills the
        /// 13-entry arrays as 2 + 9 + 2.
        /// </summary>
        private const int zero_padding = 2;
        private const int points = 9;

        private const int DELAY_MS = 25;
        private int animation_index = 0;

        private LineSeries series_sin;
        private LineSeries series_cos;
        private LineSeries series_line;
        private LineSeries series_line_dot;
        public SeriesCollection series_collect_sin { get; set; }
        public SeriesCollection series_collect_cos { get; set; }
        public SeriesCollection series_collect_line { get; set; }
        /// <summary>
        /// Length 13 sets the number of animation steps, and the dot's X uses the same 13 as its
        /// divisor.
        /// </summary>
        double[] sin_values = new double[13];
        double[] cos_values = new double[13];
        double[] line_values = new double[13];

        private AnimationIcons anim;
        public ViewIconLinear() {            
			InitializeComponent();

            series_sin = factory_series(null, Brushes.Blue);
            series_cos = factory_series(null, Brushes.Green);

            series_line = new LineSeries() {
                Values = new ChartValues<Point>(),
                Fill = Brushes.Transparent,
                PointGeometry = null,
                Stroke = Brushes.LightBlue,
                LineSmoothness = 1
            };

            series_line_dot = new LineSeries() {
                Title = null,                
                Values = new ChartValues<Point>(),
                Fill = Brushes.Transparent,
                PointGeometry = DefaultGeometries.Circle,
                Stroke = Brushes.OrangeRed,
                LineSmoothness = 0
            };

            series_collect_sin = new SeriesCollection() {
                series_sin
            };

            series_collect_cos = new SeriesCollection() {
                series_cos
            };

            series_collect_line = new SeriesCollection(Mappers.Xy<Point>().X(p => p.X).Y(p => p.Y)) {
                series_line, series_line_dot,
            };

            // remove labels from axis
            chart_sin.AxisX[0].LabelFormatter = value => "";
            chart_sin.AxisY[0].LabelFormatter = value => "";
            chart_cos.AxisX[0].LabelFormatter = value => "";
            chart_cos.AxisY[0].LabelFormatter = value => "";

            for (int i = 0; i < zero_padding; i++) {
                sin_values[i] = 0;
                // Padding matches the wave's ends, since sin(-π) = sin(π) = 0 and cos(-π) = cos(π)
                // = -1, so the trace has no jump where the wave starts or stops.
                cos_values[i] = -1;
            }

            for (int i = 0; i < points; i++) {
                // Nine samples from -π to π in steps of π/4; for i = 4 the angle is 0, giving sin
                // 0 and cos 1 at array index 6.
                sin_values[zero_padding + i] = Math.Sin(-Math.PI + i * 2 * Math.PI / (points - 1));
                cos_values[zero_padding + i] = Math.Cos(-Math.PI + i * 2 * Math.PI / (points - 1));
            }

            for (int i = zero_padding + points; i < sin_values.Length; i++) {
                sin_values[i] = 0;
                cos_values[i] = -1;
            }

            // Straight guide from (0,0) to (1,1) along which the dot travels.
            series_line.Values.Add(new Point(0, 0));
            series_line.Values.Add(new Point(1, 1));

            series_line_dot.Values.Clear();
            series_line_dot.Values.Add(new Point(0, 0));

            for (int i=0; i<sin_values.Length; i++) {
                // line_values[i] = i/13 equals the dot's X, so the dot stays on the guide line:
                // index 5 gives about (0.385, 0.385).
                line_values[i] = (i) / (double)sin_values.Length;
            }
            
            anim = new AnimationIcons(animation_enter, animation_leave);
            this.DataContext = this;
		}

        private LineSeries factory_series (string title, Brush stroke) {
            LineSeries series = new LineSeries() {
                Title = title,
                Values = new ChartValues<double>(),
                Fill = Brushes.Transparent,
                PointGeometry = null,
                Stroke = stroke,
                LineSmoothness = 1
            }; return series;
        }

        private void animation_enter () {
            // The clamp undoes the -1 that a finished leave leaves behind.
            animation_index = Math.Max(0, animation_index);
            while (animation_index < sin_values.Length) {
                
                this.Dispatcher.Invoke(new Action(() => {
                    series_sin.Values.Add(sin_values[animation_index]);
                    series_cos.Values.Add(cos_values[animation_index]);

                    // Pausing the updater keeps the chart from drawing between the Clear and the
                    // Add, so the dot moves without an empty frame.
                    chart_line.UpdaterState = LiveCharts.UpdaterState.Paused;
                    series_line_dot.Values.Clear();
                    series_line_dot.Values.Add(new Point(animation_index / 13d, line_values[animation_index]));
                    chart_line.UpdaterState = LiveCharts.UpdaterState.Running;                    
                }));

                Thread.Sleep(DELAY_MS);

                animation_index++;
            }
        }

        private void animation_leave() {
            // After a full enter the index is 13; clamping to 12 points it at the last value
            // added.
            animation_index = Math.Min(sin_values.Length -1, animation_index);
            while (animation_index >= 0) {
                this.Dispatcher.Invoke(new Action(() => {
                    // Removes the value at the current index, which is the last one while the
                    // series holds index + 1 values, so the trace shrinks from its end.
                    series_sin.Values.RemoveAt(animation_index);
                    series_cos.Values.RemoveAt(animation_index);

                    chart_line.UpdaterState = LiveCharts.UpdaterState.Paused;
                    series_line_dot.Values.Clear();
                    series_line_dot.Values.Add(new Point(animation_index / 13d, line_values[animation_index]));
                    chart_line.UpdaterState = LiveCharts.UpdaterState.Running;
                }));

                Thread.Sleep(DELAY_MS);
                animation_index--;
            }
        }

        private void ViewIconLinear_XAML_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) {
            anim.onEnter();
        }

        private void ViewIconLinear_XAML_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) {
            anim.onLeave();
        }
    }
}
