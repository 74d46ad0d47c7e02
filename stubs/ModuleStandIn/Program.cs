// Stand-in for the LED modules: a console program that plays one or more 00:18:B7 modules on one
// end of a veth pair. Usage: ModuleStandIn <interface> [module MAC ...]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SharpPcap;
using SharpPcap.Packets;
using Synevel;

namespace ModuleStandIn
{
    public static class Program
    {
        private static PcapDevice device;
        private static List<Module> modules = new List<Module>();

        public static void Main(string[] args)
        {
            device = Pcap.GetAllDevices().First(d => d.Name == args[0]);
            MAC bridge = new MAC(Utils.GetMACAddressFromID(args[0]));
            string[] macs = args.Length > 1 ? args.Skip(1).ToArray() : new[] { "00:18:B7:00:00:01", "00:18:B7:00:00:02" };
            for (int i = 0; i < macs.Length; i++)
                modules.Add(new Module(new MAC(macs[i]), i, bridge));
            for (int i = 0; i < modules.Count; i++)
            {
                modules[i].Left = i > 0 ? modules[i - 1].Mac : new MAC();
                modules[i].Right = i + 1 < modules.Count ? modules[i + 1].Mac : new MAC();
            }

            device.OnPacketArrival += OnPacketArrival;
            // Acks must reach the host within its 8 ms retry time.
            device.OpenStandard(true, 1);
            device.StartCapture();
            Console.WriteLine("Modules {0} on {1}", string.Join(", ", modules.Select(m => m.Mac.String)), args[0]);

            MAC broadcast = new MAC("FF:FF:FF:FF:FF:FF");
            while (true)
            {
                foreach (Module module in modules)
                    Send(broadcast, module.Mac, module.BuildStatus());
                Thread.Sleep(1000);
            }
        }

        private static void OnPacketArrival(object sender, Packet packet)
        {
            MAC destination = new MAC(packet.Bytes);
            MAC source = new MAC(packet.Bytes.Skip(6).ToArray());
            if (packet.Data.Length == 0 || modules.Any(m => m.Mac.Value == source.Value))
                return;
            // Bytes 12-13 hold the payload length (or an EtherType, as vsync's 0x0001).
            int length = (packet.Bytes[12] << 8) | packet.Bytes[13];
            byte[] data = packet.Data.Take(Math.Max(1, Math.Min(length, packet.Data.Length))).ToArray();
            if (destination.Value == 0xFFFFFFFFFFFF && data[0] == 0x48)
                Console.WriteLine("vsync to all modules");
            foreach (Module module in modules.Where(m => m.Mac.Value == destination.Value || destination.Value == 0xFFFFFFFFFFFF))
            {
                byte[] reply = module.Handle((byte[])data.Clone());
                if (reply != null)
                    Send(source, module.Mac, reply);
            }
        }

        /// <summary>
        /// Frames data as the host does: destination, source, 16-bit length, payload padded to 46.
        /// </summary>
        public static void Send(MAC destination, MAC source, byte[] data)
        {
            byte[] frame = new byte[14 + Math.Max(data.Length, 46)];
            Array.Copy(destination.Bytes, 0, frame, 0, 6);
            Array.Copy(source.Bytes, 0, frame, 6, 6);
            frame[12] = (byte)(data.Length >> 8);
            frame[13] = (byte)data.Length;
            Array.Copy(data, 0, frame, 14, data.Length);
            lock (device)
                device.SendPacket(frame);
        }
    }
}
