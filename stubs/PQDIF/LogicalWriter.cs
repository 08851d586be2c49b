// Stand-in for GSF.PQDIF.Logical.LogicalWriter: writes records to a PQDIF (IEEE 1159.3) file,
// each behind its 64-byte header; with record-level zlib compression, every record after the
// container is compressed. See ../../../shared/pqdif-facts.md.

using System;
using System.IO;
using System.IO.Compression;
using GSF.PQDIF.Physical;

namespace GSF.PQDIF.Logical
{
    public class LogicalWriter : IDisposable
    {
        #region [ Members ]

        // Constants
        private const int HeaderSize = 64;
        private const int NextRecordOffset = 40;
        private static readonly Guid Signature = new Guid("4a111440-e49f-11cf-9900-505144494600");

        // Fields
        private readonly Stream m_stream;
        private bool m_compress;
        private DataSourceRecord m_dataSource;
        private long m_lastHeaderPosition = -1;

        #endregion

        #region [ Constructors ]

        /// <summary>
        /// The writer here never closes the stream. GSF's writer takes a leaveOpen flag and, by
        /// default, closes the stream when it is disposed.
        /// </summary>
        public LogicalWriter(Stream stream)
        {
            m_stream = stream;
        }

        #endregion

        #region [ Methods ]

        public void Write(ContainerRecord container)
        {
            m_compress = container.CompressionStyle == CompressionStyle.RecordLevel && container.CompressionAlgorithm == CompressionAlgorithm.Zlib;
            WriteRecord(Tag.Container, container.ToCollection().ToArray(), false);
        }

        /// <summary>
        /// Writes the observation's data source first unless it is the one written last.
        /// </summary>
        public void Write(ObservationRecord observation)
        {
            if (observation.DataSource != m_dataSource)
            {
                m_dataSource = observation.DataSource;
                WriteRecord(Tag.RecDataSource, m_dataSource.ToCollection().ToArray(), m_compress);
            }

            WriteRecord(Tag.RecObservation, observation.ToCollection().ToArray(), m_compress);
        }

        /// <summary>
        /// Leaves the stream to its owner.
        /// </summary>
        public void Dispose()
        {
        }

        private void WriteRecord(Guid tag, byte[] body, bool compress)
        {
            if (compress)
            {
                using (MemoryStream compressed = new MemoryStream())
                {
                    using (ZLibStream zlib = new ZLibStream(compressed, CompressionLevel.SmallestSize, true))
                        zlib.Write(body);

                    body = compressed.ToArray();
                }
            }

            long position = m_stream.Position;

            using (BinaryWriter writer = new BinaryWriter(m_stream, System.Text.Encoding.ASCII, true))
            {
                // Link the record before to this one; the last record keeps 0
                if (m_lastHeaderPosition >= 0)
                {
                    m_stream.Position = m_lastHeaderPosition + NextRecordOffset;
                    writer.Write((int)position);
                    m_stream.Position = position;
                }

                writer.Write(Signature.ToByteArray());
                writer.Write(tag.ToByteArray());
                writer.Write(HeaderSize);
                writer.Write(body.Length);
                writer.Write(0);
                writer.Write(Adler32(body));
                writer.Write(new byte[16]);
                writer.Write(body);
            }

            m_lastHeaderPosition = position;
        }

        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;

            foreach (byte value in data)
            {
                a = (a + value) % 65521;
                b = (b + a) % 65521;
            }

            return (b << 16) | a;
        }

        #endregion
    }

    /// <summary>
    /// The PQDIF tags and IDs that the writer puts into records.
    /// </summary>
    internal static class Tag
    {
        public static readonly Guid Container = new Guid("89738606-f1c3-11cf-9d89-0080c72e70a3");
        public static readonly Guid VersionInfo = new Guid("89738607-f1c3-11cf-9d89-0080c72e70a3");
        public static readonly Guid FileName = new Guid("89738608-f1c3-11cf-9d89-0080c72e70a3");
        public static readonly Guid Creation = new Guid("89738609-f1c3-11cf-9d89-0080c72e70a3");
        public static readonly Guid CompressionStyleID = new Guid("8973861b-f1c3-11cf-9d89-0080c72e70a3");
        public static readonly Guid CompressionAlgorithmID = new Guid("8973861c-f1c3-11cf-9d89-0080c72e70a3");
        public static readonly Guid RecDataSource = new Guid("89738619-f1c3-11cf-9d89-0080c72e70a3");
        public static readonly Guid DataSourceTypeID = new Guid("b48d8581-f5f5-11cf-9d89-0080c72e70a3");
        public static readonly Guid NameDS = new Guid("b48d8587-f5f5-11cf-9d89-0080c72e70a3");
        public static readonly Guid ChannelDefns = new Guid("b48d858d-f5f5-11cf-9d89-0080c72e70a3");
        public static readonly Guid OneChannelDefn = new Guid("b48d858e-f5f5-11cf-9d89-0080c72e70a3");
        public static readonly Guid ChannelName = new Guid("b48d8590-f5f5-11cf-9d89-0080c72e70a3");
        public static readonly Guid PhaseID = new Guid("b48d8591-f5f5-11cf-9d89-0080c72e70a3");
        public static readonly Guid QuantityTypeID = new Guid("b48d8592-f5f5-11cf-9d89-0080c72e70a3");
        public static readonly Guid QuantityMeasuredID = new Guid("c690e872-f755-11cf-9d89-0080c72e70a3");
        public static readonly Guid SeriesDefns = new Guid("b48d8598-f5f5-11cf-9d89-0080c72e70a3");
        public static readonly Guid OneSeriesDefn = new Guid("b48d859a-f5f5-11cf-9d89-0080c72e70a3");
        public static readonly Guid ValueTypeID = new Guid("b48d859c-f5f5-11cf-9d89-0080c72e70a3");
        public static readonly Guid QuantityUnitsID = new Guid("b48d859b-f5f5-11cf-9d89-0080c72e70a3");
        public static readonly Guid QuantityCharacteristicID = new Guid("3d786f9e-f76e-11cf-9d89-0080c72e70a3");
        public static readonly Guid StorageMethodID = new Guid("b48d85a1-f5f5-11cf-9d89-0080c72e70a3");
        public static readonly Guid SeriesNominalQuantity = new Guid("0fa118c8-cb4a-11d2-b30b-fe25cb9a1760");
        public static readonly Guid RecObservation = new Guid("8973861a-f1c3-11cf-9d89-0080c72e70a3");
        public static readonly Guid ObservationName = new Guid("3d786f8a-f76e-11cf-9d89-0080c72e70a3");
        public static readonly Guid TimeCreate = new Guid("3d786f8b-f76e-11cf-9d89-0080c72e70a3");
        public static readonly Guid TimeStart = new Guid("3d786f8c-f76e-11cf-9d89-0080c72e70a3");
        public static readonly Guid TriggerMethodID = new Guid("3d786f8d-f76e-11cf-9d89-0080c72e70a3");
        public static readonly Guid ChannelInstances = new Guid("3d786f91-f76e-11cf-9d89-0080c72e70a3");
        public static readonly Guid OneChannelInst = new Guid("3d786f92-f76e-11cf-9d89-0080c72e70a3");
        public static readonly Guid ChannelDefnIdx = new Guid("b48d858f-f5f5-11cf-9d89-0080c72e70a3");
        public static readonly Guid SeriesInstances = new Guid("3d786f93-f76e-11cf-9d89-0080c72e70a3");
        public static readonly Guid OneSeriesInstance = new Guid("3d786f94-f76e-11cf-9d89-0080c72e70a3");
        public static readonly Guid SeriesScale = new Guid("3d786f96-f76e-11cf-9d89-0080c72e70a3");
        public static readonly Guid SeriesOffset = new Guid("3d786f97-f76e-11cf-9d89-0080c72e70a3");
        public static readonly Guid SeriesValues = new Guid("3d786f99-f76e-11cf-9d89-0080c72e70a3");

        public static readonly Guid DataSourceTypeMeasure = new Guid("e6b51730-f747-11cf-9d89-0080c72e70a3");
        public const uint TriggerMethodNone = 0;
    }
}
