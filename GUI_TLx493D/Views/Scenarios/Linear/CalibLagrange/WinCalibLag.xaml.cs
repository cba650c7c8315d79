/*
 * Collects calibration samples, each pairing a distance with a raw atan2 angle, and returns them
 * as a list sorted by distance. Another caller stores the latest angle through set_sample; Add
 * reads it and gives the new sample a distance of the start value or of the last entry plus the
 * step. Every sample is kept both in Points, which the list shows, and in the chart series, in the
 * same order, and each add, remove or edit updates both. Save rejects near-duplicate angles or
 * distances, is enabled only with three or more points, and exposes the result through
 * ResultPoints with DialogResult true.
 */
using RALVEREL.Misc;
using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GUI_TLx493D.Views.Scenarios.Linear.CalibLagrange
{
    /// <summary>
    /// Interaction logic for WinCalibLag.xaml
    /// </summary>
    public partial class WinCalibLag : Window
    {
        public SeriesCollection series_collect { get; set; }
        /// <summary>
        /// Latest raw angle from set_sample; it is read and written only under sample_lock.
        /// </summary>
        private double atan2_shared = 0;
        private readonly object sample_lock = new object();

        public ObservableCollection<Sample> Points { get; set; } =
            new ObservableCollection<Sample>();

        private double sample_step = 5;
        private double sample_init = 0;
        private LineSeries series_B0;

        /// <summary>
        /// Has no change notification, so edits to its properties reach the chart only when the
        /// sample is taken out of the series and inserted again.
        /// </summary>
        public class Sample
        {
            public double distance { get; set; }
            public double atan2 { get; set; }

            public Sample(double distance, double atan2)
            {
                this.distance = distance;
                this.atan2 = atan2;
            }
        }

        public WinCalibLag(Sample[] points, LinearConfig config)
        {
            InitializeComponent();

            // add series to chart, since livecharts cannot do this via
            // the visual designer.
            series_B0 = new LineSeries
            {
                Title = "Points",
                Values = new ChartValues<Sample>(),
                Fill = Brushes.Transparent,
                PointGeometry = DefaultGeometries.Circle,
                Stroke = Brushes.Green,
                LineSmoothness = 1,
            };

            // Define the scale labels of the y axis to have such pretty formats
            chart.AxisY[0].LabelFormatter = (double v) => string.Format("{0:F1}", v);

            series_collect = new SeriesCollection(
                Mappers.Xy<Sample>().X((p) => p.distance).Y(p => p.atan2)
            );
            series_collect.Add(series_B0);

            if (points != null)
            {
                // Each input point is copied, so edits in the dialog do not change the caller's
                // array.
                foreach (Sample sample in points.Select(p => new Sample(p.distance, p.atan2)))
                {
                    this.Points.Add(sample);
                    series_B0.Values.Add(sample);
                }
            }

            // The start distance defaults to the negated d_left of the config;
            // tb_init_dist_TextChanged parses this text into sample_init.
            tb_init_dist.Text = (-config.d_left).ToString();

            update_btn_save();
            this.DataContext = this;
        }
        public void set_sample(double atan2_raw)
        {
            lock (sample_lock)
            {
                atan2_shared = atan2_raw;
            }
        }

        private void btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private Sample[] _result_points;
        public Sample[] ResultPoints { get { return _result_points; } }

        private bool double_equal(double a, double b)
        {
            // Values within 0.001 of each other count as equal, both for duplicate checks on
            // adding and on saving.
            return Math.Abs(a - b) < 0.001;
        }

        private void btn_save_Click(object sender, RoutedEventArgs e)
        {
            ///
            /// Checks that there are no duplicate atan2 or distance values, fails if there are.
            ///
            bool atan2_duplicates = Points.Any(s => Points.Where(s2 => double_equal(s.atan2, s2.atan2)).Count() > 1);
            // Each point matches itself, so a count above 1 means another point lies within 0.001
            // of it.
            bool distance_duplicates = Points.Any(s => Points.Where(s2 => double_equal(s.distance, s2.distance)).Count() > 1);

            // The angle check runs first; on either failure the dialog stays open with its points
            // unchanged.
            if (atan2_duplicates)
            {
                MessageBox.Show("The list contains points with equal Angle values.", "Angle duplicates", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (distance_duplicates)
            {
                MessageBox.Show("The list contains points with equal distance values.", "Distance duplicates", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The result is sorted by distance, not by the order in which samples were added.
            _result_points = Points.OrderBy(s => s.distance).ToArray();

            DialogResult = true;
            Close();
        }
        private void btn_add_Click(object sender, RoutedEventArgs e)
        {
            double atan2_raw;
            lock (sample_lock)
            {
                atan2_raw = atan2_shared;
            }

            bool success;
            // With an empty list there is nothing to compare against, so the first sample is
            // always accepted.
            if (Points.Count == 0)
            {
                success = true;
            }
            else
            if (Points.Any(s => double_equal(s.atan2, atan2_raw)))
            {
                success = false;
                MessageBox.Show("Sampled Angle value already exists in the list.", "Angle duplicates", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                success = true;
            }

            if (success)
            {
                // Points.Last() is the latest entry, not the largest distance; with start 0 and
                // step 5, successive adds give 0, 5 and 10.
                Sample sample = new Sample(Points.Count > 0 ? Points.Last().distance + sample_step : sample_init, atan2_raw);
                Points.Add(sample);
                series_B0.Values.Add(sample);
                update_chart_ranges();

                update_btn_save();
            }
        }

        private void btn_remove_Click(object sender, RoutedEventArgs e)
        {
            // Without a selection, the last entry is removed from both the list and the series.
            if (lbox_points.SelectedItems.Count < 1)
            {
                if(Points.Any(x=>true))
                {
                    Points.RemoveAt(Points.Count - 1);
                    series_B0.Values.RemoveAt(series_B0.Values.Count - 1);
                }
                
            }
            else
            {
                // Walks the selection backwards and removes each sample from the series before the
                // list, since removing it from Points can also drop it from SelectedItems.
                for (int i = lbox_points.SelectedItems.Count - 1; i >= 0; i--)
                {
                    series_B0.Values.Remove((Sample)lbox_points.SelectedItems[i]);
                    Points.Remove((Sample)lbox_points.SelectedItems[i]);
                }
            }


            update_chart_ranges();
            update_btn_save();
        }
        private void update_btn_save()
        {
            // At least three points are needed to save.
            btn_save.IsEnabled = Points.Count > 2;
        }
        private void update_chart_ranges()
        {
            // Pads the axes around the data: distances 0 to 20 give an X range of -3 to 23, and
            // angles -3.1 to 0.5 give a Y range of -3.15 to 0.6, with Y clamped to ±3.15, just
            // outside the ±π that atan2 returns.
            if(Points.Any(x=>true))
            {
                double r_min = Points.Select(p => p.distance).Min();
                double r_max = Points.Select(p => p.distance).Max();
                double atan_min = Points.Select(p => p.atan2).Min();
                double atan_max = Points.Select(p => p.atan2).Max();

                chart.AxisX[0].MinValue = r_min - 3;
                chart.AxisX[0].MaxValue = r_max + 3;

                chart.AxisY[0].MinValue = Math.Max(-3.15, atan_min - 0.1);
                chart.AxisY[0].MaxValue = Math.Min(3.15, atan_max + 0.1);
            }
            else
            {
                chart.AxisX[0].MinValue = -20;
                chart.AxisX[0].MaxValue = 20;
                chart.AxisY[0].MinValue = -3.15;
                chart.AxisY[0].MaxValue = 3.15;
            }

        }
        /// <summary>
        /// Same parsing rules as the joystick settings: empty gives 0, a lone minus waits, commas
        /// become points, and text that does not parse is reset to the previous value.
        /// </summary>
        private void tbox_handle_TextChanged(TextBox tbox, ref double value)
        {
            string cur_str = tbox.Text.Trim(' ');
            if (cur_str == "")
            {
                value = 0;
                return;
            }
            if (cur_str == "-") return;

            double d;
            if (!double.TryParse(cur_str.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                tbox.Text = value.ToString();
                tbox.SelectionStart = tbox.Text.Length;
                tbox.SelectionLength = 0;
            }
            else value = d;
        }

        private void tb_init_dist_TextChanged(object sender, TextChangedEventArgs e)
        {
            tbox_handle_TextChanged(tb_init_dist, ref sample_init);
        }

        private void tb_step_TextChanged(object sender, TextChangedEventArgs e)
        {
            tbox_handle_TextChanged(tb_step, ref sample_step);
        }

        private void item_distance_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each row's text box has its Sample as DataContext, so an edit is written back to
            // that object and then redrawn.
            Sample sample = (Sample)((TextBox)sender).DataContext;
            double val = sample.distance;
            tbox_handle_TextChanged(sender as TextBox, ref val);
            sample.distance = val;
            chart_update_sample(sample);
        }

        private void item_angle_TextChanged(object sender, TextChangedEventArgs e)
        {
            Sample sample = (Sample)((TextBox)sender).DataContext;
            double val = sample.atan2;
            tbox_handle_TextChanged(sender as TextBox, ref val);
            sample.atan2 = val;
            chart_update_sample(sample);
        }

        /// <summary>
        /// Resamples the angle of an existing row from the latest shared value while keeping its
        /// distance.
        /// </summary>
        private void item_sample_click(object sender, RoutedEventArgs e)
        {
            Sample sample = (Sample)((Button)sender).DataContext;
            double val;
            lock (sample_lock)
            {
                val = atan2_shared;
            }
            sample.atan2 = val;

            // replaces the found element in the collection with itself, hence triggering a chart update
            for (int i = 0; i < Points.Count; i++)
            {
                if (Points[i] == sample)
                {
                    Points.RemoveAt(i);
                    Points.Insert(i, sample);
                    break;
                }
            }

            for(int i = 0; i < series_B0.Values.Count; i++)
            {
                if(series_B0.Values[i]==sample)
                {
                    series_B0.Values.RemoveAt(i);
                    series_B0.Values.Insert(i, sample);
                    break;
                }
            }

            update_chart_ranges();
        }
        /// <summary>
        /// Re-inserting the same object at its index makes the series redraw it with its edited
        /// values.
        /// </summary>
        private void chart_update_sample(Sample sample)
        {
            for(int i=0; i<series_B0.Values.Count; i++)
            {
                if(series_B0.Values[i]==sample)
                {
                    series_B0.Values.RemoveAt(i);
                    series_B0.Values.Insert(i, sample);
                }
            }
            update_chart_ranges();
        }
    }
}
