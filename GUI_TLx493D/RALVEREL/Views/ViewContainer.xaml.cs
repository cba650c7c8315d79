/*
 * Hosts switchable scenario views under a title with a back button. Assigned scenarios are kept as
 * children of a placeholder panel: switching hides all of them and shows or adds the new one, so
 * earlier views are reused rather than rebuilt. The title raises PropertyChanged for XAML binding,
 * and the back button calls a close delegate that the owner supplies.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RALVEREL.Views
{
    /// <summary>
    /// Interaction logic for ViewContainer.xaml
    /// </summary>
    public partial class ViewContainer : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private Action _close_delegate;

        private String _title = "-VIEW TITLE-";

        private UIElement _scenario;

        public ViewContainer()
        {
            InitializeComponent();
            // Binding paths in the XAML, such as "title", resolve against this control.
            this.DataContext = this;
        }

        public Action close_view_delegate
        {
            set { _close_delegate = value; }
        }

        public UIElement scenario
        {
            get { return _scenario; }
            set 
            {
                // Every cached scenario is hidden first, so at most the one made visible below is
                // shown.
                foreach (UIElement s in this.uc_placeholder.Children)
                {
                    s.Visibility = Visibility.Hidden;
                }

                // A scenario that was shown before is reused and made visible again.
                if (this.uc_placeholder.Children.Contains(value))
                {
                    value.Visibility = Visibility.Visible;
                }
                else
                {
                    // A new scenario is added with its Visibility as it already is.
                    this.uc_placeholder.Children.Add(value);
                }

                this._scenario = value;
            }
        }

        public String title
        {
            get { return _title; }
            set
            {
                _title = value;
                // The property name must match the binding path "title", or the header will not
                // refresh.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("title"));
            }
        }

        private void btn_back_Click(object sender, RoutedEventArgs e)
        {
            // The owner decides what "back" means; if no delegate is set, the click does nothing.
            _close_delegate?.Invoke();
        }
    }
}
