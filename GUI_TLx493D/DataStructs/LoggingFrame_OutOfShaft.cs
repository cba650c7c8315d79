namespace GUI_TLx493D.DataStructs
{
    /// <summary>
    /// Data structure to store the required parameters for the logging operations
    /// </summary>
    public struct LoggingFrame_OutOfShaft
    {
        /// <summary>
        /// x_magnetic field in mT.
        /// </summary>
        public double x_mT;

        /// <summary>
        /// y_magnetic field in mT.
        /// </summary>
        public double y_mT;

        /// <summary>
        /// z magnetic field in mT.
        /// </summary>
        public double z_mT;

        /// <summary>
        /// angle_uncalibrated
        /// </summary>
        public double angle_uncal;

        /// <summary>
        /// Angle_calibrated
        /// </summary>
        public double angle_cal;

        /// <summary>
        /// B0_offset
        /// </summary>
        public double B0_offset;

        /// <summary>
        /// B1_offset
        /// </summary>
        public double B1_offset;

        /// <summary>
        /// Phase_corr
        /// </summary>
        public double phase_corr;

        /// <summary>
        /// amplitude ratio
        /// </summary>
        public double amp_ratio;

        /// <summary>
        /// Calibration performed;
        /// </summary>
        public bool cal;

        /// <summary>
        /// Automatic Calibration flag
        /// </summary>
        public bool autocal;
    }
}
