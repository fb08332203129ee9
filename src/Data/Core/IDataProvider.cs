using System;
using System.Collections.Generic;

namespace MelviRix.Data.Core
{
    /// <summary>
    /// A buffer of data records, numbered by NO.; record NO. n belongs to the time
    /// OriginTime + (n - first NO.) * Interval.
    /// </summary>
    public interface IDataProvider
    {
        /// <summary>
        /// Time of the first record.
        /// </summary>
        DateTime OriginTime { get; }

        /// <summary>
        /// Interval between records. Unit: s.
        /// </summary>
        double Interval { get; }

        /// <summary>
        /// Number of records appended since the origin.
        /// </summary>
        long DataNum { get; }

        /// <summary>
        /// NO. of the next record to append.
        /// </summary>
        long NextNo { get; }

        /// <summary>
        /// Tags of the data channels in a record.
        /// </summary>
        List<TagInfo> TagInfos { get; }

        /// <summary>
        /// Get the NO. of the oldest and the newest record held.
        /// </summary>
        /// <param name="startNo">Oldest NO.</param>
        /// <param name="endNo">Newest NO. (startNo - 1 when empty)</param>
        void GetDataRange(ref long startNo, ref long endNo);

        /// <summary>
        /// Get the records held within [startNo, endNo].
        /// </summary>
        /// <param name="startNo">Start NO.</param>
        /// <param name="endNo">End NO.</param>
        /// <param name="data">The records, or null if none is held.</param>
        void GetData(long startNo, long endNo, ref IDataProvider data);

        /// <summary>
        /// Get one record held.
        /// </summary>
        /// <param name="no">NO. of the record</param>
        /// <param name="data">The record</param>
        /// <returns>True if the record is held.</returns>
        bool GetRecord(long no, ref byte[] data);
    }
}
