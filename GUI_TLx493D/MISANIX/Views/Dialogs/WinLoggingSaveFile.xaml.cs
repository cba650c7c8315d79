/*
 * A dialog that lets the user pick a target file and writes logging data to it through a
 * caller-supplied delegate, passing along the comment typed in the dialog. The window closes only
 * after a successful write; any exception is logged and shown in a message box, and the dialog
 * stays open.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace MISANIX.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for WinLoggingSaveFile.xaml
    /// </summary>
    public partial class WinLoggingSaveFile : Window
    {
        public String FilenameDefault = "logging_data.csv";

        /// <summary>
        /// Set by the caller; it receives the open writer and the cleaned comment and produces the
        /// file content.
        /// </summary>
        public Action<StreamWriter, String> WriteToFileDelegate;

        public WinLoggingSaveFile()
        {
            InitializeComponent();
        }

        private void btn_save_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "CSV File (*.csv)|*.csv|All types (*.*)|*.*";
            // The file name is used exactly as entered, without appending ".csv".
            dialog.AddExtension = false;
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            dialog.FileName = FilenameDefault;
            
            // ShowDialog returns a nullable bool, so only an explicit true (not false or null)
            // continues.
            if (true == dialog.ShowDialog())
            {
                try
                {
                    // The file is overwritten rather than appended to, and it is created even when
                    // no delegate is set, leaving it empty.
                    using (StreamWriter file = new StreamWriter(dialog.FileName, false, Encoding.UTF8))
                    {
                        // Semicolons in the comment become periods, e.g. "run 1; warm" becomes
                        // "run 1. warm".
                        WriteToFileDelegate?.Invoke(file, tbox_comment.Text.Replace(';','.'));
                    }
                    this.Close();
                } catch(Exception ex)
                {
                    RALVEREL.Misc.Log.error("[ViewLoggingSaveFile] Failed to save log to file: " + ex.Message);
                    MessageBox.Show("An error occured during file save: " + ex.Message, "File Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            
        }
    }
}
