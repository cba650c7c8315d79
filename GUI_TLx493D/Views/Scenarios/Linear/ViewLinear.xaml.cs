/*
 * Turns two magnetic field components of each TLx493D dataframe into a linear position: the angle
 * atan2(B0, B1) is mapped to millimetres in three ways, by the uncalibrated linear config, by a
 * k-scaled linear calibration, and by Lagrange interpolation over sampled points. accept_data does
 * the math on the caller's thread and feeds any open calibration dialog. Throttled by two refresh
 * rates, it then marshals chart and label updates onto the UI thread with Dispatcher.Invoke. The
 * button handlers open modal dialogs and, on OK, replace config, config_k or config_lag, setting
 * each calibration flag only after its data. update_from_checkboxes keeps the visibility
 * checkboxes consistent with the calibrations that exist and redraws the map's reference lines;
 * changing components resets every calibration.
 */
using RALVEREL;
using RALVEREL.DataStructs;
using RALVEREL.Misc;
using RALVEREL.Views;
using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Defaults;
using LiveCharts.Wpf;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace GUI_TLx493D.Views.Scenarios.Linear
{
  /// <summary>
  /// ViewLinear.xaml
  /// </summary>
  public partial class ViewLinear : System.Windows.Controls.UserControl, IScenario, INotifyPropertyChanged
	{
		#region asiist_types
		/// <summary>
		/// Parameters of the k calibration. k multiplies B0 before atan2 is taken, and the three
		/// atank values define the straight line from that scaled angle to distance: atank_at_0 at
		/// 0 mm and atank_at_d at atank_sampled_at_d mm.
		/// </summary>
		public class CalibKData
		{
			public double atank_at_0;
			public double atank_at_d;
			public double atank_sampled_at_d;

			public double k;

		}

		private enum _CalibrationState
		{
			Stopped,
			Running,
			Done,

		}
		#endregion

		/// <summary>
		/// YZ makes B0 the Y component and B1 the Z component, as selected in accept_data.
		/// </summary>
		public const LinearConfig.Components DEFAULT_COMPONENTS = LinearConfig.Components.YZ;
		/// <summary>
		/// Travel range: cap_d clamps every distance to [-d_left, +d_right], so these defaults give
		/// -20 to +20 mm.
		/// </summary>
		public const double DEFAULT_D_RIGHT = 20.0; // mm
		public const double DEFAULT_D_LEFT = 20.0; // mm
		/// <summary>
		/// Default uncalibrated line: atan2 is -0.05 at 0 mm and +0.74 at 5 mm, a slope of (0.74 +
		/// 0.05) / 5 = 0.158 per mm.
		/// </summary>
		public const double DEFAULT_ATAN2_at_0 = -0.05;
		public const double DEFAULT_ATAN2_at_D = +0.74;
		public const double DEFAULT_ATAN2_SAMPLED_AT_D_MM = 5.0;

		#region GUI
		/// <summary>
		/// Read from the control's resources in the constructor and used as button backgrounds to
		/// show whether each sampling step has been accepted.
		/// </summary>
		private readonly System.Windows.Media.SolidColorBrush BRUSH_BTN_CALIB_UNCALIB;
		private readonly System.Windows.Media.SolidColorBrush BRUSH_BTN_CALIB_CALIB;
		#endregion

		private WinCalibLinearAtan win_calib_linear_atan;

		#region Calibration
		/// <summary>
		/// Uncalibrated angle-to-distance line plus the travel range; replaced as a whole by the
		/// config dialog and by the linear sampling dialog.
		/// </summary>
		private LinearConfig config = new LinearConfig(comp: DEFAULT_COMPONENTS, d_right: DEFAULT_D_RIGHT, d_left: DEFAULT_D_LEFT, atan2_at_0: DEFAULT_ATAN2_at_0, atan2_at_d: DEFAULT_ATAN2_at_D, atan2_sampled_at_d: DEFAULT_ATAN2_SAMPLED_AT_D_MM);

		/// <summary>
		/// Read by accept_data only while is_calib_k is true, so the handler assigns it before
		/// setting the flag.
		/// </summary>
		private CalibKData config_k;
		/// <summary>
		/// Volatile because the button handlers write these flags while accept_data reads them on
		/// every frame.
		/// </summary>
		private volatile bool is_calib_k = false;
		private volatile bool is_calib_lag = false;
		/// <summary>
		/// Interpolation samples (distance, atan2); null until the LUT dialog is accepted and set
		/// back to null on a component change.
		/// </summary>
		private CalibLagrange.WinCalibLag.Sample[] config_lag = null;
		#endregion

		#region Windows
		/// <summary>
		/// Guards the three calibration dialog fields, which the handlers set before ShowDialog and
		/// clear afterwards while accept_data forwards data to them.
		/// </summary>
		private readonly System.Object wins_lock = new object();
		private CalibLagrange.WinCalibLag win_calib_lag;
		#endregion

		#region GraphData
		/// <summary>
		/// The B0/B1 chart keeps at most this many samples, dropping the oldest as a rolling
		/// window.
		/// </summary>
		private const int CHART_POINTS_CAPACITY = 100;
		#endregion

		#region Chart_Data
		/// <summary>
		/// Bound from XAML through DataContext = this set in the constructor.
		/// </summary>
		public LiveCharts.SeriesCollection series_collect_b0 { get; set; }
		public LiveCharts.SeriesCollection series_collect_b1 { get; set; }

		private LineSeries series_b0;
		private LineSeries series_b1;
		#endregion

		#region Chart_Map_Data
		/// <summary>
		/// Map chart with distance in mm on x and atan2 on y; for each mapping it holds a reference
		/// line, a dot for the current reading and two dashed rulers.
		/// </summary>
		public LiveCharts.SeriesCollection series_collect_map { get; set; }
		private LineSeries series_line_no_calib;
		private LineSeries series_line_calib_k;
		private LineSeries series_line_calib_lag;

		private LineSeries series_no_calib;
		private LineSeries series_calib_k;
		private LineSeries series_calib_lag;

		private LineSeries series_no_calib_ruler_horizontal;
		private LineSeries series_no_calib_ruler_vertical;

		private LineSeries series_calib_k_ruler_horizontal;
		private LineSeries series_calib_k_ruler_vertical;

		private LineSeries series_calib_lag_ruler_horizontal;
		private LineSeries series_calib_lag_ruler_vertical;
		#endregion

		#region Display
		#region RefreshRate
		/// <summary>
		/// accept_data refreshes labels and charts only when the matching update is true, so these
		/// set how often each is redrawn.
		/// </summary>
		private RALVEREL.Misc.RefreshRateData rrate_labels = new RALVEREL.Misc.RefreshRateData(rate_in_hz: 3.0);
		private RALVEREL.Misc.RefreshRateData rrate_charts = new RALVEREL.Misc.RefreshRateData(rate_in_hz: 60.0);
		#endregion
		#endregion

		#region WindowLocking
		private WinCalibLinearAtan win_calib_k;
		private object win_calib_k_lock = new object();

		/// <summary>
		/// Guarded by win_config_lock while btn_comp_change_Click creates and clears it.
		/// </summary>
		private WinConfig win_config;
		private readonly System.Object win_config_lock = new object();

		#endregion

		#region Properties
		private char _B0_name = '?';
		/// <summary>
		/// Letter of the component used as B0; the setter raises PropertyChanged so bound XAML text
		/// follows a component change.
		/// </summary>
		public char B0_name { 
			get => _B0_name; 
			set
			{
				_B0_name = value;
				PropertyChanged?.Fire(this, "B0_name");
			}
		}

		private char _B1_name = '?';
		public char B1_name
		{
			get => _B1_name;
			set
			{
				_B1_name = value;
				PropertyChanged?.Fire(this, "B1_name");
			}
		}
		#endregion

		#region PropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;
		#endregion

		#region ViewInterface
		public void on_open() { }
		#region Views.IScenario
		/// <summary>
		/// Per-frame entry point. It computes all three distances before touching the UI, so the
		/// work on the UI thread is limited to copying values into charts and labels.
		/// </summary>
		public void accept_data(object data)
		{
			// The cast throws InvalidCastException if data is not a DataframeTLx493D.
			var dataframe = (DataframeTLx493D)data;

			double B0_value = 0.0;
			double B1_value = 0.0;
			// An unlisted component value leaves both fields at 0.0, which makes the angle 0.
			switch (config.components)
			{
				case LinearConfig.Components.YZ:
					B0_value = dataframe.y_mT;
					B1_value = dataframe.z_mT;
					break;
				case LinearConfig.Components.XY:
					B0_value = dataframe.x_mT;
					B1_value = dataframe.y_mT;
					break;
				case LinearConfig.Components.XZ:
					B0_value = dataframe.x_mT;
					B1_value = dataframe.z_mT;
					break;
			}

			// B0 is the y argument and B1 the x argument of Atan2; the result lies in [-π, π].
			double atan2_raw = System.Math.Atan2(B0_value, B1_value);

			// Clamped to the travel range by cap_d, so it never leaves [-d_left, d_right].
			double d_mm = d_mm_from_B0B1(B0_value, B1_value);

			// calculate distance from calib data
			double atan2_calib_k = 0.0;
			double d_mm_calib_k = 0.0;
			if (is_calib_k)
			{
				// Same scaled angle that d_mm_k_from_b maps to distance; it is used as the y value
				// of the k dot.
				atan2_calib_k = System.Math.Atan2(config_k.k * B0_value, B1_value);
				d_mm_calib_k = d_mm_k_from_b(B0_value, B1_value);
			}

			double atan2_calib_lag = 0.0;
			double d_mm_calib_lag = 0.0;
			bool calib_lag_in_range = false;
			// One read of the samples, since a component change sets the field to null.
			var config_lag = this.config_lag;
			// Lagrange interpolation d(x) = Σ distance_i · Π_{j≠i} (x − atan2_j)/(atan2_i −
			// atan2_j). Example with samples (atan2 0.0, 0 mm) and (0.5, 10 mm) at x = 0.25: both
			// basis terms are 0.5, so d = 0·0.5 + 10·0.5 = 5 mm.
			if (is_calib_lag && config_lag != null)
			{
				atan2_calib_lag = atan2_raw;
				d_mm_calib_lag = 0;
                for (int i = 0; i < config_lag.Length; i++)
                {
					double _result = 1.0;
					for (int j = 0; j < config_lag.Length; j++)
                    {
						if (j != i)
                        {
							// The samples need distinct atan2 values; two equal ones make this
							// denominator zero and the result infinite or NaN.
							_result *= (atan2_calib_lag - config_lag[j].atan2) / (config_lag[i].atan2 - config_lag[j].atan2);

						}
					}
					d_mm_calib_lag += config_lag[i].distance * _result;
				}
				// The samples come sorted by distance, so the span is taken from the lowest and
				// highest atan2. Outside that span the polynomial extrapolates, and its value is
				// hidden from the chart and the labels. Min() throws on an empty sample array.
				calib_lag_in_range = (atan2_raw >= config_lag.Min(s => s.atan2) && atan2_raw <= config_lag.Max(s => s.atan2));
            }
            lock (wins_lock)
            {
                var win = win_calib_linear_atan;
                var winK = win_calib_k;
                var winLag = win_calib_lag;
            }
            // The null-conditional calls skip any dialog that is not open; the linear dialogs get
            // raw fields, while the LUT dialog gets only the angle.
            win_calib_linear_atan?.accept_data(B0_value, B1_value);
			win_calib_k?.accept_data(B0_value, B1_value);
			win_calib_lag?.set_sample(atan2_raw);

			// Dispatcher.Invoke blocks this thread until the UI thread has run the update.
			if (rrate_charts.update)
			{
				Dispatcher.Invoke(new Action(() =>
				{
					#region series_b0_b1
					const double SCALE_AXIS_MULTIPLIER = 20.0;

					// The y axis only grows and stays symmetric around zero. For example, _min =
					// -35 below the axis gives MinValue = (-1.75 − 1)·20 = -55 and MaxValue = 55,
					// and _max = 30 above it gives ±50.
					var _max = Math.Max(B0_value, B1_value);
					var _min = Math.Min(B0_value, B1_value);
					if (_min < axis_y_B0B1.MinValue)
					{
						axis_y_B0B1.MinValue = (_min / SCALE_AXIS_MULTIPLIER - 1.0) * SCALE_AXIS_MULTIPLIER;
						axis_y_B0B1.MaxValue = -(_min / SCALE_AXIS_MULTIPLIER - 1.0) * SCALE_AXIS_MULTIPLIER;
					}
					else if (_max > axis_y_B0B1.MaxValue)
					{
						axis_y_B0B1.MinValue = -(_max / SCALE_AXIS_MULTIPLIER + 1.0) * SCALE_AXIS_MULTIPLIER;
						axis_y_B0B1.MaxValue = (_max / SCALE_AXIS_MULTIPLIER + 1.0) * SCALE_AXIS_MULTIPLIER;
					}



					// Redraw is paused while both series change, so B0 and B1 appear together in
					// one redraw.
					chart_b.UpdaterState = UpdaterState.Paused;

					// Both series are added to together, so checking B0's count is enough to keep
					// each at CHART_POINTS_CAPACITY.
					if (series_b0.Values.Count == CHART_POINTS_CAPACITY)
					{
						series_b0.Values.RemoveAt(0);
						series_b1.Values.RemoveAt(0);
					}
					series_b0.Values.Add(B0_value);
					series_b1.Values.Add(B1_value);

					chart_b.UpdaterState = UpdaterState.Running;

					#endregion

					#region series_map
					chart_map.UpdaterState = UpdaterState.Paused;
					// The dot series holds a single point that is replaced on each refresh; the
					// rulers are redrawn to the same point.
					if (cb_show_no_calib.IsChecked == true)
					{
						series_no_calib.Values.Clear();
						series_no_calib.Values.Add(new Point(d_mm, atan2_raw));
                        rulers_update_from_values_no_calib(atan2: atan2_raw, d_mm: d_mm);
					}
					// Also gated by is_calib_k, because without it d_mm_calib_k and atan2_calib_k
					// are just 0.
					if (is_calib_k && cb_show_calib_k.IsChecked == true)
					{
						series_calib_k.Values.Clear();
						series_calib_k.Values.Add(new Point(d_mm_calib_k, atan2_calib_k));

						rulers_update_from_values_calib_k(atan2: atan2_calib_k, d_mm: d_mm_calib_k);
					}

					if (is_calib_lag && cb_show_calib_lut.IsChecked == true)
					{
						series_calib_lag.Values.Clear();
						// Out of range, the dot stays cleared and the rulers are cleared in the
						// else branch, so no extrapolated value is drawn.
						if (calib_lag_in_range)
						{
							series_calib_lag.Values.Add(new Point(d_mm_calib_lag, atan2_calib_lag));

							rulers_update_from_values_calib_lag(atan2: atan2_calib_lag, d_mm: d_mm_calib_lag);
						}
						else
						{
							// measurement is out of calibrated range - clear the values
							series_calib_lag_ruler_horizontal.Values.Clear();
							series_calib_lag_ruler_vertical.Values.Clear();
						}
					}
					chart_map.UpdaterState = UpdaterState.Running;
					#endregion
				}));
			}

			if (rrate_labels.update)
			{
				Dispatcher.Invoke(new Action(() =>
				{
					// Right-aligned to a fixed width with two decimals, so the labels don't shift
					// as values change sign or size.
					tb_b0_value.Text = string.Format("{0,7:F2}", B0_value);
					tb_b1_value.Text = string.Format("{0,7:F2}", B1_value);
					tb_atan2_value.Text = string.Format("{0,5:F2}", atan2_raw);
					{
						tb_no_calib_value.Text = string.Format("{0,6:F2}", d_mm);
						if (is_calib_k)
						{
							tb_calib_k_value.Text = string.Format("{0,6:F2}mm", d_mm_calib_k);
							// The custom format always shows a sign, for example +0.35 or -1.20,
							// giving the difference from the uncalibrated distance.
							tb_calib_k_diff.Text = (d_mm_calib_k - d_mm).ToString("+0.00;-0.00") + "mm";
							tb_calib_k_diff.Foreground = System.Windows.Media.Brushes.Black;
						}
						else
						{
							// Without calibration the value shows 0 and the diff is made
							// transparent rather than removed, keeping the layout stable.
							tb_calib_k_value.Text = string.Format("{0,6:F2}", 0);
							tb_calib_k_diff.Foreground = System.Windows.Media.Brushes.Transparent;
						}
						if (is_calib_lag)
						{
							if (calib_lag_in_range)
							{
								tb_calib_lut_value.Text = string.Format("{0,6:F2}mm", d_mm_calib_lag);
								tb_calib_lut_value.Foreground = System.Windows.Media.Brushes.Black;

								tb_calib_lut_diff.Text = (d_mm_calib_lag - d_mm).ToString("+0.00;-0.00") + "mm";
								tb_calib_lut_diff.Foreground = System.Windows.Media.Brushes.Black;
							}
							else
							{
								// Padded to 11 characters to match the width of the numeric text
								// it replaces.
								tb_calib_lut_value.Text = "OutOfRange".PadLeft(11);
								tb_calib_lut_value.Foreground = System.Windows.Media.Brushes.Red;

								tb_calib_lut_diff.Foreground = System.Windows.Media.Brushes.Transparent;
							}
                        }
                        else
                        {
							tb_calib_lut_value.Text = string.Format("{0,6:F2}mm", 0);
							tb_calib_lut_value.Foreground = System.Windows.Media.Brushes.Black;
							tb_calib_lut_diff.Foreground = System.Windows.Media.Brushes.Transparent;
						}
					}
				}));
			}
		}

		/// <summary>
		/// Evaluates the uncalibrated line at both ends of the travel range. With the defaults, the
		/// slope is 0.158 per mm, so atan_max = -0.05 + 0.158·20 = 3.11 and atan_min = -0.05 −
		/// 0.158·20 = -3.21.
		/// </summary>
		private void atan_min_max_no_calib(out double atan_min, out double atan_max)
        {
			atan_max = config.atan2_at_0 + (config.atan2_at_d - config.atan2_at_0) *  config.d_right / config.atan2_sampled_at_d;
			atan_min = config.atan2_at_0 + (config.atan2_at_d - config.atan2_at_0) * -config.d_left  / config.atan2_sampled_at_d;
		}

		/// <summary>
		/// Same end-point evaluation for the k line, using config_k's angles but config's travel
		/// range; it needs config_k to be set.
		/// </summary>
		private void atan_min_max_calib_k(out double atan_min_k, out double atan_max_k)
		{
			atan_max_k = config_k.atank_at_0 + (config_k.atank_at_d - config_k.atank_at_0) *  config.d_right / config_k.atank_sampled_at_d;
			atan_min_k = config_k.atank_at_0 + (config_k.atank_at_d - config_k.atank_at_0) * -config.d_left  / config_k.atank_sampled_at_d;
		}

		/// <summary>
		/// The horizontal ruler runs from the left edge of the range to the reading at its angle;
		/// the vertical one drops from the reading to the bottom of the chart.
		/// </summary>
		private void rulers_update_from_values_no_calib(double atan2, double d_mm)
		{
			series_no_calib_ruler_horizontal.Values.Clear();
			series_no_calib_ruler_horizontal.Values.Add(new Point(-config.d_left, atan2));
			series_no_calib_ruler_horizontal.Values.Add(new Point(d_mm, atan2));

			series_no_calib_ruler_vertical.Values.Clear();
			// -π is the lowest value Atan2 can return, so the vertical ruler always reaches the
			// bottom of the angle range.
			series_no_calib_ruler_vertical.Values.Add(new Point(d_mm, -Math.PI));
			series_no_calib_ruler_vertical.Values.Add(new Point(d_mm, atan2));
		}

		private void rulers_update_from_values_calib_k(double atan2, double d_mm)
		{
			series_calib_k_ruler_horizontal.Values.Clear();
			series_calib_k_ruler_horizontal.Values.Add(new Point(-config.d_left, atan2));
			series_calib_k_ruler_horizontal.Values.Add(new Point(d_mm, atan2));

			series_calib_k_ruler_vertical.Values.Clear();
			series_calib_k_ruler_vertical.Values.Add(new Point(d_mm, -Math.PI));
			series_calib_k_ruler_vertical.Values.Add(new Point(d_mm, atan2));
		}

		private void rulers_update_from_values_calib_lag(double atan2, double d_mm)
		{
			series_calib_lag_ruler_horizontal.Values.Clear();
			series_calib_lag_ruler_horizontal.Values.Add(new Point(-config.d_left, atan2));
			series_calib_lag_ruler_horizontal.Values.Add(new Point(d_mm, atan2));

			series_calib_lag_ruler_vertical.Values.Clear();
			series_calib_lag_ruler_vertical.Values.Add(new Point(d_mm, -Math.PI));
			series_calib_lag_ruler_vertical.Values.Add(new Point(d_mm, atan2));
		}

		/// <summary>
		/// Only "readout" is handled; its value enables or disables the three sampling buttons, and
		/// all other names are ignored.
		/// </summary>
		public void accept_parameter(string name, object value)
		{
			switch (name)
			{
				case "readout":
					// The value must be a bool, or the cast throws.
					btn_no_calib_sample.IsEnabled = (bool)value;
					btn_calib_k_sample.IsEnabled = (bool)value;
					btn_calib_lut_sample.IsEnabled = (bool)value;

					break;
				default:
					break;
			}
		}
		#endregion

		public void on_close() { }
		#endregion

		#region Helpers

		/// <summary>
		/// Clamps to [-d_left, d_right]; with the defaults, 23.4 becomes 20 and -25 becomes -20.
		/// </summary>
		private double cap_d(double d_mm)
        {
			return Math.Min(config.d_right, Math.Max(-config.d_left, d_mm));
		}

		/// <summary>
		/// Inverse of the uncalibrated line. With the defaults, atan2 = 0.345 gives (0.345 +
		/// 0.05)·5 / 0.79 = 2.5 mm, and atan2 = 3.2 gives 20.57, which is capped to 20 mm.
		/// </summary>
		private double d_mm_from_B0B1(double b0, double b1)
		{
			return cap_d((Math.Atan2(b0, b1) - config.atan2_at_0) * config.atan2_sampled_at_d / (config.atan2_at_d - config.atan2_at_0));
		}

		/// <summary>
		/// Same inversion on the k-scaled angle with config_k's line, then clamped; config_k must
		/// be set before this is called.
		/// </summary>
		public double d_mm_k_from_b(double b0, double b1)
        {
            return cap_d((Math.Atan2(config_k.k * b0, b1) - config_k.atank_at_0) / (config_k.atank_at_d - config_k.atank_at_0) * config_k.atank_sampled_at_d);
        }

		/// <summary>
		/// May run off the UI thread, so it re-invokes itself through the Dispatcher before
		/// touching controls.
		/// </summary>
		private void update_B0B1_from_config()
        {
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.Invoke(new Action(() => update_B0B1_from_config()));
				return;
			}
			tb_d_right.Text = $"{config.d_right:F1}";
			tb_d_left.Text = $"{config.d_left:F1}";
			switch (config.components)
			{
				case LinearConfig.Components.YZ:
					B0_name = 'Y';
					B1_name = 'Z';
					tb_component_value.Text = "YZ";
					break;
				case LinearConfig.Components.XY:
					B0_name = 'X';
					B1_name = 'Y';
					tb_component_value.Text = "XY";
					break;
				case LinearConfig.Components.XZ:
					B0_name = 'X';
					B1_name = 'Z';
					tb_component_value.Text = "XZ";
					break;
			}
			tb_b0.Text = $"B{B0_name}[mT]:";
			tb_b1.Text = $"B{B1_name}[mT]:";

			series_b0.Title = $"B{B0_name}";
			series_b1.Title = $"B{B1_name}";

			// Old samples belong to the previous component pair, so the B chart starts empty.
			series_b0.Values.Clear();
			series_b1.Values.Clear();
		}

		#endregion

		#region Constructor

		/// <summary>
		/// Series must exist before update_B0B1_from_config sets their titles, and config must be
		/// set before update_from_checkboxes draws the reference lines.
		/// </summary>
		public ViewLinear()
        {
            InitializeComponent();

            #region SeriesCollections
            series_b0 = factory_series(
                    title: "?",
                    stroke: System.Windows.Media.Brushes.Blue
                );
            series_b1 = factory_series(
                    title: "?",
                    stroke: System.Windows.Media.Brushes.Green
                );
            series_collect_b0 = new LiveCharts.SeriesCollection
        {
        	series_b0,
        	series_b1
        };

            #region Chart_Map
            BRUSH_BTN_CALIB_UNCALIB = (System.Windows.Media.SolidColorBrush)Resources["brushUncalib"];
            BRUSH_BTN_CALIB_CALIB = (System.Windows.Media.SolidColorBrush)Resources["brushCalib"];

            series_line_no_calib = factory_series(
				title: null,
				stroke: System.Windows.Media.Brushes.LightBlue
				);
            // factory_series creates double values; the map plots points, so its values are
            // replaced with a Point collection.
            series_line_no_calib.Values = new LiveCharts.ChartValues<Point>();

            series_line_calib_k = factory_series(
				title: "",
                stroke: new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(
                                                                            100,
					                                                        System.Windows.Media.Brushes.OrangeRed.Color.R,
                                                                            System.Windows.Media.Brushes.OrangeRed.Color.G,
                                                                            System.Windows.Media.Brushes.OrangeRed.Color.B)
					                                                   )
				);
            series_line_calib_k.Values = new LiveCharts.ChartValues<Point>();

            series_line_calib_lag = factory_series(
				title: "",
				stroke: new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(
                                                                            100,
					                                                        System.Windows.Media.Brushes.YellowGreen.Color.R,
                                                                            System.Windows.Media.Brushes.YellowGreen.Color.G,
                                                                            System.Windows.Media.Brushes.YellowGreen.Color.B)
					                                                    )
				);
            series_line_calib_lag.Values = new LiveCharts.ChartValues<Point>();

            series_no_calib = factory_series_dot(System.Windows.Media.Brushes.Blue);
            series_calib_k = factory_series_dot(System.Windows.Media.Brushes.OrangeRed);
            series_calib_lag = factory_series_dot(System.Windows.Media.Brushes.YellowGreen);

            series_no_calib_ruler_horizontal = factory_series_ruler(System.Windows.Media.Brushes.LightBlue);
            series_no_calib_ruler_vertical =   factory_series_ruler(System.Windows.Media.Brushes.LightBlue);

            series_calib_k_ruler_horizontal = factory_series_ruler(System.Windows.Media.Brushes.LightBlue);
            series_calib_k_ruler_vertical = factory_series_ruler(System.Windows.Media.Brushes.LightBlue);

            series_calib_lag_ruler_horizontal = factory_series_ruler(System.Windows.Media.Brushes.LightBlue);
            series_calib_lag_ruler_vertical = factory_series_ruler(System.Windows.Media.Brushes.LightBlue);

			// Tells LiveCharts how to plot Point values, which the map series hold instead of
			// plain doubles.
			var mapper = Mappers.Xy<Point>()
                .X(value => value.X)
                .Y(value => value.Y);
            // Series later in the list are drawn over earlier ones, so the dots come after the
            // lines and rulers.
            series_collect_map = new SeriesCollection(mapper)
            {   // draw order
                series_line_no_calib,
                series_line_calib_k,
                series_line_calib_lag,
                series_no_calib_ruler_horizontal,
                series_no_calib_ruler_vertical,
                series_calib_k_ruler_horizontal,
                series_calib_k_ruler_vertical,
                series_calib_lag_ruler_horizontal,
                series_calib_lag_ruler_vertical,
                series_no_calib,
                series_calib_k,
                series_calib_lag,
            };
            chart_map.AxisY[0].LabelFormatter = value => string.Format("{0:F1}", value);
			#endregion

			#endregion


			// Points are replaced up to 60 times a second, so each change is drawn directly
			// without transition.
			chart_b.DisableAnimations = true;
			chart_map.DisableAnimations = true;

			update_B0B1_from_config();
			update_from_checkboxes();

			#region Buttons_Calibrations
			btn_no_calib_sample.Background = BRUSH_BTN_CALIB_UNCALIB;
			btn_calib_k_sample.Background = BRUSH_BTN_CALIB_UNCALIB;
			btn_calib_lut_sample.Background = BRUSH_BTN_CALIB_UNCALIB;
			#endregion


			// Makes the series collections and B0_name/B1_name available to the XAML bindings.
			DataContext = this;
		}

		/// <summary>
		/// Used for the time charts and the reference lines: smoothed curve with no point markers
		/// and no fill.
		/// </summary>
		private LineSeries factory_series(string title, System.Windows.Media.Brush stroke)
		{
			var series = new LineSeries
			{
				Title = title,
				Values = new LiveCharts.ChartValues<double>(),
				Fill = System.Windows.Media.Brushes.Transparent,
				PointGeometry = null,
				Stroke = stroke,
				LineSmoothness = 1
			};
			return series;
		}

		/// <summary>
		/// A single-point series drawn as a circle, used for the current reading of a mapping.
		/// </summary>
		private LineSeries factory_series_dot(System.Windows.Media.Brush stroke)
		{
			var series = new LineSeries
			{
				Title = null,
				Values = new LiveCharts.ChartValues<Point>(),
				Fill = System.Windows.Media.Brushes.Transparent,
				PointGeometry = DefaultGeometries.Circle,
				Stroke = stroke,
				LineSmoothness = 0
			};
			return series;
		}

		/// <summary>
		/// Dashed line with no markers for the rulers; the dash array {2.0} gives equal dashes and
		/// gaps.
		/// </summary>
		private LineSeries factory_series_ruler(System.Windows.Media.Brush stroke)
		{
			var series = new LineSeries
			{
				Title = null,
				Values = new LiveCharts.ChartValues<Point>(),
				Fill = System.Windows.Media.Brushes.Transparent,
				PointGeometry = null,
				Stroke = System.Windows.Media.Brushes.LightBlue,
				LineSmoothness = 0,
                StrokeDashArray = new DoubleCollection(new double[] { 2.0 }),
            };

			return series;
        }

        #endregion

        #region GUI
        #region onClick
        /// <summary>
        /// Modal config dialog. On OK, the new config replaces the old one and all calibrations are
        /// dropped, because they were measured for the old components and range.
        /// </summary>
        private void btn_comp_change_Click(object sender, RoutedEventArgs e)
		{
			// Held only while the field is assigned, not while the modal dialog runs.
			lock (win_config_lock)
				win_config = new WinConfig(config)
				{
					Icon = Application.Current.MainWindow.Icon
				};
			win_config.ShowDialog();
			if (win_config.DialogResult == true)
			{
				config = win_config.ResultConfig;

				#region ResetCalibrations
				btn_no_calib_sample.Background = BRUSH_BTN_CALIB_UNCALIB;
				btn_calib_k_sample.Background = BRUSH_BTN_CALIB_UNCALIB;
				btn_calib_lut_sample.Background = BRUSH_BTN_CALIB_UNCALIB;

				// The flags are cleared before config_lag is nulled; accept_data also checks
				// config_lag for null, which covers a frame that reads in between.
				is_calib_lag = false;
				is_calib_k = false;
				config_lag = null;
				#endregion

				update_B0B1_from_config();
				update_from_checkboxes();
			}
			lock (win_config_lock)
				win_config = null;
		}

		/// <summary>
		/// Opens the linear sampling dialog fed by accept_data; on OK, its result replaces config,
		/// redefining the uncalibrated line without setting any calibration flag.
		/// </summary>
		private void btn_no_calib_sample_Click(object sender, RoutedEventArgs e)
		{
            lock (wins_lock)
            {
				win_calib_linear_atan = new WinCalibLinearAtan(config, linear: true, B0_name: B0_name, B1_name: B1_name)
				{
					Icon = Application.Current.MainWindow.Icon,
					Width = 660,
					Height = 513
				};
			}
			win_calib_linear_atan.ShowDialog();
			if (true.Equals(win_calib_linear_atan.DialogResult))
			{
				config = win_calib_linear_atan.ResultConfig;
               
				btn_no_calib_sample.Background = BRUSH_BTN_CALIB_CALIB;
				update_from_checkboxes();
			}
			lock (wins_lock)
				win_calib_linear_atan = null;

		}

		/// <summary>
		/// Opens the k sampling dialog; on OK it stores the k parameters and shows the k view.
		/// </summary>
		private void btn_calib_k_sample_Click(object sender, RoutedEventArgs e)
        {
			lock (wins_lock)
				win_calib_k = new WinCalibLinearAtan(config, linear: false, B0_name: B0_name, B1_name: B1_name)
				{
					Icon = Application.Current.MainWindow.Icon,
					Width = 650,
					Height = 862
				};
			win_calib_k.ShowDialog();
			if (true.Equals(win_calib_k.DialogResult))
			{
				// config_k is assigned before is_calib_k is set, so accept_data never uses the
				// flag with missing parameters.
				config_k = win_calib_k.ResultK;
				is_calib_k = true;
				btn_calib_k_sample.Background = BRUSH_BTN_CALIB_CALIB;
				if (cb_show_calib_k.IsChecked != true)
				{
					cb_show_calib_k.IsChecked = true;
				}

				update_from_checkboxes();
			}
			lock (wins_lock)
				win_calib_k = null;
		}

        /// <summary>
        /// The LUT dialog receives the existing samples (null before the first calibration) and
        /// gets angles from accept_data via set_sample.
        /// </summary>
        private void btn_calib_lut_sample_Click(object sender, RoutedEventArgs e)
		{
			lock (wins_lock)
				win_calib_lag = new CalibLagrange.WinCalibLag(config_lag, config)
				{
					Icon = Application.Current.MainWindow.Icon,
				};
			win_calib_lag.ShowDialog();
			if (true.Equals(win_calib_lag.DialogResult))
            {
				// Samples are assigned before is_calib_lag is set, for the same reason as with
				// config_k.
				config_lag = win_calib_lag.ResultPoints;
				is_calib_lag = true;
				btn_calib_lut_sample.Background = BRUSH_BTN_CALIB_CALIB;
				if (cb_show_calib_lut.IsChecked != true)
                {
					cb_show_calib_lut.IsChecked = true;
                }
				update_from_checkboxes();
            }
			lock (wins_lock)
				win_calib_lag = null;
		}

		private void cb_show_no_calib_Click(object sender, RoutedEventArgs e)
		{
			update_from_checkboxes();
		}

		private void cb_show_calib_k_Click(object sender, RoutedEventArgs e)
		{
			update_from_checkboxes();
		}

		private void cb_show_calib_lut_Click(object sender, RoutedEventArgs e)
		{
			update_from_checkboxes();
		}

		/// <summary>
		/// Keeps at least one mapping visible: the uncalibrated view is forced on and locked unless
		/// a calibrated view is shown. A calibration checkbox is enabled only once that calibration
		/// exists. Each mapping's reference line is then rebuilt, or its series are cleared when it
		/// is hidden.
		/// </summary>
		private void update_from_checkboxes()
        {
			if ((is_calib_k && cb_show_calib_k.IsChecked == true) || (is_calib_lag && cb_show_calib_lut.IsChecked == true))
			{
				cb_show_no_calib.IsEnabled = true;
			}
			else
			{
				cb_show_no_calib.IsChecked = true;
				cb_show_no_calib.IsEnabled = false;
			}
			if (is_calib_k)
			{
				cb_show_calib_k.IsEnabled = true;
			}
			else
			{
				cb_show_calib_k.IsEnabled = false;
				cb_show_calib_k.IsChecked = false;
			}
			if (is_calib_lag)
			{
				cb_show_calib_lut.IsEnabled = true;
			}
			else
			{
				cb_show_calib_lut.IsEnabled = false;
				cb_show_calib_lut.IsChecked = false;
			}


			if (cb_show_no_calib.IsChecked == true)
            {
				atan_min_max_no_calib(out double atan_min, out double atan_max);

				series_line_no_calib.Values.Clear();
				series_line_no_calib.Values.Add(new Point(-config.d_left, atan_min));
				series_line_no_calib.Values.Add(new Point(config.d_right, atan_max));
			}
            else
            {
                series_no_calib.Values.Clear();
                series_no_calib_ruler_horizontal.Values.Clear();
                series_no_calib_ruler_vertical.Values.Clear();
                series_line_no_calib.Values.Clear();
            }

			if (cb_show_calib_k.IsChecked == true)
			{
				atan_min_max_calib_k(out double atan_k_min, out double atan_k_max);

				series_line_calib_k.Values.Clear();
				series_line_calib_k.Values.Add(new Point(-config.d_left, atan_k_min));
				series_line_calib_k.Values.Add(new Point(config.d_right, atan_k_max));
			}
			else
			{
				series_calib_k.Values.Clear();
				series_calib_k_ruler_horizontal.Values.Clear();
				series_calib_k_ruler_vertical.Values.Clear();
                series_line_calib_k.Values.Clear();
			}

			if (cb_show_calib_lut.IsChecked == true)
			{
				series_line_calib_lag.Values.Clear();
				// Reached only with is_calib_lag true, because the block above unchecks the box
				// otherwise. The line connects the samples in their stored order.
				foreach (var p in config_lag)
					series_line_calib_lag.Values.Add(new Point(p.distance, p.atan2));
			}
            else
            {
				series_calib_lag.Values.Clear();
				series_calib_lag_ruler_horizontal.Values.Clear();
				series_calib_lag_ruler_vertical.Values.Clear();
				series_line_calib_lag.Values.Clear();
            }

			// The x axis spans exactly the travel range that cap_d clamps to.
			chart_map.AxisX[0].MinValue = -config.d_left;
			chart_map.AxisX[0].MaxValue = +config.d_right;
		}

		/// <summary>
		/// Passes the current component letters so the hint dialog shows the formula for the
		/// selected pair.
		/// </summary>
		private void btn_formula_hint_Click(object sender, RoutedEventArgs e)
		{
			new WinFormulaHint()
			{
				Icon = Application.Current.MainWindow.Icon,
				B0_name = B0_name,
				B1_name = B1_name
			}.ShowDialog();
		}
		#endregion
		#endregion
	}
}
