namespace MelviRix.Data.Core
{
    /// <summary>
    /// Information of a tag: one data channel of a device as it is stored in a data provider.
    /// </summary>
    public class TagInfo
    {
        public int index; //<< Index of the tag in the data record
        public int decimalPoint; //<< Decimal places to show
        public int devIndex; //<< Index of the device
        public int devChNo; //<< Channel NO. in the device
        public int dataType; //<< Type of the data
        public string tagNo; //<< Name of the tag
        public string tagComment; //<< Comment of the tag
        public ChannelInfo channelInfo; //<< Channel of the tag
    }

    /// <summary>
    /// Information of a data channel: unit, ranges and alarms.
    /// </summary>
    public class ChannelInfo
    {
        public int type; //<< Type of the channel
        public int no; //<< Channel NO.
        public string unit; //<< Unit of the value
        public double min; //<< Min value
        public double max; //<< Max value
        public string tagNo; //<< Name of the tag
        public string tagComment; //<< Comment of the tag
        public int decimalPoint; //<< Decimal places to show
        public double origMax; //<< Original max value
        public double origMin; //<< Original min value
        public double rangeMax; //<< Max value of the range shown
        public double rangeMin; //<< Min value of the range shown
        public int[] alarmTypes = new int[4]; //<< Types of the 4 alarms
        public double[] alarmValues = new double[4]; //<< Values of the 4 alarms
    }
}
