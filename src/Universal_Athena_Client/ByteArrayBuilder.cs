using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DorteRa.UniversalAthenaClient
{
    /// <summary>
    /// Appends values in the order they are added. Numbers go through BitConverter, which uses
    /// machine byte order. That order is little-endian on the usual Windows targets and matches
    /// BinaryReader in ByteArrayParser.
    /// </summary>
    internal sealed class ByteArrayBuilder
    {
        private List<Byte> mByteList = new List<byte>();

        public ByteArrayBuilder()
        {
            mByteList = new List<byte>();
        }

        /// <summary>
        /// Returns a new array, so the builder can keep growing without changing arrays already
        /// handed out.
        /// </summary>
        public Byte[] GetBytes()
        {
            return mByteList.ToArray();
        }

        /// <summary>
        /// Writes one ASCII byte per character, with no length prefix or terminator. Characters
        /// above 127 become '?'. A null string throws.
        /// </summary>
        public void Add(String aValue)
        {
            Byte[] vByteArray = System.Text.Encoding.ASCII.GetBytes(aValue);
            Add(vByteArray);
        }

        public void Add(Byte aValue)
        {
            mByteList.Add(aValue);
        }

        public void Add(Byte[] aValue)
        {
            AddToByteList(aValue);
        }

        public void Add(Int16 aValue)
        {
            Byte[] vByteArray = BitConverter.GetBytes(aValue);
            AddToByteList(vByteArray);
        }

        public void Add(Int32 aValue)
        {
            Byte[] vByteArray = BitConverter.GetBytes(aValue);
            AddToByteList(vByteArray);
        }

        public void Add(Int64 aValue)
        {
            Byte[] vByteArray = BitConverter.GetBytes(aValue);
            AddToByteList(vByteArray);
        }

        public void Add(UInt16 aValue)
        {
            Byte[] vByteArray = BitConverter.GetBytes(aValue);
            AddToByteList(vByteArray);
        }

        public void Add(UInt32 aValue)
        {
            Byte[] vByteArray = BitConverter.GetBytes(aValue);
            AddToByteList(vByteArray);
        }

        public void Add(UInt64 aValue)
        {
            Byte[] vByteArray = BitConverter.GetBytes(aValue);
            AddToByteList(vByteArray);
        }

        public void Add(Double aValue)
        {
            Byte[] vByteArray = BitConverter.GetBytes(aValue);
            AddToByteList(vByteArray);
        }

        public void Add(Single aValue)
        {
            Byte[] vByteArray = BitConverter.GetBytes(aValue);
            AddToByteList(vByteArray);
        }

        /// <summary>
        /// A null array adds nothing, so a null content still yields a valid frame.
        /// </summary>
        private void AddToByteList(Byte[] ByteArray)
        {
            if (ByteArray != null)
            {
                foreach (Byte vByte in ByteArray)
                {
                    mByteList.Add(vByte);
                }
            }
        }
    }
}
