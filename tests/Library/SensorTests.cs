/*
 * Exercises the TLx493D frontend and its backend. It checks how the frontend's be_ command fields
 * bind to backend methods and how config defaults behave. Through a LinkRig with a fake board it
 * also covers Init, per-chip command gating, outgoing headers and payloads, cached state after
 * accepted or failed replies, and the conversion, frequency and ADC-time tables. The chip type
 * comes from the byte passed to the rig's Init, and Run turns a row's string into a frontend call
 * so one theory can cover many commands. The last test feeds a raw reading packet straight to the
 * backend and checks the decoded frame.
 */
using System;
using System.Linq;
using RALVEREL.DataStructs;
using RALVEREL.Sensor;
using Xunit;
using static RALVEREL.Sensor.SensorResultType;

namespace RALVEREL.Tests
{
    /// <summary>Binding frontends to backends, SensorConfig defaults, the TLx493D frontend and TLx493DBackend.</summary>
    public class SensorTests
    {
        [Fact]
        public void EveryFrontendCommandIsBoundToOneOfTheBackends()
        {
            var s = new TLx493D();
            // The platform backend supplies the firmware command and TLx493DBackend the rest;
            // together they must leave no be_ field null.
            SensorBackend.bind_sensor_backends_to_frontent(new SensorBackend[] { new PlatformSerialBackend(), new TLx493DBackend(new TLx493DConfig()) }, s);
            Assert.All(typeof(TLx493D).GetFields().Where(f => f.Name.StartsWith("be_")), f => Assert.NotNull(f.GetValue(s)));
        }

        [Fact]
        public void CommandsNoBackendImplementsAreReportedWithTheirSignature()
        {
            // With only the platform backend, each command it lacks is listed with return type,
            // name and full parameter types, while be_get_firmware, which it provides, must be
            // absent.
            var ex = Assert.Throws<SensorBackend.SensorBackendBindingException>(() =>
                SensorBackend.bind_sensor_backends_to_frontent(new SensorBackend[] { new PlatformSerialBackend() }, new TLx493D()));
            Assert.Contains("RALVEREL.Sensor.SensorResultType be_readout_start()", ex.Message);
            Assert.Contains("void be_update_conficients(System.Single,System.Single,System.Single)", ex.Message);
            Assert.DoesNotContain("be_get_firmware", ex.Message);
        }

        [Theory]
        [InlineData(typeof(FrontendPrivateField), "is not Public")]
        [InlineData(typeof(FrontendWrongSignature), "Mismatched parameters")]
        public void AMatchedFieldMustBePublicAndFitTheMethod(Type frontend, string error)
        {
            // Each fixture frontend breaks one binding rule, and the message must name which one.
            var ex = Assert.Throws<SensorBackend.SensorBackendBindingException>(() =>
                new TLx493DBackend(new TLx493DConfig()).bind_frontend((ISensorFrontent)Activator.CreateInstance(frontend)));
            Assert.Contains(error, ex.Message);
        }

        [Fact]
        public void ConfigValuesStartAtAndReturnToTheirUnderscoreDefaults()
        {
            var c = new ConfigWithDefaults();
            Assert.Equal(10, c.rate);
            Assert.Equal("cfg", c.label);
            c.rate = 3;
            c.label = "x";
            // Both the value-type and the string field must return to the defaults the object
            // started with.
            c.set_to_default();
            Assert.Equal(10, c.rate);
            Assert.Equal("cfg", c.label);
        }

        /// <summary>
        /// Maps a row's command name to a frontend call; any name not listed is parsed as a
        /// TLx493D.Mode, so FAST, MCM, LOW_POWER and ULTRA_LOW_POWER go to mode_set, and an unknown
        /// name throws from Enum.Parse.
        /// </summary>
        static SensorResultType Run(TLx493D s, string cmd)
        {
            switch (cmd)
            {
                case "X2": return s.set_X2();
                case "X4": return s.set_X4();
                case "WU_ON": return s.set_WU_ENABLE(new TLx493D.WUConfig());
                case "WU_OFF": return s.set_WU_DISABLE();
                case "LP_RATE": return s.low_power_frequency_set(TLx493D.LowPowerFrequency.Freq005);
                case "START": return s.readout_start();
                default: return s.mode_set((TLx493D.Mode)Enum.Parse(typeof(TLx493D.Mode), cmd));
            }
        }

        [Theory]
        [InlineData(1, TLx493D.SensorType.TLV_A1B6, new[] { 204, 210, 220 })]
        [InlineData(8, TLx493D.SensorType.TLI_W2BW, new[] { 204, 210, 220, 232 })]
        public void InitStopsReadoutDetectsTheChipAndSetsMcmAndFullRange(byte reply, TLx493D.SensorType type, int[] sent)
        {
            // Init(1) is detected as TLV_A1B6 and Init(8) as TLI_W2BW; only the latter also sends
            // header 232, and both end in MCM mode at full range.
            using (var rig = new LinkRig().Init(reply))
            {
                // Distinct keeps the order of first sending, so this checks both which steps ran
                // and in what order.
                Assert.Equal(sent, rig.Board.Headers.Distinct());
                Assert.Equal(type, rig.Sensor.type);
                Assert.Equal(TLx493D.Mode.MCM, rig.Sensor.mode);
                Assert.Equal(TLx493D.Range.Full, rig.Sensor.range);
            }
        }

        [Theory]
        [InlineData(204, new[] { 204 })]
        [InlineData(210, new[] { 204, 210 })]
        [InlineData(220, new[] { 204, 210, 220 })]
        [InlineData(232, new[] { 204, 210, 220, 232 })]
        public void InitStopsAtTheFirstStepTheBoardDoesNotAnswer(int silent, int[] sent)
        {
            using (var rig = new LinkRig(reply_timeout: 100))
            {
                var reply = rig.Board.Replies[silent];
                // Without its reply that step times out: the steps before it and the silent one
                // are sent, none after.
                rig.Board.Replies.Remove(silent);
                Assert.True(rig.Sensor.Init().isError);
                Assert.Equal(sent, rig.Board.Headers.Distinct());
                rig.Board.Replies[silent] = reply;
            }
        }

        [Theory]
        [InlineData(1, "X2", BAD_COMMAND)]
        [InlineData(2, "X4", BAD_COMMAND)]
        [InlineData(8, "X4", OK)]
        [InlineData(2, "WU_ON", BAD_COMMAND)]
        [InlineData(2, "WU_OFF", BAD_COMMAND)]
        [InlineData(4, "WU_ON", OK)]
        [InlineData(1, "LP_RATE", BAD_COMMAND)]
        public void CommandsForAChipOutsideTheirGroupAreRefusedUnsent(byte type, string cmd, SensorResultType expected)
        {
            // Type 1 refuses X2 and the low-power rate, type 2 refuses X4 and both wake-up
            // commands, type 8 accepts X4 and type 4 accepts wake-up.
            using (var rig = new LinkRig().Init(type))
            {
                int before = rig.Board.Headers.Length;
                Assert.Equal(expected, Run(rig.Sensor, cmd));
                // A refused command must never reach the board, so the header count grows only on
                // OK.
                Assert.Equal(expected == OK, rig.Board.Headers.Length > before);
            }
        }

        [Theory]
        [InlineData("START", 203, "")]
        [InlineData("FAST", 223, "")]
        [InlineData("LOW_POWER", 221, "")]
        [InlineData("ULTRA_LOW_POWER", 222, "")]
        [InlineData("LP_RATE", 63, "07")]
        [InlineData("X4", 234, "")]
        [InlineData("WU_OFF", 230, "")]
        public void EachCommandGoesOutWithItsHeaderAndPayload(string cmd, int header, string payload)
        {
            // Type 8 accepts every command in these rows; only the low-power rate carries a
            // payload, one byte for Freq005.
            using (var rig = new LinkRig().Init(8))
            {
                Assert.Equal(OK, Run(rig.Sensor, cmd));
                Assert.Equal(header, rig.Board.Headers.Last());
                Assert.Equal(FakeLinkBoard.Hex(payload), rig.Board.PayloadOf(header));
            }
        }

        [Fact]
        public void WakeUpSendsTwelveBitThresholdsAndTracksTheFlag()
        {
            using (var rig = new LinkRig().Init(4))
            {
                // Each threshold goes out as 12-bit two's complement in a little-endian 16-bit
                // slot: -1 becomes FF 0F, 0x7FF becomes FF 07, 0x123 becomes 23 01 and -2048
                // becomes 00 08.
                var wu = new TLx493D.WUConfig { xl = -1, xh = 0x7FF, yl = 0x123, yh = -2048, zl = 0, zh = 1 };
                Assert.Equal(OK, rig.Sensor.set_WU_ENABLE(wu));
                Assert.Equal(FakeLinkBoard.Hex("FF 0F FF 07 23 01 00 08 00 00 01 00"), rig.Board.PayloadOf(231));
                Assert.True(rig.Sensor.WU_enabled);
                Assert.Equal(OK, rig.Sensor.set_WU_DISABLE());
                Assert.False(rig.Sensor.WU_enabled);
            }
        }

        [Theory]
        [InlineData("X2", 233, true, 0, OK)]
        [InlineData("X2", 233, true, -5, BAD_REPLY)]
        [InlineData("X2", 233, false, 0, REPLY_TIMEOUT)]
        [InlineData("WU_ON", 231, true, -3, BAD_REPLY)]
        [InlineData("FAST", 223, false, 0, REPLY_TIMEOUT)]
        [InlineData("LP_RATE", 63, false, 0, REPLY_TIMEOUT)]
        public void CachedStateChangesOnlyWhenTheBoardAcceptsTheCommand(string cmd, int header, bool answered, int code, SensorResultType expected)
        {
            using (var rig = new LinkRig(reply_timeout: 100).Init(8))
            {
                var s = rig.Sensor;
                // Snapshot of all cached settings; a command that changes any of them yields a
                // different string.
                Func<string> state = () => $"{s.mode} {s.range} {s.low_power_frequency} {s.WU_enabled}";
                string before = state();
                // The answer is a four-byte status code: 0 means accepted, a negative code gives
                // BAD_REPLY, and no answer gives REPLY_TIMEOUT.
                if (answered) rig.Board.Replies[header] = BitConverter.GetBytes(code);
                else rig.Board.Replies.Remove(header);
                Assert.Equal(expected, Run(s, cmd));
                // The snapshot must change on OK and stay the same on every failure.
                Assert.Equal(expected == OK, state() != before);
            }
        }

        [Theory]
        [InlineData(1, "", 98.0, 440, 135.0, 130.0)]
        [InlineData(2, "", 130.0, 1310, 53.0, 160.0)]
        [InlineData(2, "X2", 65.0, 1310, 53.0, 100.0)]
        [InlineData(8, "X4", 32.5, 1310, 53.0, 50.0)]
        [InlineData(0, "", 0.0, 1310, 25.0, 0.0)]
        public void ConversionFollowsChipTypeAndRangeInFrontendAndBackend(byte type, string range, double mT_per_1000, int raw, double temp_C, double linear_mT)
        {
            // mT per 1000 LSB is 98 for type 1 and 130 for type 2, halved to 65 by X2 and 32.5 on
            // type 8 with X4. Type 0 gives 0 and reads raw 1310 as 25 °C. The linear range does
            // not follow the coefficient: type 2 drops from 160 only to 100 under X2.
            using (var rig = new LinkRig().Init(type))
            {
                if (range != "") Assert.Equal(OK, Run(rig.Sensor, range));
                Assert.Equal(mT_per_1000, rig.Sensor.LSB2mT(1000), 3);
                Assert.Equal(temp_C, rig.Sensor.LSB2Temperature((short)raw), 3);
                Assert.Equal(linear_mT, rig.Sensor.linear_range_mT);
                // The backend must hold the same conversion constants as the frontend, since it
                // decodes readings with them.
                Assert.Equal(rig.Sensor.LSB_to_mT_coef, rig.Backend.LSB_to_mT_coef);
                Assert.Equal(rig.Sensor.LSB_to_C_off, rig.Backend.LSB_to_C_off);
                Assert.Equal(rig.Sensor.LSB_to_C_corf, rig.Backend.LSB_to_C_corf);
            }
        }

        [Theory]
        [InlineData(1, "FAST", "", 3300.0)]
        [InlineData(1, "LOW_POWER", "", 100.0)]
        [InlineData(2, "MCM", "", 1000.0)]
        [InlineData(2, "FAST", "X2", 4200.0)]
        [InlineData(8, "FAST", "X4", 3200.0)]
        [InlineData(2, "LOW_POWER", "", 770.0)]
        [InlineData(2, "LOW_POWER", "LP_RATE", 0.05)]
        [InlineData(2, "ULTRA_LOW_POWER", "", 0.0)]
        public void FrequencyIsLookedUpFromChipModeRangeAndLowPowerRate(byte type, string mode, string then, double hz)
        {
            // Frequency depends on chip, mode and range: type 2 FAST gives 4200 Hz under X2,
            // low-power mode runs at 770 Hz until the Freq005 rate makes it 0.05 Hz, and
            // ultra-low-power reports 0.
            using (var rig = new LinkRig().Init(type))
            {
                Assert.Equal(OK, Run(rig.Sensor, mode));
                if (then != "") Assert.Equal(OK, Run(rig.Sensor, then));
                Assert.Equal(hz, rig.Sensor.frequency);
            }
        }

        [Theory]
        [InlineData(1, "", 270.0)]
        [InlineData(8, "", 172.0)]
        [InlineData(8, "X4", 196.0)]
        [InlineData(2, "X2", 240.0)]
        [InlineData(0, "", -1.0)]
        public void AdcTimeIsThreeFieldConversionsPlusTemperature(byte type, string range, double us)
        {
            // Times in microseconds: 270 for type 1, 172 for type 8 rising to 196 with X4, and 240
            // for type 2 under X2; for type 0 the getter throws.
            using (var rig = new LinkRig().Init(type))
            {
                if (range != "") Assert.Equal(OK, Run(rig.Sensor, range));
                if (us < 0) Assert.ThrowsAny<Exception>(() => rig.Sensor.ADC_time_us);
                else Assert.Equal(us, rig.Sensor.ADC_time_us);
            }
        }

        [Theory]
        [InlineData("34 FF 01 BA 72 40", 564, 2047, 1, 25.0)]
        [InlineData("FF 00 01 FF 8F F8", -1, -2048, -2047, 832.8)]
        public void ReadingBytesDecodeToSignedFieldsAndUnsignedTemperature(string bytes, int x, int y, int z, double temp_C)
        {
            // The constants are set by hand because no frontend or Init supplies them to this
            // standalone backend.
            var backend = new TLx493DBackend(new TLx493DConfig()) { LSB_to_mT_coef = 0.13f, LSB_to_C_corf = 0.28f, LSB_to_C_off = -1210f };
            DataframeTLx493D frame = null;
            backend.DataReady += (s, e) => frame = (DataframeTLx493D)e.data;
            // The fields reach the signed 12-bit extremes 2047 and -2048, while the second row's
            // 832.8 °C shows the temperature raw value is not sign-extended.
            backend.packet_handle_reading(new Packet(6) { Header = 202, PayloadAsByteArray = FakeLinkBoard.Hex(bytes) });
            Assert.Equal(new[] { x, y, z }, new int[] { frame.x_LSB, frame.y_LSB, frame.z_LSB });
            // x_mT is x_LSB times the coefficient: 564 * 0.13 = 73.32.
            Assert.Equal(x * 0.13, frame.x_mT, 3);
            Assert.Equal(temp_C, frame.temp_C, 2);
        }
    }
}
