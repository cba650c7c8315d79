/*
 * Lets the user pick one of four placement detection choices (DETECT, XY, XZ, YZ) and exposes it
 * through PlacementDetection. The constructor shows the passed value as preselected. Each button
 * stores its choice immediately and moves the black border highlight to it. OK only closes the
 * window, so callers read PlacementDetection after the window is closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GUI_TLx493D.Views.Scenarios.OutOfShaft
{
    /// <summary>
    /// Interaction logic for WinDetectionSettings.xaml
    /// </summary>
    public partial class WinDetectionSettings : Window
    {
        public WinDetectionSettings(ViewOutOfShaft.PlacementDetection placement_detection)
        {
            InitializeComponent();

            set_placement(placement_detection);
        }

        /// <summary>
        /// Starts as the constructor argument and holds the last clicked choice. It is still
        /// readable after the window closes.
        /// </summary>
        public ViewOutOfShaft.PlacementDetection PlacementDetection { get; private set; }

        /// <summary>
        /// Sets one border black and the others transparent. A value matching none of the four
        /// choices leaves all four borders transparent.
        /// </summary>
        void set_placement(ViewOutOfShaft.PlacementDetection placement)
        {
            PlacementDetection = placement;

            SolidColorBrush col_selected = Brushes.Black;
            SolidColorBrush col_default = Brushes.Transparent;
            border_detect.BorderBrush = placement == ViewOutOfShaft.PlacementDetection.DETECT ? col_selected : col_default;
            border_xy.BorderBrush = placement == ViewOutOfShaft.PlacementDetection.XY ? col_selected : col_default;
            border_xz.BorderBrush = placement == ViewOutOfShaft.PlacementDetection.XZ ? col_selected : col_default;
            border_yz.BorderBrush = placement == ViewOutOfShaft.PlacementDetection.YZ ? col_selected : col_default;
        }

        void btn_pos_detect_Click(object sender, RoutedEventArgs e)
        {
            set_placement(ViewOutOfShaft.PlacementDetection.DETECT);
        }

        void btn_pos_xy_Click(object sender, RoutedEventArgs e)
        {
            set_placement(ViewOutOfShaft.PlacementDetection.XY);
        }

        void btn_pos_xz_Click(object sender, RoutedEventArgs e)
        {
            set_placement(ViewOutOfShaft.PlacementDetection.XZ);
        }

        void btn_pos_yz_Click(object sender, RoutedEventArgs e)
        {
            set_placement(ViewOutOfShaft.PlacementDetection.YZ);
        }


        /// <summary>
        /// Nothing is applied here, because each click has already stored its choice. Closing by
        /// any other means keeps the last choice as well.
        /// </summary>
        void btn_ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
