using System;
using System.IO.Ports;
using System.Diagnostics;
using System.Threading;
using System.Linq;

namespace MelviRix.LibMeasureDevice
{
    /// <summary>
    /// Communication with a dielectric tester
    /// </summary>
    public class DielectricTester
    {
        private SerialPort comPort = null; //<< To stand for serial port
        private CommStatus commStatus; //<< Communication status of the com port

        /// <summary>
        /// Constructor
        /// </summary>
        public DielectricTester()
        {
            comPort = null;
            commStatus = CommStatus.NotOpen;
        }

        /// <summary>
        /// To open the communication
        /// </summary>
        /// <param name="portName">Port name</param>
        /// <param name="baudRate">Baud rate</param>
        /// <param name="parityBit">Parity</param>
        /// <param name="dataBits">Data bits</param>
        /// <param name="stopBits">Stop bits</param>
        /// <returns></returns>
        public bool Open(string portName, int baudRate, Parity parityBit, int dataBits, StopBits stopBits)
        {
            bool res = false;
            // A second Open while the port is open returns false and keeps the existing port. On
            // failure comPort goes back to null, so Open can be tried again.
            if (comPort==null)
            {
                comPort = new SerialPort(portName, baudRate, parityBit, dataBits, stopBits);
                try
                {
                    comPort.Open();
                    comPort.ReadTimeout = 1000;
                    comPort.WriteTimeout = 1000;
                    commStatus = CommStatus.Normal;
                    res = true;
                }
                catch(Exception ex)
                {
                    comPort = null;
                    commStatus = CommStatus.Error;
                    Trace.TraceError(ex.Message);
                }
            }
            return res;
        }

        /// <summary>
        /// To close the communication
        /// </summary>
        public void Close()
        {
            // Close does not change commStatus; it keeps its last value.
            if (comPort!=null)
            {
                comPort.Close();
                comPort = null;
            }
        }

        /// <summary>
        /// Get the status of communication
        /// </summary>
        /// <returns>Status of communication</returns>
        public CommStatus GetCommStatus()
        {
            return commStatus;
        }

        /// <summary>
        /// Test the validity of communication (e.g. can read neccessary information).
        /// </summary>
        /// <returns>Valid or not.</returns>
        public bool TestCommValidity()
        {
            bool res = false;
            string response;
            if (SendAndReceive("*IDN?", out response))
            {
                // Any non-empty reply that passes the checksum counts as valid; its content is not
                // checked.
                res = (response != null && response.Length > 0);
            }
            return res;
        }

        /// <summary>
        /// Test communication command
        /// </summary>
        /// <param name="cmd">Command string to send</param>
        /// <param name="response">Response string received</param>
        /// <returns>Work done or not</returns>
        public bool TestCommand(string cmd, out string response)
        {
            return SendAndReceive(cmd, out response);
        }

        /// <summary>
        /// Is measuring task running or not.
        /// </summary>
        /// <returns>Yes or no</returns>
        public bool IsTesting()
        {
            // False covers both a device that is not testing and a status query that failed.
            bool res = false;
            int statusCode = -1;
            if (GetTestStatus(out statusCode)) //<< general status of testing
            {
                DielectricTestStatus status = ConvertStatus(statusCode);
                res = (status == DielectricTestStatus.Testing);
            }
            return res;
        }

        /// <summary>
        /// Start the AC/DC voltage test
        /// </summary>
        /// <param name="timeSeconds">Test time in secords</param>
        /// <param name="voltage">Target voltage in Volts</param>
        /// <returns>True if work done</returns>
        public bool StartTest(double timeSeconds, int voltage)
        {
            // Steps run in order and stop at the first one not acknowledged; settings already
            // accepted are not undone. IsTesting also returns false when the status cannot be
            // read, so a failed status query does not block a start. The 500 ms pause separates
            // the last setting from the start command.
            bool res = false;

            //check testing status
            if (!IsTesting())
            {
                //remote mode
                if (SendSetting("COMM:REM"))
                {
                    //prepare the file
                    if (PrepareFile())
                    {
                        //prepare the step
                        if (PrepareTestStep(timeSeconds, voltage))
                        {
                            //delay a while
                            Thread.Sleep(500);

                            //start test
                            res = SendSetting("SOUR:TEST:STAR");
                        }
                    }
                }
            }
            
            return res;
        }

        /// <summary>
        /// Stop the testing
        /// </summary>
        /// <returns>True if work done</returns>
        public bool StopTest()
        {
            return SendSetting("SOUR:TEST:STOP");
        }

        /// <summary>
        /// Get the voltage, current and status of current testing
        /// </summary>
        /// <param name="status">Status of test</param>
        /// <param name="voltage">Voltage in Volts</param>
        /// <param name="current">Current in mA</param>
        /// <returns>True if work done</returns>
        public bool GetTestResult(out DielectricTestStatus status, out double voltage, out double current)
        {
            bool res = false;

            status = DielectricTestStatus.TestStopped;
            current = 0.0;
            voltage = 0.0;

            string response;
            if (SendAndReceive("SOUR:TEST:FETC?", out response))
            {
                //sample return: +0,"No error",+4.442e-003,+4.875e+002,+0.000e+000,+0.000e+000,+0.000e+000,+0.000e+000,+0

                // prepare to retrieve the status
                string[] items = response.Split(',');
                // The reply must split into exactly nine comma fields, as in the sample. Any other
                // count leaves the outputs at their defaults and returns false.
                if (items.Length == 9)
                {
                    // return: Voltage ACDC
                    double.TryParse(items[2], System.Globalization.CultureInfo.InvariantCulture, out voltage);
                    // The voltage is scaled by 1000, the inverse of the kV value sent in
                    // PrepareTestStep: +4.442e-003 becomes 4.442 V.
                    voltage = 1000 * voltage;

                    // return: Current true
                    double.TryParse(items[4], System.Globalization.CultureInfo.InvariantCulture, out current);

                    // return: Enumerated status code
                    int statusCode = 0;
                    // A field that fails to parse is left at 0 and res is still true. For the
                    // status, 0 maps to Testing.
                    int.TryParse(items[8], out statusCode);
                    status = ConvertStatus(statusCode);

                    res = true;
                }
            }

            return res;
        }

        #region private
        /// <summary>
        /// Send an request and receive a response through communication port.
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="response"></param>
        /// <returns></returns>
        private bool SendAndReceive(string cmd, out string response)
        {
            response = null;
            bool res = false;
            if (comPort!=null)
            {
                try
                {
                    byte[] packet = MakePacket(cmd);
                    if (packet != null)
                    {
                        comPort.Write(packet, 0, packet.Length);
                        byte[] packetReceive = new byte[1024];
                        int total = 0;
                        // The frame ends at the first CR LF pair. The bytes kept include the
                        // checksum and the CR LF, which ExtractPacketInfo strips.
                        byte[] terminalSeq = { 13, 10 };
                        int patternPos = 0;

                        //receive upto CR LF
                        while (true)
                        {
                            // Each byte waits up to the 1000 ms ReadTimeout. A silent device
                            // throws TimeoutException, and a reply longer than 1024 bytes overruns
                            // packetReceive; both land in the catch below.
                            byte b = (byte)comPort.ReadByte();
                            packetReceive[total++] = b;
                            if (b == terminalSeq[patternPos])
                            {
                                patternPos++;
                            }
                            else
                            {
                                patternPos = 0;
                            }
                            if (patternPos==terminalSeq.Length)
                            {
                                break;
                            }
                        }

                        res = ExtractPacketInfo(packetReceive.Take(total).ToArray(), out response);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.Message);
                    // The port stays open after a failed exchange. Successful exchanges never set
                    // commStatus back to Normal, so it stays Error until Close and a later
                    // successful Open.
                    commStatus = CommStatus.Error;
                }
            }
            return res;
        }

        /// <summary>
        /// Make up a packet for communication
        /// </summary>
        /// <param name="cmd">command string</param>
        /// <returns>packet data</returns>
        private byte[] MakePacket(string cmd)
        {
            byte[] packet = null;
            // An empty command yields null, and SendAndReceive then returns false without writing.
            if (cmd.Length > 0)
            {
                byte[] cmdBytes = System.Text.Encoding.ASCII.GetBytes(cmd);
                packet = new byte[cmdBytes.Length + 3];
                cmdBytes.CopyTo(packet, 0);
                // The sum wraps modulo 256. Setting bit 7 keeps the checksum byte from ever
                // equalling CR (13) or LF (10), so it cannot end the frame early. For "*IDN?" the
                // bytes sum to 324, which wraps to 0x44 and becomes 0xC4; the packet is "*IDN?",
                // 0xC4, 13, 10.
                byte checkSum = 0;
                foreach (byte b in cmdBytes)
                {
                    checkSum += b;
                }
                checkSum |= 0x80; //set the highest bit
                packet[cmdBytes.Length] = checkSum;
                packet[cmdBytes.Length + 1] = 13;
                packet[cmdBytes.Length + 2] = 10;
            }
            return packet;
        }

        /// <summary>
        /// Extract information from a packet.
        /// </summary>
        /// <param name="packet">Packet received from communication</param>
        /// <param name="info">Command or response in packet.</param>
        /// <returns>True if work done.</returns>
        private bool ExtractPacketInfo(byte[] packet, out string info)
        {
            info = null;
            bool res = false;
            if (packet.Length>3)
            {
                // Frame layout is payload, checksum, CR, LF, so the checksum sits three bytes from
                // the end. Length must exceed 3 so that at least one payload byte is present.
                byte checkSum = packet[packet.Length - 3];
                byte calculatedSum = 0;
                for (int i=0; i<packet.Length-3; i++)
                {
                    calculatedSum += packet[i];
                }
                calculatedSum |= 0x80; //set the highest bit
                if (checkSum==calculatedSum)
                {
                    try
                    {
                        info = System.Text.Encoding.ASCII.GetString(packet, 0, packet.Length - 3);
                        res = true;
                    }
                    catch(Exception)
                    {
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// General function to send a command and get response for setting
        /// </summary>
        /// <param name="cmd">Command string</param>
        /// <returns></returns>
        private bool SendSetting(string cmd)
        {
            string response;
            bool res = SendAndReceive(cmd, out response);
            if (res==true)
            {
                // A setting counts as accepted only when the reply, with checksum and CR LF
                // removed, is exactly +0,"No error".
                if (response!="+0,\"No error\"")
                {
                    res = false;
                }
            }
            return res;
        }

        /// <summary>
        /// Prepare the file for testing
        /// </summary>
        /// <returns>True if work done</returns>
        private bool PrepareFile()
        {
            bool res = false;
            string response;

            //check if any file exists
            res = SendAndReceive("FILE:CAT:SING? 30", out response);
            if (res)
            {
                // Only the exact reply "0" means slot 30 is empty. Any other reply, including an
                // error text, takes the EDIT branch.
                if (response=="0")
                {
                    //no file exist
                    res = SendSetting("FILE:NEW 30,\"AUTOTEST\",N,000.0,001.0,0");
                }
                else
                {
                    //file exist
                    res = SendSetting("FILE:EDIT 30,\"AUTOTEST\",N,000.0,001.0,0");
                }
            }

            //read the file
            if (res)
            {
                // The file is read only after NEW or EDIT was accepted; a failed catalog query
                // skips both.
                res = SendSetting("FILE:READ 30");
            }            
            return res;
        }

        /// <summary>
        /// Prepare the test step
        /// </summary>
        /// <param name="timeSeconds">Test time in seconds</param>
        /// <param name="voltage">Target voltage in Volts</param>
        /// <returns>True if work done</returns>
        private bool PrepareTestStep(double timeSeconds, int voltage)
        {
            bool res = false;

            //set test mode to AC
            res = SendSetting("STEP:MODE:ACW");

            //set voltage 
            if (res)
            {
                // Kilovolts are sent with three decimals in invariant culture: 1500 V is sent as
                // "STEP:ACW:VOLT 1.500".
                double desiredVoltage = voltage / 1000.0;
                string cmd = string.Format("STEP:ACW:VOLT {0}", desiredVoltage.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                res = SendSetting(cmd);
            }

            //set time
            if (res)
            {
                // Seconds are sent zero-padded to three integer digits with one decimal: 60
                // becomes "060.0" and 1.5 becomes "001.5". 1000 s or more gives four digits.
                string cmd = string.Format("STEP:ACW:TTIM {0}", timeSeconds.ToString("000.0", System.Globalization.CultureInfo.InvariantCulture));
                res = SendSetting(cmd);
            }            

            //disable internal connect
            if (res)
            {
                res = SendSetting(string.Format("STEP:ACW:CNEX {0}", "OFF"));
            }

            //use range-3 (5mA)
            if (res)
            {
                res = SendSetting(string.Format("STEP:ACW:RANG {0}", "3"));
            }

            //set high limit limit (5000 uA)
            if (res)
            {
                res = SendSetting(string.Format("STEP:ACW:HIGH {0}", "5000"));
            }
            return res;
        }

        /// <summary>
        /// Get the testing status with status code
        /// </summary>
        /// <param name="statusCode">Status code returned from device.</param>
        /// <returns>True if work done.</returns>
        private bool GetTestStatus(out int statusCode)
        {
            bool res = false;
            statusCode = -1;
            string response;

            res = SendAndReceive("SOUR:TEST:STAT?", out response);
            if (res)
            {
                // The reply must be a bare integer. Otherwise false is returned and TryParse
                // leaves statusCode at 0.
                res = int.TryParse(response, out statusCode);
            }

            return res;
        }

        /// <summary>
        /// Convert test status to enumerated type
        /// </summary>
        /// <param name="testStatus">Status code of test</param>
        /// <returns>enumerated type of test status</returns>
        private DielectricTestStatus ConvertStatus(int testStatus)
        {
            // Codes outside 0–18 fall back to TestFailed. Several codes share a result: 0–3 and 18
            // all mean Testing, while 4 and 6 both mean TestStopped. The table is rebuilt on every
            // call.
            DielectricTestStatus status = DielectricTestStatus.TestFailed;

            System.Collections.Generic.Dictionary<int, DielectricTestStatus> map = new System.Collections.Generic.Dictionary<int, DielectricTestStatus>();
            map.Add(0, DielectricTestStatus.Testing);
            map.Add(1, DielectricTestStatus.Testing);
            map.Add(2, DielectricTestStatus.Testing);
            map.Add(3, DielectricTestStatus.Testing);
            map.Add(4, DielectricTestStatus.TestStopped);
            map.Add(5, DielectricTestStatus.TestPassed);
            map.Add(6, DielectricTestStatus.TestStopped);
            map.Add(7, DielectricTestStatus.HighLimitAlarm);
            map.Add(8, DielectricTestStatus.LowLimitAlarm);
            map.Add(9, DielectricTestStatus.ShortCircuitAlarm);
            map.Add(10, DielectricTestStatus.VoltageAbnormal);
            map.Add(11, DielectricTestStatus.ArcAlarm);
            map.Add(12, DielectricTestStatus.GFIAlarm);
            map.Add(13, DielectricTestStatus.TestFailed);
            map.Add(14, DielectricTestStatus.RealAlarm);
            map.Add(15, DielectricTestStatus.ChargeAlarm);
            map.Add(16, DielectricTestStatus.RangeAlarm);
            map.Add(17, DielectricTestStatus.PowerAmplifierAlarm);
            map.Add(18, DielectricTestStatus.Testing);

            if (map.ContainsKey(testStatus))
            {
                status = map[testStatus];
            }

            return status;
        }
        #endregion
    }

    /// <summary>
    /// Communication status to device
    /// </summary>
    public enum CommStatus
    {
        None,
        NotOpen,
        Normal,
        Error
    }

    /// <summary>
    /// Status of test
    /// </summary>
    public enum DielectricTestStatus
    {
        /// <summary>
        /// The test is going on.
        /// </summary>
        Testing,

        /// <summary>
        /// The test has been stopped.
        /// </summary>
        TestStopped,

        /// <summary>
        /// The test is passed.
        /// </summary>
        TestPassed,

        /// <summary>
        /// The measured current goes beyond the high limit. Test Failed.
        /// </summary>
        HighLimitAlarm,
        
        /// <summary>
        /// The measured current goes beyond the low limit. Test Failed.
        /// </summary>
        LowLimitAlarm,

        /// <summary>
        /// Short circuiting alarm. Test Failed.
        /// </summary>
        ShortCircuitAlarm,
        VoltageAbnormal,
        
        /// <summary>
        /// Arc alarm. Test Failed.
        /// </summary>
        ArcAlarm,

        /// <summary>
        /// Ground Fault Interrupter Alarm. Test Failed.
        /// </summary>
        GFIAlarm,

        /// <summary>
        /// The test is failed.
        /// </summary>
        TestFailed,
        RealAlarm,
        ChargeAlarm,
        RangeAlarm,
        PowerAmplifierAlarm
    }


}
