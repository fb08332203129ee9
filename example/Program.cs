// The library's example: runs a test on one instrument.
// Usage: Example dielectric PORT SECONDS VOLTS
using System;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using MelviRix.LibMeasureDevice;

CultureInfo inv = CultureInfo.InvariantCulture;
if (args.Length == 4 && args[0] == "dielectric")
{
    DielectricTester tester = new DielectricTester();
    if (!tester.Open(args[1], 9600, Parity.None, 8, StopBits.One))
    {
        Console.WriteLine($"cannot open {args[1]}: {tester.GetCommStatus()}");
        return 1;
    }
    Console.WriteLine($"TestCommValidity: {tester.TestCommValidity()}");
    Console.WriteLine($"StartTest: {tester.StartTest(double.Parse(args[2], inv), int.Parse(args[3]))}");
    DielectricTestStatus status;
    do
    {
        Thread.Sleep(500);
        tester.GetTestResult(out status, out double volts, out double milliAmps);
        Console.WriteLine($"{status}: {volts} V, {milliAmps} mA");
    } while (status == DielectricTestStatus.Testing);
    tester.Close();
}
else
{
    Console.Error.WriteLine("usage: Example dielectric PORT SECONDS VOLTS");
    return 2;
}
return 0;
