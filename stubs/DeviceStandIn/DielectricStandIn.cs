// Stand-in for the AC withstand (dielectric) tester: see StandIn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelviRix.DeviceStandIn
{
    /// <summary>
    /// The dielectric tester's stand-in. A frame is the text, its checksum (the sum of its bytes, bit 7
    /// set) and CR LF. A test at VOLT through the load ends after TTIM seconds, passed, or in a
    /// high-limit alarm when the current is over HIGH.
    /// </summary>
    public class DielectricStandIn : StandIn
    {
        private const string NoError = "+0,\"No error\"";
        private const string CommandError = "-100,\"Command error\"";
        private const int Testing = 1, Passed = 5, Stopped = 6, HighLimitAlarm = 7; //<< STAT? codes

        private readonly double loadOhms; //<< Load between the outputs
        private readonly object stateLock = new object();
        private readonly Dictionary<int, string> files = new Dictionary<int, string>(); //<< File NO. to name
        private readonly Dictionary<string, double> step = new Dictionary<string, double>(); //<< Step settings
        private bool fileRead = false;
        private DateTime testStart; //<< Start of the last test
        private bool testRunning = false;
        private int status = Stopped;
        private double testVolts = 0.0; //<< Voltage of the last test, kV

        public DielectricStandIn(double loadOhms)
        {
            this.loadOhms = loadOhms;
        }

        protected override string Answer(string line)
        {
            string text = line.Substring(0, line.Length - 1);
            string answer = CommandError;
            if (line[line.Length - 1] == Checksum(text))
            {
                lock (stateLock)
                {
                    answer = Execute(text);
                }
            }
            return answer + Checksum(answer);
        }

        private static char Checksum(string text)
        {
            return (char)(text.Aggregate(0, (sum, c) => (sum + c) & 0xFF) | 0x80);
        }

        private string Execute(string text)
        {
            string[] words = text.Split(' ', 2);
            string[] args = words.Length > 1 ? words[1].Split(',') : new string[0];
            int.TryParse(args.FirstOrDefault(), out int fileNo);
            UpdateTest();
            switch (words[0])
            {
                case "*IDN?":
                    return "MelviRix,DeviceStandIn dielectric tester stand-in,0,1.0";
                case "COMM:REM":
                case "STEP:MODE:ACW":
                    return NoError;
                case "FILE:CAT:SING?":
                    return files.TryGetValue(fileNo, out string name) ? name : "0";
                case "FILE:NEW":
                case "FILE:EDIT":
                    if (args.Length < 2 || files.ContainsKey(fileNo) != (words[0] == "FILE:EDIT"))
                    {
                        return CommandError;
                    }
                    files[fileNo] = args[1].Trim('"');
                    return NoError;
                case "FILE:READ":
                    fileRead = files.ContainsKey(fileNo);
                    return fileRead ? NoError : CommandError;
                case "STEP:ACW:VOLT":
                case "STEP:ACW:TTIM":
                case "STEP:ACW:HIGH":
                case "STEP:ACW:RANG":
                    if (!double.TryParse(args.FirstOrDefault(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    {
                        return CommandError;
                    }
                    step[words[0]] = value;
                    return NoError;
                case "STEP:ACW:CNEX":
                    return args.FirstOrDefault() is "ON" or "OFF" ? NoError : CommandError;
                case "SOUR:TEST:STAR":
                    if (!fileRead || testRunning)
                    {
                        return CommandError;
                    }
                    testRunning = true;
                    testStart = DateTime.Now;
                    testVolts = step.GetValueOrDefault("STEP:ACW:VOLT");
                    status = Testing;
                    return NoError;
                case "SOUR:TEST:STOP":
                    testRunning = false;
                    status = Stopped;
                    return NoError;
                case "SOUR:TEST:STAT?":
                    return Format(status);
                case "SOUR:TEST:FETC?":
                    return string.Join(",", NoError, Format(testVolts), "0", Format(CurrentMilliAmps()), "0", "0", "0", Format(status));
                default:
                    return CommandError;
            }
        }

        /// <summary>
        /// End the test once its time is over.
        /// </summary>
        private void UpdateTest()
        {
            if (testRunning && (DateTime.Now - testStart).TotalSeconds >= step.GetValueOrDefault("STEP:ACW:TTIM"))
            {
                testRunning = false;
                status = CurrentMilliAmps() * 1000 > step.GetValueOrDefault("STEP:ACW:HIGH") ? HighLimitAlarm : Passed;
            }
        }

        private double CurrentMilliAmps()
        {
            return testVolts * 1000 / loadOhms * 1000;
        }

        private static string Format(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
