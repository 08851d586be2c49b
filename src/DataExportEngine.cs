/*
 * Exports power-quality data from a SQL Server database into PQDIF files under a configured
 * destination folder, with one subfolder per source. Two timers reschedule themselves and run
 * independently. One exports new disturbance events, one file per event, holding per-phase
 * magnitude/duration channels plus any matching waveforms. The other exports trend points, one
 * file per source per day. Both reread the XML configuration on every pass and keep their progress
 * in file-backed dictionaries in the common application data folder: the last exported event ID
 * and the latest exported trend timestamp. Channel definitions are found or created through the
 * shared GetChannel helper, and series units come from GetQuantityUnits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using GSF;
using GSF.Data;
using GSF.Data.Model;
using GSF.IO;
using GSF.IO.Checksums;
using GSF.PQDIF.Logical;
using GSF.PQDIF.Physical;
using GSF.Collections;
using GSF.Threading;
using log4net;
using Phase = GSF.PQDIF.Logical.Phase;
using SqlDataAdapter = System.Data.SqlClient.SqlDataAdapter;
using SqlConnection = System.Data.SqlClient.SqlConnection;

namespace XDAPQVDL
{
    /// <summary>
    /// Keeps no instance state of its own. Progress lives in the lookup files, and each timer
    /// closure holds its own configuration, so every call to Start begins another pair of
    /// independent polling loops.
    /// </summary>
    public class DataExportEngine
    {
        #region [ Members ]

        // Nested Types

        private class PMEInfo
        {
            /// <summary>
            /// Passed to CreatePMEConnection to open a SQL Server connection. It is null when the
            /// ConnectionString element is missing, because casting an absent element to string
            /// yields null.
            /// </summary>
            public string ConnectionString;
            /// <summary>
            /// Delay between event passes, in minutes. It is 5 when the setting is missing or does
            /// not parse.
            /// </summary>
            public double EventPollingMinutes;
            /// <summary>
            /// Delay between trend passes, already converted from the configured hours to minutes.
            /// </summary>
            public double TrendPollingMinutes;
            /// <summary>
            /// Longest time GetWaveforms keeps re-querying for a full set of waveforms for one
            /// event. The default is 2 minutes.
            /// </summary>
            public double WaveformWaitMinutes;
        }

        private class XDAInfo
        {
            /// <summary>
            /// Root output folder. Each source gets a subfolder named after its Source value, and
            /// both event and trend files are written there.
            /// </summary>
            public string DestinationPath;
        }

        /// <summary>
        /// Rows read by LoadEvents in EventID order. A file is exported only for a row whose start
        /// time and all six magnitude/duration values are present.
        /// </summary>
        [TableName("vXDADisturbanceData")]
        private class Disturbance
        {
            public int SourceID { get; set; }
            public int EventID { get; set; }
            public string Source { get; set; }

            /// <summary>
            /// Mapped as DateTime2 so the database value keeps its full precision. The file name
            /// and the observation start time both come from this value.
            /// </summary>
            [FieldDataType(DbType.DateTime2, DatabaseType.SQLServer)]
            public DateTime? StartTimestampUTC { get; set; }

            /// <summary>
            /// The numbered values map to phases in order: V1 to AN, V2 to BN and V3 to CN. Each
            /// phase is exported as a duration series and a magnitude series.
            /// </summary>
            public double? V1Duration { get; set; }
            public double? V1Magnitude { get; set; }
            public double? V2Duration { get; set; }
            public double? V2Magnitude { get; set; }
            public double? V3Duration { get; set; }
            public double? V3Magnitude { get; set; }

            /// <summary>
            /// Parsed nominal voltage, excluded from record mapping so that the string property
            /// below carries the database column. It is attached as SeriesNominalQuantity to
            /// magnitude series and to voltage waveform series.
            /// </summary>
            [NonRecordField]
            public double? Nominal { get; set; }

            /// <summary>
            /// Maps the Nominal column as text and parses it on set. For example, "120" gives
            /// 120.0, while text that is not a valid double gives null, so no nominal quantity is
            /// written for that event.
            /// </summary>
            [FieldName("Nominal")]
            [EditorBrowsable(EditorBrowsableState.Never)]
            public string _Nominal
            {
                get => Nominal.ToString();
                set => Nominal = double.TryParse(value, out double nominal) ? nominal : default(double?);
            }
        }

        /// <summary>
        /// GetWaveforms selects the rows for the event's source whose span from first to last point
        /// contains the event start time.
        /// </summary>
        [TableName("vXDAWaveformData")]
        private class Waveform
        {
            public int SourceID { get; set; }
            public string Source { get; set; }
            public string Quantity { get; set; }
            public string MeasurementType { get; set; }
            public string MeasurementCharacteristic { get; set; }
            public string Phase { get; set; }
            public string SeriesType { get; set; }

            /// <summary>
            /// The first and last point times bound the query. A waveform is chosen when the event
            /// start falls inside this range.
            /// </summary>
            [FieldDataType(DbType.DateTime2, DatabaseType.SQLServer)]
            public DateTime TimeOfFirstPointUTC { get; set; }

            [FieldDataType(DbType.DateTime2, DatabaseType.SQLServer)]
            public DateTime? TimeOfLastPointUTC { get; set; }

            /// <summary>
            /// Required. Rows with a null frequency, DataPointType or Samples are logged and
            /// skipped. Its reciprocal becomes the scale of the waveform's time series.
            /// </summary>
            public double? SamplingFrequency { get; set; }
            /// <summary>
            /// Scale and Offset default to 1 and 0 when null. They are stored as the data series'
            /// scale and offset and are not applied to the samples here.
            /// </summary>
            public double? Scale { get; set; }
            public double? Offset { get; set; }
            public string DataPointType { get; set; }
            /// <summary>
            /// Raw 4-byte floats. The byte length divided by four gives the sample count, so any
            /// trailing bytes beyond a multiple of four are not read.
            /// </summary>
            public byte[] Samples { get; set; }
        }

        /// <summary>
        /// Trend rows. LoadTrends queries them one source and one day window at a time, ordered by
        /// QuantityID and then TimestampUTC.
        /// </summary>
        [TableName("vXDATrendData")]
        private class TrendPoint
        {
            public int SourceID { get; set; }
            public string Source { get; set; }
            public string Quantity { get; set; }
            public string MeasurementType { get; set; }
            public string MeasurementCharacteristic { get; set; }
            public string Phase { get; set; }
            public string SeriesType { get; set; }

            [FieldDataType(DbType.DateTime2, DatabaseType.SQLServer)]
            public DateTime TimestampUTC { get; set; }

            /// <summary>
            /// Stored as read, except Power measurements, which TrendChannelValue.Merge multiplies
            /// by 1000.
            /// </summary>
            public double Value { get; set; }
        }

        /// <summary>
        /// Groups trend points into channels. Equality and the hash use only SourceID and Quantity,
        /// so points that differ only in the other fields land in one group, and GroupBy keeps the
        /// key made from the first point of that group.
        /// </summary>
        private class TrendChannelKey : IEquatable<TrendChannelKey>
        {
            public int SourceID { get; set; }
            public string Source { get; set; }
            public string Quantity { get; set; }
            public string MeasurementType { get; set; }
            public string MeasurementCharacteristic { get; set; }
            public string Phase { get; set; }
            public string SeriesType { get; set; }

            /// <summary>
            /// Copies every identity field from the point. Later grouping by type, characteristic
            /// and phase reads these fields from the key.
            /// </summary>
            public TrendChannelKey(TrendPoint point)
            {
                SourceID = point.SourceID;
                Source = point.Source;
                Quantity = point.Quantity;
                MeasurementType = point.MeasurementType;
                MeasurementCharacteristic = point.MeasurementCharacteristic;
                Phase = point.Phase;
                SeriesType = point.SeriesType;
            }

            public bool Equals(TrendChannelKey other) => 
                other != null && 
                SourceID == other.SourceID && 
                Quantity == other.Quantity;

            public override bool Equals(object obj) => 
                Equals(obj as TrendChannelKey);

            /// <summary>
            /// Feeds the four bytes of SourceID and then the UTF-8 bytes of Quantity into CRC-32.
            /// These are the same two fields Equals compares, so equal keys always hash alike.
            /// </summary>
            public override int GetHashCode()
            {
                Crc32 crc32 = new Crc32();
                crc32.Update(BitConverter.GetBytes(SourceID));
                crc32.Update(Encoding.UTF8.GetBytes(Quantity));
                return (int)crc32.Value;
            }

            private TrendChannelKey(Stream stream)
            {
                using (BinaryReader reader = new BinaryReader(stream, new UTF8Encoding(false), true))
                {
                    SourceID = reader.ReadInt32();
                    Source = reader.ReadString();
                    Quantity = reader.ReadString();
                    MeasurementType = reader.ReadString();
                    MeasurementCharacteristic = reader.ReadString();
                    Phase = reader.ReadString();
                    SeriesType = reader.ReadString();
                }
            }

            private void WriteTo(Stream stream)
            {
                using (BinaryWriter writer = new BinaryWriter(stream, new UTF8Encoding(false), true))
                {
                    writer.Write(SourceID);
                    writer.Write(Source);
                    writer.Write(Quantity);
                    writer.Write(MeasurementType);
                    writer.Write(MeasurementCharacteristic);
                    writer.Write(Phase);
                    writer.Write(SeriesType);
                }
            }
        }

        /// <summary>
        /// One channel's points, keyed by UTC timestamp aligned to the minute. The SortedList keeps
        /// the keys ascending, so the last key is always the latest point.
        /// </summary>
        private class TrendChannelValue
        {
            /// <summary>
            /// Filled only through Merge, so every key is a whole minute.
            /// </summary>
            public SortedList<DateTime, double> Points { get; }

            public TrendChannelValue()
            {
                Points = new SortedList<DateTime, double>();
            }

            public TrendChannelValue(IEnumerable<TrendPoint> trendPoints)
            {
                Points = new SortedList<DateTime, double>();
                Merge(trendPoints);
            }

            /// <summary>
            /// Adds points after aligning each one to the nearest whole minute of its day. When two
            /// points align to the same minute, the one merged first stays and later ones are
            /// dropped.
            /// </summary>
            public void Merge(IEnumerable<TrendPoint> trendPoints)
            {
                foreach (TrendPoint dataPoint in trendPoints)
                {
                    DateTime date = dataPoint.TimestampUTC.Date;
                    TimeSpan timeOfDay = dataPoint.TimestampUTC - date;
                    // Midpoints round up. For example, 10:15:30 is 615.5 minutes and becomes 616,
                    // giving 10:16:00, while 23:59:30 becomes 1440 minutes, which AddMinutes turns
                    // into midnight of the next day.
                    double minutes = Math.Round(timeOfDay.TotalMinutes, MidpointRounding.AwayFromZero);
                    DateTime alignedTimestamp = date.AddMinutes(minutes);
                    double value = dataPoint.Value;

                    // Power values are scaled by 1000 before they are stored, so a reading of 2.5
                    // is kept as 2500.
                    if (dataPoint.MeasurementType == "Power")
                        value *= 1000.0D;

                    // The ContainsKey check keeps SortedList.Add from throwing when two points
                    // align to the same minute.
                    if (!Points.ContainsKey(alignedTimestamp))
                        Points.Add(alignedTimestamp, value);
                }
            }

            private TrendChannelValue(Stream stream)
            {
                Points = new SortedList<DateTime, double>();

                using (BinaryReader reader = new BinaryReader(stream, new UTF8Encoding(false), true))
                {
                    int count = reader.ReadInt32();

                    for (int i = 0; i < count; i++)
                    {
                        long timestampTicks = reader.ReadInt64();
                        double value = reader.ReadDouble();
                        DateTime timestamp = new DateTime(timestampTicks);
                        Points.Add(timestamp, value);
                    }
                }
            }

            private void WriteTo(Stream stream)
            {
                using (BinaryWriter writer = new BinaryWriter(stream, new UTF8Encoding(false), true))
                {
                    writer.Write(Points.Count);

                    foreach (KeyValuePair<DateTime, double> point in Points)
                    {
                        DateTime timestamp = point.Key;
                        double value = point.Value;

                        writer.Write(timestamp.Ticks);
                        writer.Write(value);
                    }
                }
            }
        }

        /// <summary>
        /// Describes the channel the caller wants from GetChannel. The series layout is one time
        /// series followed by one data series per entry in SeriesValueTypes.
        /// </summary>
        private class ChannelInfo
        {
            public string ChannelName;
            public Phase Phase;
            public QuantityMeasured QuantityMeasured;
            public Guid QuantityType;
            public Guid QuantityCharacteristic;
            public QuantityUnits QuantityUnits;
            /// <summary>
            /// Storage method of the time series. It is the only property compared against the
            /// first series definition.
            /// </summary>
            public StorageMethods TimeStorageMethods;
            /// <summary>
            /// Value types of the data series, in order. A reused definition must have exactly this
            /// many data series, matching type by type.
            /// </summary>
            public Guid[] SeriesValueTypes;
        }

        // Constants
        private static readonly ILog Log = LogManager.GetLogger(typeof(DataExportEngine));

        // Fields
        private static Dictionary<string, Guid> QuantityCharacteristicLookup =
            typeof(QuantityCharacteristic)
            .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly)
            .Where(field => field.FieldType == typeof(Guid))
            .Select(field => (Guid)field.GetValue(null))
            .ToDictionary(guid => QuantityCharacteristic.ToName(guid));

        /// <summary>
        /// Maps each SeriesValueType GUID's name to the GUID, found by reflection over its public
        /// static Guid fields. Trend SeriesType text is looked up here and falls back to Val. The
        /// QuantityCharacteristic map above is built the same way from ToName. Both use
        /// ToDictionary, which throws if two fields share a name.
        /// </summary>
        private static Dictionary<string, Guid> SeriesValueTypeLookup =
            typeof(SeriesValueType)
            .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly)
            .Where(field => field.FieldType == typeof(Guid))
            .Select(field => (Guid)field.GetValue(null))
            .ToDictionary(guid => SeriesValueType.ToString(guid));

        #endregion

        #region [ Properties ]

        #endregion

        #region [ Constructors ]

        #endregion

        #region [ Methods ]

        // Methods

        public void Start()
        {
            // Each timer runs its first pass right away and then reschedules itself, so event and
            // trend exports proceed independently of each other.
            StartEventTimer();
            StartTrendingTimer();
        }

        private XDocument GetConfiguration()
        {
            // Reloaded on every pass, so edits take effect on the next run. The name is relative,
            // so it is resolved against the process's current directory.
            return XDocument.Load("xda-pmedl-config.xml");
        }

        private PMEInfo GetPMEInfo(XDocument configuration)
        {
            // A missing element casts to null and TryParse then fails, so each numeric setting
            // falls back to its default value.
            string connectionString = (string)configuration.Descendants("PMEInfo").Elements("ConnectionString").FirstOrDefault();
            string eventPollingMinutesString = (string)configuration.Descendants("PMEInfo").Elements("EventPollingMinutes").FirstOrDefault();
            // Trend polling is configured in hours, unlike the other two settings, which are in
            // minutes.
            string trendPollingHoursString = (string)configuration.Descendants("PMEInfo").Elements("TrendPollingHours").FirstOrDefault();
            string waveformWaitMinutesString = (string)configuration.Descendants("PMEInfo").Elements("WaveformWaitMinutes").FirstOrDefault();

            if (!double.TryParse(eventPollingMinutesString, out double eventPollingMinutes))
                eventPollingMinutes = 5.0D;

            if (!double.TryParse(trendPollingHoursString, out double trendPollingHours))
                trendPollingHours = 12.0D;

            if (!double.TryParse(waveformWaitMinutesString, out double waveformWaitMinutes))
                waveformWaitMinutes = 2.0D;

            // TrendPollingMinutes converts hours to minutes, so the default 12 hours becomes 720
            // minutes.
            return new PMEInfo
            {
                ConnectionString = connectionString,
                EventPollingMinutes = eventPollingMinutes,
                TrendPollingMinutes = trendPollingHours * 60.0D,
                WaveformWaitMinutes = waveformWaitMinutes
            };
        }

        private XDAInfo GetXDAInfo(XDocument configuration)
        {
            // The share credentials are used only for the connection below and are not kept in the
            // returned XDAInfo.
            string shareDomain = (string)configuration.Descendants("XDAInfo").Elements("ShareDomain").FirstOrDefault();
            string shareUser = (string)configuration.Descendants("XDAInfo").Elements("ShareUser").FirstOrDefault();
            string sharePassword = (string)configuration.Descendants("XDAInfo").Elements("SharePassword").FirstOrDefault();
            string destinationPath = (string)configuration.Descendants("XDAInfo").Elements("DestinationPath").FirstOrDefault();

            // Connects to the share only when both a user and a password are given and the
            // destination is a UNC path starting with two backslashes. Other paths are used as
            // they are.
            if (!string.IsNullOrEmpty(shareUser) && !string.IsNullOrEmpty(sharePassword) && destinationPath.StartsWith("\\\\"))
                FilePath.ConnectToNetworkShare(destinationPath, shareUser, sharePassword, shareDomain);

            return new XDAInfo { DestinationPath = destinationPath };
        }

        private AdoDataConnection CreatePMEConnection(string connectionString)
        {
            // Opens a SQL Server connection. Callers wrap it in a using block and dispose it at
            // the end of each load.
            return new AdoDataConnection(connectionString, typeof(SqlConnection), typeof(SqlDataAdapter));
        }

        /// <summary>
        /// Runs LoadEvents in a loop. Each pass rereads the polling period, exports, and only then
        /// schedules the next pass, so two passes never overlap.
        /// </summary>
        private void StartEventTimer()
        {
            // Declared before it is assigned so the lambda can refer to itself when it
            // reschedules.
            Action timerAction = null;
            // An empty document shared by every pass of this loop. If the first load fails,
            // GetPMEInfo finds no elements and returns the 5-minute default.
            XDocument configuration = new XDocument();

            timerAction = () =>
            {
                // While the file is missing or unreadable, the last configuration read, or the
                // defaults, sets the period; LoadEvents reads the file again and logs the failure.
                try
                {
                    configuration = GetConfiguration();
                }
                catch (Exception)
                {
                }

                double eventPollingMinutes = GetPMEInfo(configuration).EventPollingMinutes;
                // Converts minutes to milliseconds. For example, the default 5 minutes gives
                // 300000.
                int eventPollingMilliseconds = (int)(eventPollingMinutes * 60.0D * 1000.0D);

                Log.Debug("Polling for event data...");

                try
                {
                    // Exceptions are logged and swallowed here so a failed pass still reaches the
                    // rescheduling line below.
                    LoadEvents();
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message, ex);
                }

                // Schedule the next iteration of the timer
                timerAction.DelayAndExecute(eventPollingMilliseconds);
            };

            // A zero delay starts the first pass without waiting for a full polling period.
            timerAction.DelayAndExecute(0);
        }

        /// <summary>
        /// Exports disturbances newer than the last exported event ID. It writes one PQDIF file per
        /// valid event and advances the stored ID after each file is written.
        /// </summary>
        private void LoadEvents()
        {
            XDocument configuration = GetConfiguration();
            PMEInfo pmeInfo = GetPMEInfo(configuration);
            XDAInfo xdaInfo = GetXDAInfo(configuration);
            // Progress file. With no stored ID the query starts after 0, so the first run exports
            // every event with a positive ID.
            string lookupTablePath = Path.Combine(FilePath.GetCommonApplicationDataFolder(), "event-data.lut");
            string lastEventKey = "last-event";
            Stopwatch loadTimer = Stopwatch.StartNew();

            using (AdoDataConnection connection = CreatePMEConnection(pmeInfo.ConnectionString))
            using (FileBackedDictionary<string, int> lookupTable = new FileBackedDictionary<string, int>(lookupTablePath))
            {
                if (!lookupTable.TryGetValue(lastEventKey, out int lastEventID))
                    lastEventID = 0;

                TableOperations<Disturbance> disturbanceTable = new TableOperations<Disturbance>(connection);
                RecordRestriction queryRestriction = new RecordRestriction("EventID > {0}", lastEventID);
                // Ascending order lets the stored ID rise steadily as each file is written.
                List<Disturbance> disturbances = disturbanceTable.QueryRecords("EventID ASC", queryRestriction).ToList();

                foreach (Disturbance disturbance in disturbances)
                {
                    // All seven values must be present. An incomplete row is logged and skipped
                    // without updating the stored ID, so it is queried again on the next pass
                    // unless a later event succeeds and moves the ID past it.
                    bool validDisturbance =
                        disturbance.StartTimestampUTC != null && disturbance.V1Duration != null && disturbance.V1Magnitude != null &&
                        disturbance.V2Duration != null && disturbance.V2Magnitude != null && disturbance.V3Duration != null &&
                        disturbance.V3Magnitude != null;

                    int siteID = disturbance.SourceID;
                    int eventID = disturbance.EventID;

                    if (!validDisturbance)
                    {
                        Log.Debug($"[Site {siteID}] [Event {eventID}] Warning: mag/dur is NULL");
                        continue;
                    }

                    string sourceName = disturbance.Source;
                    Log.Info($"[Site {siteID}] [Event {eventID}] Loading event for site [{sourceName}]...");

                    DateTime startTimestampUTC = disturbance.StartTimestampUTC ?? default(DateTime);
                    // Combines the start time to the millisecond with the event ID. For EventID 42
                    // this gives the yyyyMMddTHHmmssfff digits followed by -42-event.pqd.
                    string pqdifFileName = $"{startTimestampUTC:yyyyMMddTHHmmssfff}-{eventID}-event.pqd";
                    string associatedFilesFolder = Path.Combine(Path.DirectorySeparatorChar + "pqview4", "events", sourceName);
                    string associatedFilesPath = Path.Combine(associatedFilesFolder, pqdifFileName);

                    Log.Info($"[Site {siteID}] [Event {eventID}] Loading event into the PQDIF file...");
                    ContainerRecord container = ContainerRecord.CreateContainerRecord();
                    // GetFileName strips the folders, so the container's name is just
                    // pqdifFileName.
                    container.FileName = Path.GetFileName(associatedFilesPath);
                    // Compression is applied to each record separately using zlib.
                    container.CompressionStyle = CompressionStyle.RecordLevel;
                    container.CompressionAlgorithm = CompressionAlgorithm.Zlib;

                    // Each event gets its own data source record, so channel definitions can be
                    // shared only among the channels of the same event.
                    ObservationRecord observationRecord = ObservationRecord.CreateObservationRecord(DataSourceRecord.CreateDataSourceRecord(sourceName));
                    LoadDisturbance(connection, observationRecord, disturbance);

                    // Waveforms may still be arriving. GetWaveforms waits up to this long for a
                    // full set before exporting what it has.
                    TimeSpan maximumWaitTime = TimeSpan.FromMinutes(pmeInfo.WaveformWaitMinutes);
                    List<Waveform> waveforms = GetWaveforms(connection, disturbance, maximumWaitTime);
                    LoadWaveforms(siteID, eventID, observationRecord, waveforms, disturbance.Nominal);

                    string sourceFolder = Path.Combine(xdaInfo.DestinationPath, sourceName);
                    string pqdifFilePath = Path.Combine(sourceFolder, pqdifFileName);

                    Log.Info($"[Site {siteID}] [Event {eventID}] Creating PQDIF file at '{pqdifFilePath}'...");
                    // Creates the per-source folder if needed. File.Create then replaces any
                    // existing file with the same name.
                    Directory.CreateDirectory(sourceFolder);

                    using (FileStream pqdifStream = File.Create(pqdifFilePath))
                    using (LogicalWriter writer = new LogicalWriter(pqdifStream))
                    {
                        // The container record is written before the observation record in the
                        // same stream.
                        writer.Write(container);
                        writer.Write(observationRecord);
                    }

                    // Saved only after the file has been written and closed. An exception during
                    // writing leaves the ID at the previous event, so the failed event is retried
                    // on the next pass.
                    lookupTable[lastEventKey] = eventID;
                    Log.Info($"[Site {siteID}] [Event {eventID}] Finished loading event into PQDIF file.");
                }

                // Compact runs only when the whole loop finishes without an exception.
                lookupTable.Compact();
            }

            Log.Debug($"Loaded events for all sites in {loadTimer.Elapsed}.");
        }

        /// <summary>
        /// Names the observation Sag/Swell, starts it at the event time and adds three
        /// magnitude/duration channels, one each for phases AN, BN and CN.
        /// </summary>
        private void LoadDisturbance(AdoDataConnection connection, ObservationRecord observationRecord, Disturbance disturbance)
        {
            // LoadEvents passes only rows with all values present, so these fallbacks never take
            // effect on that path.
            DateTime timestamp = disturbance.StartTimestampUTC ?? default(DateTime);
            double v1Duration = disturbance.V1Duration ?? default(double);
            double v1Magnitude = disturbance.V1Magnitude ?? default(double);
            double v2Duration = disturbance.V2Duration ?? default(double);
            double v2Magnitude = disturbance.V2Magnitude ?? default(double);
            double v3Duration = disturbance.V3Duration ?? default(double);
            double v3Magnitude = disturbance.V3Magnitude ?? default(double);

            observationRecord.Name = "Sag/Swell";
            observationRecord.StartTime = timestamp;

            ChannelDefinition v1Channel = GetChannel(observationRecord.DataSource, disturbance, Phase.AN);
            LoadRecord(observationRecord.AddNewChannelInstance(v1Channel), timestamp, v1Duration, v1Magnitude, disturbance.Nominal);

            ChannelDefinition v2Channel = GetChannel(observationRecord.DataSource, disturbance, Phase.BN);
            LoadRecord(observationRecord.AddNewChannelInstance(v2Channel), timestamp, v2Duration, v2Magnitude, disturbance.Nominal);

            ChannelDefinition v3Channel = GetChannel(observationRecord.DataSource, disturbance, Phase.CN);
            LoadRecord(observationRecord.AddNewChannelInstance(v3Channel), timestamp, v3Duration, v3Magnitude, disturbance.Nominal);
        }

        /// <summary>
        /// Adds one waveform channel per usable row. Rows missing frequency, data point type or
        /// samples are logged and skipped, and only voltage channels receive the event's nominal
        /// value.
        /// </summary>
        private static void LoadWaveforms(int siteID, int eventID, ObservationRecord observationRecord, List<Waveform> waveforms, double? nominalVoltage)
        {
            foreach (Waveform waveform in waveforms)
            {
                bool validWaveform =
                    waveform.SamplingFrequency != null && waveform.DataPointType != null &&
                    waveform.Samples != null;

                if (!validWaveform)
                {
                    Log.Debug($"[Site {siteID}] [Event {eventID}] Warning: Waveform is NULL");
                    continue;
                }

                ChannelDefinition channelDefinition = GetChannel(observationRecord.DataSource, waveform);
                ChannelInstance channelInstance = observationRecord.AddNewChannelInstance(channelDefinition);
                // Current and other quantities get no nominal value even when the event has one.
                double? nominal = channelDefinition.QuantityMeasured == QuantityMeasured.Voltage ? nominalVoltage : null;

                LoadRecord(channelInstance, waveform, nominal);
            }
        }

        /// <summary>
        /// Returns the waveform rows whose time span covers the event start. It waits for late rows
        /// only when fewer than six are found and the source has any waveform data at all.
        /// </summary>
        private static List<Waveform> GetWaveforms(AdoDataConnection connection, Disturbance disturbance, TimeSpan maximumWaitTime)
        {
            DateTime date = disturbance.StartTimestampUTC ?? default(DateTime);
            // BETWEEN is inclusive, so a start time equal to the first or last point's time still
            // matches.
            const string EventWaveformQuery = "SourceID = {0} AND {1} BETWEEN TimeOfFirstPointUTC AND TimeOfLastPointUTC";
            int eventSourceID = disturbance.SourceID;

            TableOperations<Waveform> waveformTable = new TableOperations<Waveform>(connection);
            List<Waveform> waveforms = waveformTable.QueryRecordsWhere(EventWaveformQuery, eventSourceID, date).ToList();

            // If we found all 6 waveforms, exit early
            if (waveforms.Count >= 6)
                return waveforms;

            // As of right now, only the 8650A supports waveforms, but supports up to 3 voltage
            // waveforms and 3 current waveforms. All other meters only support up to 3 voltage
            // waveforms.

            // If this event is not from the 8650A and we didn't find all 6 waveforms, there's
            // nothing more we can do - just return what we have

            if (!Is8650A(connection, eventSourceID))
                return waveforms;

            Stopwatch waveformTimer = Stopwatch.StartNew();

            // Re-queries every 5 ms until six rows appear or the wait runs out. With the default 2
            // minutes, this can hold up the event pass that long for each event.
            while (waveforms.Count < 6 && waveformTimer.Elapsed < maximumWaitTime)
            {
                Thread.Sleep(5);
                waveforms = waveformTable.QueryRecordsWhere(EventWaveformQuery, eventSourceID, date).ToList();
            }

            // Whatever was found is still exported. A short set is only logged.
            if (waveforms.Count < 6)
            {
                int siteID = disturbance.SourceID;
                int eventID = disturbance.EventID;
                Log.Debug($"[Site {siteID}] [Event {eventID}] Warning: Missing waveform channels");
            }

            return waveforms;
        }

        /// <summary>
        /// Builds the magnitude/duration channel for one phase. It is named V plus the phase, for
        /// example VAN, measured as voltage RMS in percent, with a Duration series followed by a
        /// Val series.
        /// </summary>
        private static ChannelDefinition GetChannel(DataSourceRecord dataSourceRecord, Disturbance disturbance, Phase phase)
        {
            QuantityMeasured quantityMeasured = QuantityMeasured.Voltage;
            Guid quantityCharacteristic = QuantityCharacteristic.RMS;
            QuantityUnits quantityUnits = QuantityUnits.Percent;

            ChannelInfo channelInfo = new ChannelInfo
            {
                ChannelName = $"V{phase}",
                Phase = phase,
                QuantityMeasured = quantityMeasured,
                QuantityType = QuantityType.MagDurTime,
                QuantityCharacteristic = quantityCharacteristic,
                QuantityUnits = quantityUnits,
                TimeStorageMethods = StorageMethods.Values,
                SeriesValueTypes = new[]
                {
                    SeriesValueType.Duration,
                    SeriesValueType.Val,
                }
            };

            return GetChannel(dataSourceRecord, channelInfo);
        }

        /// <summary>
        /// Adds the three series in the order the definition lays them out: time, then duration,
        /// then magnitude. Each holds a single value.
        /// </summary>
        private static void LoadRecord(ChannelInstance channelInstance, DateTime timestamp, double duration, double magnitude, double? nominal)
        {
            SeriesInstance timeSeries = channelInstance.AddNewSeriesInstance();
            // The time series holds one PQDIF timestamp value, the event start.
            timeSeries.Definition.QuantityUnits = QuantityUnits.Timestamp;
            timeSeries.SeriesValues = new VectorElement();
            timeSeries.SeriesValues.TypeOfValue = PhysicalType.Timestamp;
            timeSeries.SeriesValues.Size = 1;
            timeSeries.SeriesValues.SetTimestamp(0, timestamp);

            SeriesInstance durationSeries = channelInstance.AddNewSeriesInstance();
            // Duration has no quantity characteristic and is measured in seconds, unlike the RMS
            // percent given in the channel info.
            durationSeries.Definition.QuantityCharacteristicID = QuantityCharacteristic.None;
            durationSeries.Definition.QuantityUnits = QuantityUnits.Seconds;
            durationSeries.SeriesValues = new VectorElement();
            durationSeries.SeriesValues.TypeOfValue = PhysicalType.Real8;
            durationSeries.SeriesValues.Size = 1;
            durationSeries.SeriesValues.SetReal8(0, duration);

            SeriesInstance magnitudeSeries = channelInstance.AddNewSeriesInstance();

            // Set only when the nominal is known. A missing or unparsed nominal leaves the field
            // unset.
            if (nominal != null)
                magnitudeSeries.Definition.SeriesNominalQuantity = nominal.Value;

            magnitudeSeries.SeriesValues = new VectorElement();
            magnitudeSeries.SeriesValues.TypeOfValue = PhysicalType.Real8;
            magnitudeSeries.SeriesValues.Size = 1;
            magnitudeSeries.SeriesValues.SetReal8(0, magnitude);
        }

        /// <summary>
        /// Builds a waveform channel from a row. MeasurementType and Phase must match enum names or
        /// fall back to None, the characteristic is Instantaneous, and the time series uses scaled
        /// increment storage.
        /// </summary>
        private static ChannelDefinition GetChannel(DataSourceRecord dataSourceRecord, Waveform waveform)
        {
            // Enum.TryParse is case-sensitive here, so text must match an enum name exactly,
            // including case, to avoid falling back to None.
            QuantityMeasured quantityMeasured =
                Enum.TryParse(waveform.MeasurementType, out QuantityMeasured parsedQuantityMeasured)
                ? parsedQuantityMeasured
                : QuantityMeasured.None;

            Guid quantityCharacteristic = QuantityCharacteristic.Instantaneous;

            ChannelInfo channelInfo = new ChannelInfo
            {
                ChannelName = waveform.Quantity,
                Phase = Enum.TryParse(waveform.Phase, out Phase phase) ? phase : Phase.None,
                QuantityMeasured = quantityMeasured,
                QuantityType = QuantityType.WaveForm,
                QuantityCharacteristic = quantityCharacteristic,
                QuantityUnits = GetQuantityUnits(quantityMeasured, quantityCharacteristic),
                TimeStorageMethods = StorageMethods.Scaled | StorageMethods.Increment,
                SeriesValueTypes = new[]
                {
                    SeriesValueType.Val
                }
            };

            return GetChannel(dataSourceRecord, channelInfo);
        }

        /// <summary>
        /// Writes the compact time series and then the sample series. The time layout must match
        /// the Scaled and Increment storage that GetChannel set for this channel.
        /// </summary>
        private static void LoadRecord(ChannelInstance channelInstance, Waveform waveform, double? nominal)
        {
            double frequency = waveform.SamplingFrequency ?? default(double);
            // Four bytes per float, so 4096 bytes give 1024 samples.
            int sampleCount = waveform.Samples.Length / sizeof(float);

            // The scale is the sample period. With a frequency of 7680 Hz each step is 1/7680 s,
            // and with 1024 samples the series spans 1024 of those steps.
            SeriesInstance timeSeries = channelInstance.AddNewSeriesInstance();
            timeSeries.SeriesScale = new ScalarElement();
            timeSeries.SeriesScale.TypeOfValue = PhysicalType.Real8;
            // The time series is stored as the number of rates, then the count and increment of
            // each, scaled by the sample period. With a frequency of 7680 Hz, each step is 1/7680 s.
            timeSeries.SeriesScale.SetReal8(1.0D / frequency);
            
            // The layout is 1 rate of sampleCount points with increment 1. Combined with the scale
            // above, this spans sampleCount sampling periods.
            List<float> timeData = new List<float> { 1, sampleCount, 1 };
            timeSeries.SeriesValues = new VectorElement();
            timeSeries.SeriesValues.TypeOfValue = PhysicalType.Real4;
            timeSeries.SeriesValues.Size = timeData.Count;

            for (int i = 0; i < timeData.Count; i++)
                timeSeries.SeriesValues.SetReal4(i, timeData[i]);

            // The data series stores raw floats with the row's scale and offset beside them,
            // leaving the conversion to whoever reads the file.
            SeriesInstance dataSeries = channelInstance.AddNewSeriesInstance();

            if (nominal != null)
                dataSeries.Definition.SeriesNominalQuantity = nominal.Value;

            double scale = waveform.Scale ?? 1.0D;
            double offset = waveform.Offset ?? 0.0D;

            dataSeries.SeriesScale = new ScalarElement();
            dataSeries.SeriesScale.TypeOfValue = PhysicalType.Real8;
            dataSeries.SeriesScale.SetReal8(scale);

            dataSeries.SeriesOffset = new ScalarElement();
            dataSeries.SeriesOffset.TypeOfValue = PhysicalType.Real8;
            dataSeries.SeriesOffset.SetReal8(offset);

            // BitConverter reads each 4-byte slice in the machine's byte order.
            List<float> sampleData = Enumerable.Range(0, sampleCount)
                .Select(i => BitConverter.ToSingle(waveform.Samples, i * sizeof(float))).ToList();

            dataSeries.SeriesValues = new VectorElement();
            dataSeries.SeriesValues.TypeOfValue = PhysicalType.Real4;
            dataSeries.SeriesValues.Size = sampleData.Count;

            for (int i = 0; i < sampleData.Count; i++)
                dataSeries.SeriesValues.SetReal4(i, sampleData[i]);
        }

        /// <summary>
        /// Returns true when the source has any waveform row at all, regardless of time. Only such
        /// sources get the wait for missing waveforms.
        /// </summary>
        private static bool Is8650A(AdoDataConnection connection, int sourceID)
        {
            int eventWaveformCount = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM vXDAWaveformData WHERE SourceID = {0}", sourceID);
            return eventWaveformCount > 0;
        }

        /// <summary>
        /// Runs the same self-rescheduling loop as the event timer, but for LoadTrends. With the
        /// default 720 minutes the delay is 43200000 ms, which fits in an int.
        /// </summary>
        private void StartTrendingTimer()
        {
            Action timerAction = null;
            // Shared by every trend pass. If the first load fails, the empty document yields the
            // 12-hour default.
            XDocument configuration = new XDocument();

            timerAction = () =>
            {
                // While the file is missing or unreadable, the last configuration read, or the
                // defaults, sets the period; LoadTrends reads the file again and logs the failure.
                try
                {
                    configuration = GetConfiguration();
                }
                catch (Exception)
                {
                }

                double trendPollingMinutes = GetPMEInfo(configuration).TrendPollingMinutes;
                int trendPollingMilliseconds = (int)(trendPollingMinutes * 60.0D * 1000.0D);

                Log.Debug("Polling for trending data...");

                try
                {
                    // A failure here is logged, and the next pass resumes from whatever progress
                    // LoadTrends saved before it failed.
                    LoadTrends();
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message, ex);
                }

                // Schedule the next iteration of the timer
                timerAction.DelayAndExecute(trendPollingMilliseconds);
            };

            timerAction.DelayAndExecute(0);
        }

        /// <summary>
        /// Exports trend points one UTC day at a time, from the resume point up to now. It writes
        /// one file per source per day and saves progress after each day.
        /// </summary>
        private void LoadTrends()
        {
            XDocument configuration = GetConfiguration();
            PMEInfo pmeInfo = GetPMEInfo(configuration);
            XDAInfo xdaInfo = GetXDAInfo(configuration);
            // Separate progress file from the event export, so the two loops never share state.
            string lookupTablePath = Path.Combine(FilePath.GetCommonApplicationDataFolder(), "trend-latest-timestamp.lut");
            string lastTimestampKey = "last-timestamp";
            Stopwatch loadTimer = Stopwatch.StartNew();

            using (AdoDataConnection connection = CreatePMEConnection(pmeInfo.ConnectionString))
            using (FileBackedDictionary<string, DateTime> lookupTable = new FileBackedDictionary<string, DateTime>(lookupTablePath))
            {
                // Sets the command timeout to 600 for the trend queries made on this connection.
                connection.DefaultTimeout = 600;
                DateTime now = DateTime.UtcNow;
                // Resumes one hour before the saved latest timestamp, so recent data is read
                // again. With no saved value it starts two days back.
                DateTime startDate = lookupTable.TryGetValue(lastTimestampKey, out DateTime latestTimestamp) ? latestTimestamp.AddHours(-1.0D) : now.AddDays(-2.0D);
                // The day loop starts at midnight of the start date, so that whole day is queried
                // again and its files rewritten.
                DateTime date = startDate.Date;
                // Source IDs are read once per pass, and each day then runs one query per source.
                List<int> sources = connection.RetrieveData("SELECT ID FROM Source").AsEnumerable().Select(row => row.ConvertField<int>("ID")).ToList();
                TableOperations<TrendPoint> trendTable = new TableOperations<TrendPoint>(connection);

                // The day's window is half-open and starts 30 seconds before midnight, so it holds
                // the points that align to that day's minutes: 23:59:30 aligns to the next day.
                while (startDate < now && date < now)
                {
                    // Limit trend data to one day increments
                    DateTime endDate = date.AddDays(1.0D).Date;

                    // Restrict query to one day of data
                    RecordRestriction lowerBound = new RecordRestriction("TimestampUTC >= {0}", date.AddSeconds(-30.0D));
                    // The upper bound is exclusive. A point at 23:59:29.999 rounds to 23:59 of
                    // this day, while 23:59:30 would round to the next midnight and is left for
                    // the next window.
                    RecordRestriction upperBound = new RecordRestriction("TimestampUTC < {0}", endDate.AddSeconds(-30.0D));

                    // Get the trend data for each source for the specified day
                    // Group the data by Source
                    IEnumerable<IGrouping<string, TrendPoint>> trendDataBySource = sources
                        .Select(sourceID => new RecordRestriction("SourceID = {0}", sourceID)).Select(sourceRestriction => sourceRestriction & lowerBound & upperBound)
                        .SelectMany(queryRestriction => trendTable.QueryRecords("QuantityID, TimestampUTC", queryRestriction)).ToList().GroupBy(point => point.Source);

                    // Process each source
                    foreach (IGrouping<string, TrendPoint> grouping in trendDataBySource)
                    {
                        // Points are grouped by source name, and this source's files go into a
                        // folder of that name.
                        string sourceName = grouping.Key;
                        Log.Info($"[Source {sourceName}] Loading trending data for source...");

                        // Group the data by channel
                        Dictionary<TrendChannelKey, TrendChannelValue> sourceData = grouping
                            .GroupBy(point => new TrendChannelKey(point)).ToDictionary(grp => grp.Key, grp => new TrendChannelValue(grp));

                        // Create a separate containers for each day represented in the data
                        foreach (DateTime day in sourceData.Values.SelectMany(value => value.Points.Keys).Select(timestamp => timestamp.Date).Distinct())
                        {
                            // All points in one window align to the same day, so this loop runs
                            // once per source that has data. Each day gets its own container,
                            // observation and file named yyyyMMdd-trend.pqd.
                            Log.Info($"[Source {sourceName}] [Date {day:yyyy-MM-dd}] Loading trending data for one day...");
                            string pqdifFileName = $"{day:yyyyMMdd}-trend.pqd";
                            ContainerRecord container = ContainerRecord.CreateContainerRecord();
                            container.FileName = pqdifFileName;
                            container.CompressionStyle = CompressionStyle.RecordLevel;
                            container.CompressionAlgorithm = CompressionAlgorithm.Zlib;

                            DataSourceRecord dataSourceRecord = DataSourceRecord.CreateDataSourceRecord(sourceName);
                            ObservationRecord observationRecord = ObservationRecord.CreateObservationRecord(dataSourceRecord);
                            // The observation is named after the day and starts at that day's
                            // midnight.
                            observationRecord.Name = $"{day:yyyy-MM-dd}";
                            observationRecord.StartTime = day;

                            // Create one observation record for each day where each
                            // channel record has series for each trend point found
                            foreach (var channel in sourceData.Keys.GroupBy(key => new { key.MeasurementType, key.MeasurementCharacteristic, key.Phase }))
                            {
                                // Channels group keys by measurement type, characteristic and
                                // phase, and each key in a group becomes one value series. The
                                // name joins the three fields as type, phase, then characteristic
                                // in parentheses.
                                string quantity = $"{channel.Key.MeasurementType} {channel.Key.Phase} ({channel.Key.MeasurementCharacteristic})";
                                QuantityMeasured quantityMeasured = Enum.TryParse(channel.Key.MeasurementType, out QuantityMeasured parsedQuantityMeasured) ? parsedQuantityMeasured : QuantityMeasured.None;
                                // Characteristic names resolve through the map built by
                                // reflection. Unknown text gives QuantityCharacteristic.None.
                                Guid quantityCharacteristic = QuantityCharacteristicLookup.TryGetValue(channel.Key.MeasurementCharacteristic, out Guid parsedQuantityCharacteristic) ? parsedQuantityCharacteristic : QuantityCharacteristic.None;
                                Phase phase = Enum.TryParse(channel.Key.Phase, out Phase parsedPhase) ? parsedPhase : Phase.None;

                                // The value types come from the group's keys in their group order,
                                // which is also the order of the value series written below.
                                ChannelInfo channelInfo = new ChannelInfo
                                {
                                    ChannelName = quantity,
                                    Phase = phase,
                                    QuantityMeasured = quantityMeasured,
                                    QuantityType = QuantityType.ValueLog,
                                    QuantityCharacteristic = quantityCharacteristic,
                                    QuantityUnits = GetQuantityUnits(quantityMeasured, quantityCharacteristic),
                                    TimeStorageMethods = StorageMethods.Values,
                                    SeriesValueTypes = channel.Select(key => key.SeriesType).Select(type => SeriesValueTypeLookup.TryGetValue(type, out Guid seriesType) ? seriesType : SeriesValueType.Val).ToArray()
                                };

                                ChannelDefinition channelDefinition = GetChannel(dataSourceRecord, channelInfo);
                                ChannelInstance channelInstance = observationRecord.AddNewChannelInstance(channelDefinition);

                                // Get timestamps represented for this channel for the current day across all series
                                List<DateTime> timestamps = channel.SelectMany(key => sourceData[key].Points.Keys).Where(timestamp => timestamp.Date == day).Distinct().OrderBy(timestamp => timestamp).Where(timestamp => channel.All(key => sourceData[key].Points.ContainsKey(timestamp))).ToList();

                                // Create timestamp series for the data
                                SeriesInstance timestampSeries = channelInstance.AddNewSeriesInstance();
                                // The timestamps list holds only minutes present in every series
                                // of the channel, sorted, so the lookups below never miss. Points
                                // missing from any one series drop that minute for the whole
                                // channel.
                                timestampSeries.SeriesValues = new VectorElement();
                                timestampSeries.SeriesValues.TypeOfValue = PhysicalType.Integer4;
                                timestampSeries.SeriesValues.Size = timestamps.Count;

                                for (int index = 0; index < timestamps.Count; index++)
                                {
                                    DateTime timestamp = timestamps[index];
                                    // Seconds since the day's midnight, stored as 4-byte integers.
                                    // For example, 10:16:00 gives 36960.
                                    int seconds = (int)timestamp.Subtract(day).TotalSeconds;
                                    timestampSeries.SeriesValues.SetInt4(index, seconds);
                                }

                                // Add a series for each data value from this source for each trend point
                                foreach (TrendChannelKey key in channel)
                                {
                                    TrendChannelValue sourceValue = sourceData[key];
                                    SeriesInstance valueSeries = channelInstance.AddNewSeriesInstance();
                                    valueSeries.SeriesValues = new VectorElement();
                                    valueSeries.SeriesValues.TypeOfValue = PhysicalType.Real8;
                                    valueSeries.SeriesValues.Size = timestamps.Count;

                                    for (int index = 0; index < timestamps.Count; index++)
                                    {
                                        DateTime timestamp = timestamps[index];
                                        // This lookup always succeeds because the timestamps were
                                        // filtered to those present in every series.
                                        double value = sourceValue.Points[timestamp];
                                        valueSeries.SeriesValues.SetReal8(index, value);
                                    }
                                }
                            }

                            // The file for each day goes into the source's folder. An existing
                            // file for that day is replaced.
                            string sourceFolder = Path.Combine(xdaInfo.DestinationPath, sourceName);
                            string pqdifFilePath = Path.Combine(sourceFolder, pqdifFileName);

                            Log.Info($"[Source {sourceName}] [Date {day:yyyy-MM-dd}] Creating PQDIF file at {pqdifFilePath}...");
                            Directory.CreateDirectory(sourceFolder);

                            using (FileStream pqdifStream = File.Create(pqdifFilePath))
                            using (LogicalWriter writer = new LogicalWriter(pqdifStream))
                            {
                                writer.Write(container);
                                writer.Write(observationRecord);
                            }

                            Log.Info($"[Source {sourceName}] [Date {day:yyyy-MM-dd}] Finished loading data into PQDIF file.");
                        }

                        // Find the latest timestamp for this source
                        foreach (KeyValuePair<TrendChannelKey, TrendChannelValue> kvp in sourceData)
                        {
                            // SortedList keys are ascending, so Last is the latest aligned
                            // timestamp. Every channel has at least one point, so Last always has
                            // a value.
                            DateTime latestTimestampForSource = kvp.Value.Points.Keys.Last();

                            // startDate only moves forward. Because of minute rounding, an aligned
                            // time can be up to 30 s after the raw point.
                            if (latestTimestampForSource > startDate)
                                startDate = latestTimestampForSource;
                        }
                    }

                    // Moves to the next day. The loop ends once either the date or startDate
                    // reaches the current time.
                    date = endDate;
                    // Progress is saved after every day, so a failure later in the pass keeps the
                    // days already written.
                    lookupTable[lastTimestampKey] = startDate;
                    lookupTable.Compact();
                }
            }

            Log.Debug($"Loaded trending data for all sites in {loadTimer.Elapsed}.");
        }

        /// <summary>
        /// Chooses units from the characteristic first. Generic characteristics such as RMS or
        /// Instantaneous take their units from the measured quantity, and anything unmatched gives
        /// None.
        /// </summary>
        private static QuantityUnits GetQuantityUnits(QuantityMeasured quantityMeasured, Guid quantityCharacteristic)
        {
            if (quantityCharacteristic == QuantityCharacteristic.Frequency)
                return QuantityUnits.Hertz;

            if (quantityCharacteristic == QuantityCharacteristic.TotalTHD)
                return QuantityUnits.Percent;

            if (quantityCharacteristic == QuantityCharacteristic.EvenTHD)
                return QuantityUnits.Percent;

            if (quantityCharacteristic == QuantityCharacteristic.OddTHD)
                return QuantityUnits.Percent;

            if (new[]
                    {
                        QuantityCharacteristic.P,
                        QuantityCharacteristic.PDemand,
                        QuantityCharacteristic.PPredDemand,
                        QuantityCharacteristic.PPeakDemand,
                        QuantityCharacteristic.PHarmonic,
                        QuantityCharacteristic.PHarmonicUnsigned,
                        QuantityCharacteristic.PFund
                    }
                .Contains(quantityCharacteristic))
                return QuantityUnits.Watts;

            if (new[]
                    {
                        QuantityCharacteristic.Q,
                        QuantityCharacteristic.QDemand,
                        QuantityCharacteristic.QPredDemand,
                        QuantityCharacteristic.QFund,
                        QuantityCharacteristic.QPeakDemand
                    }
                .Contains(quantityCharacteristic))
                return QuantityUnits.Vars;

            if (new[]
                    {
                        QuantityCharacteristic.S,
                        QuantityCharacteristic.SDemand,
                        QuantityCharacteristic.SPredDemand,
                        QuantityCharacteristic.SVector,
                        QuantityCharacteristic.SVectorFund,
                        QuantityCharacteristic.SFund,
                        QuantityCharacteristic.SArith,
                        QuantityCharacteristic.SArithFund,
                        QuantityCharacteristic.SPeakDemand
                    }
                .Contains(quantityCharacteristic))
                return QuantityUnits.VoltAmps;

            if (new[]
                    {
                        QuantityCharacteristic.PIntg,
                        QuantityCharacteristic.PIntgPos,
                        QuantityCharacteristic.PIntgPosFund,
                        QuantityCharacteristic.PIntgNeg,
                        QuantityCharacteristic.PIntgNegFund,
                        QuantityCharacteristic.PIVLIntg,
                        QuantityCharacteristic.PIVLIntgPos,
                        QuantityCharacteristic.PIVLIntgPosFund,
                        QuantityCharacteristic.PIVLIntgNeg,
                        QuantityCharacteristic.PIVLIntgNegFund
                    }
                .Contains(quantityCharacteristic))
                return QuantityUnits.WattHours;

            if (new[]
                    {
                        QuantityCharacteristic.QIntg,
                        QuantityCharacteristic.QIntgPos,
                        QuantityCharacteristic.QIntgPosFund,
                        QuantityCharacteristic.QIntgNegFund,
                        QuantityCharacteristic.QIntgNeg,
                        QuantityCharacteristic.QIVLIntg,
                        QuantityCharacteristic.QIVLIntgPos,
                        QuantityCharacteristic.QIVLIntgPosFund,
                        QuantityCharacteristic.QIVLIntgNegFund,
                        QuantityCharacteristic.QIVLIntgNeg
                    }
                .Contains(quantityCharacteristic))
                return QuantityUnits.VarHours;

            if (new[]
                    {
                        QuantityCharacteristic.SIntg,
                        QuantityCharacteristic.SIntgFund,
                        QuantityCharacteristic.SIVLIntg,
                        QuantityCharacteristic.SIVLIntgFund
                    }
                .Contains(quantityCharacteristic))
                return QuantityUnits.VoltAmpHours;

            if (new[]
                    {
                        QuantityCharacteristic.Instantaneous,
                        QuantityCharacteristic.Spectra,
                        QuantityCharacteristic.Peak,
                        QuantityCharacteristic.RMS,
                        QuantityCharacteristic.HRMS,
                        QuantityCharacteristic.ArithSum,
                        QuantityCharacteristic.SPos,
                        QuantityCharacteristic.SNeg,
                        QuantityCharacteristic.SZero,
                        QuantityCharacteristic.SpectraHGroup,
                        QuantityCharacteristic.SpectraIGroup
                    }
                .Contains(quantityCharacteristic))
            {
                // For a generic characteristic, any measured quantity other than these four falls
                // through to None.
                switch (quantityMeasured)
                {
                    case QuantityMeasured.Voltage: return QuantityUnits.Volts;
                    case QuantityMeasured.Current: return QuantityUnits.Amps;
                    case QuantityMeasured.Power:   return QuantityUnits.Watts;
                    case QuantityMeasured.Energy:  return QuantityUnits.WattHours;
                }
            }

            return QuantityUnits.None;
        }

        /// <summary>
        /// Reuses a data source's channel definition only when the name, phase, measured quantity,
        /// quantity type and time storage match, and every data series matches on characteristic,
        /// units and value type. Otherwise it appends a new definition. The three disturbance
        /// phases differ in name and phase, so each event gets three definitions.
        /// </summary>
        private static ChannelDefinition GetChannel(DataSourceRecord dataSourceRecord, ChannelInfo channelInfo)
        {
            ChannelDefinition channelDefinition = dataSourceRecord.ChannelDefinitions
                .Where(channel => channel.ChannelName == channelInfo.ChannelName)
                .Where(channel => channel.Phase == channelInfo.Phase)
                .Where(channel => channel.QuantityMeasured == channelInfo.QuantityMeasured)
                .Where(channel => channel.QuantityTypeID == channelInfo.QuantityType)
                .Where(channel => channel.SeriesDefinitions.Count == channelInfo.SeriesValueTypes.Length + 1)
                .Where(channel => channel.SeriesDefinitions.Skip(1).All(series => series.QuantityCharacteristicID == channelInfo.QuantityCharacteristic))
                .Where(channel => channel.SeriesDefinitions.Skip(1).All(series => series.QuantityUnits == channelInfo.QuantityUnits))
                .Where(channel => channel.SeriesDefinitions.Skip(1).Zip(channelInfo.SeriesValueTypes, (series, type) => series.ValueTypeID == type).All(b => b))
                .Where(channel => channel.SeriesDefinitions[0].StorageMethodID == channelInfo.TimeStorageMethods)
                .FirstOrDefault();

            if (channelDefinition is null)
            {
                channelDefinition = dataSourceRecord.AddNewChannelDefinition();
                channelDefinition.ChannelName = channelInfo.ChannelName;
                channelDefinition.Phase = channelInfo.Phase;
                channelDefinition.QuantityMeasured = channelInfo.QuantityMeasured;
                channelDefinition.QuantityTypeID = channelInfo.QuantityType;

                // The time series is always added first, in seconds and with the caller's storage
                // method, matching the layout the lookup above expects.
                SeriesDefinition timeSeries = channelDefinition.AddNewSeriesDefinition();
                timeSeries.QuantityCharacteristicID = QuantityCharacteristic.Instantaneous;
                timeSeries.ValueTypeID = SeriesValueType.Time;
                timeSeries.QuantityUnits = QuantityUnits.Seconds;
                timeSeries.StorageMethodID = channelInfo.TimeStorageMethods;

                // One data series per value type, in the caller's order, all sharing the channel's
                // characteristic and units.
                foreach (Guid seriesValueType in channelInfo.SeriesValueTypes)
                {
                    SeriesDefinition dataSeries = channelDefinition.AddNewSeriesDefinition();
                    dataSeries.QuantityCharacteristicID = channelInfo.QuantityCharacteristic;
                    dataSeries.ValueTypeID = seriesValueType;
                    dataSeries.QuantityUnits = channelInfo.QuantityUnits;
                }
            }

            return channelDefinition;
        }
        #endregion
    }
}
