using RALVEREL.DataStructs;
using System;
using System.Collections.Generic;

namespace GUI_TLx493D
{
    /// <summary>
    /// The "flash" settings page: always_flash makes the device list program the firmware on every
    /// connect. It is off at start.
    /// </summary>
    public class AppSettingsPageFlash : IAppSettingsPage
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>() { { "always_flash", false } };

        public string PageName { get { return "flash"; } }

        public event EventHandler<AppSettingsChangedArgs> EventValueChanges;

        public object this[string name]
        {
            get { return values[name]; }
            set
            {
                values[name] = value;
                EventValueChanges?.Invoke(this, new AppSettingsChangedArgs(PageName, name, value));
            }
        }

        public void on_open()
        {
        }
    }
}
