/*
 * Streams video frames to a set of display modules over raw Ethernet through a pcap device, using
 * stop-and-wait acknowledgement for each module. OnNewFrame stores the pixel buffers and signals a
 * daemon thread. That thread sends every module a header packet. The capture callback queues each
 * acknowledgement, and each matching one moves its module on to the next data packet until the
 * last one is acknowledged. A periodic one-tick timer drives retries, statistics events and frame
 * timing, while the per-module slots, the outstanding and timed-out counters, and the caller's
 * face table and device list are shared state guarded by locks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;

using SharpPcap;
using SharpPcap.Packets;

namespace Synevel
{
    /// <summary>
    /// Receives a copy of the statistics struct, so a handler cannot change the server's counters
    /// through it.
    /// </summary>
    public delegate void NewStatisticsHandler(Videoserver.StatisticsRecord statisticsRecord);
    
    static class VideoserverUtils
    {
        public static void EnqueueByte(Queue<byte> queue, byte value)
        {
            queue.Enqueue(value);
        }

        /// <summary>
        /// Writes low byte first: 0x4000 is queued as 0x00 then 0x40.
        /// </summary>
        public static void EnqueueUint16(Queue<byte> queue, ushort value)
        {
            queue.Enqueue((byte)(value & 0xFF));
            queue.Enqueue((byte)(value >> 8));
        }

        /// <summary>
        /// Little-endian like EnqueueUint16: 0x12345678 is queued as 0x78, 0x56, 0x34, 0x12.
        /// </summary>
        public static void EnqueueUint32(Queue<byte> queue, uint value)
        {
            queue.Enqueue((byte)(value & 0xFF));
            queue.Enqueue((byte)((value >> 8) & 0xFF));
            queue.Enqueue((byte)((value >> 16) & 0xFF));
            queue.Enqueue((byte)((value >> 24) & 0xFF));
        }

        /// <summary>
        /// Takes the first IPv4 gateway found across all interfaces in enumeration order, and
        /// yields null when none has one.
        /// </summary>
        public static IPAddress GetDefaultGateway()
        {
            return
                NetworkInterface.GetAllNetworkInterfaces()
                    .Select(n => n.GetIPProperties())
                    .SelectMany(p => p.GatewayAddresses)
                    .Select(g => g.Address)
                    .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        }

        /// <summary>
        /// Looks the adapter up through WMI by its SettingID, matching case-insensitively, and
        /// returns its MACAddress string.
        /// </summary>
        public static string GetMACAddressFromID(string id)
        {
            using (var wmi = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            using (var moc = wmi.GetInstances())
            foreach (ManagementObject mo in moc)
            {
                // Each enumerated management object is disposed, including the one whose MAC is
                // returned.
                using (mo)
                if (string.Compare(id, (string)mo["SettingID"], true) == 0)
                {
                    return (string)mo["MACAddress"];
                }
            }

            // An empty result means no adapter configuration matched the id; InitializeWinpcap
            // skips such devices.
            return string.Empty;
        }
    }

    public class Videoserver
    {
        /// <summary>
        /// Payload size of a header packet; CreateEthernetPacket also pads shorter payloads to it,
        /// so the smallest frame is 14 + 46 = 60 bytes.
        /// </summary>
        private const int VIDEO_HEADER_PACKET_DATA_SIZE = 46;
        private const int ETHERNET_HEADER_SIZE = 14;
        /// <summary>
        /// Pixel bytes per data packet; with the 4-byte packet header this fills the 1500-byte
        /// buffer in BuildAndSendVideoData.
        /// </summary>
        private const int VIDEO_FRAME_PACKET_DATA_SIZE = 1496;

        /// <summary>
        /// Transfer state of one module for the current frame, rebuilt by ProcessNewFrame on every
        /// frame; module_id equals the slot index it was filled into.
        /// </summary>
        private struct ModuleFrameInfo
        {
            public int start_x;
            public int start_y;
            public int faceID;
            /// <summary>
            /// 0 means the header packet is outstanding; 1 and up count data packets. Its low 6
            /// bits go into the sequence byte.
            /// </summary>
            public int packet_index;
            public int retry_count;
            /// <summary>
            /// Counts timer ticks since the last send or acknowledgement; ManageVideoDeviceRetries
            /// resends when it reaches 8.
            /// </summary>
            public int retry_ticker;
            public int lines_sent;
            public MAC macAdr;
            public int frameNumber;
            public ushort module_id;
            public bool transferComplete;
        };
      
        /// <summary>
        /// Per-device record kept in the caller's dictionary, keyed by the MAC's Value; as a struct
        /// it is read out, changed and stored back.
        /// </summary>
        public struct VideoDeviceRecord
        {
            public MAC MacAddress;
            public int FaceID;
            public int StartX;
            public int StartY;
            public int VideoX;
            public int VideoY;
            public int MissedFrames;
            public int DroppedFrames;
            public int ResendCount;

            public VideoDeviceRecord(MAC macAddress, int faceID, int startX, int startY, int videoX, int videoY)
            {
                MacAddress = macAddress;
                FaceID = faceID;
                StartX = startX;
                StartY = startY;
                VideoX = videoX;
                VideoY = videoY;
                MissedFrames = 0;
                DroppedFrames = 0;
                ResendCount = 0;
            }
        }

        /// <summary>
        /// Running counters that ControlTimerTick reports every 500 ticks; the derived properties
        /// return 0 instead of dividing by zero.
        /// </summary>
        public struct StatisticsRecord
        {
            public int TotalPackets;
            public int DroppedFrames;
            public int PacketRetries;
            public int AckPackets;
            /// <summary>
            /// Timer ticks from a frame's start until its last module finished, set in
            /// ProcessVideoDataPacketAck.
            /// </summary>
            public int FrameTime;
            public double FramesPerSecond;

            public double Bandwidth
            {
                get
                {
                    if (MaxFramesPerSecond > 0)
                    {
                        // Percentage of the achievable rate: at 40 fps with FrameTime 20 (50 max
                        // fps) this gives 80.
                        return (FramesPerSecond/MaxFramesPerSecond)*100;
                    }

                    return 0;
                }
            }

            public double MaxFramesPerSecond
            {
                get
                {
                    if (FrameTime > 0)
                    {
                        // Treats FrameTime as milliseconds: a FrameTime of 20 gives 50 frames per
                        // second.
                        return (1000.0/FrameTime);
                    }

                    return 0;
                }
            }

            public double RetriesPPM
            {
                get
                {
                    if (TotalPackets > 0)
                    {
                        // Retries per million packets: 5 retries over 100000 packets give 50.
                        return (double)PacketRetries/TotalPackets*1000000;
                    }

                    return 0;
                }
            }

        }

        /// <summary>
        /// These are manual-reset events, so ServerDaemon resets each one itself when it handles it.
        /// </summary>
        public static ManualResetEvent ModuleDataAvailable = new ManualResetEvent(false);
        /// <summary>
        /// The events are static, so all Videoserver instances share them and the daemon loop of
        /// any instance reacts to them.
        /// </summary>
        public static ManualResetEvent NewFrameAvailable = new ManualResetEvent(false);
        public static ManualResetEvent RetryTimerClick = new ManualResetEvent(false);
        public static ManualResetEvent TerminateDaemon = new ManualResetEvent(false);
        public event NewStatisticsHandler NewStatistics;

        /// <summary>
        /// Incremented on every timer tick; it serves as the clock for frame time and frames per
        /// second.
        /// </summary>
        private int retryTimerTicks = 0;
        /// <summary>
        /// Modules whose transfer was abandoned after retries this frame; if nonzero at the next
        /// frame, that frame counts as dropped and no broadcast vsync is sent.
        /// </summary>
        private int timedOutModules = 0;
        /// <summary>
        /// Modules whose transfer is still open; it reaches 0 when each module has finished or
        /// timed out, and that sets lastFrameValid.
        /// </summary>
        private int unrespondedModules = 0;
        private int numActiveModules = 0;

        /// <summary>
        /// Jagged array indexed by face ID. It starts empty, so the RAW-mode length check returns
        /// before any frame has arrived.
        /// </summary>
        private byte[][] frameBuffer = new byte[0][];
        private readonly object frameBufferLock = new object();
        private int frameWidth;
        private int frameHeight;
        private int frameCount;
        private int frameStartTime = 0;

        private string pcapConnectionStatus;
        private bool lastFrameValid;
        private bool sendBroadCastVsyncPerModule = false;

        private StatisticsRecord statistics;

        private PcapDevice wPcapDevice;
        private MAC videoServerMac;

        /// <summary>
        /// Replaced on every frame by AllocateFrameInfo and used as a lock object by the ack, retry
        /// and frame paths.
        /// </summary>
        private ModuleFrameInfo[] frameInfo;
        /// <summary>
        /// Filled by the capture thread in OnPacketArrival and drained by the daemon thread, so
        /// both sides lock it.
        /// </summary>
        private Queue<Packet> ackQueue;

        public FaceTable faceTable;
        private Dictionary<ulong, VideoDeviceRecord> videoDeviceList;
        private Multimedia.Timer retryTimer;
        private PcapSendQueue sendQueue;
        private Thread daemon;

        public bool SendBroadCastVsyncPerModule
        {
            get { return sendBroadCastVsyncPerModule; }
            set { sendBroadCastVsyncPerModule = value; }
        }

        public string PcapConnectionStatus
        {
            get { return pcapConnectionStatus; }
        }

        /// <summary>
        /// The face table and device list are kept by reference and shared with the caller, who
        /// must lock them while changing them. The retry timer starts here, before
        /// StartVideoServer, so ticks are counted from construction.
        /// </summary>
        public Videoserver(string sMacAddress, ref FaceTable faceTable, ref Dictionary<ulong, VideoDeviceRecord> videoDeviceList)
        {
            InitializeWinpcap(sMacAddress);
            ackQueue = new Queue<Packet>();
            this.faceTable = faceTable;
            this.videoDeviceList = videoDeviceList;
            // Fires every period of 1 with the finest resolution; each tick signals
            // RetryTimerClick for the daemon.
            retryTimer = new Multimedia.Timer();
            retryTimer.Mode = Multimedia.TimerMode.Periodic;
            retryTimer.Period = 1;
            retryTimer.Resolution = 0;
            retryTimer.Tick += ControlTimerTick;
            retryTimer.Start();
            videoServerMac = new MAC("00:18:B7:FF:FF:FF");
            statistics = new StatisticsRecord();
        }

        protected virtual void OnNewStatistics(StatisticsRecord statisticsRecord)
        {
            var handler = NewStatistics;
            if (handler != null) handler(statisticsRecord);
        }

        private void AllocateFrameInfo(int numModules)
        {
            frameInfo = new ModuleFrameInfo[numModules]; 
        }

        /// <summary>
        /// Rebuilds the 46-byte header that ProcessNewFrame queued: type, sequence byte,
        /// destination, zeros, nine frame-block keys, the face's data mode, then padding. It is
        /// used only for resending a header.
        /// </summary>
        private void BuildAndSendHeader(ModuleFrameInfo pFrameInfo)
        {
            int i;
            lock (faceTable)
            {
                FaceTable.FaceTableRecord face = faceTable.Faces[pFrameInfo.faceID];
                Queue<byte> data = new Queue<byte>();

                Utils.EnqueueByte(data, 0x41);	// type
                // Frame number modulo 4 in the top two bits with packet index 0; for frame 5 this
                // is 0x40.
                Utils.EnqueueByte(data, (byte)((pFrameInfo.frameNumber & 0x3) << 6));	// sequence number
                Utils.EnqueueUint16(data, pFrameInfo.module_id);	// destination address
                Utils.EnqueueUint16(data, 0);
                Utils.EnqueueUint16(data, 0);
                Utils.EnqueueByte(data, 0);

                for (i = 0; i < 9; i++)	// 9 frame blocks total
                {
                    Utils.EnqueueUint16(data, 0x4000);	// frame block key
                }

                // Bytes 28 through 45 pad the payload to the 46-byte header size.
                Utils.EnqueueByte(data, face.DataMode);	// input mode & MSB of frame size
                                           	// rest of packet is padding
                for (i = 28; i <= 45; i++)
                {
                    Utils.EnqueueByte(data, 0x00);
                }

                wPcapDevice.SendPacket(CreateEthernetPacket(pFrameInfo.macAdr, data.ToArray()));
                statistics.TotalPackets++;
            }
        }

        /// <summary>
        /// Builds one data packet for the module's current packet_index from that face's buffer and
        /// sends it; the sequence byte is what CheckAckIntegrity later expects back.
        /// </summary>
        private void BuildAndSendVideoData(ref ModuleFrameInfo pFrameInfo)
        {
            byte[] data = new byte[1500];

	        // Packet header: 4 bytes
	        data[0] = 0x42;	// type
            // For frame 5 and packet 3: (1 << 6) | 3 = 0x43.
            data[1] = (byte)(((pFrameInfo.frameNumber & 3) << 6) | pFrameInfo.packet_index);	// sequence number
            data[2] = (byte)(pFrameInfo.module_id >> 8);	// destination address
            data[3] = (byte)(pFrameInfo.module_id & 0xFF);	// destination address

            int offset = 4;
            int bytesPerLine, lineSkip;
            int src_offset, dst_offset, lineNumber;
            bool isInsideRaster;

            lock (faceTable)
            {
                lock (frameBufferLock)
                {
                    FaceTable.FaceTableRecord face = faceTable.Faces[pFrameInfo.faceID];
                    // Bits 2 to 4 of the data mode pick the pixel layout: raster lines of 3 bytes
                    // per pixel, or a flat LED buffer.
                    if ((face.DataMode & 0x1c) == (int)MTDefines.PIXEL_MODE.BGR)	// RGB24 mode
                    {
                        bytesPerLine = face.VideoDataX * 3;
                        lineSkip = frameWidth * 3;

                        // Start of the next unsent line of the module's window: for frameWidth
                        // 640, start (100, 20) and 8 lines sent, (28 * 1920) + 300 = 54060.
                        src_offset = ((pFrameInfo.start_y + pFrameInfo.lines_sent) * lineSkip) + (pFrameInfo.start_x * 3);
                        // Full packets carry NumLinesPerFullPacket lines and the packet after them
                        // carries NumLinesForLastPacket, the same split ProcessVideoDataPacketAck
                        // uses to advance lines_sent.
                        int linestosend = (pFrameInfo.packet_index <= face.NumFullVideoPacketsRequired) ? face.NumLinesPerFullPacket : face.NumLinesForLastPacket;
                        isInsideRaster = true;
                        for (lineNumber = 0; lineNumber < linestosend; lineNumber++ )
                        {
                            if (isInsideRaster)
                            {
                                // Source lines are frameWidth * 3 apart, but they are packed back
                                // to back in the packet at VideoDataX * 3 bytes each after the
                                // 4-byte header.
                                System.Array.Copy(frameBuffer[pFrameInfo.faceID], src_offset + (lineNumber * lineSkip), data, (lineNumber * bytesPerLine) + 4, bytesPerLine);
                            }
                            else
                            {
                                System.Array.Clear(data, (lineNumber * bytesPerLine) + 4, bytesPerLine);
                            }
                            
                            offset += bytesPerLine;
                        }
                    }
                    else if ((face.DataMode & 0x1c) == (int)MTDefines.PIXEL_MODE.RAW)	// pixel (LED) mode
                    {
                        // LED data is cut into 1496-byte slices; the packet numbered
                        // LedBufferNumPackets carries the face's shorter last slice.
                        int cur_buffer_bytes = VIDEO_FRAME_PACKET_DATA_SIZE;   // bytes to send for this packet
                        if (pFrameInfo.packet_index == face.LedBufferNumPackets)	// last packet
                            cur_buffer_bytes = face.LedBufferLastPacketSize;

                        // Data packets start at index 1, so packet 1 reads from 0 and packet 3
                        // from 2992.
                        src_offset = (pFrameInfo.packet_index - 1) * VIDEO_FRAME_PACKET_DATA_SIZE;	// skip first packet

                        // No buffer for this face yet: nothing is sent, and the retry timer
                        // resends later.
                        if (frameBuffer.Length <= pFrameInfo.faceID) return;
                        System.Array.Copy(frameBuffer[pFrameInfo.faceID], src_offset, data, offset, cur_buffer_bytes);
                        offset += cur_buffer_bytes;
                    }
                }
            }

            // Only the filled part of the 1500-byte scratch buffer is sent.
            byte[] packetData = new byte[offset];
            System.Array.Copy(data, packetData, offset);
            wPcapDevice.SendPacket(CreateEthernetPacket(pFrameInfo.macAdr, packetData));
            statistics.TotalPackets++;
        }

        /// <summary>
        /// The acknowledgement must echo the sequence byte of the packet being waited for, so acks
        /// for an earlier frame (modulo 4) or an earlier packet are ignored.
        /// </summary>
        private bool CheckAckIntegrity(ModuleFrameInfo pFrameInfo, byte packetID)
        {
            if (packetID == ((pFrameInfo.frameNumber & 0x3) << 6 | pFrameInfo.packet_index)) return true;
            return false;
        }


        public void Close()
        {
            // No more retry ticks, and the ServerDaemon loop ends before the device closes, so
            // no ack or retry is sent on a closed device.
            retryTimer.Stop();
            TerminateDaemon.Set();
            daemon.Join();
            if (wPcapDevice != null)
            {
                wPcapDevice.StopCapture();
                if (wPcapDevice.Opened) wPcapDevice.Close();
            }
        }

        /// <summary>
        /// Runs on the timer's thread: it raises NewStatistics there every 500 ticks and wakes the
        /// daemon for retry handling every tick.
        /// </summary>
        private void ControlTimerTick(object sender, EventArgs e)
        {
            retryTimerTicks++;
            if (retryTimerTicks % 500 == 0)
            {
                OnNewStatistics(statistics);
            }
            RetryTimerClick.Set();
        }

        /// <summary>
        /// Destination is the module MAC and source the fixed server MAC; the frame is a new array,
        /// so callers may reuse their payload buffer.
        /// </summary>
        private byte[] CreateEthernetPacket(MAC mac, byte[] data)
        {
            int lenPacketData = data.Length;
            // A 4-byte payload still yields a 60-byte frame, with bytes past the data left zero.
            if (data.Length < VIDEO_HEADER_PACKET_DATA_SIZE)
                lenPacketData = VIDEO_HEADER_PACKET_DATA_SIZE;  // minimize packet size

            byte[] frame = new byte[ETHERNET_HEADER_SIZE + lenPacketData];

            System.Array.Copy(mac.Bytes, 0, frame, 0, 6);
            System.Array.Copy(videoServerMac.Bytes, 0, frame, 6, 6);

            // The length field is big-endian and holds the unpadded payload length, so 4 gives
            // 0x00 0x04.
            ushort len = (ushort)data.Length;
            frame[12] = (byte)(len >> 8);
            frame[13] = (byte)(len & 0xFF);

            System.Array.Copy(data, 0, frame, ETHERNET_HEADER_SIZE, data.Length);

            return frame;
        }

        /// <summary>
        /// Linear search for the first slot whose module_id matches; returns -1 when none does.
        /// Unfilled slots keep module_id 0.
        /// </summary>
        private int GetIndexFromModuleID(int moduleID)
        {
            int index = 0;

            foreach (var frame in frameInfo)
            {
                if (frame.module_id == moduleID)
                {
                    return index;
                }

                index++;
            }

            return -1;
        }

        /// <summary>
        /// Picks the capture adapter by comparing each pcap device's WMI MAC address with the
        /// requested one. It opens that device, filters and starts capture, and records the outcome
        /// in pcapConnectionStatus, since the constructor ignores the return value.
        /// </summary>
        private bool InitializeWinpcap(string sMacAddress)
        {
            List<PcapDevice> devices = Pcap.GetAllDevices();
            string sMac = string.Empty;
            string sId = string.Empty;

            if (devices.Count > 0)
            {
                bool foundDevice = false;

                foreach(PcapDevice item in devices)
                {
                    // pcap device names carry the adapter GUID from '{' onward, which is the
                    // NetworkInterface.Id. A name without '{' (Linux) is the Id as a whole.
                    sId = item.Name.Substring(Math.Max(item.Name.IndexOf('{'), 0));
                    sMac = Utils.GetMACAddressFromID(sId);

                    if (!string.IsNullOrEmpty(sMac))
                    {
                        if (!string.IsNullOrEmpty(sMacAddress) && string.Compare(sMac, sMacAddress, true) == 0)
                        {
                            wPcapDevice = item;
                            foundDevice = true;
                            // The selected adapter wins over any later one with the fallback address.
                            break;
                        }
                        else if(item.Addresses.Count > 0 && item.Addresses[0].Addr.ToString() != null && string.Compare(item.Addresses[0].Addr.ToString(), "10.0.0.1", true) == 0)
                        {
                            wPcapDevice = item;
                            foundDevice = true;
                        }
                    }
                }

                if (foundDevice)
                {
                    sId = wPcapDevice.Name.Substring(Math.Max(wPcapDevice.Name.IndexOf('{'), 0));
                    sMac = Utils.GetMACAddressFromID(sId);

                    wPcapDevice.OpenStandard(true, 1);

                    // Drops frames whose source is the adapter's own MAC, so only module traffic
                    // reaches OnPacketArrival.
                    string filter = string.Format("!(ether src {0})", sMac);
                    wPcapDevice.SetFilter(filter);

                    pcapConnectionStatus = string.Format("Connected to {0}", sMac);
                    wPcapDevice.OnPacketArrival += OnPacketArrival;
                    wPcapDevice.StartCapture();
                    return true;
                }
                else
                {
                    pcapConnectionStatus = "Selected Network Interace not found OR No Device Selected";
                    return false;
                }
            }

            pcapConnectionStatus = "No ethernet adapters found.";
            return false;
        }

        /// <summary>
        /// Called on every timer tick: each unfinished slot waits 8 ticks, then resends. At the
        /// third timeout it gives up: ticks 8 and 16 resend, and tick 24 marks the transfer
        /// complete and counts it as timed out.
        /// </summary>
        private void ManageVideoDeviceRetries()
        {
            if (unrespondedModules == 0 || frameInfo == null)
                return;

            lock (videoDeviceList)
            {
                VideoDeviceRecord deviceRecord = new VideoDeviceRecord();

                lock (frameInfo)
                    for (int i = 0; i < frameInfo.Length; i++)
                {
                    // A slot left unfilled (its device had no face) has no MAC and nothing to send.
                    if (frameInfo[i].macAdr == null) continue;
                    // The record is a copy; it is written back to the dictionary after a retry or
                    // give-up.
                    if (videoDeviceList.ContainsKey(frameInfo[i].macAdr.Value) && frameInfo[i].macAdr != null)
                        deviceRecord = videoDeviceList[frameInfo[i].macAdr.Value];

                    if (!frameInfo[i].transferComplete)
                    {
                        frameInfo[i].retry_ticker++;
                        if (frameInfo[i].retry_ticker == 8)
                        {
                            if (deviceRecord.MacAddress != null)
                                deviceRecord.ResendCount++;

                            statistics.PacketRetries++;
                            frameInfo[i].retry_count++;
                            if (frameInfo[i].retry_count >= 3)	// too many retries
                            {
                                if (deviceRecord.MacAddress != null)
                                    deviceRecord.DroppedFrames++;

                                if (unrespondedModules > 0)
                                {
                                    unrespondedModules--;
                                    timedOutModules++;
                                    // A timed-out last module still ends the frame, but
                                    // timedOutModules stays nonzero, so the next frame is counted
                                    // as dropped instead of sent a broadcast vsync.
                                    if (unrespondedModules == 0)
                                    {
                                        lastFrameValid = true;
                                        if (deviceRecord.MacAddress != null)
                                        {
                                            deviceRecord.MissedFrames++;
                                        }
                                    }
                                }

                                frameInfo[i].transferComplete = true;
                            }
                            else
                            {
                                frameInfo[i].retry_ticker = 0;
                                RetryVideoData(ref frameInfo[i]);
                            }
                            if (videoDeviceList.ContainsKey(frameInfo[i].macAdr.Value))
                                videoDeviceList[frameInfo[i].macAdr.Value] = deviceRecord;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the pcap capture thread; it only queues acknowledgement packets long enough for
        /// ProcessVideoDataAck to read bytes 1 to 3.
        /// </summary>
        private void OnPacketArrival(object sender, Packet packet)
        {
            if (packet.Data != null && packet.Data.Length >= 4 && packet.Data[0] == (int)MTDefines.OPCODE.VIDEO_DATA_ACK)	// ack bit is set
            {
                lock (ackQueue)
                {
                    ackQueue.Enqueue(packet);
                }

                ModuleDataAvailable.Set();
            }
        }

        /// <summary>
        /// Stores the caller's array itself, not a copy, so later writes by the caller change the
        /// data being sent. The buffer and its size change together, between data packets.
        /// </summary>
        public void OnNewFrame(ref byte[][] frame, int width, int height)
        {
            // The lock keeps the buffer and its size from changing in the middle of building a
            // packet.
            lock (frameBufferLock)
            {
                frameBuffer = frame;
                frameWidth = width;
                frameHeight = height;
            }
            NewFrameAvailable.Set();
        }

        /// <summary>
        /// Starts a new frame on the daemon thread: it updates frame-rate statistics and settles
        /// the outcome of the previous frame. It then fills one slot per device whose face exists
        /// and sends every such device a header in a single queued send.
        /// </summary>
        private void ProcessNewFrame()
        {
            // Ticks since the previous frame start: 25 ticks give 40 frames per second.
            statistics.FramesPerSecond = ((1000.0) / (retryTimerTicks - frameStartTime));
            frameStartTime = retryTimerTicks;

            frameCount++;

            int nDevice = videoDeviceList.Count;

            // A broadcast vsync is sent only when every module of the previous frame finished
            // without a timeout and per-module vsync is off.
            if (lastFrameValid && unrespondedModules == 0 && timedOutModules == 0 && nDevice != 0 && sendBroadCastVsyncPerModule == false)	// all devices had done last frame
            {
                SendBroadcastVsync();
            }
            else if (timedOutModules != 0)	// need to re-sync
            {
                statistics.DroppedFrames++;
            }
            timedOutModules = 0;

            if (nDevice == 0)
                return;

            // The slots are rebuilt each frame, so a late ack for the old frame finds fresh state
            // and fails the sequence check.
            AllocateFrameInfo(nDevice);		// make room for frame info

            // Each 60-byte header frame takes 16 more bytes of capture header in the queue.
            sendQueue = new PcapSendQueue(nDevice * (60 + 16));

            // One header buffer is reused for every device; only the destination bytes change, and
            // CreateEthernetPacket copies it per frame.
            byte[] data = new byte[VIDEO_HEADER_PACKET_DATA_SIZE];

            int offset = 0;

            System.Array.Clear(data, 0, data.Length);

            data[offset++] = 0x41;		// type
            data[offset++] = (byte)((frameCount & 0x3) << 6);	// sequence number
	        
	        int index = 0;

            lock (frameInfo)
            lock (videoDeviceList)
            {
                Console.WriteLine("Device List: {0}", videoDeviceList.Count);

                foreach(var device in videoDeviceList)
                {
                    lock (faceTable)
                    {
                        if (faceTable.Faces.Count <= device.Value.FaceID)
                        {
                            continue;
                        }

                        FaceTable.FaceTableRecord face = faceTable.Faces[device.Value.FaceID];

                        // Intialize the per-module data
                        frameInfo[index].start_x = device.Value.StartX;
                        frameInfo[index].start_y = device.Value.StartY;
                        frameInfo[index].faceID = device.Value.FaceID;
                        frameInfo[index].macAdr = device.Value.MacAddress;
                        frameInfo[index].packet_index = 0;
                        frameInfo[index].retry_count = 0;
                        frameInfo[index].retry_ticker = 0;
                        frameInfo[index].lines_sent = 0;
                        frameInfo[index].transferComplete = false;
                        frameInfo[index].frameNumber = frameCount;
                        // The module id is the running count of filled slots, so it is also the
                        // slot index GetIndexFromModuleID finds.
                        frameInfo[index].module_id = (ushort)index;

                        // The destination is big-endian here, the same byte order
                        // ProcessVideoDataAck uses to read the id back.
                        data[2] = (byte)(index >> 8);	// destination address
                        data[3] = (byte)(index & 0xFF);	// destination address

			            // Start, length pairs for cameras
			            for(int i = 0; i < 9; i++)	    // 9 frame blocks total
			            {
                            data[9 + (i * 2)] = 0x40;
                            data[10 + (i * 2)] = 0x00;
			            }

                        data[27] = face.DataMode;	// input mode & MSB of frame size
               
			            sendQueue.Add(CreateEthernetPacket(frameInfo[index].macAdr, data));
                        statistics.TotalPackets++;

			            index++;
                    }
                }
            }

            // Only devices with a valid face are counted, so skipped devices never hold the frame
            // open.
            unrespondedModules = index;
            numActiveModules = index;
            timedOutModules = 0;
            if (numActiveModules == 0) return;

            // All headers leave in one queued transmission; data packets follow one at a time as
            // acks arrive.
            wPcapDevice.SendQueue(sendQueue, false);
        }

        private void ProcessVideoDataAck(Packet packet)
        {
            // Bytes 2 and 3 hold the module id big-endian, matching the destination written into
            // the headers.
            ushort moduleID = (ushort)(packet.Data[2] << 8 | packet.Data[3]);

            statistics.AckPackets++;

            if (frameInfo == null) return;

            lock (frameInfo)
            {
                int index = GetIndexFromModuleID(moduleID);
                if (index < 0) return;

                // A matching header ack moves the module to data packet 1 and sends it at once; a
                // stale header ack is ignored and the timer resends.
                if (frameInfo[index].packet_index == 0)	// header packet
                {
                    if (CheckAckIntegrity(frameInfo[index], packet.Data[1]))
                    {

                        frameInfo[index].packet_index++;
                        frameInfo[index].retry_count = 0;
                        frameInfo[index].retry_ticker = 0;
                        BuildAndSendVideoData(ref frameInfo[index]);   // send first data packet
                    }
                }
                else
                {
                    ProcessVideoDataPacketAck(packet, ref frameInfo[index]);
                }
            }
        }

        /// <summary>
        /// Handles the ack of a data packet. A mismatched ack is dropped, and a matching one adds
        /// the lines just sent, then either finishes the module or sends the next packet. For
        /// example, with 4 full packets of 4 lines and 2 last lines, the acks give 4, 8, 12, 16 and
        /// 18 lines, and the ack of packet 5 completes the transfer.
        /// </summary>
        private void ProcessVideoDataPacketAck(Packet packet, ref ModuleFrameInfo pFrameInfo)
        {
            FaceTable.FaceTableRecord face = faceTable.Faces[pFrameInfo.faceID];
            VideoDeviceRecord deviceRecord = new VideoDeviceRecord();

            if (!CheckAckIntegrity(pFrameInfo, packet.Data[1]))
            {
                return;
            }

            if (pFrameInfo.packet_index == 0)	// got an unsent ack (have already zeroed retry counter)
                return;

            // update lines sent for raster mode
            if (pFrameInfo.packet_index <= face.NumFullVideoPacketsRequired)
                pFrameInfo.lines_sent += face.NumLinesPerFullPacket;
            else
                pFrameInfo.lines_sent += face.NumLinesForLastPacket;

            // finish up if this is the last packet
            if (pFrameInfo.packet_index == face.NumFullVideoPacketsRequired + 1)
            {
                // Completion is decided by NumFullVideoPacketsRequired + 1 in both pixel modes.
                pFrameInfo.transferComplete = true;

                if(sendBroadCastVsyncPerModule)
                    SendTargetedVsync(pFrameInfo.macAdr);
                // check all modules in use
                lock (videoDeviceList)
                {
                    if (videoDeviceList.ContainsKey(pFrameInfo.macAdr.Value))
                        deviceRecord = videoDeviceList[pFrameInfo.macAdr.Value];

                    if (deviceRecord.MacAddress != null)
                        deviceRecord.MissedFrames = 0;

                    // FrameTime is taken when the last open module finishes, measuring the whole
                    // frame in ticks.
                    if (unrespondedModules > 0)
                    {
                        unrespondedModules--;
                        if (unrespondedModules == 0)
                        {
                            lastFrameValid = true;
                            statistics.FrameTime = retryTimerTicks - frameStartTime;
                        }
                    }
                    // The changed copy is written back under the MAC's Value.
                    videoDeviceList[pFrameInfo.macAdr.Value] = deviceRecord;
                }
            }
            else	// send next data packet
            {
                pFrameInfo.packet_index++;
                pFrameInfo.retry_count = 0;
                pFrameInfo.retry_ticker = 0;
                BuildAndSendVideoData(ref pFrameInfo);
            }
        }

        public void ResetStatistics()
        {
            statistics = new StatisticsRecord();
        }

        /// <summary>
        /// Resends whatever the module is waiting on: the header at index 0, otherwise the current
        /// data packet rebuilt from the buffer.
        /// </summary>
        private void RetryVideoData(ref ModuleFrameInfo moduleFrameInfo)
        {
            if (moduleFrameInfo.packet_index == 0)	// retry frame descriptor packet
            {
                BuildAndSendHeader(moduleFrameInfo);
            }
            else
            {
                BuildAndSendVideoData(ref moduleFrameInfo);	// retry data packet
            }
        }

        /// <summary>
        /// Sends a 60-byte vsync frame to one module as soon as its transfer completes;
        /// SendBroadcastVsync builds the same frame for all modules.
        /// </summary>
        private void SendTargetedVsync(MAC device)
        {
            byte[] packet = new byte[60]; // minimum allowable Ethernet Frame

            System.Array.Copy(device.Bytes, 0, packet, 0, 6);
            System.Array.Copy(videoServerMac.Bytes, 0, packet, 6, 6);

            packet[12] = 0x00;	// ethertype 
            packet[13] = 0x01;	// ethertype 
            packet[14] = 0x48;

            for (int i = 15; i < 60; i++)
                packet[i] = 0x00;

            wPcapDevice.SendPacket(packet);
        }

        private void SendBroadcastVsync()
        {
            byte[] packet = new byte[60]; // minimum allowable Ethernet Frame
            byte[] broadcastMac = new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };

            System.Array.Copy(broadcastMac, 0, packet, 0, 6);
            System.Array.Copy(videoServerMac.Bytes, 0, packet, 6, 6);

            packet[12] = 0x00;	// ethertype 
            packet[13] = 0x01;	// ethertype 
            packet[14] = 0x48;

            for (int i = 15; i < 60; i++)
                packet[i] = 0x00;

            wPcapDevice.SendPacket(packet);
        }

        /// <summary>
        /// Runs on the thread from StartVideoServer until TerminateDaemon is set. It handles acks,
        /// new frames, retry ticks and shutdown one at a time, so the slots and counters are only
        /// changed here.
        /// </summary>
        private void ServerDaemon()
        {
            bool daemonExit = false;

            WaitHandle[] waitHandles = new WaitHandle[4];
            waitHandles[0] = ModuleDataAvailable;
            waitHandles[1] = NewFrameAvailable;
            waitHandles[2] = RetryTimerClick;
            waitHandles[3] = TerminateDaemon;

            while (!daemonExit)
            {
                // WaitAny returns the lowest signalled index, so pending acks are served before a
                // new frame, and a new frame before a retry tick.
                switch (WaitHandle.WaitAny(waitHandles))
                {
                    case 0:
                        lock (ackQueue)
                        {
                            // Reset before the drain, so an ack queued after it signals again.
                            ModuleDataAvailable.Reset();
                            while (ackQueue.Count != 0)
                            {
                                Packet packet = ackQueue.Dequeue();
                                if (packet != null) ProcessVideoDataAck(packet);
                            }
                        }
                        break;
                    case 1:
                        // Reset first, so a frame supplied while this one is processed signals again.
                        NewFrameAvailable.Reset();
                        ProcessNewFrame();
                        break;
                    case 2:
                        ManageVideoDeviceRetries();
                        // Reset after the retry pass, so ticks that arrive during it are absorbed,
                        // not handled again.
                        RetryTimerClick.Reset();
                        break;
                    case 3:
                        daemonExit = true;
                        TerminateDaemon.Reset();
                        break;
                }
            }
        }

        /// <summary>
        /// Must be called before Close, which joins this thread.
        /// </summary>
        public void StartVideoServer()
        {
            daemon = new Thread(ServerDaemon);
            daemon.Start();
        }
    }
}
