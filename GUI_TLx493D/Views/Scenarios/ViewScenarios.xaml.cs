/*
 * Menu of scenario views: each button hands a view and its title to the delegate the host supplies
 * through show_view_delegate. All seven views are created once with this control and kept, so
 * reselecting a scenario returns the same instance with whatever state it holds. Without a
 * delegate set, the buttons do nothing.
 */
using GUI_TLx493D.Views.Scenarios.Charts;
using GUI_TLx493D.Views.Scenarios.Direction;
using GUI_TLx493D.Views.Scenarios.Joystick;
using GUI_TLx493D.Views.Scenarios.Linear;
using GUI_TLx493D.Views.Scenarios.OutOfShaft;
using GUI_TLx493D.Views.Scenarios.Rotation;
using GUI_TLx493D.Views.Scenarios.Trigger;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GUI_TLx493D.Views.Scenarios
{
    public partial class ViewScenarios : UserControl
    {
        /// <summary>
        /// Built when this control is built, so every scenario view exists before any is shown.
        /// </summary>
        private UIElement scen_charts = new ViewCharts();
        private UIElement scen_jstick = new ViewJoystick();
        private UIElement scen_rotation = new ViewRotation();
        private UIElement scen_oos = new ViewOutOfShaft();
        private UIElement scen_trigger = new ViewTrigger();
        private UIElement scen_direction = new ViewDirection();
        private UIElement scen_linear = new ViewLinear();

        public ViewScenarios()
        {
            InitializeComponent();
        }

        private Action<UIElement, string> _select_view_delegate;

        /// <summary>
        /// Write-only; the host assigns the callback that actually displays the view under the
        /// given title.
        /// </summary>
        public Action<UIElement, string> show_view_delegate { set => _select_view_delegate = value; }

        /// <summary>
        /// Each handler passes its stored instance, never a new one, together with its fixed title.
        /// </summary>
        private void btn_scen_charts_Click(object sender, RoutedEventArgs e)
        {
            _select_view_delegate?.Invoke(scen_charts, "Charts View");
        }

        private void btn_scen_jstick_Click(object sender, RoutedEventArgs e)
        {
            _select_view_delegate?.Invoke(scen_jstick, "Joystick View");
        }

        private void btn_scen_rotation_Click(object sender, RoutedEventArgs e)
        {
            _select_view_delegate?.Invoke(scen_rotation, "Rotation View");
        }

        private void btn_scen_oos_Click(object sender, RoutedEventArgs e)
        {
            _select_view_delegate?.Invoke(scen_oos, "Out of Shaft View");
        }

        private void btn_scen_trigger_Click(object sender, RoutedEventArgs e)
        {
            _select_view_delegate?.Invoke(scen_trigger, "Trigger View");
        }

        private void btn_scen_direction_Click(object sender, RoutedEventArgs e)
        {
            _select_view_delegate?.Invoke(scen_direction, "Direction Indicator View");
        }

        private void btn_scen_linear_Click(object sender, RoutedEventArgs e)
        {
            _select_view_delegate?.Invoke(scen_linear, "Linear View");
        }
    }
}
