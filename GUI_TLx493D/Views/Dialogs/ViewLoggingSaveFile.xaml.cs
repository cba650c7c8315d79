/*
 * Shows a small dialog that takes a comment and writes logging data to a file the user picks. The
 * factory builds a fixed-size window holding this control. The logging_data setter must be given
 * data before the save button is clicked, because btn_save_Click reads it without a null check. On
 * a confirmed save the comment is attached, the file is written and the host window closes; on
 * failure the error is logged and shown, and the window stays open.
 */
using RALVEREL.DataStructs;
using RALVEREL.Misc;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GUI_TLx493D.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for ViewLoggingSaveFile.xaml
    /// </summary>
    public partial class ViewLoggingSaveFile : UserControl
    {
        public ViewLoggingSaveFile()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Write-only backing field. Only the logging_data setter assigns it, so it is null until a
        /// caller sets it.
        /// </summary>
        private ILoggingData _logging_data;
        /// <summary>
        /// Chart Data to save.
        /// </summary>
        public ILoggingData logging_data { set { _logging_data = value; } }

        // factory method starting parent window with control
        public static Window factory()
        {
            return new Window()
            {
                Width = 300,
                Height = 300,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Title = "Save Log to File",
                Content = new ViewLoggingSaveFile()
            };
        }

        // save log to file
        private void btn_save_Click(object sender, RoutedEventArgs e)
        {
            // dialog mimics standard save dialog
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "CSV File (*.csv)|*.csv|All types (*.*)|*.*";
            // With AddExtension off, the dialog does not append .csv to the chosen name.
            dialog.AddExtension = false;
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // The suggested file name comes from the logging data itself.
            dialog.FileName = _logging_data.filename();

            // ShowDialog returns a nullable bool, so both cancel (false) and null skip the save.
            if (true == dialog.ShowDialog())
            {
                try
                {
                    // filter comment
                    _logging_data.set_comment(tbox_comment.Text.Replace(';', '.'));
                    // save file
                    _logging_data.save_to_file(dialog.FileName);
                    // close window
                    (this.Parent as Window)?.Close();
                }
                catch (Exception err)
                {
                    // Any exception from set_comment or save_to_file lands here. The window is not
                    // closed, so the user can try again.
                    RALVEREL.Misc.Log.error("[ViewCharts] Failed to save log to file: " + err.Message);
                    MessageBox.Show("An error occured during file save: " + err.Message, "File Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
