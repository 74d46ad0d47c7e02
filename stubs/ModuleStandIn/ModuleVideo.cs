// Stand-in for a LED module's video side: it acks the host's video header (0x41) and data (0x42)
// packets with 0xC1, takes vsync (0x48) and prints one line per complete frame received.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ModuleStandIn
{
    public partial class Module
    {
        /// <summary>
        /// The 20 x 20 pixels of the VIDEO_FMT tag and the 4 circuits of an RS10PAC board.
        /// </summary>
        private const int Pixels = 20 * 20, Circuits = 4;
        private byte dataMode;
        private int packetIndex;
        private int frames;
        private List<byte> face = new List<byte>();

        partial void OnOtherPacket(byte[] data, ref byte[] reply)
        {
            if (data[0] == 0x48)
                Console.WriteLine("{0} vsync", Mac.String);
            if (data[0] != 0x41 && data[0] != 0x42)
                return;
            if (data[0] == 0x41)
            {
                dataMode = data[27];
                packetIndex = 0;
                face.Clear();
            }
            else if ((data[1] & 0x3F) == packetIndex + 1)
            {
                // A resent packet already taken is acked again but not added.
                packetIndex++;
                face.AddRange(data.Skip(4));
                int size = (dataMode & 0x1C) == 0x1C ? Pixels * Circuits * ((dataMode & 0x03) == 0x03 ? 2 : 1) : Pixels * 3;
                if (face.Count == size)
                    Console.WriteLine("{0} frame {1}: mode 0x{2:X2}, {3} bytes in {4} packets, sum {5}, first lit byte {6}, starts {7}",
                        Mac.String, ++frames, dataMode, face.Count, packetIndex, face.Sum(b => b), face.FindIndex(b => b != 0),
                        BitConverter.ToString(face.Take(8).ToArray()));
            }
            // The ack echoes the sequence byte and the module id, as ProcessVideoDataAck reads them.
            reply = new byte[] { 0xC1, data[1], data[2], data[3] };
        }
    }
}
