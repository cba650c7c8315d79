/*
 * A dialog that edits a private copy of a linear-scenario configuration. The editable settings are
 * the selected component pair and the left/right maximum distances, with an optional symmetry
 * lock. Two atan2 sample values are shown through data binding. The constructor clones the
 * caller's data, fills the controls and only then sets `enabled`, so textbox handlers ignore edits
 * made during setup. Each textbox edit parses straight into the copy's `d_right` or `d_left` and
 * re-validates the pair, turning the save button on or off. Save wraps the copy in a new
 * `LinearConfig` exposed by `ResultConfig` with `DialogResult` true; closing leaves `ResultConfig`
 * null.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GUI_TLx493D.Views.Scenarios.Linear
{
    /// <summary>
    /// Interaktionslogik für WinConfig.xaml
    /// </summary>
    public partial class WinConfig : Window, INotifyPropertyChanged
    {
        private const double SAMPLE_D_TOLERANCE_MM = 0.09;
        /// <summary>
        /// Working copy edited by all handlers; the caller's object is untouched unless save builds
        /// a new config from it.
        /// </summary>
        private LinearConfig.LinearConfigPublic config;
        private LinearConfig result_config;
        /// <summary>
        /// Stays false through `InitializeComponent` and constructor setup, so
        /// `TextChanged`/`LostFocus` fired while controls are filled do not parse text into the
        /// copy.
        /// </summary>
        private bool enabled;

        private double _atan2_at_d_sample_value;
        public double XAML_atan2_at_d_sample_value
        {
            get { return _atan2_at_d_sample_value; }
            // Raising `PropertyChanged` lets the XAML bindings on this window refresh when the
            // value is replaced.
            set { _atan2_at_d_sample_value = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("XAML_atan2_at_d_sample_value")); }
        }

        private double _atan2_at_0_sample_value;
        public double XAML_atan2_at_0_sample_value
        {
            get { return _atan2_at_0_sample_value; }
            set { _atan2_at_0_sample_value = value; PropertyChanged?.Invoke(this,  new PropertyChangedEventArgs("XAML_atan2_at_0_sample_value")); }
        }

        public event PropertyChangedEventHandler PropertyChanged;


        public WinConfig(LinearConfig config)
        {
            InitializeComponent();

            // Edits go to a clone, so closing without saving discards them.
            this.config = config.CloneData();

            // update 'selection border'
            border_btn_xy.BorderBrush = (config.components == LinearConfig.Components.XY) ? Brushes.Black : Brushes.Transparent;
            border_btn_xz.BorderBrush = (config.components == LinearConfig.Components.XZ) ? Brushes.Black : Brushes.Transparent;
            border_btn_yz.BorderBrush = (config.components == LinearConfig.Components.YZ) ? Brushes.Black : Brushes.Transparent;

            // update checkbox
            checkbox_symmetry.IsChecked = Math.Abs(this.config.d_left - this.config.d_right)<0.01;

            // update other controls
            update_tbox_max_dist_no_parse();
            XAML_atan2_at_0_sample_value = this.config.atan2_at_0;
            XAML_atan2_at_d_sample_value = this.config.atan2_at_d;
            // Now we may allow TextChanged Events

            enabled = true;

            // `DataContext` is assigned last, so bindings first read the values already set above.
            this.DataContext = this;
        }

        public LinearConfig ResultConfig
        {
            get { return result_config; }
        }

        /// <summary>
        /// Handlers are detached while the text is written, so the one-decimal display (12 becomes
        /// "12.0") is not parsed back into `config`. The stored values keep full precision, and
        /// left is disabled while symmetry is checked.
        /// </summary>
        private void update_tbox_max_dist_no_parse()
        {
            tbox_max_dist_right.TextChanged -= tbox_max_dist_right_TextChanged;
            tbox_max_dist_left.TextChanged -= tbox_max_dist_left_TextChanged;

            tbox_max_dist_right.Text = string.Format("{0:F1}", config.d_right);
            tbox_max_dist_left.Text = string.Format("{0:F1}", config.d_left);

            // if d_left and d_right are equal, the user shall not modify d_left directly, this is a 'depended variable'
            tbox_max_dist_left.IsEnabled = (checkbox_symmetry.IsChecked == true) ? false : true;

            tbox_max_dist_right.TextChanged += tbox_max_dist_right_TextChanged;
            tbox_max_dist_left.TextChanged += tbox_max_dist_left_TextChanged;
        }

        private void btn_save_Click(object sender, RoutedEventArgs e)
        {
            // The dialog returns a fresh `LinearConfig` built from the copy, not the copy itself.
            result_config = new LinearConfig(config);
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Choosing a different component clears `sampled`; clicking the already selected one keeps
        /// it. The borders are redrawn in every case.
        /// </summary>
        private void select_component(LinearConfig.Components comp)
        {
            if (comp != config.comp)
            {
                config.comp = comp;
                config.sampled = false;
            }
            border_btn_xy.BorderBrush = (comp == LinearConfig.Components.XY) ? Brushes.Black : Brushes.Transparent;
            border_btn_xz.BorderBrush = (comp == LinearConfig.Components.XZ) ? Brushes.Black : Brushes.Transparent;
            border_btn_yz.BorderBrush = (comp == LinearConfig.Components.YZ) ? Brushes.Black : Brushes.Transparent;
        }

        private void btn_yz_Click(object sender, RoutedEventArgs e)
        {
            select_component(LinearConfig.Components.YZ);
        }

        private void btn_xy_Click(object sender, RoutedEventArgs e)
        {
            select_component(LinearConfig.Components.XY);
        }

        private void btn_xz_Click(object sender, RoutedEventArgs e)
        {
            select_component(LinearConfig.Components.XZ);
        }

        /// <summary>
        /// The default component pair is YZ.
        /// </summary>
        private void btn_components_default_Click(object sender, RoutedEventArgs e)
        {
            select_component(LinearConfig.Components.YZ);
        }

        private void btn_max_dist_default_Click(object sender, RoutedEventArgs e)
        {
            // reset max_dist
            config.d_right = ViewLinear.DEFAULT_D_RIGHT;
            config.d_left = ViewLinear.DEFAULT_D_LEFT;

            // update checkbox & others
            checkbox_symmetry.IsChecked = Math.Abs(config.d_left - config.d_right) < 0.01;
            update_tbox_max_dist_no_parse();
            update_gui_from_tbox_maxdist_values();
        }

        /// <summary>
        /// This runs after `IsChecked` has toggled, and both checking and unchecking copy right
        /// into left. The update then disables or re-enables the left box.
        /// </summary>
        private void checkbox_symmetry_Click(object sender, RoutedEventArgs e)
        {
            // make left value == right value
            config.d_left = config.d_right;

            // update tbox
            update_tbox_max_dist_no_parse();
            update_gui_from_tbox_maxdist_values();
        }

        private void btn_close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// `value` is a ref to a field of `config`, so a successful parse writes the setting
        /// directly. Empty text gives 0. A lone "-" leaves the value unchanged so typing can
        /// continue. Text that fails `double.TryParse` (current culture) is replaced by the
        /// previous value, e.g. "5" then "5a" goes back to "5". That replacement raises
        /// `TextChanged` again and re-parses the restored text.
        /// </summary>
        private void tbox_handle_TextChanged(TextBox tbox, ref double value)
        {
            // trim: right & left
            string trimmed = tbox.Text.Trim(' ');

            // if the trimmed string gets empty; empty string parses to 0.0
            if (trimmed == "")
            {
                value = 0.0;
                return;
            }

            // a string with a '_ANY_' position of a '-' sign shall be alloed, but not parse -> return
            if (trimmed == "-")
            {
                return;
            }

            // try to parse; in case of any failure; restore previous textbox value; and reset caret (selection) position
            //                                       throw away any selection which may has happened
            //                                       next textbox->TextChanged loop should re-select the current carer position
            double value_tmp;
            if (!double.TryParse(trimmed, out value_tmp))
            {
                tbox.Text = value.ToString();
                tbox.SelectionStart = tbox.Text.Length; // caret at the end
                tbox.SelectionLength = 0;
                return;
            }

            // set the new config value
            value = value_tmp;
        }

        /// <summary>
        /// Writing "0" raises `TextChanged`, whose handler already sets the value to 0 for empty
        /// text.
        /// </summary>
        private void tbox_handle_LostFocus(TextBox tbox)
        {
            // an empty tbox is always equal '0'
            if (tbox.Text == "")
            {
                tbox.Text = "0";
            }
        }

        /// <summary>
        /// Valid means both distances are non-negative and at least one is positive. For example, 0
        /// and 5 pass, 0 and 0 fail, and -1 and 5 fail.
        /// </summary>
        private void update_gui_from_tbox_maxdist_values()
        {
            // default colors ..
            bool d_values_are_ok = (config.d_right >= 0.0 && config.d_left >= 0.0 && (config.d_left > 0.0 || config.d_right > 0.0));
            tbox_max_dist_left.BorderBrush = d_values_are_ok ? Brushes.DarkGray : Brushes.Red;
            tbox_max_dist_right.BorderBrush = d_values_are_ok ? Brushes.DarkGray : Brushes.Red;

            // disable save button if values are wrong
            btn_save.IsEnabled = d_values_are_ok;
        }

        private void tbox_max_dist_right_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!enabled)
            {
                return;
            }

            tbox_handle_TextChanged(tbox_max_dist_right, ref config.d_right);

            // if symmetry is given; left and right shall be equal
            if (checkbox_symmetry.IsChecked == true)
            {
                // Mirroring the text raises the left box's `TextChanged`, which parses the same
                // text into `d_left`.
                tbox_max_dist_left.Text = tbox_max_dist_right.Text;
            }
            update_gui_from_tbox_maxdist_values();
        }

        private void tbox_max_dist_right_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!enabled)
            {
                return;
            }

            // If right is empty, left gets "" here. Right then becomes "0" below, and its
            // `TextChanged` mirrors "0" into left.
            if (checkbox_symmetry.IsChecked == true)
            {
                tbox_max_dist_left.Text = tbox_max_dist_right.Text;
            }
            tbox_handle_LostFocus(tbox_max_dist_right);
            update_gui_from_tbox_maxdist_values();
        }

        private void tbox_max_dist_left_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!enabled)
            {
                return;
            }

            tbox_handle_TextChanged(tbox_max_dist_left, ref config.d_left);
            update_gui_from_tbox_maxdist_values();
        }

        private void tbox_max_dist_left_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!enabled)
            {
                return;
            }

            tbox_handle_LostFocus(tbox_max_dist_left);
            update_gui_from_tbox_maxdist_values();
        }
    }
}
