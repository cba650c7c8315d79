/*
 * Drives a TLx493D magnetic sensor through pluggable be_* delegates. The class keeps a cached copy
 * of the sensor's type, mode, range, low-power frequency and wake-up state, and changes each one
 * only when the matching backend call returns OK. Init stops readout, detects the type, selects
 * the conversion coefficients, sets MCM mode and, for range-capable types, returns to Full range.
 * Group masks built from the SensorType bits decide which commands a type accepts; a rejected
 * command returns BAD_COMMAND and nothing is sent. Properties such as frequency, linear range and
 * ADC times are computed only from this cached state, and every range change pushes fresh
 * coefficients to the backend.
 */
using RALVEREL.DataStructs;
using System;
using RALVEREL.Misc;

namespace RALVEREL.Sensor
{
    public class TLx493D : ISensorFrontent
    {
        /// <summary>
        /// linear_range_mT returns these mT limits. linear_range_LSB recomputes its count from them
        /// with the current coefficient instead of reading the _LSB constants, e.g. 160 / 0.13 ≈
        /// 1230.8.
        /// </summary>
        private const double MAX_LINEAR_TLV_mT = 130.0;
        private const double MAX_LINEAR_TLV_LSB = 1326;
        private const double MAX_LINEAR_TLE_TLI_FULL_mT = 160.0;
        private const double MAX_LINEAR_TLE_TLI_FULL_LSB = 1230;
        private const double MAX_LINEAR_TLE_TLI_X2_mT = 100.0;
        private const double MAX_LINEAR_TLE_TLI_X2_LSB = 1538;
        private const double MAX_LINEAR_TLE_TLI_X4_mT = 50.0;
        private const double MAX_LINEAR_TLE_TLI_X4_LSB = 1538;

        private const float LSB_TO_mT_COEF_TLV_8bit = 1.56f; // this is 8bit LSB coeficient
        /// <summary>
        /// TLV readings use this factor, so 1000 LSB converts to 98 mT.
        /// </summary>
        private const float LSB_TO_mT_COEF_TLV_12bit = 0.098f;
        /// <summary>
        /// Each narrower range halves the factor, so 1000 LSB reads 130, 65 or 32.5 mT at Full, X2
        /// and X4.
        /// </summary>
        private const float LSB_TO_mT_COEF_TLE = 0.13f;
        private const float LSB_TO_mT_COEF_TLE_X2 = 0.065f;
        private const float LSB_TO_mT_COEF_TLE_X4 = 0.0325f;

        /// <summary>
        /// Temperature is (LSB + offset) * coef + 25, so the negated offset is the count that reads
        /// 25 °C: 340 LSB for TLV and 1210 LSB for TLE/TLI.
        /// </summary>
        private const float LSB_to_C_off_TLV = -340.0f;
        private const float LSB_to_C_coef_TLV = 1.1f;
        private const float LSB_to_C_off_TLE = -1210.0f;
        private const float LSB_to_C_coef_TLE = 0.28f;

        /// <summary>
        /// These are the active coefficients, chosen from the type and range by
        /// update_data_convert_coeficients. They stay zero until a type is detected, and are set to
        /// zero again for an unknown type.
        /// </summary>
        public float LSB_to_mT_coef;
        public float LSB_to_C_corf;
        public float LSB_to_C_off;

        /// <summary>
        /// SensorType values are distinct bits, so each group is an OR mask and membership is a
        /// nonzero AND. This mask and GROUP_X2 are 2|4|8 = 14, GROUP_X4 is 8 and GROUP_WU is 12;
        /// TLV_A1B6 (1) and UNKNOWN (0) fall outside every group.
        /// </summary>
        public static readonly int GROUP_coef_TLE_A2B6 = (( (int)SensorType.TLE_A2B6)|((int)SensorType.TLE_W2B6)|( (int)SensorType.TLI_W2BW));
        public static readonly int GROUP_X2 = (( (int)SensorType.TLE_A2B6)|((int)SensorType.TLE_W2B6)|( (int)SensorType.TLI_W2BW));
        public static readonly int GROUP_X4 = ((int)SensorType.TLI_W2BW);
        public static readonly int GROUP_WU = (((int)SensorType.TLE_W2B6)|( (int)SensorType.TLI_W2BW));
        public static readonly int GROUP_LowPower_Freq = (((int)SensorType.TLE_A2B6)|((int)SensorType.TLE_W2B6)|((int)SensorType.TLI_W2BW));

        /// <summary>
        /// The backend sends a member's position as a byte, Freq770 = 0 through FreqA2B6_slow = 9,
        /// so reordering the members changes the command sent. The frequency property maps each
        /// member to Hz.
        /// </summary>
        public enum LowPowerFrequency
        {
            Freq770, // temp freq (TLE, TLI)
            Freq97, // meas freq (TLE, TLI)
            Freq24, // meas freq (TLE, TLI)
            Freq12, // meas freq (TLE, TLI)
            Freq6, // meas freq (TLE, TLI)
            Freq3, // meas freq (TLE, TLI)
            Freq04, // meas freq (TLE, TLI)
            Freq005, // meas freq (TLE, TLI)

            /* TLx493D_A2B6 */
            FreqA2B6_fast,
            FreqA2B6_slow,
        }

        public enum Mode
        {
            MCM,
            ULTRA_LOW_POWER,
            LOW_POWER,
            FAST,
        }

        public enum Range
        {
            Full,
            X2,
            X4,
        }

        /// <summary>
        /// The backend casts the device's type byte straight to this enum, so these values must
        /// equal the codes the device reports.
        /// </summary>
        public enum SensorType
        {
            UNKNOWN = 0,
            TLV_A1B6 = 1,
            TLE_A2B6 = 2,
            TLE_W2B6 = 4,
            TLI_W2BW = 8
        }

        /// <summary>
        /// This flag is set or cleared only after a start or stop succeeds.
        /// </summary>
        bool _readout;

        /// <summary>
        /// Before any command succeeds these hold the enum defaults: UNKNOWN, MCM, Full, Freq770,
        /// with wake-up off.
        /// </summary>
        protected volatile SensorType _type;
        private Mode _mode;
        private volatile Range _range;
        protected LowPowerFrequency _low_power_freq;
        private bool _WU_enabled;

        /// <summary>
        /// This event is raised with null event args after each successful readout_stop, including
        /// the calls made by Init and Cleanup.
        /// </summary>
        public EventHandler ReadoutStopped;

        /// <summary>
        /// The hooks are invoked without null checks, so each one must be assigned before a method
        /// that uses it runs, or a NullReferenceException is thrown.
        /// </summary>
        public Func<Tuple<SensorResultType, VersionSoftware>> be_get_firmware;
        public Func<Tuple<SensorResultType, SensorType>> be_update_sensor_type;
        public Action<float, float, float> be_update_conficients;

        public Func<SensorResultType> be_readout_start;
        public Func<SensorResultType> be_readout_stop;

        public Func<Mode, SensorResultType> be_mode_set;
        public Func<SensorResultType> be_set_WU_DISABLE;
        public Func<LowPowerFrequency, SensorResultType> be_low_power_frequency_set;
        public Func<WUConfig, SensorResultType> be_set_WU_ENABLE;

        public Func<SensorResultType> be_set_X1;
        public Func<SensorResultType> be_set_X2;
        public Func<SensorResultType> be_set_X4;



        /// <summary>
        /// Type detection must come before the coefficients and the group check, because both read
        /// _type. Every failure is logged and returns the same user-facing error.
        /// </summary>
        public virtual ResultUser Init()
        {
            // default Sensor result when unknown
            var sensor_result = ResultUser.Error("Failed to initialize device. Please disconnect and reconnect the device.");

            // Reset is already stopped, we need to communicate, so stop the readout
            var result = readout_stop();
            if (result.isError())
            {
                Log.error($"[{ToString()}][Init] Readout Stop: {result}");
                return sensor_result;
            }

            // Detect Sensor Type
            result = update_sensor_type();
            if (result.isError())
            {
                Log.error($"[{ToString()}][Init] Update Sensor Type: {result}");
                return sensor_result;
            }

            // This uses the current _range; for the X2 group, set_X1 below replaces that range and
            // recomputes the coefficients for Full.
            update_data_convert_coeficients();

            // set the default measurement mode: MCM 
            result = mode_set(Mode.MCM);
            if (result.isError())
            {
                Log.error($"[{ToString()}][Init] Set Mode MCM: {result}");
                return sensor_result;
            }

            // Range-capable types are reset to Full, so a range left over from earlier use does
            // not survive Init. For TLV the range is left untouched.
            if (in_GROUP_X2)
            {
                result = set_X1();
                if (result.isError())
                {
                    Log.error($"[sensor init {ToString()}] Set X1: {result}");
                    return sensor_result;
                }
            }

            // All good, return success
            return ResultUser.Success;
        }

        #region Public Properties and Methods

        public SensorType type => _type;

        public Mode mode => _mode;

        public bool in_GROUP_coef_TLE_A2B6
        {
            get
            {
                // For example, TLE_W2B6 (4) & 14 = 4 gives true, while TLV_A1B6 (1) & 14 = 0 gives
                // false.
                return ((((int)type) & GROUP_coef_TLE_A2B6) != 0);
            }
        }

        public bool in_GROUP_X2
        {
            get
            {
                return ((((int)type) & GROUP_X2) != 0);
            }
        }

        public bool in_GROUP_X4
        {
            get
            {
                return ((((int)type) & GROUP_X4) != 0);
            }
        }

        public bool in_GROUP_WU
        {
            get
            {
                return ((((int)type) & GROUP_WU) != 0);
            }
        }

        public bool in_GROUP_LowPower_Freq
        {
            get
            {
                return ((((int)type) & GROUP_LowPower_Freq) != 0);
            }
        }

        /// <summary>
        /// TLV reports a fixed 130 mT whatever the cached range. TLE/TLI report a limit chosen by
        /// range, and an unknown type reports 0.
        /// </summary>
        public double linear_range_mT
        {
            get
            {
                if (_type == SensorType.TLV_A1B6)
                {
                    return MAX_LINEAR_TLV_mT;
                }
                if (in_GROUP_coef_TLE_A2B6)
                {
                    switch (range)
                    {
                        case Range.Full:
                            return MAX_LINEAR_TLE_TLI_FULL_mT;
                        case Range.X2:
                            return MAX_LINEAR_TLE_TLI_X2_mT;
                        case Range.X4:
                            return MAX_LINEAR_TLE_TLI_X4_mT;
                    }
                }

                return 0.0;
            }
        }

        public double linear_range_LSB
        {
            get
            {
                // The limit is divided by the current coefficient, e.g. TLE at X2 gives 100 /
                // 0.065 ≈ 1538.5. With an unknown type both values are zero, so the result is NaN.
                return mT2LSB(linear_range_mT);
            }
        }

        public Range range => _range;

        public override string ToString()
        {
            // The Init log lines use these names as their prefix; any undefined value prints
            // "UNKNOWN".
            switch (_type)
            {
                case SensorType.TLV_A1B6:
                    return "TLV493D-A1B6";
                case SensorType.TLE_A2B6:
                    return "TLE493D-A2B6";
                case SensorType.TLE_W2B6:
                    return "TLE493D-W2B6/-P2B6";
                case SensorType.TLI_W2BW:
                    return "TLI493D-W2BW";
            }
            return "UNKNOWN";
        }

        #endregion

        #region Backend to be redefined methods
        public virtual void Cleanup()
        {
            // The stop result is discarded, and ReadoutStopped fires only if the stop succeeds.
            readout_stop();
        }

        #endregion

        #region Sensor Conversions
        /// <summary>
        /// Both directions use the active coefficient, e.g. TLE at Full: 1000 LSB → 130 mT, and 130
        /// mT → 1000 LSB.
        /// </summary>
        public double LSB2mT(Int16 value_LSB) { return value_LSB * LSB_to_mT_coef; }
        public double mT2LSB(double value_mT) { return value_mT / LSB_to_mT_coef; }

        /// <summary>
        /// For TLE: 1310 LSB → (1310 − 1210) × 0.28 + 25 = 53 °C. For TLV: 440 LSB → 100 × 1.1 + 25
        /// = 135 °C.
        /// </summary>
        public double LSB2Temperature(Int16 value_LSB) { return (value_LSB + LSB_to_C_off) * LSB_to_C_corf + 25.0f; }
        #endregion

        #region Sensor Info Commands and Properties

        public SensorResultType get_firmware(out VersionSoftware firmware)
        {
            var res = be_get_firmware();
            // firmware takes whatever Item2 the backend returned, even when Item1 is not OK.
            firmware = res.Item2;
            return res.Item1;
        }

        private SensorResultType update_sensor_type()
        {
            var res = be_update_sensor_type();
            var result = res.Item1;
            var sensor_type = res.Item2;

            // A failed query sets the type to UNKNOWN. That removes the sensor from every group
            // and gives zero coefficients on the next update.
            _type = (result == SensorResultType.OK) ? sensor_type : SensorType.UNKNOWN;
            return result;
        }

        /// <summary>
        /// TLV ignores the range. For TLE/TLI only the field factor depends on the range, and the
        /// temperature factor and offset stay the same. The chosen values are pushed through
        /// be_update_conficients so backend-decoded readings use the same scaling as LSB2mT. This
        /// runs after type detection and after each successful range change.
        /// </summary>
        private void update_data_convert_coeficients()
        {
            if (SensorType.TLV_A1B6 == _type)
            {
                LSB_to_mT_coef = LSB_TO_mT_COEF_TLV_12bit;
                LSB_to_C_corf = LSB_to_C_coef_TLV;
                LSB_to_C_off = LSB_to_C_off_TLV;
            }
            else if (in_GROUP_coef_TLE_A2B6)
            {

                switch (_range)
                {
                    case Range.X2:
                        LSB_to_mT_coef = LSB_TO_mT_COEF_TLE_X2;
                        break;
                    case Range.X4:
                        LSB_to_mT_coef = LSB_TO_mT_COEF_TLE_X4;
                        break;
                    default:
                        LSB_to_mT_coef = LSB_TO_mT_COEF_TLE;
                        break;
                }
                LSB_to_C_corf = LSB_to_C_coef_TLE;
                LSB_to_C_off = LSB_to_C_off_TLE;
            }
            else
            {
                LSB_to_mT_coef = 0;
                LSB_to_C_corf = 0;
                LSB_to_C_off = 0;
            }

            // The backend hook is called even for an unknown type, passing zeros.
            be_update_conficients(LSB_to_mT_coef, LSB_to_C_corf, LSB_to_C_off);
        }

        #endregion


        #region Sensor Readout Commands and Properties
        public SensorResultType readout_start()
        {
            var result = be_readout_start();
            if (result == SensorResultType.OK)
            {
                // The flag is set only on OK, so a failed start leaves readout reporting the
                // earlier state.
                _readout = true;
            }
            return result;
        }

        public SensorResultType readout_stop()
        {
            var result = be_readout_stop();
            if (result == SensorResultType.OK)
            {
                _readout = false;
                ReadoutStopped?.Invoke(this, null);
            }
            return result;
        }

        public LowPowerFrequency low_power_frequency => _low_power_freq;

        /// <summary>
        /// Returns Hz from the cached type, mode, range and low-power setting. TLE/TLI in
        /// ULTRA_LOW_POWER match no case and return 0, as does an unknown type. For example, TLE in
        /// FAST at X2 returns 4200.
        /// </summary>
        public double frequency
        {
            get
            {

                if (type == SensorType.TLV_A1B6)
                {
                    switch (mode)
                    {
                        case Mode.ULTRA_LOW_POWER:
                            return 10;
                        case Mode.LOW_POWER:
                            return 100;
                        case Mode.FAST:
                            return 3300;
                        case Mode.MCM:
                            return 1000;
                        default:
                            return 0;
                    }
                }
                else if (in_GROUP_coef_TLE_A2B6)
                {
                    switch (mode)
                    {
                        case Mode.MCM:
                            return 1000;
                        case Mode.FAST:
                            switch (range)
                            {
                                case Range.Full:
                                    return 5700;
                                case Range.X2:
                                    return 4200;
                                case Range.X4:
                                    return 3200;
                            }
                            break;
                        case Mode.LOW_POWER:
                            // LOW_POWER for TLE/TLI reads the frequency cached by
                            // low_power_frequency_set, which is Freq770 (770 Hz) until one is set.
                            switch (_low_power_freq)
                            {
                                case LowPowerFrequency.Freq770:
                                    return 770;
                                case LowPowerFrequency.Freq97:
                                    return 97;
                                case LowPowerFrequency.Freq24:
                                    return 24;
                                case LowPowerFrequency.Freq12:
                                    return 12;
                                case LowPowerFrequency.Freq6:
                                    return 6;
                                case LowPowerFrequency.Freq3:
                                    return 3;
                                case LowPowerFrequency.Freq04:
                                    return 0.4;
                                case LowPowerFrequency.Freq005:
                                    return 0.05;
                                case LowPowerFrequency.FreqA2B6_fast:
                                    return 160;
                                case LowPowerFrequency.FreqA2B6_slow:
                                    return 10;
                            }
                            break;
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Time in microseconds of ADC integration in MCM mode for Bx component
        /// </summary>
        public double ADC_time_Bx_us
        {
            // This throws for TLE_A2B6/TLE_W2B6 at X4 and for an unknown type. set_X4 only accepts
            // TLI, so the X4 case can only be reached that way.
            get
            {
                if (SensorType.TLV_A1B6 == type)
                {
                    return 67.5;
                }
                else if (SensorType.TLI_W2BW == type)
                {
                    switch (range)
                    {
                        case Range.Full:
                            return 43.0;
                        case Range.X2:
                            return 59.0;
                        case Range.X4:
                            return 51.0;
                    }
                }
                else if (in_GROUP_coef_TLE_A2B6)
                {
                    switch (range)
                    {
                        case Range.Full:
                            return 45.0;
                        case Range.X2:
                            return 65.0;
                    }
                }
                throw new Exception($"ADC integration time for Bx unknown for sensor={ToString()} mode={mode} range={range}");
            }
        }

        /// <summary>
        /// Time in microseconds of ADC integration in MCM mode for temperature component
        /// </summary>
        public double ADC_time_Temperature_us
        {
            // The temperature time depends on the type only, never on the range, and an unknown
            // type throws.
            get
            {
                if (SensorType.TLV_A1B6 == type)
                {
                    return 67.5;
                }
                else if (SensorType.TLI_W2BW == type)
                {
                    return 43.0;
                }
                else if (SensorType.TLE_A2B6 == type || SensorType.TLE_W2B6 == type)
                {
                    return 45;
                }
                throw new Exception($"ADC integration time for Temperature unknown for sensor={ToString()} mode={mode} range={range}");
            }
        }

        /// <summary>
        /// Time in microseconds of ADC integration in MCM mode (3 * Bx + temperature)
        /// </summary>
        public double ADC_time_us
        {
            // For example, TLI at Full gives 3 × 43 + 43 = 172 µs, and TLV gives 4 × 67.5 = 270
            // µs. This throws whenever either of the two times it reads throws.
            get
            {
                return 3 * ADC_time_Bx_us + ADC_time_Temperature_us;
            }
        }

        public bool readout => _readout;
        #endregion


        #region specific Commands and Properties

        /// <summary>
        /// Sets Sensor mode.
        /// </summary>
        /// <param name="mode">The mode to set.</param>
        /// <returns></returns>
        public virtual SensorResultType mode_set(Mode mode)
        {
            // There is no group check here; every mode is forwarded, and frequency reads the
            // cached _mode only after a successful set.
            SensorResultType result = be_mode_set(mode);
            if (SensorResultType.OK == result)
            {
                _mode = mode;
            }
            return result;
        }

        public bool WU_enabled => _WU_enabled;

        public SensorResultType set_WU_DISABLE()
        {
            // Only TLE_W2B6 and TLI_W2BW are accepted. Any other type gets BAD_COMMAND without a
            // command being sent.
            if (!in_GROUP_WU)
            {
                return SensorResultType.BAD_COMMAND;
            }

            var result = be_set_WU_DISABLE();
            if (SensorResultType.OK == result)
            {
                _WU_enabled = false;
            }
            return result;
        }

        /// <summary>
        /// Sets The Low Power Frequency for sensor types TLE A2B6
        /// </summary>
        /// <param name="freq">Frequency to be set</param>
        /// <returns>SensorResultType</returns>
        public SensorResultType low_power_frequency_set(LowPowerFrequency freq)
        {
            // Gated on the TLE/TLI coefficient group, so TLV gets BAD_COMMAND without a command
            // being sent.
            if (!in_GROUP_coef_TLE_A2B6)
            {
                return SensorResultType.BAD_COMMAND;
            }

            var result = be_low_power_frequency_set(freq);
            if (SensorResultType.OK == result)
            {
                _low_power_freq = freq;
            }
            return result;
        }

        public SensorResultType set_WU_ENABLE(WUConfig config)
        {
            // This uses the same gate as set_WU_DISABLE. The backend sends only the low 12 bits of
            // each threshold.
            if (!in_GROUP_WU)
            {
                return SensorResultType.BAD_COMMAND;
            }

            var result = be_set_WU_ENABLE(config);
            if (SensorResultType.OK == result)
            {
                _WU_enabled = true;
            }
            return result;
        }

        /// <summary>
        /// Unlike set_X2 and set_X4, this has no group check, so the command reaches any type
        /// including TLV. On OK the coefficients are recomputed, which for TLV leaves them
        /// unchanged.
        /// </summary>
        public SensorResultType set_X1()
        {
            var result = be_set_X1();
            if (SensorResultType.OK == result)
            {
                _range = Range.Full;
                update_data_convert_coeficients();
            }
            return result;
        }
        public SensorResultType set_X2()
        {
            // Only the TLE/TLI group may switch to X2; the new coefficient takes effect only after
            // the backend confirms.
            if (in_GROUP_X2)
            {
                var result = be_set_X2();
                if (SensorResultType.OK == result)
                {
                    _range = Range.X2;
                    update_data_convert_coeficients();
                }
                return result;
            }
            return SensorResultType.BAD_COMMAND;
        }

        public SensorResultType set_X4()
        {
            // Only TLI_W2BW is in GROUP_X4, so both TLE types get BAD_COMMAND here.
            if (in_GROUP_X4)
            {
                var result = be_set_X4();
                if (SensorResultType.OK == result)
                {
                    _range = Range.X4;
                    update_data_convert_coeficients();
                }
                return result;
            }
            return SensorResultType.BAD_COMMAND;
        }

        /// <summary>
        /// These are low and high wake-up thresholds per axis, in raw LSB. The backend keeps only
        /// the low 12 bits of each one.
        /// </summary>
        public struct WUConfig
        {
            public Int16 xl;
            public Int16 xh;
            public Int16 yl;
            public Int16 yh;
            public Int16 zl;
            public Int16 zh;
        }
        #endregion
    }
}
