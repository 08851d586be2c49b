/*
 * Sets up what the export tests run against. It writes an XML settings file with short polling and
 * wait times and builds a fresh SQLite database from pme-schema.sql and the rows below. It clears
 * saved progress and old output, then starts one DataExportEngine that keeps polling in the
 * background. The tests reach its static helpers through using static. Execute writes rows,
 * LastEventID reads the engine's saved event ID, and WaitFor and WaitUntil poll until the engine's
 * output or progress shows up or a minute passes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GSF.Collections;
using GSF.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace XDAPQVDL.Tests
{
    /// <summary>
    /// xUnit builds one ExportFixture for all test classes marked [Collection("export")] before the
    /// first of them runs, and runs those tests one at a time, so the engine is started once.
    /// </summary>
    [CollectionDefinition("export")]
    public class ExportCollection : ICollectionFixture<ExportFixture>
    {
    }

    /// <summary>
    /// Writes the settings and a stand-in database with the rows below, deletes the lookup files
    /// and starts the engine once; its loops go on in the background for all the tests.
    /// </summary>
    public class ExportFixture
    {
        #region [ Members ]

        // Constants
        public static readonly DateTime FirstEventStart = new DateTime(2026, 12, 1, 8, 30, 15, 250);
        public static readonly DateTime SecondEventStart = new DateTime(2026, 12, 1, 9, 0, 0, 500);
        /// <summary>
        /// Taken from UtcNow when the class is first used, so the trend rows fall on the day before
        /// the run.
        /// </summary>
        public static readonly DateTime Yesterday = DateTime.UtcNow.Date.AddDays(-1);
        /// <summary>
        /// The engine is expected to name files by event start as yyyyMMddTHHmmssfff, then the
        /// event ID, then -event.pqd, in a folder per source. Start 08:30:15.250 with event 1 gives
        /// 20261201T083015250-1-event.pqd.
        /// </summary>
        public static readonly string FirstEventFile = Path.Combine("export", "SiteA", "20261201T083015250-1-event.pqd");
        public static readonly string SecondEventFile = Path.Combine("export", "SiteB", "20261201T090000500-2-event.pqd");
        private static readonly string EventLookupPath = Path.Combine(FilePath.GetCommonApplicationDataFolder(), "event-data.lut");

        #endregion

        #region [ Constructors ]

        public ExportFixture()
        {
            // 0.02 polling minutes is 1.2 s and 0.05 waiting minutes is 3 s, which keeps every
            // wait well inside WaitFor's one-minute limit.
            File.WriteAllText("xda-pmedl-config.xml",
                "<Configuration><PMEInfo><ConnectionString>Data Source=pme.db</ConnectionString>" +
                "<EventPollingMinutes>0.02</EventPollingMinutes><TrendPollingHours>12</TrendPollingHours>" +
                "<WaveformWaitMinutes>0.05</WaveformWaitMinutes></PMEInfo>" +
                "<XDAInfo><DestinationPath>export</DestinationPath></XDAInfo></Configuration>");

            // File.Delete does nothing when a file is missing, so no check is needed there.
            // Directory.Delete throws on a missing folder, hence the Exists check.
            File.Delete("pme.db");
            // An event ID left over from an earlier run would make the engine start after it and
            // pass over the rows inserted below.
            File.Delete(EventLookupPath);
            File.Delete(Path.Combine(FilePath.GetCommonApplicationDataFolder(), "trend-latest-timestamp.lut"));

            if (Directory.Exists("export"))
                Directory.Delete("export", true);

            // The schema must exist before any row, and the engine starts last, so its first poll
            // already sees every row.
            Execute(File.ReadAllText("pme-schema.sql"));
            Execute("INSERT INTO Source VALUES (1), (2)");

            // Two valid disturbances from two sources, and one whose magnitude is NULL
            const string InsertDisturbance = "INSERT INTO vXDADisturbanceData VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10)";
            Execute(InsertDisturbance, 1, 1, "SiteA", FirstEventStart, 0.1, 80.0, 0.2, 81.0, 0.3, 82.0, "120");
            Execute(InsertDisturbance, 2, 2, "SiteB", SecondEventStart, 1.1, 110.0, 1.2, 111.0, 1.3, 112.0, "7200");
            // Event 3 repeats event 1's source and time but leaves the second magnitude NULL, and
            // the tests expect no file for it.
            Execute(InsertDisturbance, 1, 3, "SiteA", FirstEventStart, 0.1, 80.0, 0.2, null, 0.3, 82.0, "120");

            // Six waveforms for SiteA, one with no samples; two for SiteB, which are waited for
            AddWaveform(1, "SiteA", "V1", "Voltage", "AN", FirstEventStart, 0.5, 1.0, Samples(1.0F, -2.0F, 3.5F));
            AddWaveform(1, "SiteA", "V2", "Voltage", "BN", FirstEventStart, 0.5, 1.0, Samples(4.0F));
            AddWaveform(1, "SiteA", "V3", "Voltage", "CN", FirstEventStart, 0.5, 1.0, Samples(5.0F));
            AddWaveform(1, "SiteA", "I1", "Current", "AN", FirstEventStart, 2.0, 0.0, Samples(6.0F, 7.0F));
            AddWaveform(1, "SiteA", "I2", "Current", "BN", FirstEventStart, 2.0, 0.0, Samples(8.0F));
            // A null sample array is sent as DBNull by Execute, giving a waveform row with no
            // samples.
            AddWaveform(1, "SiteA", "I3", "Current", "CN", FirstEventStart, 2.0, 0.0, null);
            AddWaveform(2, "SiteB", "V1", "Voltage", "AN", SecondEventStart, 1.0, 0.0, Samples(9.0F));
            AddWaveform(2, "SiteB", "V2", "Voltage", "BN", SecondEventStart, 1.0, 0.0, Samples(10.0F));

            // Trends: Min, Max and Avg of a voltage channel and a power channel for SiteA, a current
            // channel for SiteB
            AddTrend(1, "SiteA", 10, "Voltage", "RMS", "AN", "Min", (10, 4, 30, 118.0), (10, 5, 20, 117.0), (11, 0, 0, 119.0), (23, 59, 30, 116.0), (24, 1, 0, 115.0));
            AddTrend(1, "SiteA", 11, "Voltage", "RMS", "AN", "Max", (10, 4, 30, 122.0), (10, 5, 20, 123.0), (23, 59, 30, 124.0), (24, 1, 0, 125.0));
            AddTrend(1, "SiteA", 12, "Voltage", "RMS", "AN", "Avg", (10, 4, 30, 120.0), (10, 5, 20, 121.0), (23, 59, 30, 120.5), (24, 1, 0, 121.5));
            AddTrend(1, "SiteA", 13, "Power", "P", "Total", "Avg", (10, 4, 30, 2.5));
            AddTrend(2, "SiteB", 20, "Current", "RMS", "AN", "Avg", (12, 0, 0, 5.0));

            new DataExportEngine().Start();
        }

        #endregion

        #region [ Methods ]

        public static void Execute(string sql, params object[] parameters)
        {
            // Each call opens and disposes its own connection, so none stays open between calls.
            using (SqliteConnection connection = new SqliteConnection("Data Source=pme.db"))
            using (SqliteCommand command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;

                // Parameters are bound by position as @p0, @p1 and so on, matching the names in
                // the SQL. A null argument is sent as DBNull.Value so the column gets SQL NULL.
                for (int index = 0; index < parameters.Length; index++)
                    command.Parameters.AddWithValue($"@p{index}", parameters[index] ?? DBNull.Value);

                command.ExecuteNonQuery();
            }
        }

        public static int LastEventID()
        {
            // A missing key, before the engine has saved anything, gives 0.
            using (FileBackedDictionary<string, int> lookupTable = new FileBackedDictionary<string, int>(EventLookupPath))
                return lookupTable.TryGetValue("last-event", out int eventID) ? eventID : 0;
        }

        /// <summary>
        /// Retries the read until it succeeds, for up to a minute: a file may not be there yet,
        /// or be still being written.
        /// </summary>
        public static T WaitFor<T>(Func<T> read)
        {
            Stopwatch timer = Stopwatch.StartNew();

            while (true)
            {
                // The exception filter swallows failures only during the first minute, retrying
                // every 100 ms. After that, the next failure passes out of WaitFor and fails the
                // test.
                try
                {
                    return read();
                }
                catch (Exception) when (timer.Elapsed < TimeSpan.FromMinutes(1.0D))
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static void WaitUntil(Func<bool> condition)
        {
            // A false condition becomes an exception, so WaitFor retries it. If it is still false
            // after a minute, the TimeoutException reaches the test.
            WaitFor(() => condition() ? true : throw new TimeoutException("The condition was not met."));
        }

        private static void AddWaveform(int sourceID, string source, string quantity, string measurementType, string phase, DateTime eventStart, double scale, double offset, byte[] samples)
        {
            // Each waveform spans one second either side of its event start. The row's 7680
            // reappears in the tests as the scale 1/7680 of a channel's first series.
            Execute("INSERT INTO vXDAWaveformData VALUES (@p0, @p1, @p2, @p3, 'Instantaneous', @p4, 'Val', @p5, @p6, 7680, @p7, @p8, 'Float', @p9)",
                sourceID, source, quantity, measurementType, phase, eventStart.AddSeconds(-1.0D), eventStart.AddSeconds(1.0D), scale, offset, samples);
        }

        private static void AddTrend(int sourceID, string source, int quantityID, string measurementType, string characteristic, string phase, string seriesType, params (int Hour, int Minute, int Second, double Value)[] points)
        {
            foreach ((int hour, int minute, int second, double value) in points)
            {
                // The fourth column is a name built from type, phase and series, such as 'Voltage
                // AN Min'.
                Execute("INSERT INTO vXDATrendData VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
                    sourceID, source, quantityID, $"{measurementType} {phase} {seriesType}", measurementType, characteristic, phase, seriesType, Yesterday.Add(new TimeSpan(hour, minute, second)), value);
            }
        }

        private static byte[] Samples(params float[] values)
        {
            // Each float becomes four bytes in the machine's byte order, so Samples(1, -2, 3.5)
            // gives 12 bytes.
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        #endregion
    }
}
