using System;

namespace RALVEREL.Views
{
    /// <summary>
    /// The control panel ViewMain shows beside the content once a device is connected. Set
    /// IOPipeline, then view_content, then call on_init.
    /// </summary>
    public interface IViewControls
    {
        RALVEREL.DataStructs.IOPipeline IOPipeline { get; set; }

        IViewContent view_content { get; set; }

        void on_init();

        void on_close();

        event EventHandler DisconnectDelegate;
    }
}
