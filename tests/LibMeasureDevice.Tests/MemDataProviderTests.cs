using System;
using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using Xunit;

namespace MelviRix.LibMeasureDevice.Tests
{
    public class MemDataProviderTests
    {
        /// <summary>
        /// A fixed origin lets derived times compare exactly.
        /// </summary>
        private static readonly DateTime Origin = new DateTime(2026, 1, 1, 8, 0, 0);

        /// <summary>
        /// A provider as InsulationTester builds it, with records 0..count-1 appended; record n holds byte n.
        /// </summary>
        private static MemDataProvider Filled(int maxDataNum, bool rollOver, int count)
        {
            MemDataProvider provider = new MemDataProvider(new List<TagInfo>(), 0, Origin, 0.5, maxDataNum, rollOver, false);
            for (int i = 0; i < count; i++)
            {
                // Only NextNo is accepted, so appending there always succeeds while there is room.
                provider.AppendData(provider.NextNo, new byte[] { (byte)i });
            }
            return provider;
        }

        private static void AssertRange(IDataProvider provider, long expectedStart, long expectedEnd)
        {
            long startNo = 0, endNo = 0;
            provider.GetDataRange(ref startNo, ref endNo);
            Assert.Equal((expectedStart, expectedEnd), (startNo, endNo));
        }

        [Fact]
        public void AppendsInOrderAndRefusesAnotherNo()
        {
            MemDataProvider provider = Filled(10, true, 0);
            // An empty provider gives endNo = startNo - 1.
            AssertRange(provider, 0, -1);
            Assert.True(provider.AppendData(0, new byte[] { 0 }));
            // A duplicate NO. and a gap are both refused.
            Assert.False(provider.AppendData(0, new byte[] { 9 }));
            Assert.False(provider.AppendData(2, new byte[] { 9 }));
            Assert.True(provider.AppendData(1, new byte[] { 1 }));
            AssertRange(provider, 0, 1);
            Assert.Equal(2, provider.DataNum);
        }

        [Fact]
        public void RollsOverAtMaxDataNum()
        {
            MemDataProvider provider = Filled(3, true, 5);
            // With room for 3 and 5 appended, records 0 and 1 are dropped. NextNo keeps counting
            // to 5.
            AssertRange(provider, 2, 4);
            Assert.Equal(5, provider.NextNo);
            byte[] record = null;
            Assert.False(provider.GetRecord(1, ref record));
            Assert.True(provider.GetRecord(2, ref record));
            Assert.Equal(2, record[0]);
        }

        [Fact]
        public void RefusesWhenFullWithoutRollOver()
        {
            MemDataProvider provider = Filled(2, false, 2);
            // Without roll over a full provider refuses the append and stays unchanged.
            Assert.False(provider.AppendData(2, new byte[] { 2 }));
            AssertRange(provider, 0, 1);
            Assert.Equal(2, provider.NextNo);
        }

        [Fact]
        public void GetDataIsClippedToHeldRecordsAndNullOutside()
        {
            MemDataProvider provider = Filled(3, true, 5);
            IDataProvider part = null;
            provider.GetData(0, 3, ref part);
            // The request 0..3 is clipped to the held 2..3. The origin moves by 2 * 0.5 s = 1 s.
            AssertRange(part, 2, 3);
            Assert.Equal(Origin.AddSeconds(1.0), part.OriginTime);
            byte[] record = null;
            Assert.True(part.GetRecord(3, ref record));
            Assert.Equal(3, record[0]);
            // The returned part refuses appends.
            Assert.False(((MemDataProvider)part).AppendData(part.NextNo, new byte[] { 4 }));

            // A range wholly after the newest or before the oldest held record gives null.
            provider.GetData(5, 9, ref part);
            Assert.Null(part);
            provider.GetData(0, 1, ref part);
            Assert.Null(part);
        }
    }
}
