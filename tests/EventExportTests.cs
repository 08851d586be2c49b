/*
 * Checks the PQDIF files that the running export engine writes from the fixture's rows. Each valid
 * disturbance should get its own file holding its phase and waveform channels. Waveforms without
 * samples should be left out, and a source with missing waveforms should be waited for. A later
 * pass should start after the saved event ID. The engine runs on its own timers, so every test
 * first polls with WaitFor until PqdifReader can read a file back. The checks on the lookup file
 * hold whether or not the test that adds event 4 runs first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static XDAPQVDL.Tests.ExportFixture;

namespace XDAPQVDL.Tests
{
    [Collection("export")]
    public class EventExportTests
    {
        [Fact]
        public void ExportsEachValidDisturbanceToItsOwnFile()
        {
            List<Channel> channels = WaitFor(() => PqdifReader.ReadChannels(FirstEventFile));
            // The second file is awaited here so that the lookup check below can see both valid
            // events exported.
            WaitFor(() => PqdifReader.ReadChannels(SecondEventFile));

            foreach ((string name, uint phase, double duration, double magnitude) in new[] { ("VAN", 1u, 0.1, 80.0), ("VBN", 2u, 0.2, 81.0), ("VCN", 3u, 0.3, 82.0) })
            {
                Channel channel = channels.Single(candidate => candidate.Name == name);
                Assert.Equal(phase, channel.Phase);
                // The first series holds the start time, read back as an OLE date in days, so it
                // is compared to within 1e-9 days, under 0.1 ms.
                Assert.Equal(FirstEventStart.ToOADate(), channel.Series[0].Values.Single(), 1e-9);
                Assert.Equal(duration, channel.Series[1].Values.Single());
                Assert.Equal(magnitude, channel.Series[2].Values.Single());
                // The nominal 120 comes from the '120' text in the fixture's first disturbance
                // row.
                Assert.Equal(120.0, channel.Series[2].Nominal);
            }

            Channel voltage = channels.Single(channel => channel.Name == "V1");
            Assert.Equal(new[] { 1.0, -2.0, 3.5 }, voltage.Series[1].Values);
            Assert.Equal((0.5, 1.0, 120.0), (voltage.Series[1].Scale, voltage.Series[1].Offset, voltage.Series[1].Nominal));
            Assert.Equal(new[] { 1.0, 3.0, 1.0 }, voltage.Series[0].Values);
            Assert.Equal(1.0D / 7680.0D, voltage.Series[0].Scale);

            Channel current = channels.Single(channel => channel.Name == "I1");
            Assert.Equal(new[] { 6.0, 7.0 }, current.Series[1].Values);
            // An offset of 0 is read back as 0 rather than null, so the file must carry the offset
            // element even when it is zero.
            Assert.Equal((2.0, 0.0, (double?)null), (current.Series[1].Scale, current.Series[1].Offset, current.Series[1].Nominal));

            // No file for the disturbance whose magnitude is NULL; the lookup file holds the last
            // event exported
            Assert.Empty(Directory.GetFiles("export", "*-3-event.pqd", SearchOption.AllDirectories));
            // The event ID is the middle part of a file name: 20261201T083015250-1-event.pqd split
            // on '-' gives 1. Using at least 2 and taking the maximum over the files keeps both
            // checks true if event 4 has already been added.
            WaitUntil(() => LastEventID() >= 2);
            int lastExported = Directory.GetFiles("export", "*-event.pqd", SearchOption.AllDirectories).Max(path => int.Parse(Path.GetFileName(path).Split('-')[1]));
            Assert.Equal(lastExported, LastEventID());
        }

        [Fact]
        public void LeavesOutWaveformsWithoutSamplesAndWaitsForMissingOnes()
        {
            List<Channel> first = WaitFor(() => PqdifReader.ReadChannels(FirstEventFile));
            List<Channel> second = WaitFor(() => PqdifReader.ReadChannels(SecondEventFile));

            Assert.Equal(new[] { "VAN", "VBN", "VCN", "V1", "V2", "V3", "I1", "I2" }, first.Select(channel => channel.Name));
            Assert.Equal(new[] { "VAN", "VBN", "VCN", "V1", "V2" }, second.Select(channel => channel.Name));
            Assert.Equal(new[] { 10.0 }, second[4].Series[1].Values);

            // SiteB has two of six waveforms, so its file waits WaveformWaitMinutes (3 s) after SiteA's
            TimeSpan wait = File.GetLastWriteTimeUtc(SecondEventFile) - File.GetLastWriteTimeUtc(FirstEventFile);
            Assert.True(wait >= TimeSpan.FromSeconds(2.9D), $"waited {wait}");
        }

        [Fact]
        public void SecondPassStartsAfterTheSavedEventID()
        {
            WaitFor(() => PqdifReader.ReadChannels(FirstEventFile));
            WaitUntil(() => LastEventID() == 2);
            DateTime firstWritten = File.GetLastWriteTimeUtc(FirstEventFile);

            // Event 4 starts an hour after event 1, which is outside the one-second window of the
            // fixture's SiteA waveforms, so only the three phase channels are expected.
            Execute("INSERT INTO vXDADisturbanceData VALUES (1, 4, 'SiteA', @p0, 0.1, 70.0, 0.1, 71.0, 0.1, 72.0, '120')", FirstEventStart.AddHours(1.0D));
            List<Channel> channels = WaitFor(() => PqdifReader.ReadChannels(Path.Combine("export", "SiteA", "20261201T093015250-4-event.pqd")));

            Assert.Equal(new[] { "VAN", "VBN", "VCN" }, channels.Select(channel => channel.Name));
            // An unchanged write time shows that the new pass left event 1's file alone.
            Assert.Equal(firstWritten, File.GetLastWriteTimeUtc(FirstEventFile));
            WaitUntil(() => LastEventID() == 4);
        }
    }
}
