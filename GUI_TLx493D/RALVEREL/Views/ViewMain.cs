using RALVEREL.DataStructs;
using RALVEREL.Flasher;
using RALVEREL.Port;
using RALVEREL.Protocol;
using RALVEREL.Sensor;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace RALVEREL.Views
{
    /// <summary>
    /// Shows the device list, and once a device is connected, the controls beside the content.
    /// The program hands in its factories and hooks before the view is shown.
    /// </summary>
    public class ViewMain : UserControl
    {
        public IPortManager PortManager { get; set; }
        public Func<ISensorFrontent> FactorysensorFrontend { get; set; }
        public Func<SensorBackend[]> FactorySensorBackends { get; set; }
        public Func<IProtocol> FactoryProtocol { get; set; }
        public Func<IFlasher> FactoryFlasher { get; set; }
        public Action<IOPipeline> ConfigureIOPipeline { get; set; }
        public Func<IOPipeline, bool> HookPreProgram { get; set; }
        public Func<IOPipeline, ResultUser> HookPostProgramPreInit { get; set; }

        public Func<IViewControls> FactoryViewControls { get; set; }
        /// <summary>
        /// May be null: the controls then run without content.
        /// </summary>
        public Func<IOPipeline, IViewContent> FactoryViewContent { get; set; }

        public String device_name_format { get; set; } = "{0}";
        public BitmapImage device_icon { get; set; }

        private ViewDevices view_devices;
        private IViewControls view_controls;
        private IOPipeline io_pipeline;

        /// <summary>
        /// Call once the factories are set.
        /// </summary>
        public void show_devices()
        {
            if (view_devices == null)
            {
                view_devices = new ViewDevices();
                view_devices.view_main = this;
                view_devices.device_name_format = device_name_format;
                view_devices.device_icon = device_icon;
                view_devices.version_fw = parse_version(Properties.Resources.FIRMWARE_VERSION);
                view_devices.dev_connected_delegate = on_device_connected;
            }
            Content = view_devices;
            view_devices.port_discover_start();
        }

        /// <summary>
        /// "major.minor.build" with an optional "-suffix", as VersionSoftware.ToString writes it.
        /// </summary>
        private static VersionSoftware parse_version(string text)
        {
            string[] parts = text.Split(new[] { '-' }, 2);
            string[] numbers = parts[0].Split('.');
            return new VersionSoftware(byte.Parse(numbers[0]), byte.Parse(numbers[1]), ushort.Parse(numbers[2]), parts.Length > 1 ? parts[1] : null);
        }

        private void on_device_connected(IOPipeline ios)
        {
            io_pipeline = ios;
            ViewLayout layout = new ViewLayout();

            view_controls = FactoryViewControls();
            view_controls.IOPipeline = ios;
            IViewContent content = FactoryViewContent?.Invoke(ios);
            view_controls.view_content = content;
            view_controls.DisconnectDelegate += on_disconnect;

            layout.placeholder_control.Children.Add((UIElement)view_controls);
            if (content is UIElement)
            {
                layout.placeholder_content.Children.Add((UIElement)content);
            }

            ios.ThreadRX0.ReadFrequency += layout.accept_read_frequency;
            ios.ThreadRX0.DropFrequency += layout.accept_drop_frequency;
            ios.ThreadRX0.BufferSize += layout.accept_buffer_size;
            ios.ThreadRX0.ReadLongFrequency += layout.accept_read_long;

            Content = layout;
            view_controls.on_init();
        }

        private void on_disconnect(object sender, EventArgs e)
        {
            // A second click while the pipeline is being torn down finds the controls closed.
            if (view_controls == null)
            {
                return;
            }
            view_controls.on_close();
            view_controls = null;
            destroy_pipeline(() => Dispatcher.BeginInvoke(new Action(show_devices)));
        }

        /// <summary>
        /// destroy joins the data threads, whose handlers wait for this UI thread, so it runs on a
        /// thread of its own; then_done follows on that thread.
        /// </summary>
        private void destroy_pipeline(Action then_done)
        {
            IOPipeline ios = io_pipeline;
            io_pipeline = null;
            Thread thread = new Thread(() =>
            {
                ios?.destroy();
                then_done?.Invoke();
            });
            thread.Name = "Disconnect from Device";
            thread.Start();
        }

        /// <summary>
        /// Called when the program closes.
        /// </summary>
        public void on_exit()
        {
            view_devices?.Dispose();
            destroy_pipeline(null);
        }
    }
}
