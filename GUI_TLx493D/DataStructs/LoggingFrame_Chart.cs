using static RALVEREL.Sensor.TLx493D;

namespace GUI_TLx493D.DataStructs
{
    /// <summary>
    /// Data structure to store the required parameters for the logging operations
    /// </summary>
    public struct LoggingFrame_Chart
    {
        /// <summary>
        /// x_magnetic field in mT.
        /// </summary>
        public float x_mT;

        /// <summary>
        /// y_magnetic field in mT.
        /// </summary>
        public float y_mT;

        /// <summary>
        /// z magnetic field in mT.
        /// </summary>
        public float z_mT;

        /// <summary>
        /// x_magnetic field in LSB.
        /// </summary>
        public short x_LSB;

        /// <summary>
        /// y_magnetic field in LSB.
        /// </summary>
        public short y_LSB;

        /// <summary>
        /// z magnetic field in LSB.
        /// </summary>
        public short z_LSB;

        /// <summary>
        /// Temperature in Degree Celsius.
        /// </summary>
        public float temp_C;

        /// <summary>
        /// The mode of the measurement.
        /// </summary>
        public Mode mode;
    }
}
