using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using SharpPcap;
using SharpPcap.Packets;

namespace Synevel
{
    /// <summary>
    /// The Control form: the network hub of the LED modules. It captures on the adapter whose MAC
    /// it is given, keeps a Device for each D3 address heard, routes the packets to it and shows
    /// the devices in a DeviceGridView.
    /// </summary>
    public class Control : Form
    {
        private BindingList<Device> deviceList = new BindingList<Device>();
        private Dictionary<string, SpanningTreeInfo> spanningTreeTopology = new Dictionary<string, SpanningTreeInfo>();
        private DeviceGridView deviceGridView = new DeviceGridView();
        private PcapDevice pcapDevice;
        private MAC sourceMac;

        public event SpanningTreeUpdateHandler SpanningTreeUpdate;

        /// <summary>
        /// Opens the adapter whose MAC is macAddress ("XX:XX:XX:XX:XX:XX") and starts capturing.
        /// </summary>
        public Control(string macAddress)
        {
            sourceMac = new MAC(macAddress);
            Text = "Control";
            deviceGridView.Dock = DockStyle.Fill;
            Controls.Add(deviceGridView);

            // On Linux a pcap device is named by its interface's Id.
            pcapDevice = Pcap.GetAllDevices().First(d => Utils.GetMACAddressFromID(d.Name) == sourceMac.String);
            pcapDevice.OnPacketArrival += new Pcap.PacketArrivalEvent(OnPacketArrival);
            pcapDevice.OpenStandard(true, 10);
            pcapDevice.StartCapture();
        }

        public BindingList<Device> DeviceList
        {
            get { return deviceList; }
        }

        public Dictionary<string, SpanningTreeInfo> SpanningTreeTopology
        {
            get { return spanningTreeTopology; }
        }

        private void OnPacketArrival(object sender, Packet packet)
        {
            MAC source = new MAC(packet.Bytes.Skip(6).ToArray());
            if (!Utils.IsValidD3MAC(source.Bytes))
                return;

            List<Dictionary<string, string>> statusInfo;
            Device device;
            lock (deviceList)
            {
                device = deviceList.FirstOrDefault(d => d.MAC.Value == source.Value);
                if (device == null)
                {
                    device = new Device(this, source);
                    deviceList.Add(device);
                }
                device.ParsePacket(packet.Data);
                statusInfo = deviceList.Select(d => d.GetIDAndStatusInfo()).ToList();
            }

            if (device.SpanningTreeUpdated && SpanningTreeUpdate != null)
                SpanningTreeUpdate(spanningTreeTopology);
            deviceGridView.OnDeviceListUpdate(statusInfo);
        }

        /// <summary>
        /// Sends data to mac in an Ethernet frame from this adapter: destination, source, a 16-bit
        /// length and the data padded to 46 bytes.
        /// </summary>
        public void SendSynevelPacket(MAC mac, byte[] data)
        {
            byte[] packet = new byte[14 + Math.Max(data.Length, 46)];
            Array.Copy(mac.Bytes, 0, packet, 0, 6);
            Array.Copy(sourceMac.Bytes, 0, packet, 6, 6);
            packet[12] = (byte)(data.Length >> 8);
            packet[13] = (byte)(data.Length & 0xFF);
            Array.Copy(data, 0, packet, 14, data.Length);
            pcapDevice.SendPacket(packet);
        }

        public void SendDeviceMessage(Device.MessageType type, string message)
        {
            Console.WriteLine("{0}: {1}", type, message);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            pcapDevice.StopCapture();
            pcapDevice.Close();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// A module's place in the spanning tree and its neighbours, by MAC string.
        /// </summary>
        public struct SpanningTreeInfo
        {
            public string Root;
            public string Child;
            public string Above;
            public string Below;
            public string Left;
            public string Right;
            public MTDefines.SPANNING_TREE_STATUS Status;

            public SpanningTreeInfo(string root, string child, string above, string below, string left, string right)
            {
                Root = root;
                Child = child;
                Above = above;
                Below = below;
                Left = left;
                Right = right;
                Status = 0;
            }
        }
    }
}
