// Stand-in for the records of the GSF.PQDIF.Logical namespace: container, data source and
// observation records, each turned into its PQDIF (IEEE 1159.3) body with the tags the standard
// requires; see ../../../shared/pqdif-facts.md.

using System;
using System.Collections.Generic;
using GSF.PQDIF.Physical;

namespace GSF.PQDIF.Logical
{
    public class ContainerRecord
    {
        private ContainerRecord()
        {
        }

        public string FileName { get; set; }

        public CompressionStyle CompressionStyle { get; set; }

        public CompressionAlgorithm CompressionAlgorithm { get; set; }

        public static ContainerRecord CreateContainerRecord()
        {
            return new ContainerRecord();
        }

        internal CollectionElement ToCollection()
        {
            CollectionElement root = new CollectionElement();
            // Version 1.5, compatible with 1.5: { 1, 5, 1, 5 } as little-endian UINT4s
            byte[] version = { 1, 0, 0, 0, 5, 0, 0, 0, 1, 0, 0, 0, 5, 0, 0, 0 };
            root.AddVector(Tag.VersionInfo, PhysicalType.UnsignedInteger4, version);
            root.AddString(Tag.FileName, FileName);
            root.AddTimestamp(Tag.Creation, DateTime.UtcNow);
            root.AddUnsignedInteger4(Tag.CompressionStyleID, (uint)CompressionStyle);
            root.AddUnsignedInteger4(Tag.CompressionAlgorithmID, (uint)CompressionAlgorithm);
            return root;
        }
    }

    public class DataSourceRecord
    {
        private DataSourceRecord(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        public List<ChannelDefinition> ChannelDefinitions { get; } = new List<ChannelDefinition>();

        public static DataSourceRecord CreateDataSourceRecord(string name)
        {
            return new DataSourceRecord(name);
        }

        public ChannelDefinition AddNewChannelDefinition()
        {
            ChannelDefinition channelDefinition = new ChannelDefinition();
            ChannelDefinitions.Add(channelDefinition);
            return channelDefinition;
        }

        internal CollectionElement ToCollection()
        {
            CollectionElement root = new CollectionElement();
            root.AddGuid(Tag.DataSourceTypeID, Tag.DataSourceTypeMeasure);
            root.AddString(Tag.NameDS, Name);
            CollectionElement channels = root.AddCollection(Tag.ChannelDefns);

            foreach (ChannelDefinition channelDefinition in ChannelDefinitions)
            {
                CollectionElement channel = channels.AddCollection(Tag.OneChannelDefn);
                channel.AddString(Tag.ChannelName, channelDefinition.ChannelName);
                channel.AddUnsignedInteger4(Tag.PhaseID, (uint)channelDefinition.Phase);
                channel.AddGuid(Tag.QuantityTypeID, channelDefinition.QuantityTypeID);
                channel.AddUnsignedInteger4(Tag.QuantityMeasuredID, (uint)channelDefinition.QuantityMeasured);
                CollectionElement seriesDefinitions = channel.AddCollection(Tag.SeriesDefns);

                foreach (SeriesDefinition seriesDefinition in channelDefinition.SeriesDefinitions)
                {
                    CollectionElement series = seriesDefinitions.AddCollection(Tag.OneSeriesDefn);
                    series.AddGuid(Tag.ValueTypeID, seriesDefinition.ValueTypeID);
                    series.AddUnsignedInteger4(Tag.QuantityUnitsID, (uint)seriesDefinition.QuantityUnits);
                    series.AddGuid(Tag.QuantityCharacteristicID, seriesDefinition.QuantityCharacteristicID);
                    series.AddUnsignedInteger4(Tag.StorageMethodID, (uint)seriesDefinition.StorageMethodID);

                    if (seriesDefinition.SeriesNominalQuantity != null)
                        series.AddReal8(Tag.SeriesNominalQuantity, seriesDefinition.SeriesNominalQuantity.Value);
                }
            }

            return root;
        }
    }

    public class ChannelDefinition
    {
        public string ChannelName { get; set; }

        public Phase Phase { get; set; }

        public QuantityMeasured QuantityMeasured { get; set; }

        public Guid QuantityTypeID { get; set; }

        public List<SeriesDefinition> SeriesDefinitions { get; } = new List<SeriesDefinition>();

        public SeriesDefinition AddNewSeriesDefinition()
        {
            SeriesDefinition seriesDefinition = new SeriesDefinition();
            SeriesDefinitions.Add(seriesDefinition);
            return seriesDefinition;
        }
    }

    public class SeriesDefinition
    {
        public Guid QuantityCharacteristicID { get; set; }

        public Guid ValueTypeID { get; set; }

        public QuantityUnits QuantityUnits { get; set; }

        /// <summary>
        /// A required tag, so a series whose caller sets none stores plain values.
        /// </summary>
        public StorageMethods StorageMethodID { get; set; } = StorageMethods.Values;

        /// <summary>
        /// Written only when set.
        /// </summary>
        public double? SeriesNominalQuantity { get; set; }
    }

    public class ObservationRecord
    {
        private ObservationRecord(DataSourceRecord dataSource)
        {
            DataSource = dataSource;
        }

        public string Name { get; set; }

        public DateTime StartTime { get; set; }

        public DataSourceRecord DataSource { get; }

        internal List<ChannelInstance> ChannelInstances { get; } = new List<ChannelInstance>();

        public static ObservationRecord CreateObservationRecord(DataSourceRecord dataSource)
        {
            return new ObservationRecord(dataSource);
        }

        public ChannelInstance AddNewChannelInstance(ChannelDefinition channelDefinition)
        {
            ChannelInstance channelInstance = new ChannelInstance(channelDefinition);
            ChannelInstances.Add(channelInstance);
            return channelInstance;
        }

        internal CollectionElement ToCollection()
        {
            CollectionElement root = new CollectionElement();
            root.AddString(Tag.ObservationName, Name);
            root.AddTimestamp(Tag.TimeCreate, DateTime.UtcNow);
            root.AddTimestamp(Tag.TimeStart, StartTime);
            root.AddUnsignedInteger4(Tag.TriggerMethodID, Tag.TriggerMethodNone);
            CollectionElement channels = root.AddCollection(Tag.ChannelInstances);

            foreach (ChannelInstance channelInstance in ChannelInstances)
            {
                CollectionElement channel = channels.AddCollection(Tag.OneChannelInst);
                channel.AddUnsignedInteger4(Tag.ChannelDefnIdx, (uint)DataSource.ChannelDefinitions.IndexOf(channelInstance.Definition));
                CollectionElement seriesInstances = channel.AddCollection(Tag.SeriesInstances);

                foreach (SeriesInstance seriesInstance in channelInstance.SeriesInstances)
                {
                    CollectionElement series = seriesInstances.AddCollection(Tag.OneSeriesInstance);

                    if (seriesInstance.SeriesScale != null)
                        series.AddScalar(Tag.SeriesScale, seriesInstance.SeriesScale);

                    if (seriesInstance.SeriesOffset != null)
                        series.AddScalar(Tag.SeriesOffset, seriesInstance.SeriesOffset);

                    series.AddVector(Tag.SeriesValues, seriesInstance.SeriesValues);
                }
            }

            return root;
        }
    }

    public class ChannelInstance
    {
        internal ChannelInstance(ChannelDefinition definition)
        {
            Definition = definition;
        }

        internal ChannelDefinition Definition { get; }

        internal List<SeriesInstance> SeriesInstances { get; } = new List<SeriesInstance>();

        /// <summary>
        /// The n-th series instance of a channel belongs to the n-th series definition of its
        /// channel definition.
        /// </summary>
        public SeriesInstance AddNewSeriesInstance()
        {
            SeriesInstance seriesInstance = new SeriesInstance(Definition.SeriesDefinitions[SeriesInstances.Count]);
            SeriesInstances.Add(seriesInstance);
            return seriesInstance;
        }
    }

    public class SeriesInstance
    {
        internal SeriesInstance(SeriesDefinition definition)
        {
            Definition = definition;
        }

        public SeriesDefinition Definition { get; }

        public VectorElement SeriesValues { get; set; }

        public ScalarElement SeriesScale { get; set; }

        public ScalarElement SeriesOffset { get; set; }
    }
}
