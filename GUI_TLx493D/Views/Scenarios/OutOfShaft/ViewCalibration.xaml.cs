/*
 * Guides a two-point crank calibration on a 0–360 gauge. accept_data moves the needle, and a red
 * band of ±allowed_angle_error degrees marks 45 and 135 until the caller reports each point as
 * sampled. Each set_sampled_* call flags its point, turns its hint green and rebuilds the sections
 * through on_sampled_change, which runs on the UI thread. When both points are flagged, the
 * hosting window closes and success turns true.
 */
using LiveCharts.Wpf;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GUI_TLx493D.Views.Scenarios.OutOfShaft
{
    public partial class ViewCalibration : UserControl, INotifyPropertyChanged
    {
        private List<AngularSection> _agauge_sections;
        private bool sampled_45, sampled_135;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Half-width of each red band in degrees; with 3, the bands span 42–48 and 132–138.
        /// </summary>
        private double _allowed_angle_error = 3;
        private Brush brush_fill = new SolidColorBrush(Color.FromRgb(248, 167, 37));
        private Brush brush_mark = Brushes.Red;

        public ViewCalibration()
        {
            InitializeComponent();

            agauge.DisableaAnimations = true;
            agauge.LabelFormatter = value => (360 == value) ? null : $"{value}";

            // Builds the first sections (full ring plus both bands) before DataContext is set.
            on_sampled_change();

            this.DataContext = this;
        }

        public double allowed_angle_error
        {
            get { return _allowed_angle_error; }
            set
            {
                _allowed_angle_error = value;
                on_sampled_change();
            }
        }

        public List<AngularSection> agauge_sections
        {
            get
            {
                return _agauge_sections;
            }
            set
            {
                _agauge_sections = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(agauge_sections)));
            }
        }

        private void on_sampled_change()
        {
            // Off the UI thread, this re-runs itself synchronously on the dispatcher, so the list
            // and the window close are handled there.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => { on_sampled_change(); });
                return;
            }

            List<AngularSection> s = new List<AngularSection>();
            // The full ring always comes first; a band is added only for a point not yet sampled.
            s.Add(new AngularSection() { FromValue = 0, ToValue = 360, Fill = brush_fill });

            if (!sampled_45)
            {
                s.Add(new AngularSection() { FromValue = 45 - allowed_angle_error, ToValue = 45 + allowed_angle_error, Fill = brush_mark });
            }
            if (!sampled_135)
            {
                s.Add(new AngularSection() { FromValue = 135 - allowed_angle_error, ToValue = 135 + allowed_angle_error, Fill = brush_mark });
            }

            agauge_sections = s;

            // Closes the hosting window as soon as both points are in, but only when this control
            // is a Window's direct content; btn_close_Click ignores its arguments.
            if (sampled_45 && sampled_135)
            {
                btn_close_Click(null, null);
            }
        }

        public void set_sampled_45()
        {
            sampled_45 = true;

            // The hint is a UI element, so it is changed on the dispatcher before the sections are
            // rebuilt.
            this.Dispatcher.Invoke(
                () =>
                {
                    tb_hint_45.Text = "Rotate crank to angle 45✓";
                    tb_hint_45.Foreground = Brushes.Green;
                });

            on_sampled_change();
        }

        public void set_sampled_135()
        {
            sampled_135 = true;
            this.Dispatcher.Invoke(
                () =>
                {
                    tb_hint_135.Text = "Rotate crank to angle 135✓";
                    tb_hint_135.Foreground = Brushes.Green;
                });

            on_sampled_change();
        }

        public void accept_data(double angle_dgr)
        {
            agauge.Value = angle_dgr;
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            (this.Parent as Window)?.Close();
        }

        public bool success
        {
            get
            {
                return sampled_45 && sampled_135;
            }
        }
    }
}
