// Stand-in for the bench instruments: see StandIn.
// Usage: DeviceStandIn dielectric|insulation PORT LOAD_OHMS
using System;
using System.Globalization;
using System.Threading;
using MelviRix.DeviceStandIn;

if (args.Length != 3 || args[0] is not ("dielectric" or "insulation") || !double.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double loadOhms))
{
    Console.Error.WriteLine("usage: DeviceStandIn dielectric|insulation PORT LOAD_OHMS");
    return 2;
}
StandIn standIn = args[0] == "dielectric" ? new DielectricStandIn(loadOhms) : new InsulationStandIn(loadOhms);
standIn.Start(args[1]);
AppDomain.CurrentDomain.ProcessExit += (sender, e) => standIn.Dispose();
Console.WriteLine($"{args[0]} tester stand-in with a load of {loadOhms} ohms on {args[1]}; Ctrl+C stops it");
Thread.Sleep(Timeout.Infinite);
return 0;
