// Stand-in for one LED module: its status, its files and its answers to the host's requests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Synevel;

namespace ModuleStandIn
{
    public partial class Module
    {
        public MAC Mac;
        public MAC Left;
        public MAC Right;
        private int index;
        private MAC bridge;
        private byte signEnables = 0x00;
        private byte brightness = 12;
        private byte moduleMisc = 0x20;
        private byte fan = 0x04;
        private Dictionary<MTDefines.FILE, List<byte>> files = new Dictionary<MTDefines.FILE, List<byte>>();

        /// <summary>
        /// Module 0 is attached to the root bridge (the stand-in's own adapter); each later module
        /// hangs off the one before it, to its left.
        /// </summary>
        public Module(MAC mac, int index, MAC bridge)
        {
            Mac = mac;
            this.index = index;
            this.bridge = bridge;
        }

        /// <summary>
        /// Answers one request from the host; null when there is nothing to answer.
        /// </summary>
        public byte[] Handle(byte[] data)
        {
            switch (data[0])
            {
                case (byte)MTDefines.OPCODE.CONTROL:
                    return Control(data);
                case 0x02:
                    return Read(data);
                case 0x03:
                    return Write(data);
                case 0x0F:
                    Console.WriteLine("{0} reboot", Mac.String);
                    return new byte[] { (byte)MTDefines.OPCODE.REBOOT_RESPONSE };
                case 0x12:
                    int bits = (data[2] << 8) | data[3];
                    Console.WriteLine("{0} SPI control 0x{1:X2}, {2} bits", Mac.String, data[1], bits);
                    data[0] = (byte)MTDefines.OPCODE.SYNCHRONOUS_SERIAL_RESPONSE;
                    return data;
                default:
                    byte[] reply = null;
                    OnOtherPacket(data, ref reply);
                    return reply;
            }
        }

        /// <summary>
        /// Hook for the opcodes not handled above (video packets).
        /// </summary>
        partial void OnOtherPacket(byte[] data, ref byte[] reply);

        private byte[] Control(byte[] data)
        {
            for (int i = 1; i + 1 < data.Length && data[i] != 0; i += 2 + data[i + 1])
            {
                MTDefines.TAGS tag = (MTDefines.TAGS)data[i];
                byte value = data[i + 2];
                Console.WriteLine("{0} control {1} = 0x{2:X2}", Mac.String, tag, value);
                if (tag == MTDefines.TAGS.SIGN_ENABLES)
                    signEnables = value;
                else if (tag == MTDefines.TAGS.BRIGHTNESS)
                    brightness = value;
                else if (tag == MTDefines.TAGS.MODULE_MISC)
                    moduleMisc = value;
                else if (tag == MTDefines.TAGS.FAN)
                    fan = value;
            }
            return null;
        }

        private List<byte> File(MTDefines.FILE file)
        {
            if (!files.ContainsKey(file))
                files[file] = new List<byte>();
            return files[file];
        }

        /// <summary>
        /// Reads past the written bytes give 0xFF, as blank flash does.
        /// </summary>
        private byte[] Read(byte[] data)
        {
            int address = (data[2] << 16) | (data[3] << 8) | data[4];
            int count = (data[5] << 8) | data[6];
            List<byte> file = File((MTDefines.FILE)data[1]);
            Console.WriteLine("{0} read {1} at {2}, {3} bytes", Mac.String, (MTDefines.FILE)data[1], address, count);
            byte[] reply = new byte[8 + count];
            Array.Copy(data, reply, 7);
            reply[0] = (byte)MTDefines.OPCODE.FILE_READ_RESPONSE;
            for (int i = 0; i < count; i++)
                reply[8 + i] = address + i < file.Count ? file[address + i] : (byte)0xFF;
            return reply;
        }

        private byte[] Write(byte[] data)
        {
            int address = (data[2] << 16) | (data[3] << 8) | data[4];
            int count = (data[5] << 8) | data[6];
            List<byte> file = File((MTDefines.FILE)data[1]);
            Console.WriteLine("{0} write {1} at {2}, {3} bytes", Mac.String, (MTDefines.FILE)data[1], address, count);
            while (file.Count < address + count)
                file.Add(0xFF);
            for (int i = 0; i < count; i++)
                file[address + i] = data[8 + i];
            byte[] reply = new byte[8];
            Array.Copy(data, reply, 7);
            reply[0] = (byte)MTDefines.OPCODE.FILE_WRITE_RESPONSE;
            reply[7] = 0;
            return reply;
        }

        public byte[] BuildStatus()
        {
            List<byte> status = new List<byte> { (byte)MTDefines.OPCODE.ID_STATUS };
            Tag(status, MTDefines.TAGS.VERSION, 0x23);
            Tag(status, MTDefines.TAGS.DEVICE_CLASS, new byte[] { (byte)MTDefines.DEVICE_CLASS.MODULE_BOOT_MODE }.Concat(Encoding.ASCII.GetBytes("RS10PAC")).ToArray());
            Tag(status, MTDefines.TAGS.TEMPERATURE, 0x10, (byte)(30 + index));
            Tag(status, MTDefines.TAGS.TEMPERATURE, 0x20, 45);
            Tag(status, MTDefines.TAGS.VOLTAGE, 0x10, 240);
            Tag(status, MTDefines.TAGS.VOLTAGE, 0x20, 45);
            Tag(status, MTDefines.TAGS.FAN, (byte)((fan == 0x03 ? 0x30 : 0x20) | fan), 40);
            Tag(status, MTDefines.TAGS.DET_MAC, new byte[] { 0 }.Concat(Right.Bytes).ToArray());
            Tag(status, MTDefines.TAGS.DET_MAC, new byte[] { 1 }.Concat(new MAC().Bytes).ToArray());
            Tag(status, MTDefines.TAGS.DET_MAC, new byte[] { 2 }.Concat(Left.Bytes).ToArray());
            Tag(status, MTDefines.TAGS.DET_MAC, new byte[] { 3 }.Concat(new MAC().Bytes).ToArray());
            // Port 0, linked at 100 Mbps, forwarding (4); the root port reports the root bridge.
            byte[] ether = new byte[25];
            ether[1] = 0x01;
            ether[2] = (byte)(index == 0 ? 0x84 : 0x04);
            Array.Copy(bridge.Bytes, 0, ether, 5, 6);
            Array.Copy(index == 0 ? bridge.Bytes : Left.Bytes, 0, ether, 17, 6);
            Tag(status, MTDefines.TAGS.ETHER_STAT, ether);
            // 20 x 20 pixels, no overlap; the first module RGB, the others raw, 16 bits per color.
            Tag(status, MTDefines.TAGS.VIDEO_FMT, 0, 20, 0, 20, 0, 0, (byte)(index == 0 ? MTDefines.PIXEL_MODE.RGB : MTDefines.PIXEL_MODE.RAW), 3);
            Tag(status, MTDefines.TAGS.SIGN_ENABLES, signEnables);
            Tag(status, MTDefines.TAGS.BRIGHTNESS, brightness);
            Tag(status, MTDefines.TAGS.MODULE_MISC, moduleMisc);
            Tag(status, MTDefines.TAGS.HOURS, 0, 0x01, 0x2C);
            Tag(status, MTDefines.TAGS.CHECKSUM, (byte)MTDefines.CHECKSUM_TYPES.SHARED_GAMMA, 0xBE, 0xEF);
            foreach (MTDefines.FILE file in new[] { MTDefines.FILE.MODULE_ID, MTDefines.FILE.LED_BOARD_INFO })
            {
                if (files.ContainsKey(file) && files[file].Count >= 8 && files[file][0] == 0x10)
                    Tag(status, MTDefines.TAGS.FILE_HEADER, new byte[] { (byte)file, (byte)MTDefines.FILE_ERROR.NO_ERROR }.Concat(files[file].Take(Math.Min((int)files[file][1], 253))).ToArray());
            }
            status.Add((byte)MTDefines.TAGS.END_TAG);
            return status.ToArray();
        }

        private static void Tag(List<byte> status, MTDefines.TAGS tag, params byte[] data)
        {
            status.Add((byte)tag);
            status.Add((byte)data.Length);
            status.AddRange(data);
        }
    }
}
