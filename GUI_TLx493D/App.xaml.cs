/*
 * Starts logging and registers the flash settings page before base startup handling raises the
 * Startup event, and stops logging before base exit handling runs.
 */
using RALVEREL.DataStructs;
using RALVEREL.Misc;
using System.Windows;

namespace GUI_TLx493D
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            Log.app_name = "GUI_TLx493D";
            Log.start();
            AppSettings.AddPage(new AppSettingsPageFlash());
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Log.stop();
            base.OnExit(e);
        }
    }
}
