using System;
using System.Linq;

namespace Synevel
{
    /// <summary>
    /// A six-byte Ethernet address. Value packs the bytes big-endian into a ulong, so it serves as
    /// a dictionary key.
    /// </summary>
    public class MAC
    {
        private byte[] bytes;

        public MAC()
        {
            bytes = new byte[6];
        }

        /// <summary>
        /// Takes the first six bytes of the array. A shorter array is filled up with zeros, since
        /// Mono gives the loopback adapter an empty address.
        /// </summary>
        public MAC(byte[] address)
        {
            bytes = address.Concat(new byte[6]).Take(6).ToArray();
        }

        /// <summary>
        /// Parses hex pairs separated by colons, for example 00:18:B7:0A:0B:0C.
        /// </summary>
        public MAC(string address)
        {
            bytes = address.Split(':', '-').Select(b => Convert.ToByte(b, 16)).ToArray();
        }

        public byte[] Bytes
        {
            get { return bytes; }
        }

        public string String
        {
            get { return Utils.MakeMACStr(bytes); }
        }

        public ulong Value
        {
            get { return bytes.Aggregate(0UL, (value, b) => (value << 8) | b); }
        }
    }
}
