// Stand-in for the insulation resistance meter: see StandIn.
using System.Collections.Generic;
using System.Globalization;

namespace MelviRix.DeviceStandIn
{
    /// <summary>
    /// The insulation resistance meter's stand-in: it measures the load at the test voltage, a plain
    /// resistor, whose DAR is 1.
    /// </summary>
    public class InsulationStandIn : StandIn
    {
        private const int MeasuringBit = 16, ErrorBit = 32; //<< Bits of the St status code
        private static readonly Dictionary<string, int> FixedVoltages = new Dictionary<string, int>
        {
            { "Fs01", 500 }, { "Fs02", 1000 }, { "Fs03", 2500 }, { "Fs04", 5000 }
        };

        private readonly double loadOhms; //<< Load between the terminals
        private readonly object stateLock = new object();
        private bool measuring = false;
        private bool error = false;
        private int fixedVoltage = 500; //<< Voltage of Fs01..Fs04, V
        private int variableVoltage = 50; //<< Voltage of Vs, V
        private bool variableMode = false; //<< Fs05 chosen
        private string heldReading = null; //<< Reading held by Bu

        public InsulationStandIn(double loadOhms)
        {
            this.loadOhms = loadOhms;
        }

        protected override string Answer(string line)
        {
            lock (stateLock)
            {
                switch (line)
                {
                    case "St":
                        return ((measuring ? MeasuringBit : 0) | (error ? ErrorBit : 0)).ToString();
                    case "R*":
                        measuring = error = false;
                        heldReading = null;
                        return "OK";
                    case "r#Rn":
                    case "Df0160":
                        return "OK";
                    case "Fs05":
                        variableMode = true;
                        return "OK";
                    case "Bd":
                        measuring = true;
                        return "OK";
                    case "Bu":
                        heldReading = Reading();
                        measuring = false;
                        return "OK";
                    case "Dg":
                        return measuring ? Reading() : heldReading ?? " 0;U0;U0";
                }
                if (FixedVoltages.TryGetValue(line, out int volts))
                {
                    fixedVoltage = volts;
                    variableMode = false;
                    return "OK";
                }
                if (line.StartsWith("Vs") && int.TryParse(line.Substring(2), out volts))
                {
                    variableVoltage = volts;
                    return "OK";
                }
                error = true;
                return "ERR";
            }
        }

        /// <summary>
        /// Cells VOLTS;OHMS;DAR, each a status character then a number.
        /// </summary>
        private string Reading()
        {
            int volts = variableMode ? variableVoltage : fixedVoltage;
            return string.Format(CultureInfo.InvariantCulture, " {0}; {1}; 1", volts, loadOhms);
        }
    }
}
