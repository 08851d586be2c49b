// Stand-in for the GSF.PQDIF.Physical namespace: the elements of a PQDIF (IEEE 1159.3) record body
// and their layout on disk. Little-endian; see ../../../shared/pqdif-facts.md.

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GSF.PQDIF.Physical
{
    public enum PhysicalType : byte
    {
        Boolean1 = 1,
        Boolean2 = 2,
        Boolean4 = 3,
        Char1 = 10,
        Char2 = 11,
        Integer1 = 20,
        Integer2 = 21,
        Integer4 = 22,
        UnsignedInteger1 = 30,
        UnsignedInteger2 = 31,
        UnsignedInteger4 = 32,
        Real4 = 40,
        Real8 = 41,
        Complex8 = 42,
        Complex16 = 43,
        Timestamp = 50,
        Guid = 60
    }

    /// <summary>
    /// Only SetReal8 is offered in this stub; GSF's ScalarElement has a getter and a setter for
    /// each physical type.
    /// </summary>
    public class ScalarElement
    {
        public PhysicalType TypeOfValue { get; set; }

        internal byte[] Value { get; private set; }

        public void SetReal8(double value)
        {
            Value = new byte[sizeof(double)];
            BinaryPrimitives.WriteDoubleLittleEndian(Value, value);
        }
    }

    /// <summary>
    /// Only four setters and no getters are offered in this stub; GSF's VectorElement reads and
    /// writes values of each physical type.
    /// </summary>
    public class VectorElement
    {
        private int m_size;

        public PhysicalType TypeOfValue { get; set; }

        /// <summary>
        /// The number of values; setting it makes room for that many values of TypeOfValue.
        /// </summary>
        public int Size
        {
            get => m_size;
            set
            {
                m_size = value;
                Values = new byte[value * CollectionElement.GetByteSize(TypeOfValue)];
            }
        }

        internal byte[] Values { get; private set; }

        public void SetInt4(int index, int value)
        {
            BinaryPrimitives.WriteInt32LittleEndian(Values.AsSpan(index * 4), value);
        }

        public void SetReal4(int index, float value)
        {
            BinaryPrimitives.WriteSingleLittleEndian(Values.AsSpan(index * 4), value);
        }

        public void SetReal8(int index, double value)
        {
            BinaryPrimitives.WriteDoubleLittleEndian(Values.AsSpan(index * 8), value);
        }

        public void SetTimestamp(int index, DateTime value)
        {
            CollectionElement.WriteTimestamp(Values.AsSpan(index * 12), value);
        }
    }

    /// <summary>
    /// Builds one collection of a record body and lays it out: the count, a 28-byte entry for each
    /// element, then each element's data, depth first, every block 4-aligned. Links are offsets
    /// from the start of the body.
    /// </summary>
    internal class CollectionElement
    {
        #region [ Members ]

        // Nested Types
        private class Entry
        {
            public Guid Tag;
            public byte ElementType;
            public PhysicalType TypeOfValue;
            public byte[] Data;
            public CollectionElement Collection;
        }

        // Constants
        private const byte CollectionType = 1;
        private const byte ScalarType = 2;
        private const byte VectorType = 3;
        private const int EntrySize = 28;

        // Fields
        private readonly List<Entry> m_entries = new List<Entry>();

        #endregion

        #region [ Methods ]

        public CollectionElement AddCollection(Guid tag)
        {
            CollectionElement collection = new CollectionElement();
            m_entries.Add(new Entry { Tag = tag, ElementType = CollectionType, Collection = collection });
            return collection;
        }

        public void AddScalar(Guid tag, PhysicalType typeOfValue, byte[] value)
        {
            m_entries.Add(new Entry { Tag = tag, ElementType = ScalarType, TypeOfValue = typeOfValue, Data = value });
        }

        public void AddScalar(Guid tag, ScalarElement scalar)
        {
            AddScalar(tag, scalar.TypeOfValue, scalar.Value);
        }

        public void AddVector(Guid tag, PhysicalType typeOfValue, byte[] values)
        {
            m_entries.Add(new Entry { Tag = tag, ElementType = VectorType, TypeOfValue = typeOfValue, Data = values });
        }

        public void AddVector(Guid tag, VectorElement vector)
        {
            AddVector(tag, vector.TypeOfValue, vector.Values);
        }

        public void AddUnsignedInteger4(Guid tag, uint value)
        {
            byte[] data = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(data, value);
            AddScalar(tag, PhysicalType.UnsignedInteger4, data);
        }

        public void AddReal8(Guid tag, double value)
        {
            byte[] data = new byte[8];
            BinaryPrimitives.WriteDoubleLittleEndian(data, value);
            AddScalar(tag, PhysicalType.Real8, data);
        }

        public void AddGuid(Guid tag, Guid value)
        {
            AddScalar(tag, PhysicalType.Guid, value.ToByteArray());
        }

        public void AddTimestamp(Guid tag, DateTime value)
        {
            byte[] data = new byte[12];
            WriteTimestamp(data, value);
            AddScalar(tag, PhysicalType.Timestamp, data);
        }

        /// <summary>
        /// A CHAR1 vector, NUL-terminated; the count includes the NUL.
        /// </summary>
        public void AddString(Guid tag, string value)
        {
            byte[] data = Encoding.ASCII.GetBytes(value + "\0");
            AddVector(tag, PhysicalType.Char1, data);
        }

        public byte[] ToArray()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                WriteTo(writer);
                return stream.ToArray();
            }
        }

        private void WriteTo(BinaryWriter writer)
        {
            Stream stream = writer.BaseStream;
            long tablePosition = stream.Position + 4;
            writer.Write(m_entries.Count);
            writer.Write(new byte[EntrySize * m_entries.Count]);

            for (int index = 0; index < m_entries.Count; index++)
            {
                Entry entry = m_entries[index];
                int link = (int)stream.Position;
                int size;
                bool embedded = entry.ElementType == ScalarType && entry.Data.Length <= 8;

                if (entry.ElementType == CollectionType)
                {
                    size = 4 + EntrySize * entry.Collection.m_entries.Count;
                    entry.Collection.WriteTo(writer);
                }
                else if (entry.ElementType == VectorType)
                {
                    size = Pad(4 + entry.Data.Length);
                    writer.Write(entry.Data.Length / GetByteSize(entry.TypeOfValue));
                    writer.Write(entry.Data);
                }
                else
                {
                    size = Pad(entry.Data.Length);

                    if (!embedded)
                        writer.Write(entry.Data);
                }

                while (stream.Position % 4 != 0)
                    writer.Write((byte)0);

                long endPosition = stream.Position;
                stream.Position = tablePosition + EntrySize * index;
                writer.Write(entry.Tag.ToByteArray());
                writer.Write(entry.ElementType);
                writer.Write((byte)entry.TypeOfValue);
                writer.Write(embedded ? (byte)1 : (byte)0);
                writer.Write((byte)0);

                if (embedded)
                {
                    writer.Write(entry.Data);
                    writer.Write(new byte[8 - entry.Data.Length]);
                }
                else
                {
                    writer.Write(link);
                    writer.Write(size);
                }

                stream.Position = endPosition;
            }
        }

        private static int Pad(int size)
        {
            return (size + 3) / 4 * 4;
        }

        internal static int GetByteSize(PhysicalType typeOfValue)
        {
            switch (typeOfValue)
            {
                case PhysicalType.Boolean1:
                case PhysicalType.Char1:
                case PhysicalType.Integer1:
                case PhysicalType.UnsignedInteger1:
                    return 1;

                case PhysicalType.Boolean2:
                case PhysicalType.Char2:
                case PhysicalType.Integer2:
                case PhysicalType.UnsignedInteger2:
                    return 2;

                case PhysicalType.Real8:
                case PhysicalType.Complex8:
                    return 8;

                case PhysicalType.Timestamp:
                    return 12;

                case PhysicalType.Complex16:
                case PhysicalType.Guid:
                    return 16;

                default:
                    return 4;
            }
        }

        /// <summary>
        /// TIMESTAMPPQDIF: the day counted from 1899-12-30, then the seconds since midnight.
        /// </summary>
        internal static void WriteTimestamp(Span<byte> destination, DateTime value)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(destination, (uint)(value.Date - new DateTime(1899, 12, 30)).Days);
            BinaryPrimitives.WriteDoubleLittleEndian(destination.Slice(4), value.TimeOfDay.TotalSeconds);
        }

        #endregion
    }
}
