// Stand-in for GSF.IO.Checksums.Crc32: hands on to System.IO.Hashing's CRC-32.

namespace GSF.IO.Checksums
{
    public class Crc32
    {
        private readonly System.IO.Hashing.Crc32 m_crc32 = new System.IO.Hashing.Crc32();

        public uint Value => m_crc32.GetCurrentHashAsUInt32();

        public void Update(byte[] buffer)
        {
            m_crc32.Append(buffer);
        }
    }
}
