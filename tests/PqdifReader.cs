/*
 * Parses a PQDIF file back into channel and series records so the tests can check what the engine
 * wrote. ReadRecords follows each record header's link to the next record, decompressing later
 * bodies when the first record asks for it. ReadCollection turns a body into a tree of Element
 * nodes by following each entry's link. ReadChannels then joins the observation's channel
 * instances to the data source's definitions by position. A truncated or half-written file makes
 * these reads throw, which WaitFor retries on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace XDAPQVDL.Tests
{
    /// <summary>
    /// Nominal comes from the series definition, while Scale and Offset come from the series
    /// instance. Each is null when its element is absent.
    /// </summary>
    public record Series(Guid ValueType, double? Nominal, double? Scale, double? Offset, double[] Values);

    public record Channel(string Name, uint Phase, uint QuantityMeasured, List<Series> Series);

    /// <summary>
    /// Reads a PQDIF file back as ../shared/pqdif-facts.md lays it out: records by their headers'
    /// links, bodies decompressed after the container, collections by their entries' links.
    /// </summary>
    public static class PqdifReader
    {
        #region [ Members ]

        // Nested Types
        private class Element
        {
            public Guid Tag;
            public byte Type;
            /// <summary>
            /// Set only for collections; it stays null for scalars and vectors, so looking up a tag
            /// on them throws.
            /// </summary>
            public List<Element> Children;
            /// <summary>
            /// For a scalar this holds its bytes; for a vector, its items after the leading count.
            /// </summary>
            public byte[] Data;
            /// <summary>
            /// Item count of a vector; it stays 0 for collections and scalars.
            /// </summary>
            public int Count;

            /// <summary>
            /// Gives the first child with the tag, or null when none has it, which the ?. reads in
            /// ReadChannels rely on.
            /// </summary>
            public Element this[Guid tag] => Children.FirstOrDefault(child => child.Tag == tag);

            public IEnumerable<Element> All(Guid tag) => Children.Where(child => child.Tag == tag);

            /// <summary>
            /// Reads only the first four bytes, so it also works on an 8-byte scalar held inside
            /// its entry.
            /// </summary>
            public uint UInt => BitConverter.ToUInt32(Data);

            public Guid Guid => new Guid(Data);

            public double Real8 => BitConverter.ToDouble(Data);

            /// <summary>
            /// Drops the last of Count characters, so a vector holding 'VAN' and a closing zero
            /// byte reads as 'VAN'.
            /// </summary>
            public string Text => Encoding.ASCII.GetString(Data, 0, Count - 1);

            // Timestamps come back as OLE automation dates: the day plus the fraction of the day
            public double[] Values => Enumerable.Range(0, Count).Select(index => Type switch
            {
                22 => BitConverter.ToInt32(Data, index * 4),
                40 => BitConverter.ToSingle(Data, index * 4),
                41 => BitConverter.ToDouble(Data, index * 8),
                50 => BitConverter.ToUInt32(Data, index * 12) + BitConverter.ToDouble(Data, index * 12 + 4) / 86400.0D,
                _ => throw new InvalidDataException($"Physical type {Type}")
            }).ToArray();
        }

        // Tags, from the facts
        private static readonly Guid ChannelDefns = new Guid("b48d858d-f5f5-11cf-9d89-0080c72e70a3");
        private static readonly Guid ChannelName = new Guid("b48d8590-f5f5-11cf-9d89-0080c72e70a3");
        private static readonly Guid PhaseID = new Guid("b48d8591-f5f5-11cf-9d89-0080c72e70a3");
        private static readonly Guid QuantityMeasuredID = new Guid("c690e872-f755-11cf-9d89-0080c72e70a3");
        private static readonly Guid SeriesDefns = new Guid("b48d8598-f5f5-11cf-9d89-0080c72e70a3");
        private static readonly Guid ValueTypeID = new Guid("b48d859c-f5f5-11cf-9d89-0080c72e70a3");
        private static readonly Guid SeriesNominalQuantity = new Guid("0fa118c8-cb4a-11d2-b30b-fe25cb9a1760");
        private static readonly Guid ChannelInstances = new Guid("3d786f91-f76e-11cf-9d89-0080c72e70a3");
        private static readonly Guid ChannelDefnIdx = new Guid("b48d858f-f5f5-11cf-9d89-0080c72e70a3");
        private static readonly Guid SeriesInstances = new Guid("3d786f93-f76e-11cf-9d89-0080c72e70a3");
        private static readonly Guid SeriesScale = new Guid("3d786f96-f76e-11cf-9d89-0080c72e70a3");
        private static readonly Guid SeriesOffset = new Guid("3d786f97-f76e-11cf-9d89-0080c72e70a3");
        private static readonly Guid SeriesValues = new Guid("3d786f99-f76e-11cf-9d89-0080c72e70a3");
        /// <summary>
        /// Looked up only in the first record, to decide whether the bodies after it are
        /// compressed.
        /// </summary>
        private static readonly Guid CompressionStyleID = new Guid("8973861b-f1c3-11cf-9d89-0080c72e70a3");

        #endregion

        #region [ Methods ]

        /// <summary>
        /// The channels of a file holding a container, a data source and one observation.
        /// </summary>
        public static List<Channel> ReadChannels(string path)
        {
            // Only the second and third records are used below.
            List<Element> records = ReadRecords(File.ReadAllBytes(path));
            List<Element> definitions = records[1][ChannelDefns].Children;

            return records[2][ChannelInstances].Children.Select(instance =>
            {
                // ChannelDefnIdx is a position in the data source's definition list, so 3 picks
                // the fourth definition.
                Element definition = definitions[(int)instance[ChannelDefnIdx].UInt];
                List<Element> seriesDefinitions = definition[SeriesDefns].Children;

                // The n-th series instance is paired with the n-th series definition of the
                // channel, the same order AddNewSeriesInstance builds them in.
                List<Series> series = instance[SeriesInstances].Children.Select((seriesInstance, index) => new Series(
                    seriesDefinitions[index][ValueTypeID].Guid,
                    seriesDefinitions[index][SeriesNominalQuantity]?.Real8,
                    seriesInstance[SeriesScale]?.Real8,
                    seriesInstance[SeriesOffset]?.Real8,
                    seriesInstance[SeriesValues].Values)).ToList();

                return new Channel(definition[ChannelName].Text, definition[PhaseID].UInt, definition[QuantityMeasuredID].UInt, series);
            }).ToList();
        }

        private static List<Element> ReadRecords(byte[] file)
        {
            List<Element> records = new List<Element>();
            int position = 0;
            bool compressed = false;

            while (true)
            {
                // The header fields at bytes 32, 36 and 40 give the header's own size, its body's
                // size and the file position of the next record, which is 0 on the last record.
                int headerSize = BitConverter.ToInt32(file, position + 32);
                int bodySize = BitConverter.ToInt32(file, position + 36);
                int next = BitConverter.ToInt32(file, position + 40);
                // The body follows the header: at position 200 with a 64-byte header and a 90-byte
                // body, it is bytes 264 to 353.
                byte[] body = file[(position + headerSize)..(position + headerSize + bodySize)];

                // The flag is still false while the first record is read, so that record's body is
                // never decompressed.
                if (compressed)
                {
                    using (MemoryStream output = new MemoryStream())
                    {
                        // ZLibStream expects the zlib header and checksum around the deflate data,
                        // unlike DeflateStream.
                        using (ZLibStream zlib = new ZLibStream(new MemoryStream(body), CompressionMode.Decompress))
                            zlib.CopyTo(output);

                        body = output.ToArray();
                    }
                }

                Element root = ReadCollection(body, 0);
                records.Add(root);
                // Only the first record can turn compression on, and |= keeps it on. A missing
                // style tag gives null, which is not 2.
                compressed |= records.Count == 1 && root[CompressionStyleID]?.UInt == 2;

                if (next == 0)
                    return records;

                position = next;
            }
        }

        private static Element ReadCollection(byte[] body, int link)
        {
            int count = BitConverter.ToInt32(body, link);
            Element collection = new Element { Children = new List<Element>() };

            for (int index = 0; index < count; index++)
            {
                // Entries are 28 bytes each after a 4-byte count, so entry 2 of a collection at
                // link 0 starts at byte 60.
                int entry = link + 4 + 28 * index;
                Element element = new Element { Tag = new Guid(body.AsSpan(entry, 16)), Type = body[entry + 17] };
                int elementLink = BitConverter.ToInt32(body, entry + 20);
                // Links and sizes are positions within the decompressed body, not within the file.
                int elementEnd = elementLink + BitConverter.ToInt32(body, entry + 24);

                // Byte 16 of an entry gives its kind (1 collection, 2 scalar, anything else
                // vector). Byte 17 gives the type that Values reads, and byte 18 set to 1 means
                // the scalar's value sits in the entry's last 8 bytes.
                if (body[entry + 16] == 1)
                    element.Children = ReadCollection(body, elementLink).Children;
                else if (body[entry + 16] == 2)
                    element.Data = body[entry + 18] == 1 ? body[(entry + 20)..(entry + 28)] : body[elementLink..elementEnd];
                else
                {
                    // A vector's data begins with a 4-byte item count, and its bytes run from
                    // after that count to the end given by the entry's size.
                    element.Count = BitConverter.ToInt32(body, elementLink);
                    element.Data = body[(elementLink + 4)..elementEnd];
                }

                collection.Children.Add(element);
            }

            return collection;
        }

        #endregion
    }
}
