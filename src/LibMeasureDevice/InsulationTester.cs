using System;
using System.IO.Ports;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.Specialized;


namespace MelviRix.LibMeasureDevice
{
    /// <summary>
    /// Communication with an insulation resistance meter
    /// </summary>
    public class InsulationTester
    {
        private SerialPort comPort = null; //<< To stand for serial port
        private CommStatus commStatus; //<< Communication status of the com port
        private Task monitorTask = null; //<< Task for monitoring the status and measured data
        /// <summary>
        /// commLock serialises exchanges on the port and is re-entrant, so nested locking through
        /// SendSetting does not block. dataLock guards the provider reference for the range and
        /// data readers.
        /// </summary>
        private object commLock; //<< Lock for communication port
        private object dataLock; //<< Lock for soft data buffer
        private Data.Provider.MemDataProvider dataProvider = null; //<< Soft data buffer
        private bool monitorStopFlag = false; //<< Flag to stop monitor task

        /// <summary>
        /// The final fields are meaningful only while hasFinalResult is true. StartTestTask clears
        /// it and StopTestTask sets it.
        /// </summary>
        private bool hasFinalResult = false; //<< if the final result of test is valid
        private double finalVoltage; //<< the final voltage reading of test
        private InsulationDataStatus finalVoltageStatus; //<< the final status of voltage reading
        private double finalResistance; //<< the final resistance reading of test
        private InsulationDataStatus finalResistanceStatus; //<< the final status of resistance reading
        private double finalDarValue; //<< the final DAR value of test
        private InsulationDataStatus finalDarStatus; //<< the final status of DAR value

        /// <summary>
        /// Event when data provider is ready.
        /// </summary>
        public EventHandler OnDataProviderReady = null;

        /// <summary>
        /// Event when data is updated.
        /// </summary>
        public EventHandler OnDataUpdated = null;

        /// <summary>
        /// Event when core device status changed.
        /// </summary>
        public EventHandler OnDeviceStatusChanged = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public InsulationTester()
        {
            comPort = null;
            commStatus = CommStatus.NotOpen;
            monitorTask = null;
            commLock = new object();
            dataLock = new object();
            dataProvider = null;
            monitorStopFlag = false;
            hasFinalResult = false;

            OnDataProviderReady = null;
            OnDataUpdated = null;
            OnDeviceStatusChanged = null;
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
            if (comPort == null)
            {
                comPort = new SerialPort(portName, baudRate, parityBit, dataBits, stopBits);
                try {
                    comPort.Handshake = Handshake.RequestToSendXOnXOff;
                    comPort.Encoding = System.Text.Encoding.ASCII;
                    comPort.NewLine = "\r\n";
                    comPort.ReadTimeout = 5000;
                    comPort.WriteTimeout = 1000;
                    comPort.Open();
                    // Status becomes Normal before the one-second wait, so OnDeviceStatusChanged
                    // fires first. Open then blocks the caller for that second.
                    SetCommStatus(CommStatus.Normal);
                    System.Threading.Thread.Sleep(1000);
                    res = true;
                }
                catch(Exception ex) {
                    comPort = null;
                    SetCommStatus(CommStatus.Error);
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
            // Holding commLock keeps the port from closing in the middle of another thread's
            // exchange. Exceptions while closing are swallowed.
            lock(commLock)
            {
                try {
                    if (comPort!=null) {
                        comPort.Close();
                        comPort = null;
                    }                
                } catch {
                }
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
            short code = 0;
            // True whenever St returns a parsable short; the bits are not examined.
            return GetStatusCode(out code);
        }

        /// <summary>
        /// Check if the measurement task is running or not.
        /// </summary>
        /// <param name="running">True if running, false other wise</param>
        /// <returns>Whether the check is successful or not</returns>
        public bool CheckMeasurementRunning(out bool running)
        {
            return CheckStatusCodeBit(4, out running);
        }

        /// <summary>
        /// Check if measuring task has error.
        /// </summary>
        /// <param name="errorOccur">True if error, false otherwise.</param>
        /// <returns>Successful or not</returns>
        public bool CheckMeasureError(out bool errorOccur)
        {
            return CheckStatusCodeBit(5, out errorOccur);
        }

        /// <summary>
        /// Start the testing task to measure the data.
        /// </summary>
        /// <param name="testVoltage">Voltage to apply. Unit: V.</param>
        /// <param name="interval">Measure interval in seconds. Valid range is 0.1~3600.0</param>
        /// <returns>True if successfully</returns>
        public bool StartTestTask(int testVoltage, double interval)
        {
            bool res = false; //<< return value
            hasFinalResult = false; //<< final result is not ready

            //init 1: test mode
            //init 2: no remote NIU
            //init 3: test mode seting
            //init 4: test time
            //init 5: start test
            bool running = false;
            // A start proceeds only when the status query succeeds and bit 4 is clear. A failed
            // query returns false, and hasFinalResult stays cleared either way.
            if (CheckMeasurementRunning(out running))
            {
                if (!running)
                {
                    res = true;
                }
            }
            if (res)
            {
                System.Collections.Generic.List<string> cmdSet = new System.Collections.Generic.List<string>();
                cmdSet.Add("R*");
                cmdSet.Add("r#Rn");
                cmdSet.AddRange(MakeTestModeSetCmds(testVoltage));
                cmdSet.Add("Df0160");
                cmdSet.Add("Bd");
                // The whole command sequence holds commLock, so the monitor's Dg reads cannot
                // interleave with it; SendAndReceive re-enters the same lock. Sending stops at the
                // first reply other than "OK", and commands already accepted are not undone.
                lock (commLock)
                {
                    foreach (string cmd in cmdSet)
                    {
                        if (res)
                        {
                            res = SendSetting(cmd);
                        }
                    }
                }
            }

            //create task for monitor
            if (res)
            {
                if (monitorTask==null)
                {
                    // A new monitor starts only when none exists. If StopDataMonitor was not
                    // called after an earlier run, that monitor keeps its original voltage,
                    // interval and data provider. The task runs on the thread pool, and an
                    // exception inside it surfaces only from Wait in StopDataMonitor, as
                    // AggregateException.
                    monitorTask = new Task(() => { MonitorMeasureData(testVoltage, interval); } );
                    monitorStopFlag = false;
                    monitorTask.Start(); //<< start task
                }
            }

            return res;
        }

        /// <summary>
        /// Stop the testing task to stop the measuring. After stopping measuring, the device will 
        /// be still on monitoring. After stopping, the final result can be get through GetTestResult.
        /// </summary>
        /// <returns>True if success</returns>
        public bool StopTestTask()
        {
            bool res = false;

            //check if the device is on running
            bool running = false;
            if (CheckMeasurementRunning(out running))
            {
                if (running)
                {
                    res = true;
                }
                else
                {
                    Trace.TraceInformation("Insulation Tester is not running.");
                }
            }

            //stop test
            if (res)
            {
                // Final data is read even if Bu was refused, and the R* reply is ignored; the
                // return value reflects only Bu. When the device is not running nothing is sent,
                // and hasFinalResult keeps its previous value.
                res = SendSetting("Bu");

                //read measured data
                hasFinalResult = ReadMeasData(
                    out finalVoltage, out finalVoltageStatus,
                    out finalResistance, out finalResistanceStatus,
                    out finalDarValue, out finalDarStatus);

                //set mode again (prepare for monitoring)
                SendSetting("R*");
            }

            return res;
        }

        /// <summary>
        /// Stop the data monitor task.
        /// </summary>
        /// <returns></returns>
        public bool StopDataMonitor()
        {
            bool res = false;
            if (monitorTask!=null)
            {
                monitorStopFlag = true;
                // Blocks until the loop sees the flag. Afterwards dataProvider is null, so
                // GetDataProvider and GetData return null.
                monitorTask.Wait();
                monitorTask = null;
                dataProvider = null;
                res = true;
            }
            return res;
        }


        /// <summary>
        /// To retrieve the final result of test
        /// </summary>
        /// <param name="voltage">Final voltage. Unit: V.</param>
        /// <param name="voltageStatus">Status of voltage.</param>
        /// <param name="resistance">Final resistance. Unit: M-Ohm.</param>
        /// <param name="resistanceStatus">Status of resistance.</param>
        /// <param name="darValue">Final DAR value.</param>
        /// <param name="darStatus">Status of DAR.</param>
        /// <returns>True if success.</returns>
        public bool GetTestResult(
            out double voltage, out InsulationDataStatus voltageStatus,
            out double resistance, out InsulationDataStatus resistanceStatus,
            out double darValue, out InsulationDataStatus darStatus)
        {
            voltage = 0.0;
            voltageStatus = InsulationDataStatus.Undefined;
            resistance = 0.0;
            resistanceStatus = InsulationDataStatus.Undefined;
            darValue = 0.0;
            darStatus = InsulationDataStatus.Undefined;

            if (hasFinalResult)
            {
                voltage = finalVoltage;
                voltageStatus = finalVoltageStatus;
                resistance = finalResistance;
                resistanceStatus = finalResistanceStatus;
                darValue = finalDarValue;
                darStatus = finalDarStatus;
            }

            return hasFinalResult;
        }

        /// <summary>
        /// Is the data provider constructed successfully or not.
        /// </summary>
        /// <returns>Yes or no</returns>
        public bool IsDataProviderConstructed()
        {
            bool res = false;
            lock(dataLock)
            {
                res = (dataProvider!=null);
            }
            return res;
        }

        /// <summary>
        /// Get the data range of soft data buffer with start/end NO.
        /// </summary>
        /// <param name="startNo">Start NO.</param>
        /// <param name="endNo">End NO.</param>
        /// <returns>True if success.</returns>
        public bool GetDataRange(out long startNo, out long endNo)
        {
            startNo = 0;
            // With no provider the range is empty: endNo -1 is below startNo 0.
            endNo = -1;
            bool res = false;
            lock (dataLock)
            {
                if (dataProvider!=null)
                {
                    dataProvider.GetDataRange(ref startNo, ref endNo);
                    res = true;
                }
            }
            return res;
        }

        /// <summary>
        /// Get the data from soft data buffer with start/end NO.
        /// </summary>
        /// <param name="startNo">Start NO.</param>
        /// <param name="endNo">End NO.</param>
        /// <returns>The data, or null if not available.</returns>
        public Data.Core.IDataProvider GetData(long startNo, long endNo)
        {
            MelviRix.Data.Core.IDataProvider dataReturned = null;
            lock (dataLock)
            {
                if (dataProvider!=null)
                {
                    dataProvider.GetData(startNo, endNo, ref dataReturned);
                }
            }
            return dataReturned;
        }

        /// <summary>
        /// Get the data provider.
        /// </summary>
        /// <returns>Data provider.</returns>
        public Data.Core.IDataProvider GetDataProvider()
        {
            // No lock is taken here. Callers get whatever reference is current and keep it after
            // StopDataMonitor clears the field.
            return dataProvider;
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

        #region private

        /// <summary>
        /// Send a request and receive a response through communication port.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="response"></param>
        /// <returns></returns>
        private bool SendAndReceive(string request, out string response)
        {
            response = null;
            bool res = false;
            if (comPort != null)
            {
                try
                {
                    lock (commLock)
                    {
                        comPort.WriteLine(request);
                        System.Threading.Thread.Sleep(50);
                        response = comPort.ReadLine();
                    }
                    res = true;
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.Message);
                    SetCommStatus(CommStatus.Error);
                    // Any failure closes the port, so every later exchange returns false until
                    // Open succeeds again. A running monitor then appends read-failed rows each
                    // interval. Close runs after the lock has been released here, and the status
                    // event fires on whichever thread hit the error.
                    Close();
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
            if (res == true)
            {
                if (response != "OK")
                {
                    res = false;
                }
            }
            return res;
        }

        /// <summary>
        /// Get the status code
        /// </summary>
        /// <param name="statusCode"></param>
        /// <returns>Whether the work done or not</returns>
        private bool GetStatusCode(out short statusCode)
        {
            statusCode = 0;
            bool res = false;
            string response = null;
            if (SendAndReceive("St", out response))
            {
                if (response.Length > 0)
                {
                    // The reply must be a non-empty integer within short range. Anything else
                    // returns false and is logged as a warning.
                    res = short.TryParse(response, out statusCode);
                }
                if (!res)
                {
                    Trace.TraceWarning("Insulation tester St command got response: " + response);
                }
            }
            return res;
        }

        /// <summary>
        /// Make up the commands to set test mode for valid voltage.
        /// </summary>
        /// <param name="voltage">Voltage in Volts. Unit: V</param>
        /// <returns>The commands</returns>
        private System.Collections.Generic.List<string> MakeTestModeSetCmds(int voltage)
        {
            // Voltage is clamped to 50–5100 V. 500, 1000, 2500 and 5000 V select a fixed setting;
            // any other value selects variable mode with a four-digit value. 1200 gives "Fs05",
            // "Vs1200", and 30 is raised to 50, giving "Vs0050".
            System.Collections.Generic.List<string> cmds = new System.Collections.Generic.List<string>();

            //check validity
            if (voltage < 50) {voltage = 50;}
            if (voltage > 5100) {voltage = 5100;}

            //set fixed voltage
            System.Collections.Generic.Dictionary<int, string> matchTable = new System.Collections.Generic.Dictionary<int, string>();
            matchTable.Add(500, "Fs01");
            matchTable.Add(1000, "Fs02");
            matchTable.Add(2500, "Fs03");
            matchTable.Add(5000, "Fs04");
            if (matchTable.ContainsKey(voltage))
            {
                cmds.Add(matchTable[voltage]);
            }
            else
            {
                //not exactly match, prepare variable mode
                cmds.Add("Fs05");

                //set variable voltage
                cmds.Add(System.String.Format("Vs{0}", voltage.ToString("D4")));
            }

            return cmds;
        }

        /// <summary>
        /// Check whether the voltage is one of the fixed voltages
        /// </summary>
        /// <param name="voltage">Voltage in Volts, unit: V</param>
        /// <returns></returns>
        private bool IsFixedVoltage(int voltage)
        {
            System.Collections.Generic.List<int> matchList = new System.Collections.Generic.List<int>() {
                500,
                1000,
                2500,
                5000,
            };
            return (matchList.Contains(voltage));
        }

        /// <summary>
        /// Check  one bit in the received status code
        /// </summary>
        /// <param name="bitPos">Position of bit. Unit: bit.</param>
        /// <param name="isSet">True if the bit is set.</param>
        /// <returns>Whether the work done or not.</returns>
        private bool CheckStatusCodeBit(int bitPos, out bool isSet)
        {
            isSet = false;
            bool res = false;
            short code = 0;
            res = GetStatusCode(out code);
            if (res)
            {
                // Bit 0 is the lowest. CreateMask() gives 1 and each further call doubles it, so
                // bitPos 4 tests 0x10 and bitPos 5 tests 0x20. A status code of 48 reports both
                // running and error.
                BitVector32 bv = new BitVector32(code);
                int mask = BitVector32.CreateMask();
                for(int i=0; i<bitPos; i++)
                {
                    mask = BitVector32.CreateMask(mask);
                }
                isSet = bv[mask];
            }
            return res;
        }

        /// <summary>
        /// Monitor the measured data with the specified voltage and interval, the measured data
        /// will be stored into data buffer, whose max length is 10000, start from device start
        /// measuring.
        /// </summary>
        /// <param name="testVoltage">Test voltage in Volts. Unit: V.</param>
        /// <param name="interval">Test interval in seconds. Unit: second.</param>
        private void MonitorMeasureData(int testVoltage, double interval)
        {
            //prepare the data provider first
            ConstructDataProvider(testVoltage, interval);

            //start monitor until stop flag is set
            DateTime nextTime = dataProvider.OriginTime;
            // The flag is checked once per pass. A stop takes effect after at most one 50 ms sleep
            // or one exchange, and an exchange can take up to the 5 s ReadTimeout.
            while (!monitorStopFlag)
            {
                // Reads are due at OriginTime plus DataNum × Interval, anchored to the origin so
                // that delays do not accumulate. With Interval 0.5 and three samples stored, the
                // next read is due 1.5 s after the origin. A late read makes the next one due at
                // once; until a read is due the loop polls every 50 ms.
                if (DateTime.Now > nextTime)
                {
                    //read data from device
                    double[] values = new double[3] { 0.0, 0.0, 0.0 };
                    InsulationDataStatus[] statuses = new InsulationDataStatus[3];
                    bool newData = ReadMeasData(out values[0], out statuses[0], out values[1], out statuses[1], out values[2], out statuses[2]);

                    //append to data buffer
                    if (newData)
                    {
                        byte[] totalData = new byte[10 * 3];
                        for (int i=0; i<3; i++)
                        {
                            // Each sample row is 30 bytes: three 10-byte cells for voltage,
                            // resistance and DAR. The status, shifted left by 8, is written first
                            // as a 4-byte int at the cell start. The 8-byte double at offset 2
                            // then overwrites that int's upper two bytes, so this order matters.
                            // On a little-endian machine, status code k gives cell bytes 0x00, k,
                            // then the value.
                            BitConverter.GetBytes((int)ConvertStatus(statuses[i]) << 8).CopyTo(totalData, i * 10);
                            BitConverter.GetBytes(values[i]).CopyTo(totalData, i * 10 + 2);
                        }
                        dataProvider.AppendData(dataProvider.NextNo, totalData);
                    }
                    else
                    {
                        byte[] totalData = new byte[10 * 3];
                        for (int i=0; i<3; i++)
                        {
                            // A failed read still appends a row, which advances DataNum and so the
                            // read schedule; without it the next read would be due at once. Every
                            // cell is marked read-failed. values holds zeros, or whatever
                            // ReadMeasData parsed before it failed.
                            BitConverter.GetBytes((int)Data.Core.DataStatus._readFailed << 8).CopyTo(totalData, i * 10);
                            BitConverter.GetBytes(values[i]).CopyTo(totalData, i * 10 + 2);
                        }                        
                        dataProvider.AppendData(dataProvider.NextNo, totalData);
                    }

                    //calc the next time
                    nextTime = dataProvider.OriginTime.AddSeconds(dataProvider.DataNum * dataProvider.Interval);

                    //<< notice event
                    if (OnDataUpdated!=null)
                    {
                        // Raised on the monitor task's thread, not the caller's; handlers that
                        // touch UI must marshal.
                        OnDataUpdated(this, null);
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Construct the soft data provider
        /// </summary>
        /// <param name="testVoltage">Test voltage. Unit: V.</param>
        /// <param name="interval">Save interval in seconds. Unit: s</param>
        private void ConstructDataProvider(int testVoltage, double interval)
        {
            //get different range according to test voltage
            double voltRangeMin, voltRangeMax;
            GetVoltageDataRange(testVoltage, out voltRangeMin, out voltRangeMax);
            double resRangeMin, resRangeMax;
            GetResistanceRange(testVoltage, out resRangeMin, out resRangeMax);
            double darRangeMin, darRangeMax;
            GetDarRange(out darRangeMin, out darRangeMax);

            // create the tag info list
            System.Collections.Generic.List<MelviRix.Data.Core.TagInfo> dpInfo = new System.Collections.Generic.List<MelviRix.Data.Core.TagInfo>(3);
            dpInfo.Add(new MelviRix.Data.Core.TagInfo()
            {
                index = 0, decimalPoint = 4,
                devIndex = 0, devChNo = 0, dataType = 1032,
                tagNo = "测量端电压", tagComment = "测量端电压",
                channelInfo = new Data.Core.ChannelInfo()
                {
                    type = 264, no = 0, unit = "V",
                    min = voltRangeMin, max = voltRangeMax
                }
            });
            dpInfo.Add(new MelviRix.Data.Core.TagInfo()
            {
                index = 1, decimalPoint = 4,
                devIndex = 0, devChNo = 1, dataType = 1032,
                tagNo = "电阻", tagComment = "电阻",
                channelInfo = new Data.Core.ChannelInfo()
                {
                    type = 264, no = 1, unit = "MΩ",
                    min = resRangeMin, max = resRangeMax
                }
            });
            dpInfo.Add(new MelviRix.Data.Core.TagInfo()
            {
                index = 2, decimalPoint = 4,
                devIndex = 0, devChNo = 2, dataType = 1032,
                tagNo = "DAR", tagComment = "DAR",
                channelInfo = new Data.Core.ChannelInfo()
                {
                    type = 264, no = 2, unit = "",
                    min = darRangeMin, max = darRangeMax
                }
            });
            // Each channel copies its tag's name, comment and decimals. The original and display
            // ranges start equal to min and max.
            foreach(Data.Core.TagInfo tag in dpInfo)
            {
                tag.channelInfo.tagNo = tag.tagNo;
                tag.channelInfo.tagComment = tag.tagComment;
                tag.channelInfo.decimalPoint = tag.decimalPoint;
                tag.channelInfo.origMax = tag.channelInfo.max;
                tag.channelInfo.origMin = tag.channelInfo.min;
                tag.channelInfo.rangeMax = tag.channelInfo.max;
                tag.channelInfo.rangeMin = tag.channelInfo.min;
                // Assumes alarmTypes and alarmValues already hold at least four entries; all four
                // alarm slots are cleared.
                for (int i = 0; i < 4; i++)
                {
                    tag.channelInfo.alarmTypes[i] = 0;
                    tag.channelInfo.alarmValues[i] = 0.0;
                }
            }

            //create data provider, callback is fired once finished construction
            DateTime originTime = DateTime.Now;
            // Rounds up to the start of the next second, keeping sub-millisecond ticks: at
            // millisecond 345, 655 ms are added. At exactly millisecond 0 a full second is added.
            // The monitor takes its first reading at this origin.
            originTime = originTime.AddMilliseconds(1000 - originTime.Millisecond);
            dataProvider = new Data.Provider.MemDataProvider(dpInfo, 0, originTime, interval,
                10000, true, false);

            //<< notice event
            if (OnDataProviderReady!=null)
            {
                // Raised on the monitor task's thread, before the first sample is taken.
                OnDataProviderReady(this, null);
            }
        }

        /// <summary>
        /// Get min & max value of voltage
        /// </summary>
        /// <param name="specifyVoltage">Specified test voltage. Unit: V.</param>
        /// <param name="min">Min value. Unit: V.</param>
        /// <param name="max">Max value. Unit: V</param>
        private void GetVoltageDataRange(int specifyVoltage, out double min, out double max)
        {
            min = 0.0;
            // Upper bound is 120% of the requested voltage: 1000 V gives 0–1200 V.
            max = specifyVoltage * 1.2;
        }

        /// <summary>
        /// Get min & max value of resistance.
        /// </summary>
        /// <param name="specifyVoltage">Specified test voltage. Unit: V.</param>
        /// <param name="min">Min value. Unit: M-Ohm.</param>
        /// <param name="max">Max value. Unit: M-Ohm.</param>
        private void GetResistanceRange(int specifyVoltage, out double min, out double max)
        {
            System.Collections.Generic.Dictionary<int, Tuple<double, double>> matchTable = new System.Collections.Generic.Dictionary<int, Tuple<double, double>>();
            // Table values are in ohms and are converted to MΩ at the end: 500 V gives 0.03 to
            // 2,000,000 MΩ.
            matchTable.Add(500, Tuple.Create<double, double>(30000.0, 2e+12));
            matchTable.Add(1000, Tuple.Create<double, double>(100000.0, 4e+12));
            matchTable.Add(2500, Tuple.Create<double, double>(100000.0, 1e+13));
            matchTable.Add(5000, Tuple.Create<double, double>(300000.0, 1e+13));
            if (matchTable.ContainsKey(specifyVoltage))
            {
                min = matchTable[specifyVoltage].Item1; //<< normal case, match exactly
                max = matchTable[specifyVoltage].Item2;
            }
            else
            {
                min = 0.0;
                // Other voltages get min 0 and a max scaled linearly up to 2500 V. 1200 V gives
                // 1e13 × 1200 / 2500 = 4.8e12 Ω, which is 4.8e6 MΩ. The requested voltage is used
                // as is, not the clamped value sent to the device.
                if (specifyVoltage < 2500)
                {
                    max = 1e+13 * specifyVoltage / 2500.0;
                }
                else
                {
                    max = 1e+13;
                }
            }
            min = min / 1000000.0;
            max = max / 1000000.0;
        }

        /// <summary>
        /// Get min & max value of DAR.
        /// </summary>
        /// <param name="min">Min value. Unit: none.</param>
        /// <param name="max">Max value. Unit: none.</param>
        private void GetDarRange(out double min, out double max)
        {
            min = 0.0;
            max = 10.0;
        }


        /// <summary>
        /// Read the newest group of measured data from device.
        /// </summary>
        /// <param name="voltage">Voltage measured. Unit: V.</param>
        /// <param name="voltageStatus">Status of voltage.</param>
        /// <param name="resistance">Resistance measured, unit: M-Ohm</param>
        /// <param name="resistanceStatus">Status of resistance.</param>
        /// <param name="darValue">DAR value measured, unit: none.</param>
        /// <param name="darStatus">Status of DAR.</param>
        /// <returns>True if success.</returns>
        private bool ReadMeasData(out double voltage, out InsulationDataStatus voltageStatus,
            out double resistance, out InsulationDataStatus resistanceStatus,
            out double darValue, out InsulationDataStatus darStatus)
        {
            voltage = 0.0;
            voltageStatus = InsulationDataStatus.Undefined;
            resistance = 0.0;
            resistanceStatus = InsulationDataStatus.Undefined;
            darValue = 0.0;
            darStatus = InsulationDataStatus.Undefined;

            bool res = false;
            string response;
            res = SendAndReceive("Dg", out response);
            if (res)
            {
                // extract measured data
                string[] items = response.Split(';');
                // The Dg reply must hold exactly three ';'-separated fields: voltage, resistance,
                // DAR. The && stops at the first bad field, so later outputs keep their defaults
                // while earlier ones keep their parsed values.
                if (items!=null && items.Length == 3)
                {
                    res = 
                        ParseCellData(items[0], out voltage, out voltageStatus)
                        && ParseCellData(items[1], out resistance, out resistanceStatus)
                        && ParseCellData(items[2], out darValue, out darStatus);
                    if (res)
                    {
                        // The device value is in ohms: 2.5e9 becomes 2500 MΩ.
                        resistance = resistance / 1000000.0; //<< change to MOhm
                    }
                }
                else
                {
                    res = false;
                }
            }
            return res;
        }

        /// <summary>
        /// This method will parse a cell data (a status prefix followed by the value).
        /// </summary>
        /// <param name="text">Text string to convert</param>
        /// <param name="value">Value converted</param>
        /// <param name="status">Status converted</param>
        /// <returns>True if success</returns>
        private bool ParseCellData(string text, out double value, out InsulationDataStatus status)
        {
            value = 0.0;
            status = InsulationDataStatus.Undefined;
            
            // start parsing
            bool res = true;
            string valueString;
            // text must hold at least one character; an empty field throws
            // IndexOutOfRangeException, which ReadMeasData does not catch. The first character is
            // the status code and the rest is the number: "<1.2E+09" gives LowerLimit and 1.2e9. A
            // code with no number, such as "U", fails in TryParse.
            switch(text[0])
            {
            case ' ':
                {
                    status = InsulationDataStatus.None;
                }
                break;
            case 'U':
                {
                    status = InsulationDataStatus.Undefined;
                }
                break;
            case 'O':
                {
                    status = InsulationDataStatus.Overflow;
                }
                break;
            case 'L':
                {
                    status = InsulationDataStatus.RLowerLimit;
                }
                break;
            case '*':
                {
                    status = InsulationDataStatus.Suspect;
                }
                break;
            case '<':
                {
                    status = InsulationDataStatus.LowerLimit;
                }
                break;
            case '>':
                {
                    status = InsulationDataStatus.HigherLimit;
                }
                break;
            default:
                {
                    res = false;
                }
                break;
            }

            if (res)
            {
                // extract the value
                valueString = text.Substring(1);
                res = double.TryParse(valueString, System.Globalization.CultureInfo.InvariantCulture, out value);
            }

            return res;
        }

        /// <summary>
        /// Convert insulation status to data status
        /// </summary>
        /// <param name="status">insulation data status</param>
        /// <returns></returns>
        private Data.Core.DataStatus ConvertStatus(InsulationDataStatus status)
        {
            // Undefined and Suspect are stored as read failures, while overflow and limit codes
            // still count as valid values. Every defined value is mapped; a value outside the enum
            // throws KeyNotFoundException.
            System.Collections.Generic.Dictionary<InsulationDataStatus, Data.Core.DataStatus> matchTable = new System.Collections.Generic.Dictionary<InsulationDataStatus, MelviRix.Data.Core.DataStatus>();
            matchTable.Add(InsulationDataStatus.None, Data.Core.DataStatus._valid);
            matchTable.Add(InsulationDataStatus.Undefined, Data.Core.DataStatus._readFailed);
            matchTable.Add(InsulationDataStatus.Suspect, Data.Core.DataStatus._readFailed);
            matchTable.Add(InsulationDataStatus.Overflow, Data.Core.DataStatus._valid);
            matchTable.Add(InsulationDataStatus.RLowerLimit, Data.Core.DataStatus._valid);
            matchTable.Add(InsulationDataStatus.LowerLimit, Data.Core.DataStatus._valid);
            matchTable.Add(InsulationDataStatus.HigherLimit, Data.Core.DataStatus._valid);
            return matchTable[status];
        }

        /// <summary>
        /// Change the status and inform event handler
        /// </summary>
        /// <param name="newComStatus">New comm status</param>
        private void SetCommStatus(CommStatus newComStatus)
        {
            if (commStatus!=newComStatus && OnDeviceStatusChanged != null)
            {
                // commStatus is updated before the event so that handlers read the new value. The
                // event fires only on a real change and only when a handler is attached.
                commStatus = newComStatus;
                OnDeviceStatusChanged(this, null);
            }
            commStatus = newComStatus;
        }

        #endregion
    }

    /// <summary>
    /// Status of insulation tester's data
    /// </summary>
    public enum InsulationDataStatus
    {
        /// <summary>
        /// Code: ' '
        /// </summary>
        None,

        /// <summary>
        /// Code: U
        /// </summary>
        Undefined,

        /// <summary>
        /// Code: O
        /// </summary>
        Overflow,

        /// <summary>
        /// Code: L
        /// </summary>
        RLowerLimit,

        /// <summary>
        /// Code: *
        /// </summary>
        Suspect,

        /// <summary>
        /// Code: &lt;
        /// </summary>
        LowerLimit,

        /// <summary>
        /// Code: &gt;
        /// </summary>
        HigherLimit
    }
}
