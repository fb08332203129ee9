// The library's example: runs a test on one instrument.
// Usage: Example dielectric PORT SECONDS VOLTS
//        Example insulation PORT VOLTS INTERVAL SECONDS
using System;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using MelviRix.Data.Core;
using MelviRix.LibMeasureDevice;

// Invariant culture makes decimal arguments such as "0.5" parse with a point whatever the
// machine's locale is.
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
    // Polls every 500 ms and prints each reading, stopping at the first status other than Testing.
    do
    {
        Thread.Sleep(500);
        tester.GetTestResult(out status, out double volts, out double milliAmps);
        Console.WriteLine($"{status}: {volts} V, {milliAmps} mA");
    } while (status == DielectricTestStatus.Testing);
    tester.Close();
}
else if (args.Length == 5 && args[0] == "insulation")
{
    InsulationTester tester = new InsulationTester();
    if (!tester.Open(args[1], 9600, Parity.None, 8, StopBits.One))
    {
        Console.WriteLine($"cannot open {args[1]}: {tester.GetCommStatus()}");
        return 1;
    }
    // Argument 2 is parsed as the integer volts and argument 3 as the interval.
    Console.WriteLine($"StartTestTask: {tester.StartTestTask(int.Parse(args[2]), double.Parse(args[3], inv))}");
    // The task runs for the given number of seconds before the records are read.
    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(args[4], inv)));
    tester.GetDataRange(out long startNo, out long endNo);
    IDataProvider data = tester.GetData(startNo, endNo);
    // A null provider means the range held no records, so nothing is printed.
    for (long no = startNo; data != null && no <= endNo; no++)
    {
        byte[] record = null;
        data.GetRecord(no, ref record);
        // Each record's time is the origin plus its offset times the interval; with an interval of
        // 0.5, the record two after startNo shows 1.0 s later.
        Console.Write($"No. {no} {data.OriginTime.AddSeconds((no - startNo) * data.Interval):HH:mm:ss.f}");
        foreach (TagInfo tag in data.TagInfos)
        {
            // Each tag takes 10 bytes of the record: a status in the high byte of a UInt16, then
            // an 8-byte double. Tag index 2 reads from bytes 20 and 22.
            DataStatus dataStatus = (DataStatus)(BitConverter.ToUInt16(record, tag.index * 10) >> 8);
            double value = BitConverter.ToDouble(record, tag.index * 10 + 2);
            Console.Write($" | {tag.tagNo} {value} {tag.channelInfo.unit} {dataStatus}");
        }
        Console.WriteLine();
    }
    Console.WriteLine($"StopTestTask: {tester.StopTestTask()}");
    tester.GetTestResult(out double volts, out InsulationDataStatus voltsStatus, out double megaOhms,
        out InsulationDataStatus megaOhmsStatus, out double dar, out InsulationDataStatus darStatus);
    Console.WriteLine($"GetTestResult: {volts} V {voltsStatus}, {megaOhms} MΩ {megaOhmsStatus}, DAR {dar} {darStatus}");
    tester.StopDataMonitor();
    tester.Close();
}
else
{
    Console.Error.WriteLine("usage: Example dielectric PORT SECONDS VOLTS | insulation PORT VOLTS INTERVAL SECONDS");
    // Exit code 2 means bad arguments, 1 a port that would not open, and 0 a completed run.
    return 2;
}
return 0;
