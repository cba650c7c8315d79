/*
 * Shows the result of a three-sample K calibration. set_readings stores the B0/B1 pairs taken at
 * the zero, half and max positions. compute_k then searches for the factor K that puts the
 * K-scaled angle of the half sample midway between the zero and max angles, and charts_update
 * plots the three atan2 angles in degrees before and after scaling. The two LineSeries are created
 * once in the constructor, and afterwards only their values and the axis ranges change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Wpf;

namespace GUI_TLx493D.Views.Scenarios.Linear.CalibK {
    /// <summary>
    /// Interaction logic for ViewCalibKResult.xaml
    /// </summary>
    public partial class ViewCalibKResult : UserControl {

        /// <summary>
        /// Bound through DataContext = this; holds the uncalibrated series first and the calibrated
        /// series second.
        /// </summary>
        public SeriesCollection series_collect { get; set; }

        /// <summary>
        /// Raw readings at the zero, half and max positions, written only by set_readings and read
        /// by compute_k and charts_update.
        /// </summary>
        private double B0_zero;
        private double B0_half;
        private double B0_max;
        private double B1_zero;
        private double B1_half;
        private double B1_max;
        private LineSeries series_atan2;
        private LineSeries series_atan2_calib;

        public ViewCalibKResult() {
            InitializeComponent();
            series_atan2 = series_factory("uncalibrated", Brushes.Blue);
            series_atan2_calib = series_factory("calibrated", Brushes.Green);
            series_collect = new SeriesCollection() {
                series_atan2,
                series_atan2_calib
            };

            // Y values are angles in degrees, and their labels are rounded to whole numbers.
            axis_y.LabelFormatter = v => string.Format("{0:0}", v);
            charts_reset();
            DataContext = this;
        }

        private LineSeries series_factory(string title, Brush stroke) {
            LineSeries series = new LineSeries();
            series.Title = title;
            series.Values = new ChartValues<double>();
            series.Fill = Brushes.Transparent;
            series.PointGeometry = DefaultGeometries.Circle;
            series.Stroke = stroke;
            series.LineSmoothness = 1d;
            return series;
        }

        /// <summary>
        /// Returns null when the half and max samples give atan2 angles of opposite sign. Otherwise
        /// it bisects K in [0.25, 5] until atan2(B0_half*K, B1_half) matches the mean of the zero
        /// and max angles; e.g. zero at 10° and max at 170° give a target of 90°.
        /// </summary>
        private double? compute_k() {
            int sign_0 = Math.Sign(Math.Atan2(B0_half, B1_half));
            int sign_d = Math.Sign(Math.Atan2(B0_max, B1_max));
            if (sign_0 != sign_d) {
                return null;
            }

            double angle_desired = (Math.Atan2(B0_max, B1_max) + Math.Atan2(B0_zero, B1_zero)) / 2d * 180d / Math.PI;

            // bisection method to find K
            double k_min = 0.25;
            double k_max = 5d;
            double k_half = 1d;
            double angle_measured = 0d;
            // When the measured angle falls short of the target in the target's direction, K is
            // raised; otherwise it is lowered. If no K in range matches, the interval closes in on
            // 0.25 or 5.
            int sign_angle_desired = Math.Sign(angle_desired);
            // Stops once the interval is narrower than 0.001, which takes at most 13 passes since
            // 4.75 halved 13 times is about 0.00058. It stops earlier when the angle is within
            // 0.1°.
            while (k_min <= k_max - 0.001) {
                k_half = (k_min + k_max) / 2d;
                angle_measured = Math.Atan2(B0_half * k_half, B1_half) * 180d / Math.PI;

                if (Math.Abs(angle_desired - angle_measured) < 0.1) {
                    break;
                } else {
                    if (sign_angle_desired * (angle_desired - angle_measured) > 0) {
                        k_min = k_half;
                    } else {
                        k_max = k_half;
                    }
                }
            }
            // After an early break the bounds are unchanged, so this midpoint is the K that
            // matched.
            k_half = (k_min + k_max) / 2d;
            angle_measured = Math.Atan2(B0_half * k_half, B1_half) * 180d / Math.PI;

            return k_half;
        }

        /// <summary>
        /// Each array needs at least three entries: index 0 is zero, 1 is half, 2 is max. d is the
        /// x distance spanned by the three samples on the chart.
        /// </summary>
        public double? set_readings(double[] B0_readings, double[] B1_readings, double d) {
            B0_zero = B0_readings[0];
            B1_zero = B1_readings[0];
            B0_half = B0_readings[1];
            B1_half = B1_readings[1];
            B0_max = B0_readings[2];
            B1_max = B1_readings[2];
            double? result_k = compute_k();

            // The chart is drawn before the warning, even for a null K, which it plots as 1.
            charts_update(result_k, d);

            if (result_k == null) {
                System.Windows.MessageBox.Show("The provided samples might be on opposite sides of the 0mm point.",
                                               "Bad samples", System.Windows.MessageBoxButton.OK,
                                               System.Windows.MessageBoxImage.Exclamation);
            }

            return result_k;
        }

        /// <summary>
        /// Empties both series and sets the default axes: x from 0 to 10 in steps of 5, y from
        /// −180° to 180° in steps of 90°.
        /// </summary>
        public void charts_reset() {
            series_atan2.Values.Clear();
            series_atan2_calib.Values.Clear();

            axis_x.MinValue = 0d;
            axis_x.MaxValue = 10d;
            axis_x.Unit = 5d;
            axis_x.Separator.Step = 5d;

            axis_y.MinValue = -180d;
            axis_y.MaxValue = 180d;
            axis_y.Unit = 90d;
            axis_y.Separator.Step = 90d;
        }

        /// <summary>
        /// Plots the three angles at x = 0, d/2 and d, so d = 20 gives 0, 10 and 20. A null K is
        /// drawn as 1, which makes both lines coincide.
        /// </summary>
        private void charts_update(double? K_calib, double d) {
            if (chart == null || series_atan2 == null || series_atan2_calib == null) {
                return;
            }

            if (K_calib == null) {
                K_calib = 1d;
            }

            var angles = new double[] {
                Math.Atan2(B0_zero, B1_zero),
                Math.Atan2(B0_half, B1_half),
                Math.Atan2(B0_max, B1_max)
            }.Select(p => p * 180d / Math.PI);
            var angles_calib = new double[] {
                Math.Atan2(B0_zero * K_calib.Value, B1_zero),
                Math.Atan2(B0_half * K_calib.Value, B1_half),
                Math.Atan2(B0_max * K_calib.Value, B1_max)
            }.Select(p => p * 180d / Math.PI);

            double y_min = Math.Min(angles.Min(), angles_calib.Min());
            double y_max = Math.Max(angles.Max(), angles_calib.Max());

            // Pausing lets values, mapping and axes change without redrawing in between.
            chart.UpdaterState = UpdaterState.Paused;
            series_atan2.Values.Clear();
            series_atan2.Values.AddRange(angles.Select(p => (object)p));
            series_atan2_calib.Values.Clear();
            series_atan2_calib.Values.AddRange(angles_calib.Select(p => (object)p));

            series_collect.Configuration = Mappers.Xy<double>()
                .X((x, index) => index * (d / 2d))
                .Y((y) => y);

            double x_min;
            double x_max;
            // A negative d puts the samples left of zero, so the axis runs from d to 0 with a step
            // of |d|/2.
            if (d > 0d) {
                x_min = 0d;
                x_max = d;
            } else {
                x_min = d;
                x_max = 0d;
            }
            double x_mid = Math.Abs((x_max + x_min) / 2d);

            axis_x.MinValue = x_min;
            axis_x.MaxValue = x_max;
            axis_x.Unit = x_mid;
            axis_x.Separator.Step = x_mid;

            // Adds 10° above and below; e.g. angles from −30° to 150° give an axis from −40° to
            // 160° stepped by 100°.
            double y_pad = 10d;
            y_min -= y_pad;
            y_max += y_pad;
            double y_mid = Math.Abs((y_max - y_min) / 2d);

            axis_y.MinValue = y_min;
            axis_y.MaxValue = y_max;
            axis_y.Separator.Step = y_mid;
            axis_y.Unit = y_mid;

            chart.UpdaterState = UpdaterState.Running;
        }
    }
}
