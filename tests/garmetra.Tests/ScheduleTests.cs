/*
 * Calls Worker's private schedule parsers through reflection and checks their results and
 * failures. ParseSchedule turns a comma-separated list of military-time ranges into a sorted, flat
 * list of start and end hours. Ranges that cross midnight are split, overlapping or touching ones
 * are merged, and empty ones are dropped. ParseMilitaryHour and HourToMilitaryString convert
 * between "HHMM" text and fractional hours.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace garmetra.Tests
{
    /// <summary>
    /// The Global Network schedule typed at the worker's menu, through Worker's private parsers.
    /// </summary>
    public class ScheduleTests
    {
        private readonly Worker _worker = new Worker(null, "", "", 1);

        private object Call(string method, object arg)
        {
            // Instance and NonPublic find private instance methods; a misspelled name gives null
            // and fails at Invoke.
            var info = typeof(Worker).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic);
            try
            {
                return info.Invoke(_worker, new[] { arg });
            }
            catch (TargetInvocationException ex)
            {
                // Rethrowing the inner exception lets Assert.Throws see the parser's
                // FormatException instead of the reflection wrapper.
                throw ex.InnerException;
            }
        }

        private List<double> Parse(string raw)
        {
            return (List<double>)Call("ParseSchedule", raw);
        }

        [Fact]
        public void BlankScheduleMeansAlwaysOn()
        {
            Assert.Empty(Parse("   "));
        }

        [Fact]
        public void RangePastMidnightIsSplitAtMidnight()
        {
            // 22:00 to 06:00 becomes 0 to 6 and 22 to 24, listed in sorted order.
            Assert.Equal(new List<double> { 0, 6, 22, 24 }, Parse("2200-0600"));
        }

        [Fact]
        public void SeparateRangesBecomeStartEndPairs()
        {
            // Minutes become hour fractions, so 1730 is 17 + 30/60 = 17.5.
            Assert.Equal(new List<double> { 0, 7, 10, 17.5 }, Parse("0000-0700, 1000-1730"));
        }

        [Fact]
        public void OverlappingOrTouchingRangesMerge()
        {
            Assert.Equal(new List<double> { 0, 9 }, Parse("0000-0700, 0600-0900"));
            // Out of order input is sorted before merging.
            Assert.Equal(new List<double> { 0, 9 }, Parse("0600-0900, 0000-0700"));
            Assert.Equal(new List<double> { 0, 9 }, Parse("0000-0600, 0600-0900"));
            // A range inside the one before it keeps the longer end.
            Assert.Equal(new List<double> { 0, 9 }, Parse("0000-0900, 0100-0200"));
        }

        [Fact]
        public void RangeWithEqualStartAndEndIsDropped()
        {
            // A zero-length range adds nothing, and it is not read as a full day.
            Assert.Equal(new List<double> { 10, 11 }, Parse("0800-0800, 1000-1100"));
        }

        [Fact]
        public void ColonsAreAccepted()
        {
            Assert.Equal(new List<double> { 0, 6, 22, 24 }, Parse("22:00-06:00"));
        }

        [Fact]
        public void BadEntriesThrowFormatException()
        {
            Assert.Throws<FormatException>(() => Parse("2200"));
            Assert.Throws<FormatException>(() => Parse("22-06"));
            // A sign passes int.TryParse, so only the digit check rejects it.
            Assert.Throws<FormatException>(() => Parse("+100-0600"));
            // Hour 25 and minute 60 are out of range.
            Assert.Throws<FormatException>(() => Parse("2500-0100"));
            Assert.Throws<FormatException>(() => Parse("0100-0060"));
        }

        [Fact]
        public void MilitaryHourAllows2400ButNoHourOrMinuteOutOfRange()
        {
            Assert.Equal(17.5, (double)Call("ParseMilitaryHour", "1730"));
            Assert.Equal(24.0, (double)Call("ParseMilitaryHour", "2400"));
            // Invalid times return -1 rather than throwing; 24 is accepted only with 00 minutes.
            Assert.Equal(-1.0, (double)Call("ParseMilitaryHour", "2401"));
            Assert.Equal(-1.0, (double)Call("ParseMilitaryHour", "2500"));
            Assert.Equal(-1.0, (double)Call("ParseMilitaryHour", "0060"));
        }

        [Fact]
        public void HourPrintsAsFourDigitsWithRoundedMinutes()
        {
            Assert.Equal("1730", Call("HourToMilitaryString", 17.5));
            // 5/60 of an hour is 5 minutes, padded to "0005".
            Assert.Equal("0005", Call("HourToMilitaryString", 5 / 60.0));
            // 19.998 minutes rounds up, not down.
            Assert.Equal("0620", Call("HourToMilitaryString", 6.3333));
        }
    }
}
