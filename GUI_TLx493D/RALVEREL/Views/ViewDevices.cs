/*
 * Lists the available device ports and connects to the one the user clicks. A background loop
 * polls the port manager at least every 500 ms and rebuilds the bound device list on the UI thread
 * only when the set of names changes. Clicking a device stops discovery, marks the item as
 * connecting and runs the whole connect sequence on a worker thread. That sequence opens the port,
 * builds an IO pipeline, optionally flashes firmware and initialises backends and the sensor. The
 * result is marshalled back to the UI thread: on success the pipeline goes to
 * dev_connected_delegate, and on failure discovery resumes.
 */
using RALVEREL.DataStructs;
using RALVEREL.Flasher;
using RALVEREL.Misc;
using RALVEREL.Port;
using RALVEREL.Sensor;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace RALVEREL.Views
{
    /// <summary>
    /// Interaction logic for ViewDevices.xaml
    /// </summary>
    public partial class ViewDevices : UserControl, System.ComponentModel.INotifyPropertyChanged, IDisposable
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private List<DeviceItem> _available_devices = new List<DeviceItem>();

        /// <summary>
        /// Firmware version that is passed to the flasher to decide whether flashing is needed and
        /// to flash.
        /// </summary>
        public VersionSoftware version_fw { get; set; } = new VersionSoftware(0, 0, 0, "???");


        private const long MIN_CHECK_PERIOD_MS = 500;
        /// <summary>
        /// Volatile because the UI thread clears it while the discovery thread reads it.
        /// </summary>
        private volatile bool discover_devs_loop_run = false;
        private Thread th_discover_dev;

        private ProgressBar pb_dev_status;

        private TextBlock lb_fw_update;

        private bool disposed = false;

        public ViewMain view_main
        {
            get;
            set;
        }

        /// <summary>
        /// Receives the fully initialised pipeline after a successful connect, on the UI thread.
        /// </summary>
        public Action<RALVEREL.DataStructs.IOPipeline> dev_connected_delegate;

        public BitmapImage device_icon { get; set; }

        /// <summary>
        /// Composite format string with {0} for the port name, used to build each item's Title.
        /// </summary>
        public String device_name_format { get; set; }

        List<String> device_names;

        public class DeviceItem
        {
            public BitmapImage Icon { get; set; }
            public String name { get; set; }
            public String Title { get; set; }
        }

        public List<DeviceItem> available_devies
        {
            get { 
                return _available_devices;
            }
            set { 
                _available_devices = value;
                // Assigning a new list, not changing the existing one, is what refreshes the bound
                // list box.
                PropertyChanged?.Fire(this, "available_devies");
            }
        }

        public ViewDevices()
        {
            InitializeComponent();
            DataContext = this;
        }

        public  void port_discover_start()
        {
            // Discovery starts only when no discovery thread exists and a port manager is present;
            // the list is emptied so stale entries disappear.
            if(th_discover_dev == null && view_main.PortManager != null)
            {
                discover_devs_loop_run = true;
                available_devies = new List<DeviceItem>();
                th_discover_dev = new Thread(discover_devices_loop);
                th_discover_dev.Name = "Device Discovery";
                th_discover_dev.Start();
            }
        }

        public  void port_discover_stop()
        {
            if (th_discover_dev != null && th_discover_dev.ThreadState != System.Threading.ThreadState.Stopped)
            {
                // The flag is cleared before the interrupt, so the loop exits after catching the
                // interruption instead of polling again.
                discover_devs_loop_run = false;
                th_discover_dev.Interrupt();
                th_discover_dev.Join();
                th_discover_dev = null;
            }
        }

        private void discover_devices_loop()
        {
            Stopwatch sw = new Stopwatch();
            while (discover_devs_loop_run)
            {
                try
                {
                    sw.Restart();
                    // The same lock is taken in handle_connect while a port is looked up by index,
                    // so the index stays consistent with the list.
                    lock (available_devies)
                    {
                        device_names = view_main.PortManager.DiscoverAvailable();
                        // The list is rebuilt when the count differs or any shown name has
                        // vanished, e.g. shown [COM3] and discovered [COM3, COM4] means the counts
                        // differ and the list is rebuilt.
                        if (device_names.Count != _available_devices.Count || !_available_devices.Select(d => d.name).All(device_names.Contains))
                        {
                            // Only update GUI when necessary. Every GUI update process all devices.
                            List<DeviceItem> new_dev_list = new List<DeviceItem>(device_names.Select(name => new DeviceItem() { name = name, Title = String.Format(device_name_format, name), Icon = device_icon}));
                            // The list is assigned on the UI thread because the setter raises
                            // PropertyChanged for bound controls.
                            Dispatcher.BeginInvoke((Action)(() =>
                            {
                                available_devies = new_dev_list;
                            }));
                        }
                    }
                    long timeTaken = sw.ElapsedMilliseconds;
                    if (timeTaken < MIN_CHECK_PERIOD_MS)
                    {
                        // This pads each pass to the minimum period, e.g. a 120 ms scan is
                        // followed by a 380 ms sleep. An interrupt during the sleep lands in the
                        // catch below.
                        Thread.Sleep((int)(MIN_CHECK_PERIOD_MS - timeTaken));
                    }
                }
                catch(ThreadInterruptedException)
                {
                }
            }
        }

        private void btn_dev_connect_Click(object sender, RoutedEventArgs e)
        {
            Button clicked_btn = (Button)sender;
            String port_name = clicked_btn.Content.ToString();

            // Discovery is stopped so the device list and its indices cannot change while
            // connecting.
            port_discover_stop();
            ui_set_connecting(clicked_btn);
            var thread = new Thread(new ParameterizedThreadStart(device_connect_begin));
            thread.Name = "Connect to Device";
            thread.Start(port_name);
        }

        private void device_connect_begin(object port_name)
        {
            IOPipeline _ios;
            ResultUser result_connect = handle_connect((string)port_name, out _ios);
            // Invoke blocks the worker until the UI thread has handled the result and reset the
            // UI.
            this.Dispatcher.Invoke(new Action(() => device_connect_end(result_connect, _ios)));
        }

        private void device_connect_end(ResultUser result_connect, IOPipeline _ios)
        {
            // Discovery resumes only on failure; after a successful connect it stays stopped.
            if (result_connect.isError)
            {
                // Connection failed. Resume discovery
                port_discover_start();
                MessageBox.Show(result_connect.errorMessage, "Failed to connect to device", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else
            {
                dev_connected_delegate?.Invoke(_ios);
            }

            ui_set_idle();
        }

        private ResultUser handle_connect(String port_name, out IOPipeline _ios)
        {
            IPort _port;
            lock (available_devies)
            {
                // The position in the displayed list is used as the port manager index, which
                // relies on the list having been built in DiscoverAvailable's order.
                int index = _available_devices.FindIndex(d => d.name.Equals(port_name));
                _port = index == -1 ? null : view_main.PortManager.GetPort(index);
            }

            if (_port == null)
            {
                _ios = null;
                return ResultUser.Error("Failed to open port");
            }
           
            // sensor_frontend needs to be instanciated per ios
            ISensorFrontent _sensor_frontend = view_main.FactorysensorFrontend();
            SensorBackend[] _sensor_backends = view_main.FactorySensorBackends();

            // The protocol is also new for each connect.
            _ios = new IOPipeline(_port, view_main.PortManager, _sensor_frontend, _sensor_backends, view_main.FactoryProtocol());
            view_main.ConfigureIOPipeline?.Invoke(_ios);

            // If opening fails, the pipeline is not destroyed and the error is returned directly.
            ResultUser result_open = _port.Open();
            if (result_open.isError)
            {
                // Wee failed to open the port.
                // ios shall not care for that already opened.
                return result_open;
            }

            _ios.init();  // Shall not fail, due to virtual nature

            // The result is null when no hook is set; null does not force flashing below, only an
            // explicit false does.
            bool? program_skip_required = view_main.HookPreProgram?.Invoke(_ios);

            bool backend_need_flash = false;
            foreach(SensorBackend backend in _ios.SensorBackends)
            {
                // The first backend that reports false forces flashing, and the remaining backends
                // are skipped.
                if (backend.init_pre_program(_ios) == false)
                {
                    backend_need_flash = true;
                    break;
                }
            }

            IFlasher flasher = view_main.FactoryFlasher();
            // Flashing happens if any of these holds: the always_flash setting, the pre-program
            // hook returned false, a backend needs it, or the flasher finds it required for
            // version_fw.
            if ((bool)AppSettings.Pages["flash"]["always_flash"] || program_skip_required == false || backend_need_flash || flasher.isFlashingRequired(_ios, version_fw))
            {
                // Program firmware
                flasher.ProgressUpdate += accept_programmer_progress;
                // The status text is set on the UI thread, because this runs on the connect
                // worker.
                this.Dispatcher.Invoke(new Action(() => { lb_fw_update.Text = "Programming..."; }));
                ResultUser result_flash_firmware = flasher.Flash(_ios, version_fw);
                if (result_flash_firmware.isError)
                {
                    // Flashing failed.
                    _ios.destroy();
                    return result_flash_firmware;
                }

            }

            ResultUser result_post_program  = view_main.HookPostProgramPreInit?.Invoke(_ios);
            // A missing hook yields null, which counts as success.
            if(result_post_program?.isError == true)
            {
                _ios.destroy();
                return result_post_program;
            }

            // run backend init of sensors
            foreach(SensorBackend backend in _ios.SensorBackends)
            {
                ResultUser result_post_program_backend_init = backend.init_post_program(_ios);
                if (result_post_program_backend_init.isError)
                {
                    _ios.destroy();
                    return result_post_program_backend_init;
                }
            }

            // From here on each failure destroys the pipeline before the error is returned, so the
            // port is not left open.
            ResultUser result_sensor_init = _ios.Sensor.Init();
            if (result_sensor_init.isError)
            {
                _ios.destroy();
                return result_sensor_init;
            }

            // Everyting went well. We return control "connected" to main
            return ResultUser.Success;
        }

        private void ui_set_connecting(Button btn)
        {
            // The status text and progress bar are looked up inside the clicked item's template,
            // via the button's parent grid and "grid_content". Later progress updates go to that
            // item.
            this.lb_fw_update = (TextBlock)((Grid)((Grid)(btn.Parent)).FindName("grid_content")).FindName("tb_status"); 
            this.pb_dev_status = (ProgressBar)((Grid)((Grid)(btn.Parent)).FindName("grid_content")).FindName("pbar");
            // The list is disabled so a second connect cannot start while this one runs.
            this.lbox_devices.IsEnabled = false;

            lb_fw_update.Text = "Connecting...";
            lb_fw_update.Visibility = Visibility.Visible;
        }

        private void ui_set_idle()
        {
            lbox_devices.IsEnabled = true;

            lb_fw_update.Visibility = Visibility.Hidden;
            pb_dev_status.Visibility = Visibility.Hidden;
            pb_dev_status.Value = 0;
        }

        public void accept_programmer_progress(object s, ProgressEvent e)
        {
            // This is raised from the flashing thread, so the update is queued onto the UI thread;
            // the bar appears on the first report.
            this.Dispatcher.BeginInvoke(new Action(() => {
                pb_dev_status.Value = e.Progress;
                if(pb_dev_status.Visibility!= Visibility.Visible)
                {
                    pb_dev_status.Visibility = Visibility.Visible;
                }
            }));
        }

        public void set_locked(bool locked)
        {
            // Invoke lets any thread call this and returns only once the change is applied.
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.lbox_devices.IsEnabled = !locked;
            }));
        }

        public void Dispose()
        {
            // The guard makes repeated Dispose calls stop discovery only once.
            if (!disposed)
            {
                disposed = true;
                port_discover_stop();
            }
        }
        private void btn_settings_Click(object sender, RoutedEventArgs e)
        {
        }
        
    }
}
