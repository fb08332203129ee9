// Stand-in for a bench instrument on a serial port: not the instrument, only enough of it for
// LibMeasureDevice to run against. Debian's socat makes the two ends of the cable: the library
// opens PORT, the stand-in answers on PORT.dev.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace MelviRix.DeviceStandIn
{
    /// <summary>
    /// An instrument's stand-in: one answer line, ended by CR LF, to each command line.
    /// </summary>
    public abstract class StandIn : IDisposable
    {
        private Process socat; //<< Makes the two ends of the cable
        private SerialPort devicePort; //<< The instrument's end
        private string portName; //<< The end that the library opens

        /// <summary>
        /// Make the cable and answer on its far end until disposed.
        /// </summary>
        /// <param name="portName">The end that the library opens</param>
        public void Start(string portName)
        {
            this.portName = portName;
            socat = Process.Start("socat",
                $"pty,link={portName},raw,echo=0 pty,link={portName}.dev,raw,echo=0");
            for (int i = 0; i < 100 && !(File.Exists(portName) && File.Exists(portName + ".dev")); i++)
            {
                Thread.Sleep(50);
            }
            devicePort = new SerialPort(portName + ".dev", 9600, Parity.None, 8, StopBits.One);
            devicePort.NewLine = "\r\n";
            devicePort.Encoding = System.Text.Encoding.Latin1; //<< one char a byte, checksums included
            devicePort.Open();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            devicePort?.Close();
            if (socat != null && !socat.HasExited)
            {
                socat.Kill();
                socat.WaitForExit();
                File.Delete(portName); //<< socat, killed, leaves its links
                File.Delete(portName + ".dev");
            }
        }

        /// <summary>
        /// The answer to a command line.
        /// </summary>
        protected abstract string Answer(string line);

        private void Serve()
        {
            try
            {
                while (true)
                {
                    devicePort.WriteLine(Answer(devicePort.ReadLine()));
                }
            }
            catch (Exception) //<< the port is closed
            {
            }
        }
    }
}
