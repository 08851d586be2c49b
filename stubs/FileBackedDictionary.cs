// Stand-in for GSF.Collections.FileBackedDictionary: a dictionary kept in a file. Each set is
// appended to the file and flushed at once; opening replays the file, the last entry of a key
// winning; Compact rewrites the file with only the current entries.

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GSF.Collections
{
    public class FileBackedDictionary<TKey, TValue> : IDisposable
    {
        #region [ Members ]

        // Fields
        private readonly string m_filePath;
        private readonly Dictionary<TKey, TValue> m_dictionary = new Dictionary<TKey, TValue>();

        #endregion

        #region [ Constructors ]

        public FileBackedDictionary(string filePath)
        {
            m_filePath = filePath;

            if (!File.Exists(filePath))
                return;

            using (FileStream stream = File.OpenRead(filePath))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                while (stream.Position < stream.Length)
                {
                    TKey key = (TKey)Read(reader, typeof(TKey));
                    m_dictionary[key] = (TValue)Read(reader, typeof(TValue));
                }
            }
        }

        #endregion

        #region [ Properties ]

        public TValue this[TKey key]
        {
            set
            {
                m_dictionary[key] = value;

                using (FileStream stream = new FileStream(m_filePath, FileMode.Append, FileAccess.Write))
                    WriteEntries(stream, new[] { new KeyValuePair<TKey, TValue>(key, value) });
            }
        }

        #endregion

        #region [ Methods ]

        public bool TryGetValue(TKey key, out TValue value)
        {
            return m_dictionary.TryGetValue(key, out value);
        }

        /// <summary>
        /// Rewrites the file through a temporary one, so a crash leaves either the old or the new file.
        /// </summary>
        public void Compact()
        {
            string temporaryPath = m_filePath + ".tmp";

            using (FileStream stream = File.Create(temporaryPath))
                WriteEntries(stream, m_dictionary);

            File.Move(temporaryPath, m_filePath, true);
        }

        /// <summary>
        /// Nothing is released because this stub opens the file only while it reads, appends or
        /// compacts; GSF's dictionary holds its file open until it is closed or disposed.
        /// </summary>
        public void Dispose()
        {
        }

        private static void WriteEntries(FileStream stream, IEnumerable<KeyValuePair<TKey, TValue>> entries)
        {
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                foreach (KeyValuePair<TKey, TValue> entry in entries)
                {
                    Write(writer, entry.Key);
                    Write(writer, entry.Value);
                }
            }

            stream.Flush(true);
        }

        /// <summary>
        /// Only string, int and DateTime keys and values can be stored, and any other type throws
        /// NotSupportedException; GSF's dictionary serializes a wider range of types.
        /// </summary>
        private static void Write(BinaryWriter writer, object value)
        {
            switch (value)
            {
                case string text:
                    writer.Write(text);
                    break;

                case int number:
                    writer.Write(number);
                    break;

                case DateTime timestamp:
                    writer.Write(timestamp.ToBinary());
                    break;

                default:
                    throw new NotSupportedException($"FileBackedDictionary stores no {value?.GetType().Name}.");
            }
        }

        private static object Read(BinaryReader reader, Type type)
        {
            if (type == typeof(string))
                return reader.ReadString();

            if (type == typeof(int))
                return reader.ReadInt32();

            if (type == typeof(DateTime))
                return DateTime.FromBinary(reader.ReadInt64());

            throw new NotSupportedException($"FileBackedDictionary stores no {type.Name}.");
        }

        #endregion
    }
}
