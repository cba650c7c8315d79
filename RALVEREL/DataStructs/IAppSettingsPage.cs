/*
 * Defines a settings page whose named values are read and written through an indexer, and the
 * event arguments carrying page name, setting name and value.
 */
using System;

namespace RALVEREL.DataStructs
{
    public class AppSettingsChangedArgs : EventArgs
    {
        public AppSettingsChangedArgs(string page_name, string setting_name, object setting_value)
        {
            PageName    = page_name;
            SettingName = setting_name;
            SettingValue = setting_value;
        }

        public string PageName { get; private set; }
        public string SettingName { get; private set; }
        public object SettingValue { get; private set; }

    }

    public interface IAppSettingsPage
    {
        void on_open();

        string PageName { get; }

        object this[string name]
        {
            get;
            set;
        }

        event EventHandler <AppSettingsChangedArgs> EventValueChanges; 
    }
}
