using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Threading;
using MelviRix.DeviceStandIn;
using Xunit;

namespace MelviRix.LibMeasureDevice.Tests
{
    /// <summary>
    /// DielectricTester against the stand-in over a socat pair.
    /// </summary>
    public class DielectricTesterTests : IDisposable
    {
        /// <summary>
        /// Each instance gets a new temporary path, and xUnit makes one instance per test, so each
        /// test has its own pair of pseudo-terminal links and no test opens another's port.
        /// </summary>
        private readonly string port = Path.Combine(Path.GetTempPath(), "tty" + Guid.NewGuid().ToString("N"));
        private readonly DielectricTester tester = new DielectricTester();
        private StandIn standIn;

        private DielectricTester Connect(StandIn device)
        {
            standIn = device;
            standIn.Start(port);
            Assert.True(tester.Open(port, 9600, Parity.None, 8, StopBits.One));
            return tester;
        }

        public void Dispose()
        {
            tester.Close();
            standIn?.Dispose();
        }

        private static DielectricTestStatus Result(DielectricTester tester, out double volts, out double milliAmps)
        {
            Assert.True(tester.GetTestResult(out DielectricTestStatus status, out volts, out milliAmps));
            return status;
        }

        private static DielectricTestStatus FinalResult(DielectricTester tester)
        {
            Assert.True(SpinWait.SpinUntil(() => !tester.IsTesting(), TimeSpan.FromSeconds(10)));
            return Result(tester, out _, out _);
        }

        [Fact]
        public void TestPassesThroughTheLoadAndTheFileIsEditedAfter()
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); //<< a comma decimal separator
            DielectricTester tester = Connect(new DielectricStandIn(1e6));
            Assert.Equal(CommStatus.Normal, tester.GetCommStatus());
            Assert.True(tester.TestCommValidity());
            Assert.True(tester.StartTest(1, 1500));
            Assert.True(tester.IsTesting());
            Assert.Equal(DielectricTestStatus.Testing, Result(tester, out double volts, out double milliAmps));
            Assert.Equal((1500.0, 1.5), (volts, milliAmps));
            Assert.Equal(DielectricTestStatus.TestPassed, FinalResult(tester));

            Assert.True(tester.TestCommand("FILE:CAT:SING? 30", out string name));
            Assert.Equal("AUTOTEST", name);
            Assert.True(tester.StartTest(1, 1500)); //<< FILE:EDIT, since FILE:NEW of file 30 is refused now
            Assert.Equal(DielectricTestStatus.TestPassed, FinalResult(tester));
        }

        [Fact]
        public void CurrentOverTheHighLimitEndsInAlarm()
        {
            DielectricTester tester = Connect(new DielectricStandIn(1e5));
            Assert.True(tester.StartTest(1, 1500));
            Assert.Equal(DielectricTestStatus.HighLimitAlarm, FinalResult(tester));
        }

        [Fact]
        public void StartIsRefusedWhileTestingAndStopStopsTheTest()
        {
            DielectricTester tester = Connect(new DielectricStandIn(1e6));
            Assert.True(tester.StartTest(30, 1000));
            Assert.False(tester.StartTest(30, 1000));
            Assert.True(tester.StopTest());
            Assert.False(tester.IsTesting());
            Assert.Equal(DielectricTestStatus.TestStopped, Result(tester, out _, out _));
        }

        [Fact]
        public void OpenOfAMissingPortFails()
        {
            Assert.False(tester.Open(port, 9600, Parity.None, 8, StopBits.One));
            Assert.Equal(CommStatus.Error, tester.GetCommStatus());
        }

        /// <summary>
        /// Answers every command by hand with a frame whose checksum is wrong.
        /// </summary>
        private class WrongChecksum : DielectricStandIn
        {
            public WrongChecksum() : base(1e6) { }

            protected override string Answer(string line)
            {
                string answer = base.Answer(line);
                // Flipping bit 0 of the last character, the checksum, leaves the text intact and
                // bit 7 still set, but the checksum no longer matches the text.
                return answer.Substring(0, answer.Length - 1) + (char)(answer[answer.Length - 1] ^ 1);
            }
        }

        [Fact]
        public void ReplyWithAWrongChecksumIsRefused()
        {
            DielectricTester tester = Connect(new WrongChecksum());
            // The test expects the tester to reject the whole frame: no text is passed on,
            // response stays null and the link check fails.
            Assert.False(tester.TestCommand("*IDN?", out string response));
            Assert.Null(response);
            Assert.False(tester.TestCommValidity());
        }
    }
}
