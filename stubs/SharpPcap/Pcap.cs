// Stand-in: the old SharpPcap API (Pcap, PcapDevice, PcapSendQueue) that the project calls,
// handed on to SharpPcap 6.3.1. Only the members the project uses are here.
extern alias real;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using SharpPcap.Packets;
using Live = real::SharpPcap.LibPcap;
using Real = real::SharpPcap;

namespace SharpPcap
{
    public static class Pcap
    {
        public delegate void PacketArrivalEvent(object sender, Packet packet);

        public static List<PcapDevice> GetAllDevices()
        {
            return Live.LibPcapLiveDeviceList.New().Select(d => new PcapDevice(d)).ToList();
        }
    }

    public class PcapAddress
    {
        public object Addr { get; set; }
    }

    public class PcapDevice
    {
        private readonly Live.LibPcapLiveDevice device;

        public event Pcap.PacketArrivalEvent OnPacketArrival;

        internal PcapDevice(Live.LibPcapLiveDevice device)
        {
            this.device = device;
            device.OnPacketArrival += (sender, e) =>
            {
                var handler = OnPacketArrival;
                if (handler != null)
                {
                    handler(this, new Packet(e.GetPacket().Data));
                }
            };
        }

        public string Name { get { return device.Name; } }

        /// <summary>
        /// The adapter's IP addresses, IPv4 first.
        /// </summary>
        public List<PcapAddress> Addresses
        {
            get
            {
                return device.Addresses.Where(a => a.Addr != null && a.Addr.ipAddress != null)
                    .OrderBy(a => a.Addr.ipAddress.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                    .Select(a => new PcapAddress { Addr = a.Addr.ipAddress }).ToList();
            }
        }

        public bool Opened { get { return device.Opened; } }

        public void OpenStandard(bool promiscuous, int readTimeout)
        {
            Real.CaptureDeviceExtensions.Open(device, promiscuous ? Real.DeviceModes.Promiscuous : Real.DeviceModes.None, readTimeout);
        }

        public void SetFilter(string filter) { device.Filter = filter; }

        public void StartCapture() { device.StartCapture(); }

        public void StopCapture()
        {
            if (device.Started)
            {
                device.StopCapture();
            }
        }

        public void Close() { device.Close(); }

        public void SendPacket(byte[] bytes) { device.SendPacket(bytes); }

        public void SendQueue(PcapSendQueue queue, bool synchronized)
        {
            queue.Queue.Transmit(device, synchronized ? Live.SendQueueTransmitModes.Synchronized : Live.SendQueueTransmitModes.Normal);
        }
    }

    /// <summary>
    /// memSize counts 16 header bytes per packet, as WinPcap does. libpcap's header on 64-bit Linux
    /// takes 24, so the real queue gets twice the room and this one keeps the count.
    /// </summary>
    public class PcapSendQueue
    {
        internal readonly Live.SendQueue Queue;
        private readonly int memSize;
        private int used;

        public PcapSendQueue(int memSize) { this.memSize = memSize; Queue = new Live.SendQueue(2 * memSize); }

        public bool Add(byte[] packet)
        {
            if (used + 16 + packet.Length > memSize)
            {
                return false;
            }
            used += 16 + packet.Length;
            return Queue.Add(new Live.PcapHeader(0, 0, (uint)packet.Length, (uint)packet.Length), packet);
        }
    }
}

namespace SharpPcap.Packets
{
    /// <summary>
    /// One captured Ethernet frame: Bytes is the whole frame, Data the payload after the 14-byte
    /// header.
    /// </summary>
    public class Packet
    {
        public Packet(byte[] bytes) { Bytes = bytes; Data = bytes.Skip(14).ToArray(); }

        public byte[] Bytes { get; private set; }

        public byte[] Data { get; private set; }
    }
}
