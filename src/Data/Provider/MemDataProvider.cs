using System;
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// Data provider holding its records in memory. It locks itself, so that one task may append
    /// while others read.
    /// </summary>
    public class MemDataProvider : IDataProvider
    {
        private readonly object syncLock = new object(); //<< Lock for the records
        private readonly List<TagInfo> tagInfos; //<< Tags of the channels
        private readonly long startNo; //<< NO. of the record at the origin time
        private readonly DateTime originTime; //<< Time of record startNo
        private readonly double interval; //<< Interval in seconds
        private readonly int maxDataNum; //<< Max number of records held
        private readonly bool rollOver; //<< Drop the oldest record for a new one when full
        private readonly bool readOnly; //<< Refuse to append
        private readonly List<byte[]> records = new List<byte[]>(); //<< Records held, oldest first
        private long dataNum = 0; //<< Records appended since the origin

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tagInfos">Tags of the channels</param>
        /// <param name="startNo">NO. of the first record</param>
        /// <param name="originTime">Time of the first record</param>
        /// <param name="interval">Interval in seconds</param>
        /// <param name="maxDataNum">Max number of records held</param>
        /// <param name="rollOver">Drop the oldest record for a new one when full</param>
        /// <param name="readOnly">Refuse to append</param>
        public MemDataProvider(List<TagInfo> tagInfos, long startNo, DateTime originTime, double interval,
            int maxDataNum, bool rollOver, bool readOnly)
        {
            this.tagInfos = tagInfos;
            this.startNo = startNo;
            this.originTime = originTime;
            this.interval = interval;
            this.maxDataNum = maxDataNum;
            this.rollOver = rollOver;
            this.readOnly = readOnly;
        }

        public DateTime OriginTime { get { return originTime; } }

        public double Interval { get { return interval; } }

        public long DataNum { get { lock (syncLock) { return dataNum; } } }

        public long NextNo { get { lock (syncLock) { return startNo + dataNum; } } }

        public List<TagInfo> TagInfos { get { return tagInfos; } }

        /// <summary>
        /// Append a record.
        /// </summary>
        /// <param name="no">NO. of the record, which must be NextNo</param>
        /// <param name="data">The record</param>
        /// <returns>True if appended.</returns>
        public bool AppendData(long no, byte[] data)
        {
            lock (syncLock)
            {
                if (readOnly || no != startNo + dataNum)
                {
                    return false;
                }
                if (records.Count >= maxDataNum)
                {
                    if (!rollOver)
                    {
                        return false;
                    }
                    records.RemoveAt(0);
                }
                records.Add(data);
                dataNum++;
                return true;
            }
        }

        public void GetDataRange(ref long startNo, ref long endNo)
        {
            lock (syncLock)
            {
                endNo = this.startNo + dataNum - 1;
                startNo = endNo - records.Count + 1;
            }
        }

        public void GetData(long startNo, long endNo, ref IDataProvider data)
        {
            data = null;
            lock (syncLock)
            {
                long first = 0, last = 0;
                GetDataRange(ref first, ref last);
                first = Math.Max(first, startNo);
                last = Math.Min(last, endNo);
                if (first <= last)
                {
                    int count = (int)(last - first + 1);
                    MemDataProvider part = new MemDataProvider(tagInfos, first,
                        originTime.AddSeconds((first - this.startNo) * interval), interval, count, false, true);
                    part.records.AddRange(records.GetRange((int)IndexOf(first), count));
                    part.dataNum = count;
                    data = part;
                }
            }
        }

        public bool GetRecord(long no, ref byte[] data)
        {
            lock (syncLock)
            {
                long index = IndexOf(no);
                if (index < 0 || index >= records.Count)
                {
                    return false;
                }
                data = records[(int)index];
                return true;
            }
        }

        /// <summary>
        /// Index in the records held of the record NO.
        /// </summary>
        private long IndexOf(long no)
        {
            return no - (startNo + dataNum - records.Count);
        }
    }
}
