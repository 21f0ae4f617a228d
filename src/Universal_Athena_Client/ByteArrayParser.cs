using System;
using System.IO;

namespace DorteRa.UniversalAthenaClient
{
    /// <summary>
    /// Reads values in sequence from a copy of the array, little-endian. A fixed-size read past the
    /// end throws EndOfStreamException.
    /// </summary>
    internal sealed class ByteArrayParser
    {
        private MemoryStream m_ArrayStream;
        private BinaryReader m_Reader;

        public ByteArrayParser(Byte[] Bytes)
        {
            // Null throws; an empty array is accepted and fails on the first read.
            if (Bytes != null)
            {
                m_ArrayStream = new MemoryStream();
                m_ArrayStream.Write(Bytes, 0, Bytes.Length);
                m_ArrayStream.Position = 0;
                m_Reader = new BinaryReader(m_ArrayStream);
            }
            else
            {
                throw new Exception("Empty Byte Array ");
            }
        }

        /// <summary>
        /// Near the end this returns fewer than count bytes instead of throwing. CmdParser relies
        /// on this to detect truncated content.
        /// </summary>
        public Byte[] ReadBytes(Int32 count)
        {
            return m_Reader.ReadBytes(count);
        }

        public Byte ReadByte()
        {
            return m_Reader.ReadByte();
        }

        public Int16 ReadInt16()
        {
            return m_Reader.ReadInt16();
        }

        public Int32 ReadInt32()
        {
            return m_Reader.ReadInt32();
        }

        public Int64 ReadInt64()
        {
            return m_Reader.ReadInt64();
        }

        public UInt16 ReadUInt16()
        {
            return m_Reader.ReadUInt16();
        }

        public UInt32 ReadUInt32()
        {
            return m_Reader.ReadUInt32();
        }

        public UInt64 ReadUInt64()
        {
            return m_Reader.ReadUInt64();
        }

        public double ReadDouble()
        {
            return m_Reader.ReadDouble();
        }

        public decimal ReadDecimal()
        {
            return m_Reader.ReadDecimal();
        }

        /// <summary>
        /// Identical to ReadDouble; both read 8 bytes.
        /// </summary>
        public Double ReadDouble64()
        {
            return m_Reader.ReadDouble();
        }

        public float ReadSingle()
        {
            return m_Reader.ReadSingle();
        }
    }
}
