// Stand-in for the ObiWan FPGA board (00:50:C2:AE:40:01). On the named interface it answers the
// frames XilinxDevice sends: STATUS, CONTROL, FILE_WRITE, FILE_READ and USER_DEFINED. The stored
// picture is read back inverted while the control word's PROC_EN bit is set. A line "1" to "4"
// on standard input pushes that button until a control word acknowledges it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SharpPcap;
using SharpPcap.Packets;

namespace BoardStandIn
{
    class Program
    {
        private static readonly byte[] boardMac = { 0x00, 0x50, 0xC2, 0xAE, 0x40, 0x01 };
        private static PcapDevice device;
        private static Dictionary<int, byte[]> rows = new Dictionary<int, byte[]>();
        private static ushort control;
        private static int width;
        private static int height;
        private static byte buttons;
        private static int processTime;
        private static Stopwatch readClock = new Stopwatch();
        private static byte[] userRegisters = new byte[16];

        static void Main(string[] args)
        {
            device = Pcap.GetAllDevices().First(d => d.Name == args[0]);
            device.OpenStandard(true, 1);
            device.SetFilter("ether dst 00:50:c2:ae:40:01");
            device.OnPacketArrival += OnPacketArrival;
            device.StartCapture();
            Console.WriteLine("board stand-in on {0}", args[0]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                int button;
                if (int.TryParse(line, out button) && button >= 1 && button <= 4)
                {
                    buttons |= (byte)(1 << (button - 1));
                    Console.WriteLine("button {0} pushed", button);
                }
            }
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        private static void OnPacketArrival(object sender, Packet packet)
        {
            byte[] frame = packet.Bytes;
            byte[] data = packet.Data.Take((frame[12] << 8) | frame[13]).ToArray();
            if (data.Length == 0)
            {
                return;
            }
            List<byte> reply = new List<byte> { (byte)(data[0] | 0x80) };
            switch (data[0])
            {
                case 0x01: // CONTROL: word, padded width and height, effect values; echoed whole.
                    control = (ushort)((data[1] << 8) | data[2]);
                    width = (data[3] << 8) | data[4];
                    height = (data[5] << 8) | data[6];
                    buttons &= (byte)~(control & 0x0F);
                    reply.AddRange(data.Skip(1));
                    Console.WriteLine("CONTROL word=0x{0:X4} size={1}x{2} effect={3}", control, width, height,
                        string.Join(",", Enumerable.Range(0, (data.Length - 7) / 2).Select(i => (data[7 + 2 * i] << 8) | data[8 + 2 * i])));
                    break;
                case 0x02: // STATUS: firmware, board type, process time, ADC readings, buttons.
                    reply.Add(0x23);
                    reply.AddRange("ML505".Select(c => (byte)c));
                    reply.AddRange(new[] { (byte)(processTime >> 16), (byte)(processTime >> 8), (byte)processTime });
                    foreach (int raw in new[] { 636, 341, 853 }) // about 40 degrees, 1.0 V and 2.5 V
                    {
                        reply.Add((byte)(raw >> 2));
                        reply.Add((byte)(raw << 6));
                    }
                    reply.Add(buttons);
                    reply.AddRange(new byte[20 - reply.Count]);
                    Console.WriteLine("STATUS");
                    break;
                case 0x03: // FILE_WRITE: start pixel, row and pixel count, then the pixels.
                case 0x04: // FILE_READ: the same header; the stored pixels are returned.
                    int column = (data[1] << 8) | data[2];
                    int row = (data[3] << 8) | data[4];
                    int count = (data[5] << 8) | data[6];
                    byte[] stored;
                    if (!rows.TryGetValue(row, out stored) || stored.Length < (column + count) * 3)
                    {
                        Array.Resize(ref stored, (column + count) * 3);
                        rows[row] = stored;
                    }
                    reply.AddRange(data.Skip(1).Take(6));
                    if (data[0] == 0x03)
                    {
                        Array.Copy(data, 7, stored, column * 3, count * 3);
                    }
                    else
                    {
                        if (row == 0 && column == 0)
                        {
                            readClock.Restart();
                        }
                        reply.AddRange(stored.Skip(column * 3).Take(count * 3).Select(b => (control & 0x8000) != 0 ? (byte)~b : b));
                    }
                    if (row == height - 1 && column + count == width)
                    {
                        processTime = data[0] == 0x04 ? (int)(readClock.Elapsed.TotalMilliseconds * 1000) : processTime;
                        Console.WriteLine("{0} {1}x{2} done{3}", data[0] == 0x03 ? "FILE_WRITE" : "FILE_READ", width, height,
                            data[0] == 0x04 && (control & 0x8000) != 0 ? ", inverted" : "");
                    }
                    break;
                case 0x05: // USER_DEFINED: writes the 16-bit word to user register 'control', answers all 8.
                    int register = (data[1] & 7) * 2;
                    userRegisters[register] = data[2];
                    userRegisters[register + 1] = data[3];
                    reply.AddRange(data.Skip(1).Take(3));
                    reply.AddRange(userRegisters);
                    Console.WriteLine("USER_DEFINED register {0} = 0x{1:X2}{2:X2}", data[1] & 7, data[2], data[3]);
                    break;
                default:
                    return;
            }
            Send(frame, reply.ToArray());
        }

        /// <summary>
        /// Frames the reply as XilinxDevice does: to the request's source, a length field, the
        /// payload padded to 46 bytes.
        /// </summary>
        private static void Send(byte[] request, byte[] payload)
        {
            byte[] frame = new byte[14 + Math.Max(46, payload.Length)];
            Array.Copy(request, 6, frame, 0, 6);
            Array.Copy(boardMac, 0, frame, 6, 6);
            frame[12] = (byte)(payload.Length >> 8);
            frame[13] = (byte)payload.Length;
            Array.Copy(payload, 0, frame, 14, payload.Length);
            device.SendPacket(frame);
        }
    }
}
