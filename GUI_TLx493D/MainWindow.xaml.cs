using RALVEREL.Flasher;
using RALVEREL.Port;
using RALVEREL.Protocol;
using RALVEREL.Sensor;
using GUI_TLx493D.Views;
using System.ComponentModel;
using System.Windows;

namespace GUI_TLx493D
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: hands the program's factories to ViewMain.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            view_main.PortManager = new PortManagerSerial();
            // A new frontend and backends per connection, since a pipeline binds them.
            view_main.FactorysensorFrontend = () => new TLx493D();
            view_main.FactorySensorBackends = () => new SensorBackend[] { new PlatformSerialBackend(), new TLx493DBackend(new TLx493DConfig()) };
            view_main.FactoryProtocol = () => new ProtocolSerial();
            view_main.FactoryFlasher = () => new FlasherSegger();
            view_main.FactoryViewControls = () => new ViewControls();
            view_main.FactoryViewContent = ios => new ViewContent(ios);
            view_main.device_name_format = "TLx493D board on {0}";
            view_main.show_devices();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            view_main.on_exit();
        }
    }
}
