/*
 * Drives InsulationTester over a socat pseudo-terminal pair to a HandMeter, an InsulationStandIn
 * that the constructor starts for each test. Dispose tears the meter down after the tester's
 * monitor and port are closed. The tests check the data buffer that the monitor fills, the
 * resistance channel's range, final results with their status prefixes, refused starts and stops,
 * the meter's error bit, and the link status turning to Error. NextRecord and Channel fetch the
 * newest record and split one channel into status and value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.DeviceStandIn;
using Xunit;

namespace MelviRix.LibMeasureDevice.Tests
{
    /// <summary>
    /// InsulationTester against the stand-in over a socat pair.
    /// </summary>
    public class InsulationTesterTests : IDisposable
    {
        private readonly string port = Path.Combine(Path.GetTempPath(), "tty" + Guid.NewGuid().ToString("N"));
        private readonly InsulationTester tester = new InsulationTester();
        private readonly HandMeter meter = new HandMeter();

        /// <summary>
        /// The meter's stand-in with a 100 MΩ load, whose Dg reading the test may give by hand.
        /// </summary>
        private class HandMeter : InsulationStandIn
        {
            public volatile string Reading = null;

            public HandMeter() : base(1e8) { }

            protected override string Answer(string line)
            {
                return line == "Dg" && Reading != null ? Reading : base.Answer(line);
            }
        }

        public InsulationTesterTests()
        {
            meter.Start(port);
        }

        public void Dispose()
        {
            tester.StopDataMonitor();
            tester.Close();
            meter.Dispose();
        }

        private void Open()
        {
            Assert.True(tester.Open(port, 9600, Parity.None, 8, StopBits.One));
        }

        /// <summary>
        /// The newest record once the monitor has appended count more.
        /// </summary>
        private byte[] NextRecord(int count)
        {
            // A read already under way can supply only the first of the two records, so the newest
            // record comes from a read begun after any change the test just made to the meter's
            // reading.
            long target = tester.GetDataProvider().NextNo + count;
            Assert.True(SpinWait.SpinUntil(() => tester.GetDataProvider().NextNo >= target, TimeSpan.FromSeconds(10)));
            Assert.True(tester.GetDataRange(out long startNo, out long endNo));
            byte[] record = null;
            // GetData hands back the records within [startNo, endNo] as a provider of their own,
            // and endNo is the newest of them.
            Assert.True(tester.GetData(startNo, endNo).GetRecord(endNo, ref record));
            return record;
        }

        /// <summary>
        /// Each channel takes 10 bytes: a 16-bit status word whose high byte is the DataStatus,
        /// then the value as a double. For channel 1 the status word is in bytes 10 and 11 and the
        /// value in bytes 12 to 19.
        /// </summary>
        private static (DataStatus, double) Channel(byte[] record, int index)
        {
            return ((DataStatus)(BitConverter.ToUInt16(record, index * 10) >> 8), BitConverter.ToDouble(record, index * 10 + 2));
        }

        [Theory]
        [InlineData(500, 500, 0.03, 2e6)] //<< fixed voltage: range from the table
        [InlineData(750, 750, 0.0, 3e6)] //<< variable voltage: range in proportion
        [InlineData(6000, 5100, 0.0, 1e7)] //<< clamped to 5100 V
        public void MeasurementFillsTheDataBufferAndGivesTheFinalResult(int testVoltage, double volts, double resMin, double resMax)
        {
            // By the time two records have arrived, the test expects exactly one ready event and
            // at least one update.
            int ready = 0, updated = 0;
            tester.OnDataProviderReady += (sender, e) => ready++;
            tester.OnDataUpdated += (sender, e) => updated++;
            Open();
            Assert.True(tester.StartTestTask(testVoltage, 0.2));
            Assert.True(SpinWait.SpinUntil(tester.IsDataProviderConstructed, TimeSpan.FromSeconds(5)));
            byte[] record = NextRecord(2);
            Assert.Equal(1, ready);
            Assert.NotEqual(0, updated);
            Assert.Equal((DataStatus._valid, volts), Channel(record, 0));
            Assert.Equal((DataStatus._valid, 100.0), Channel(record, 1));
            ChannelInfo resistance = tester.GetDataProvider().TagInfos[1].channelInfo;
            Assert.Equal(("MΩ", resMin, resMax), (resistance.unit, resistance.min, resistance.max));

            Assert.True(tester.StopTestTask());
            Assert.True(tester.GetTestResult(out double finalVolts, out InsulationDataStatus voltsStatus,
                out double megaOhms, out _, out double dar, out _));
            Assert.Equal((volts, InsulationDataStatus.None, 100.0, 1.0), (finalVolts, voltsStatus, megaOhms, dar));
            Assert.True(tester.StopDataMonitor());
            // After StopDataMonitor, the provider is expected to be gone, not just idle.
            Assert.False(tester.IsDataProviderConstructed());
        }

        [Fact]
        public void StartAndStopAreRefusedInTheWrongStateAndErrorsAreSeen()
        {
            Open();
            Assert.True(tester.TestCommValidity());
            Assert.False(tester.StopTestTask());
            Assert.True(tester.StartTestTask(1000, 0.5));
            Assert.True(tester.CheckMeasurementRunning(out bool running) && running);
            Assert.False(tester.StartTestTask(1000, 0.5));
            Assert.True(tester.StopTestTask());
            Assert.True(tester.CheckMeasurementRunning(out running) && !running);

            Assert.True(tester.CheckMeasureError(out bool error) && !error);
            Assert.True(tester.TestCommand("Xx", out string response));
            Assert.NotEqual("OK", response);
            Assert.True(tester.CheckMeasureError(out error) && error);
        }

        [Fact]
        public void ReadingPrefixesGiveTheirStatusAndAFailedReadIsRecorded()
        {
            // Under this culture, readings such as 1.5 and 2E+8 must still be read with a point as
            // the decimal separator.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); //<< a comma decimal separator
            Open();
            Dictionary<char, InsulationDataStatus> prefixes = new Dictionary<char, InsulationDataStatus>
            {
                { ' ', InsulationDataStatus.None }, { 'U', InsulationDataStatus.Undefined },
                { 'O', InsulationDataStatus.Overflow }, { 'L', InsulationDataStatus.RLowerLimit },
                { '*', InsulationDataStatus.Suspect }, { '<', InsulationDataStatus.LowerLimit },
                { '>', InsulationDataStatus.HigherLimit }
            };
            foreach (KeyValuePair<char, InsulationDataStatus> prefix in prefixes)
            {
                // For prefix U the reading is U500;U2E+8;U1.5. Each cell gets the same status, and
                // 2E+8 ohms is expected back as 200 MΩ.
                meter.Reading = $"{prefix.Key}500;{prefix.Key}2E+8;{prefix.Key}1.5";
                Assert.True(tester.StartTestTask(500, 0.2));
                Assert.True(tester.StopTestTask());
                Assert.True(tester.GetTestResult(out _, out InsulationDataStatus voltsStatus,
                    out double megaOhms, out InsulationDataStatus resistanceStatus, out double dar, out InsulationDataStatus darStatus));
                Assert.Equal((prefix.Value, prefix.Value, prefix.Value, 200.0, 1.5), (voltsStatus, resistanceStatus, darStatus, megaOhms, dar));
            }

            // The monitor is expected to keep appending after StopTestTask, which NextRecord
            // relies on. A '*' on the voltage cell alone is expected to give _readFailed for
            // channel 0 of the record, whereas the final result gives Suspect for '*'.
            meter.Reading = "*500; 2E+8; 1";
            Assert.Equal(DataStatus._readFailed, Channel(NextRecord(2), 0).Item1);
            // This reading is cut short, with no number in the resistance cell, and is expected to
            // fail channel 1.
            meter.Reading = " 500;X";
            Assert.Equal(DataStatus._readFailed, Channel(NextRecord(2), 1).Item1);
        }

        [Fact]
        public void StatusChangesToErrorWhenTheMeterStopsAnswering()
        {
            List<CommStatus> changes = new List<CommStatus>();
            tester.OnDeviceStatusChanged += (sender, e) => changes.Add(tester.GetCommStatus());
            Open();
            meter.Dispose();
            Assert.False(tester.TestCommValidity());
            // The handler records GetCommStatus at each event: Normal from Open, then Error once
            // the check fails.
            Assert.Equal(new[] { CommStatus.Normal, CommStatus.Error }, changes);
        }
    }
}
