/*
 * Checks the trend files that an export run writes, one per source and day, by reading each file
 * back into channels and checking names, series types, timestamps and values. `Yesterday` and
 * `WaitFor` come from the statically imported `ExportFixture`. The checks cover channel layout,
 * rounding of points to whole minutes, scaling of power values, and points that move into the next
 * day's file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static XDAPQVDL.Tests.ExportFixture;

namespace XDAPQVDL.Tests
{
    /// <summary>
    /// Tests in the same named xUnit collection do not run in parallel with each other.
    /// </summary>
    [Collection("export")]
    public class TrendExportTests
    {
        /// <summary>
        /// These four IDs are compared in order against each series' `ValueType`, so series order
        /// within a channel matters.
        /// </summary>
        private static readonly Guid Time = new Guid("c690e862-f755-11cf-9d89-0080c72e70a3");
        private static readonly Guid Min = new Guid("67f6af98-f753-11cf-9d89-0080c72e70a3");
        private static readonly Guid Max = new Guid("67f6af99-f753-11cf-9d89-0080c72e70a3");
        private static readonly Guid Avg = new Guid("67f6af9a-f753-11cf-9d89-0080c72e70a3");

        private static List<Channel> ReadTrendFile(string source, DateTime day)
        {
            // Builds a path such as export/SiteA/<yyyyMMdd>-trend.pqd from the source and the day,
            // with the read wrapped in `WaitFor`.
            return WaitFor(() => PqdifReader.ReadChannels(Path.Combine("export", source, $"{day:yyyyMMdd}-trend.pqd")));
        }

        [Fact]
        public void ExportsOneFilePerSourceAndDay()
        {
            List<Channel> siteA = ReadTrendFile("SiteA", Yesterday);
            List<Channel> siteB = ReadTrendFile("SiteB", Yesterday);

            // One channel per measurement type, phase and characteristic; a series per series type
            Assert.Equal(new[] { "Voltage AN (RMS)", "Power Total (P)" }, siteA.Select(channel => channel.Name));
            Assert.Equal(new[] { Time, Min, Max, Avg }, siteA[0].Series.Select(series => series.ValueType));
            Assert.Equal(new[] { Time, Avg }, siteA[1].Series.Select(series => series.ValueType));
            // Checks both fields of the voltage channel in one tuple comparison.
            Assert.Equal((1u, 1u), (siteA[0].Phase, siteA[0].QuantityMeasured));

            // Timestamps in seconds since midnight: 12:00 is 43200
            Channel current = siteB.Single();
            Assert.Equal("Current AN (RMS)", current.Name);
            Assert.Equal(new[] { 43200.0 }, current.Series[0].Values);
            Assert.Equal(new[] { 5.0 }, current.Series[1].Values);
        }

        [Fact]
        public void AlignsPointsToWholeMinutes()
        {
            List<Channel> yesterday = ReadTrendFile("SiteA", Yesterday);
            // Adding one day selects the following day's file.
            List<Channel> today = ReadTrendFile("SiteA", Yesterday.AddDays(1.0D));

            // 10:04:30 and 10:05:20 both give 10:05 (36300 s), the first value kept; 11:00 has only
            // a Min, so it is left out
            Channel voltage = yesterday[0];
            Assert.Equal(new[] { 36300.0 }, voltage.Series[0].Values);
            // `Skip(1)` drops the time series, leaving Min, Max and Avg, each with the single
            // value kept for 10:05.
            Assert.Equal(new[] { 118.0, 122.0, 120.0 }, voltage.Series.Skip(1).Select(series => series.Values.Single()));

            // Power values are times 1000
            Assert.Equal(new[] { 2500.0 }, yesterday[1].Series[1].Values);

            // 23:59:30 goes to midnight in the next day's file, beside that day's own points
            Assert.Equal("Voltage AN (RMS)", today[0].Name);
            // 0 is the point rounded over from 23:59:30; 60 is this day's own 00:01 point.
            Assert.Equal(new[] { 0.0, 60.0 }, today[0].Series[0].Values);
            Assert.Equal(new[] { 116.0, 115.0 }, today[0].Series[1].Values);
            // The index follows the layout Time, Min, Max, Avg, so index 2 is Max.
            Assert.Equal(new[] { 124.0, 125.0 }, today[0].Series[2].Values);
            Assert.Equal(new[] { 120.5, 121.5 }, today[0].Series[3].Values);
        }
    }
}
