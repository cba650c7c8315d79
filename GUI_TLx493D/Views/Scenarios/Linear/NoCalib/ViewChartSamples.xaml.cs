/*
 * Draws a fixed chart of two curves against an angle in degrees, plus up to two vertical orange
 * marker lines. The constructor fills the curves once and then binds the view to itself, so the
 * XAML can reach series_collect. The sample_at and sample2_at setters move the markers, and the B0
 * and B1 setters rename the curve titles. The second marker stays out of the chart until
 * sample2_at is first set.
 */
using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Wpf;
using System;
using System.Windows.Media;

namespace GUI_TLx493D.Views.Scenarios.Linear.NoCalib
{
    /// <summary>
    /// Interaction logic for ViewChartSamples.xaml
    /// </summary>
    public partial class ViewChartSamples
    {
        private LineSeries series_B0;
        private LineSeries series_B1;
        private LineSeries series_sample1;
        private LineSeries series_sample2;

        public ViewChartSamples()
        {
            InitializeComponent();

            series_B0 = factory_series(string.Format("B{0}", 0), Brushes.Blue);
            series_B1 = factory_series(string.Format("B{0}", 1), Brushes.Green);
            series_sample1 = factory_series("sample", Brushes.Orange);
            series_sample2 = factory_series("sample2", Brushes.Orange);
            // The second marker is kept out of series_collect and made invisible here; sample2_at
            // adds it and turns it orange.
            series_sample2.Stroke = Brushes.Transparent;

            // The mapper plots each Point with its X as the horizontal value and its Y as the
            // vertical value.
            series_collect = new SeriesCollection(Mappers.Xy<System.Windows.Point>()
                    .X(p => p.X)
                    .Y(p => p.Y))
            {
                series_B0, series_B1, series_sample1
            };

            // Pausing the updater while the points are added lets the chart redraw once when it is
            // set back to Running, instead of after every Add.
            chart.UpdaterState = LiveCharts.UpdaterState.Paused;

            // Nine points from i = 0 to 8 step x by π/4 from -π to π, so the horizontal axis runs
            // -180°, -135°, … 180°; B0 follows sin (range -1 to 1) and B1 follows cos/2 + 0.5
            // (range 0 to 1).
            for (int i = 0; i < 9; i++)
            {
                double x = -Math.PI + i * 2 * Math.PI / 8.0;
                series_B0.Values.Add(new System.Windows.Point(x * 180 / Math.PI, Math.Sin(x)));
                series_B1.Values.Add(new System.Windows.Point(x * 180 / Math.PI, Math.Cos(x) / 2 + .5));
            }

            series_sample1.Values.Clear();
            // The marker runs from -1.05 to 1.05, just past the sine's range, so it crosses both
            // curves at the given angle.
            series_sample1.Values.Add(new System.Windows.Point(0, -1.05));
            series_sample1.Values.Add(new System.Windows.Point(0, 1.05));

            chart.UpdaterState = LiveCharts.UpdaterState.Running;
            DataContext = this;
        }

        private LineSeries factory_series(string title, System.Windows.Media.Brush stroke)
        {
            // A null PointGeometry hides the dot at each point, and LineSmoothness 1 draws smooth
            // curves between the nine coarse points.
            return new LineSeries() {
                Title = title,
                Values = new ChartValues<System.Windows.Point>(),
                Fill = Brushes.Transparent,
                PointGeometry = null,
                Stroke = stroke,
                LineSmoothness = 1
            };
        }

        public double sample_at
        {
            set
            {
                // Replacing both points each time keeps the marker exactly two points long, as a
                // vertical line at the given angle.
                series_sample1.Values.Clear();
                series_sample1.Values.Add(new System.Windows.Point(value, -1.05));
                series_sample1.Values.Add(new System.Windows.Point(value, 1.05));
            }
        }

        public double sample2_at
        {
            set
            {
                // The Contains check adds the series only on the first call, so repeated sets
                // never list it twice.
                if (!series_collect.Contains(series_sample2))
                    series_collect.Add(series_sample2);
                series_sample2.Values.Clear();
                series_sample2.Values.Add(new System.Windows.Point(value, -1.05));
                series_sample2.Values.Add(new System.Windows.Point(value, 1.05));
                series_sample2.Stroke = Brushes.Orange;
            }
        }

        public SeriesCollection series_collect { get; set; }

        public char B0
        {
            set
            {
                // The letter is shown upper case, so 'x' becomes the title "BX".
                series_B0.Title = "B" + char.ToUpper(value);
            }
        }

        public char B1
        {
            set
            {
                series_B1.Title = "B" + char.ToUpper(value);
            }
        }
    }
}
