using RALVEREL.DataStructs;

namespace RALVEREL.Sensor
{
    //to be implemented by application for e.g. creating GUI
    public interface ISensorFrontent
    {
        ResultUser Init();

        /// <summary>
        /// IOPipeline.destroy calls this first, before backend cleanup and thread shutdown.
        /// </summary>
        void    Cleanup();
    }
}
