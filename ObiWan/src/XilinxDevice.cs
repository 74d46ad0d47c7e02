/*
 * Exchanges raw Ethernet frames with a processing board through pcap. An image is sent as a
 * control packet followed by row chunks, then read back row by row, reassembled into a Bitmap and
 * raised through OnNewImage. The capture callback queues incoming frames, and a separate daemon
 * thread handles them, matching each response to the head of the write or read queue, dequeuing it
 * and sending the next. A 10 ms multimedia timer drives periodic status polls and resends of an
 * unanswered head. Effect must be set before any image or control is sent, because the control
 * packet enumerates it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Synevel;
using Multimedia;
using SharpPcap;
using SharpPcap.Packets;
namespace ObiWan
{
    public class XilinxDevice
    {
        #region Constants

        /// <summary>
        /// Tick period of controlTimer; the retry and status-poll counts in ManageRetries and
        /// ControlTimerTick are measured in these 10 ms ticks.
        /// </summary>
        private const int TIMER_PERIOD_MILLISECONDS = 10;
        private const int RECON_TIME_INTERVAL_SECONDS = 1;
        /// <summary>
        /// Maximum pixel bytes per read or write request, which is 496 RGB pixels; with the 7-byte
        /// request header a frame payload is at most 1495 bytes, within the 1500-byte Ethernet
        /// limit.
        /// </summary>
        private const int BYTES_PER_PACKET = 1488;

        #endregion

        #region Enumerations

        /// <summary>
        /// Flag bits of the control word, occupying bits 15 down to 11; SetControl places the
        /// button light and ack masks in the low byte.
        /// </summary>
        private enum CONTROL : ushort
        {
            PROC_EN = 0x8000, /* Activates the processing chain of the board. */
            GAMMA_EN = 0x4000, /* input gamma */
            INV_GAMMA_EN = 0x2000, /* output inverse gamma */
            BOUNDING_ABS = 0x1000, /* type of bounding box */
            USE_DSP = 0x800
        }

        /// <summary>
        /// One-hot button masks, used both as 4-bit fields of the control word and to decode the
        /// button byte of a status response.
        /// </summary>
        public enum BUTTON
        {
            NO_BUTTON = 0x00,
            BUTTON_1 = 0x01,
            BUTTON_2 = 0x02,
            BUTTON_3 = 0x04,
            BUTTON_4 = 0x08
        }

        /// <summary>
        /// First payload byte of every frame; each response opcode is the request opcode with bit 7
        /// set.
        /// </summary>
        public enum OPCODE
        {
            CONTROL = 0x01,
            CONTROL_RESPONSE = 0x81,
            STATUS = 0x02,
            STATUS_RESPONSE = 0x82,
            FILE_WRITE = 0x03,
            FILE_WRITE_RESPONSE = 0x83,
            FILE_READ = 0x04,
            FILE_READ_RESPONSE = 0x84,
            USER_DEFINED = 0x05,
            USER_DEFINED_RESPONSE = 0x85

        }

        #endregion

        #region Structures

        /// <summary>
        /// Snapshot raised through OnUpdateStatus; ManageRetries raises one with only Connected set
        /// to false, leaving the other fields at their defaults.
        /// </summary>
        public struct StatusInfo
        {
            public bool Connected;
            public float FirmwareVersion;
            public string BoardType;
            public int ProcessTime;
            public float Temperature;
            public float VCCINT;
            public float VCCAUX;
            public BUTTON ButtonPushed;
        }

        #endregion

        #region Members

        /// <summary>
        /// Destination of every outgoing frame, and ProcessResponse drops frames whose sender is
        /// any other address.
        /// </summary>
        private MAC xilinxDeviceMac = new MAC("00:50:C2:AE:40:01");
        /// <summary>
        /// Written as the source address of every outgoing frame, independent of the adapter's own
        /// MAC that the capture filter uses.
        /// </summary>
        private MAC sourceMac = new MAC("00:50:C2:AE:40:00");

        private Multimedia.Timer controlTimer;
        private int retryTimerTicks;
        private PcapDevice wPcapDevice;
        /// <summary>
        /// Captured frames waiting for the daemon; filled on the capture thread and drained on the
        /// daemon thread, both under its lock.
        /// </summary>
        private Queue<Packet> ackQueue;
        /// <summary>
        /// Static and reassigned by each constructor; CommDaemon copies the current handles into
        /// its wait array when it starts.
        /// </summary>
        public static ManualResetEvent ResponseAvailable;
        public static ManualResetEvent WriteFile;
        public static ManualResetEvent RetryTimerClick;
        public static ManualResetEvent TerminateDaemon;
        private UpdateStatusHandler updateStatusHandler;
        private UpdateUserStatusHandler updateUserStatusHandler;
        private NewImageHandler newImageHandler;
        /// <summary>
        /// Outgoing write packets, head first; guarded by its own lock because WriteImage and
        /// SendControl touch it on the caller's thread while the daemon dequeues from it.
        /// </summary>
        private Queue<byte[]> fileWriteQueue;
        /// <summary>
        /// Pending read requests, head first; replaced by ReadImage and consumed by
        /// ProcessReadResponse on the daemon thread.
        /// </summary>
        private Queue<byte[]> fileReadQueue;
        /// <summary>
        /// Maps a row index to the pixel bytes received so far for the read-back image; chunks of
        /// one row are appended in arrival order.
        /// </summary>
        private Dictionary<int, byte[]> processedImageDictionary = new Dictionary<int, byte[]>();
        private int fileWriteRetries;
        private int fileReadRetries;
        /// <summary>
        /// Counts 10 ms ticks toward the next status poll.
        /// </summary>
        private int reconTimer;
        /// <summary>
        /// Private copy of the last image written; its size sets the padded geometry for control,
        /// read-back and rebuild, and SendControl and ReadImage do nothing while it is null.
        /// </summary>
        private Bitmap sourceImage;
        /// <summary>
        /// Values appended to the control packet as 16-bit fields, in array order.
        /// </summary>
        private int[] effect;
        /// <summary>
        /// Current control word; SetControl rebuilds it and BuildControlPacket sends it.
        /// </summary>
        private ushort control;
        /// <summary>
        /// Ticks since the board last answered a status, write or read request; those responses
        /// reset it.
        /// </summary>
        private int statusRetries = 0;

        private Thread commDaemon;

        #endregion

        #region Events

        public event UpdateStatusHandler OnUpdateStatus
        {
            add { updateStatusHandler += value; }
            remove { updateStatusHandler -= value; }
        }

        public event UpdateUserStatusHandler OnUpdateUserStatus
        {
            add { updateUserStatusHandler += value; }
            remove { updateUserStatusHandler -= value; }
        }

        public event NewImageHandler OnNewImage
        {
            add { newImageHandler += value; }
            remove { newImageHandler -= value; }
        }

        #endregion

        #region Properties

        public int[] Effect
        {
            get { return effect; }
            set { effect = value; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// sMacAddress selects the capture adapter; if none matches, capture is not started and
        /// every send is skipped because wPcapDevice stays null.
        /// </summary>
        public XilinxDevice(string sMacAddress)
        {
            // Initialize thread synchronization events before capture and the timer can set them
            ResponseAvailable = new ManualResetEvent(false);
            WriteFile = new ManualResetEvent(false);
            RetryTimerClick = new ManualResetEvent(false);
            TerminateDaemon = new ManualResetEvent(false);

            // Initialize Winpcap if found
            ackQueue = new Queue<Packet>();
            // ackQueue is created first because capture begins inside this call, and
            // OnPacketArrival locks and fills it.
            InitializeWinpcap(sMacAddress);

            // Setup timer for control packets
            controlTimer = new Multimedia.Timer();
            controlTimer.Mode = TimerMode.Periodic;
            // Periodic tick at a 10 ms period with 1 ms resolution.
            controlTimer.Period = TIMER_PERIOD_MILLISECONDS;
            controlTimer.Resolution = 1;
            controlTimer.Tick += new EventHandler(ControlTimerTick);
            // The timer starts before the file queues exist, which works because an early tick
            // only sets RetryTimerClick or sends a status poll, and the daemon that reads the
            // queues starts after they are created.
            controlTimer.Start();

            // Create write and read queues
            fileWriteQueue = new Queue<byte[]>();
            fileReadQueue = new Queue<byte[]>();

            // Initialize control
            control = 0;

            // Started last, after every field that CommDaemon and ManageRetries read has been
            // assigned.
            StartDaemon();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Packet layout: opcode, control word, padded width, padded height, then one 16-bit field
        /// per Effect entry; a null Effect or sourceImage throws.
        /// </summary>
        public byte[] BuildControlPacket()
        {
            // Padded width is the source width plus 4 border pixels, rounded up past the next
            // multiple of 16; rawPadding ranges from 1 to 16, so an exact multiple still gains 16.
            // Example: width 100 gives 104 % 16 = 8, so rawPadding is 8 and the width is 112.
            int rawPadding = (16 - ((sourceImage.Width + 4) % 16));
            // Two border rows above the image and two below.
            int imgHeight = sourceImage.Height + 4;
            int imgWidth = sourceImage.Width + 4 + rawPadding;
            Queue<byte> data = new Queue<byte>();

            data.Enqueue((byte)OPCODE.CONTROL);

            Utils.EnqueueUint16(data, control);
            Utils.EnqueueUint16(data, (ushort)imgWidth);
            Utils.EnqueueUint16(data, (ushort)imgHeight);
            foreach (int e in effect)
            {
                Utils.EnqueueUint16(data, (ushort)e);
            }

            return data.ToArray();
        }

        /// <summary>
        /// Rebuilds a source-sized image from the read-back rows by dropping the border rows, the
        /// border pixels and the right padding, then raises OnNewImage on the daemon thread.
        /// </summary>
        private void CreateImage()
        {
            byte[] bmpData;
            // Rows of a 24-bit Bitmap are padded to a multiple of 4 bytes. Example: width 101
            // gives 303 bytes, numPad 3 becomes 1, and the stride is 304.
            int numPad = (sourceImage.Width * 3) % 4;
            int rawPadding = (16 - ((sourceImage.Width + 4) % 16));
            int stride;

            if (numPad != 0)
            {
                numPad = 4 - numPad;
            }
            stride = (sourceImage.Width * 3) + numPad;
            bmpData = new byte[stride * sourceImage.Height];
            // Dictionary keys are row numbers 0 to Height+3, so keys 2 to Count-3 are the image
            // rows. Each copy skips 6 bytes (two left border pixels) and drops (rawPadding+4)*3
            // bytes, leaving Width*3 bytes. Example: a row for width 100 has 336 bytes, and
            // removing 36 leaves 300. A missing row key throws KeyNotFoundException.
            for (int i = 2; i < processedImageDictionary.Count - 2; ++i)
            {
                Array.Copy(processedImageDictionary[i], 6, bmpData, stride * (i - 2), processedImageDictionary[i].Length - ((rawPadding + 4) * 3));
            }

            Bitmap newImage = new Bitmap(sourceImage.Width, sourceImage.Height, PixelFormat.Format24bppRgb);
            Rectangle imgRect = new Rectangle(0, 0, sourceImage.Width, sourceImage.Height);
            BitmapData newData;
            IntPtr ptr;

            newData = newImage.LockBits(imgRect, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);

            ptr = newData.Scan0;
            Marshal.Copy(bmpData, 0, ptr, bmpData.Length);

            newImage.UnlockBits(newData);

            Graphics g = Graphics.FromImage(newImage);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.Dispose();

            // Handlers receive this Bitmap; it is not disposed here.
            NewImage(newImage);
        }

        /// <summary>
        /// Clears pending requests, ends the daemon thread, then stops the timer and the capture
        /// device.
        /// </summary>
        public void Close()
        {
            fileReadQueue.Clear();
            lock (fileWriteQueue)
            {
                fileWriteQueue.Clear();
            }
            commDaemon.Abort();
            TerminateDaemon.Set();

            if (controlTimer != null)
            {
                controlTimer.Stop();
                controlTimer.Dispose();
            }

            if (wPcapDevice != null)
            {
                wPcapDevice.StopCapture();
                if (wPcapDevice.Opened)
                {
                    wPcapDevice.Close();
                }
            }
        }

        /// <summary>
        /// Runs on its own thread and handles one signalled event at a time. ResponseAvailable is
        /// reset under the queue lock before the drain, so a frame queued after the drain sets it
        /// again and gets a second pass; the other events are reset after they are handled.
        /// </summary>
        private void CommDaemon()
        {
            bool daemonExit = false;
            int iEvent;
            WaitHandle[] waitHandles = new WaitHandle[4];

            waitHandles[0] = ResponseAvailable;
            waitHandles[1] = WriteFile;
            waitHandles[2] = RetryTimerClick;
            waitHandles[3] = TerminateDaemon;

            while (!daemonExit)
            {
                // WaitAny returns the lowest signalled index, so queued responses are handled
                // before a pending retry tick or termination.
                iEvent = WaitHandle.WaitAny(waitHandles);
                switch (iEvent)
                {
                    case 0:
                        {
                            Packet p;
                            lock (ackQueue)
                            {
                                ResponseAvailable.Reset();
                                while (ackQueue.Count > 0)
                                {
                                    p = ackQueue.Dequeue();
                                    if (p != null)
                                    {
                                        ProcessResponse(p);
                                    }
                                }
                            }
                        }
                        break;
                    case 1:
                        // No work is attached to WriteFile here; it is only reset.
                        WriteFile.Reset();
                        break;
                    case 2:
                        // Reset after ManageRetries, so a tick that arrives while ManageRetries is
                        // running is absorbed into this pass.
                        ManageRetries();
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
        /// Runs every 10 ms. Every 90th tick (about 0.9 s) sends a status request directly, and
        /// every tick wakes the daemon for ManageRetries.
        /// </summary>
        private void ControlTimerTick(object sender, EventArgs e)
        {
            reconTimer++;
            if (reconTimer >= 90)
            {
                reconTimer = 0;
                SendStatusPacket();
            }
            retryTimerTicks++;
            RetryTimerClick.Set();
        }

        /// <summary>
        /// Builds an 802.3 frame without FCS: destination MAC, sourceMac, a big-endian 16-bit
        /// length of the unpadded payload, then the payload zero-padded to the 46-byte minimum.
        /// Example: the 1-byte status request yields a 60-byte buffer with length field 1.
        /// </summary>
        private byte[] CreateEthernetPacket(MAC mac, byte[] data)
        {
            int paddedLength = data.Length;
            ushort lengthField;
            if (data.Length < 46)
            {
                paddedLength = 46;
            }
            byte[] packet = new byte[14 + paddedLength];

            Array.Copy(mac.Bytes, 0, packet, 0, 6);
            Array.Copy(this.sourceMac.Bytes, 0, packet, 6, 6);
            lengthField = (ushort)data.Length;
            packet[12] = (byte)(lengthField >> 8);
            packet[13] = (byte)(lengthField & 0xFF);

            Array.Copy(data, 0, packet, 14, data.Length);

            return packet;
        }

        /// <summary>
        /// Picks the adapter whose first address converts to a MAC equal to sMacAddress
        /// (case-insensitive), or else one whose first address is the literal 10.0.0.1. The scan
        /// continues after a match, so the last match wins. Returns false when nothing matches,
        /// leaving wPcapDevice null.
        /// </summary>
        private bool InitializeWinpcap(string sMacAddress)
        {
            var devices = Pcap.GetAllDevices();
            string sDeviceMacAddress = string.Empty;

            if (devices.Count > 0)
            {
                bool devFound = false;
                foreach (var dev in devices)
                {
                    if (dev.Addresses.Count > 0)
                    {
                        if (dev.Addresses[0] != null)
                        {
                            sDeviceMacAddress = Utils.GetMACAddress(dev.Addresses[0].Addr.ToString());
                        }
                        if (sDeviceMacAddress != "")
                        {
                            if (!string.IsNullOrEmpty(sMacAddress) && string.Compare(sDeviceMacAddress, sMacAddress, true) == 0)
                            {
                                wPcapDevice = dev;
                                devFound = true;
                            }
                            else if (dev.Addresses[0].Addr.ToString() != null && string.Compare(dev.Addresses[0].Addr.ToString(), "10.0.0.1", true) == 0)
                            {
                                wPcapDevice = dev;
                                devFound = true;
                            }
                        }
                    }
                }

                if (devFound)
                {
                    if (wPcapDevice.Addresses.Count > 0)
                    {
                        if (wPcapDevice.Addresses[0] != null)
                        {
                            sDeviceMacAddress = Utils.GetMACAddress(wPcapDevice.Addresses[0].Addr.ToString());
                        }
                    }
                    wPcapDevice.OpenStandard(true, 1);
                    // Excludes frames whose source is this adapter's own MAC, so transmitted
                    // requests are not fed back as responses.
                    string strFilter = string.Format("!(ether src {0})", sDeviceMacAddress);
                    wPcapDevice.SetFilter(strFilter);
                    // The handler is attached before StartCapture begins delivering frames.
                    wPcapDevice.OnPacketArrival += new Pcap.PacketArrivalEvent(OnPacketArrival);
                    wPcapDevice.StartCapture();
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Runs once per timer tick on the daemon thread. Resends the write head after 11 ticks
        /// without an acknowledgement (about 110 ms) and the read head after 9 ticks (about 90 ms);
        /// matching responses reset these counters. After 201 ticks (about 2 s) with no status,
        /// write or read response, raises a disconnected status and starts counting again.
        /// </summary>
        private void ManageRetries()
        {
            lock (fileWriteQueue)
            {
                // This is also how a control packet that SendControl queued onto an empty queue is
                // first transmitted, since SendControl itself does not send.
                if (fileWriteQueue.Count > 0)
                {
                    fileWriteRetries++;
                    if (fileWriteRetries > 10)
                    {
                        if (wPcapDevice != null)
                        {
                            wPcapDevice.SendPacket(CreateEthernetPacket(xilinxDeviceMac, fileWriteQueue.ElementAt(0)));
                        }
                        fileWriteRetries = 0;
                    }
                }
            }
            if (fileReadQueue.Count > 0)
            {
                fileReadRetries++;
                if (fileReadRetries > 8)
                {
                    if (wPcapDevice != null)
                    {
                        wPcapDevice.SendPacket(CreateEthernetPacket(xilinxDeviceMac, fileReadQueue.ElementAt(0)));
                    }
                    fileReadRetries = 0;
                }
            }
            statusRetries++;
            if (statusRetries > 200)
            {
                StatusInfo stat = new StatusInfo();
                stat.Connected = false;

                UpdateStatus(stat);
                statusRetries = 0;
            }
        }

        /// <summary>
        /// Raises OnNewImage synchronously on the calling thread, which is the daemon thread when
        /// CreateImage calls it.
        /// </summary>
        public void NewImage(Bitmap image)
        {
            if (newImageHandler != null)
            {
                newImageHandler(image);
            }
        }

        /// <summary>
        /// Runs on the capture thread and only queues the frame and signals the daemon, so parsing
        /// and resends happen off the capture thread.
        /// </summary>
        private void OnPacketArrival(object sender, Packet packet)
        {
            lock (ackQueue)
            {
                ackQueue.Enqueue(packet);
            }
            ResponseAvailable.Set();
        }

        /// <summary>
        /// The response layout mirrors the request: opcode, column offset, row and pixel count in
        /// bytes 1 to 6, then pixelCount*3 pixel bytes from byte 7. A response is accepted only
        /// when bytes 1 to 6 equal those of the head request; otherwise it is ignored and the head
        /// waits for a resend.
        /// </summary>
        private void ProcessReadResponse(byte[] packet)
        {
            bool match = true;
            int row = 0;
            int offset = 0;
            int pixelCount = 0;
            if (fileReadQueue.Count == 0 || packet.Length < 7)
                return;

            byte[] request = fileReadQueue.ElementAt(0);
            if (request.Length < 7)
            {
                return;
            }
            for (int i = 1; i < 7; ++i)
            {
                if (request[i] != packet[i])
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                // Row and count are read big-endian from the response.
                row = packet[3] << 8;
                row += packet[4];
                pixelCount = packet[5] << 8;
                pixelCount += packet[6];

                // A short response is dropped without dequeuing, so ManageRetries requests the
                // head again.
                if (packet.Length - 7 < pixelCount * 3)
                {
                    return;
                }

                // The chunks of a wide row arrive in request order, because the next request is
                // sent only after this one matches, so appending rebuilds the row from left to
                // right. Example: width 600 gives 496 pixels, then 112.
                if (processedImageDictionary.ContainsKey(row))
                {
                    byte[] rawData = processedImageDictionary[row];
                    offset = rawData.Length;
                    Array.Resize<byte>(ref rawData, rawData.Length + (pixelCount * 3));
                    Array.Copy(packet, 7, rawData, offset, pixelCount * 3);

                    processedImageDictionary[row] = rawData;
                }
                else
                {
                    byte[] rawData = new byte[pixelCount * 3];
                    Array.Copy(packet, 7, rawData, 0, pixelCount * 3);

                    processedImageDictionary.Add(row, rawData);
                }

                // Dequeues the head and sends the next one at once instead of waiting for a retry
                // tick.
                fileReadQueue.Dequeue();
                if (fileReadQueue.Count > 0)
                {
                    if (wPcapDevice != null)
                    {
                        wPcapDevice.SendPacket(CreateEthernetPacket(xilinxDeviceMac, fileReadQueue.ElementAt(0)));
                    }
                }
                fileReadRetries = 0;
                statusRetries = 0;
            }
            // The count reaches zero here only right after the final chunk matched, since an empty
            // queue returns at the top.
            if (fileReadQueue.Count == 0)
            {
                this.CreateImage();
            }
        }

        /// <summary>
        /// Bytes 6 to 11 of the frame are the sender's MAC. A status
        /// response falls through the later checks because its opcode matches none of them.
        /// </summary>
        public void ProcessResponse(Packet packet)
        {
            byte[] senderBytes = new byte[6];
            Array.Copy(packet.Bytes, 6, senderBytes, 0, 6);
            MAC sender = new MAC(senderBytes);
            // Compares the sender with the board's MAC; the capture filter has already excluded
            // this adapter's own frames.
            if (sender.Value != xilinxDeviceMac.Value)
            {
                return;
            }
            if (packet.Data == null || packet.Data.Length == 0)
            {
                return;
            }

            if (packet.Data[0] == (byte)OPCODE.STATUS_RESPONSE)
            {
                ProcessStatusResponse(packet.Data);
            }

            // Control and file-write acknowledgements both go to ProcessWriteResponse, which
            // checks them against the head of the same write queue.
            if ((packet.Data[0] == (byte)OPCODE.FILE_WRITE_RESPONSE) || (packet.Data[0] == (byte)OPCODE.CONTROL_RESPONSE))
            {
                ProcessWriteResponse(packet.Data);
                return;
            }
            if (packet.Data[0] == (byte)OPCODE.FILE_READ_RESPONSE)
            {
                ProcessReadResponse(packet.Data);
                return;
            }
            if (packet.Data[0] == (byte)OPCODE.USER_DEFINED_RESPONSE)
            {
                ProcessUserDefinedResponse(packet.Data);
                return;
            }
        }

        /// <summary>
        /// Requires at least 20 bytes, which covers the 17 bytes read in order: opcode, firmware,
        /// five board-type characters, a 24-bit process time, three 16-bit sensor words and the
        /// button byte.
        /// </summary>
        private void ProcessStatusResponse(byte[] packet)
        {
            StatusInfo stat = new StatusInfo();
            byte buttons;

            if (packet.Length < 20)
            {
                return;
            }
            Utils.ReadByte(ref packet);
            byte firmware = Utils.ReadByte(ref packet);
            // The high nibble is the major number and the low nibble the tenths. Example: 0x23
            // gives 2 + 0.3 = 2.3.
            stat.FirmwareVersion = (firmware >> 4) + ((firmware & 0x0F) / 10.0f);
            for (int i = 0; i < 5; i++)
            {
                stat.BoardType += String.Format("{0}", (char)Utils.ReadByte(ref packet));
            }
            stat.ProcessTime = (int)Utils.ReadUint24(ref packet);
            // Only the top 10 bits of each sensor word are used. Temperature example: 600 gives
            // 600 * 0.49216 - 273.15, about 22.1. Voltage example: 512 / 1024 * 3 = 1.5.
            stat.Temperature = (float)((Utils.ReadUint16(ref packet) >> 6) * 0.49216f - 273.15);
            stat.VCCINT = (Utils.ReadUint16(ref packet) >> 6) / 1024f * 3f;
            stat.VCCAUX = (Utils.ReadUint16(ref packet) >> 6) / 1024f * 3f;
            buttons = Utils.ReadByte(ref packet);
            // Only one button is reported, and the lowest set bit wins. Example: byte 0x06 gives
            // BUTTON_2.
            if ((buttons & (byte)BUTTON.BUTTON_1) == (byte)BUTTON.BUTTON_1)
            {
                stat.ButtonPushed = BUTTON.BUTTON_1;
            }
            else if ((buttons & (byte)BUTTON.BUTTON_2) == (byte)BUTTON.BUTTON_2)
            {
                stat.ButtonPushed = BUTTON.BUTTON_2;
            }
            else if ((buttons & (byte)BUTTON.BUTTON_3) == (byte)BUTTON.BUTTON_3)
            {
                stat.ButtonPushed = BUTTON.BUTTON_3;
            }
            else if ((buttons & (byte)BUTTON.BUTTON_4) == (byte)BUTTON.BUTTON_4)
            {
                stat.ButtonPushed = BUTTON.BUTTON_4;
            }
            else
            {
                stat.ButtonPushed = BUTTON.NO_BUTTON;
            }

            stat.Connected = true;
            UpdateStatus(stat);
            // Any valid status response restarts the disconnect countdown in ManageRetries.
            statusRetries = 0;
        }

        /// <summary>
        /// Forwards the 16 payload bytes from byte 4 to byte 19 to OnUpdateUserStatus; bytes 1 to 3
        /// are not passed on.
        /// </summary>
        private void ProcessUserDefinedResponse(byte[] packet)
        {
            if (packet.Length < 20)
            {
                return;
            }

            Queue<byte> userStatus = new Queue<byte>();
            for (int i = 4; i < 20; ++i)
            {
                userStatus.Enqueue(packet[i]);
            }
            UpdateUserStatus(userStatus.ToArray());
        }

        /// <summary>
        /// A control acknowledgement must echo every byte of the head request after the opcode. A
        /// file-write acknowledgement must echo bytes 1 to 6 (offset, row and count). On a match
        /// the head is dequeued and the next is sent; when the queue empties, the board is given
        /// 200 ms before the read-back starts.
        /// </summary>
        private void ProcessWriteResponse(byte[] packet)
        {
            bool match = true;
            lock (fileWriteQueue)
            {
                if (fileWriteQueue.Count == 0 || packet.Length == 0)
                    return;

                byte[] request = fileWriteQueue.ElementAt(0);

                // The branch is chosen by the response opcode, not by the opcode of the head
                // request.
                if (packet[0] == (byte)OPCODE.CONTROL_RESPONSE)
                {
                    if (packet.Length < request.Length)
                    {
                        return;
                    }
                    for (int i = 1; i < request.Length; ++i)
                    {
                        if (request[i] != packet[i])
                        {
                            match = false;
                            break;
                        }
                    }
                }
                else if (packet[0] == (byte)OPCODE.FILE_WRITE_RESPONSE)
                {
                    if (packet.Length < 7)
                    {
                        return;
                    }
                    for (int i = 1; i < 7; ++i)
                    {
                        if (request[i] != packet[i])
                        {
                            match = false;
                            break;
                        }
                    }
                }

                if (match)
                {
                    statusRetries = 0;
                    fileWriteQueue.Dequeue();
                    if (fileWriteQueue.Count > 0)
                    {
                        if (wPcapDevice != null)
                        {
                            wPcapDevice.SendPacket(CreateEthernetPacket(xilinxDeviceMac, fileWriteQueue.ElementAt(0)));
                        }
                    }
                    if (fileWriteQueue.Count == 0)
                    {
                        // Sleeping here holds the write-queue lock, so callers of WriteImage and
                        // SendControl wait for this time, and no responses are processed
                        // meanwhile.
                        Thread.Sleep(200);
                        ReadImage();
                    }
                    fileWriteRetries = 0;
                }
            }
        }

        /// <summary>
        /// Queues one read request per row chunk over the same padded geometry that WriteImage
        /// used, including border rows and padding. It then resets the received-rows dictionary and
        /// sends the first request; the rest follow as responses match. Does nothing before an
        /// image has been written.
        /// </summary>
        public void ReadImage()
        {
            if (sourceImage == null)
            {
                return;
            }
            int numOfPackets = 0;
            int pixelsPerPacket = 0;
            int rawPadding = 0;
            int imageHeight = 0;
            int imageWidth = 0;
            int rawImageByteWidth = 0;

            processedImageDictionary = new Dictionary<int, byte[]>();

            rawPadding = (16 - ((sourceImage.Width + 4) % 16));
            imageHeight = sourceImage.Height + 4;
            imageWidth = sourceImage.Width + 4 + rawPadding;
            rawImageByteWidth = imageWidth * 3;

            // Ceiling division of the padded row bytes by 1488. Example: width 600 gives 608
            // pixels and 1824 bytes, so each row needs 2 requests, 496 pixels and then 112.
            if (rawImageByteWidth % BYTES_PER_PACKET == 0)
            {
                numOfPackets = rawImageByteWidth / BYTES_PER_PACKET;
            }
            else
            {
                numOfPackets = (rawImageByteWidth / BYTES_PER_PACKET) + 1;
            }

            fileReadQueue = new Queue<byte[]>();
            int incrementalByteCount = 0;
            Queue<byte> packet;
            for (int row = 0; row < imageHeight; ++row)
            {
                incrementalByteCount = 0;
                for (int j = 0; j < numOfPackets; ++j)
                {
                    if (rawImageByteWidth - incrementalByteCount < BYTES_PER_PACKET)
                    {
                        pixelsPerPacket = (rawImageByteWidth - incrementalByteCount) / 3;
                    }
                    else
                    {
                        pixelsPerPacket = BYTES_PER_PACKET / 3;
                    }

                    packet = new Queue<byte>();
                    packet.Enqueue((byte)OPCODE.FILE_READ);

                    // The column offset is in pixels, not bytes.
                    Utils.EnqueueUint16(packet, (ushort)(incrementalByteCount / 3));
                    Utils.EnqueueUint16(packet, (ushort)row);
                    Utils.EnqueueUint16(packet, (ushort)pixelsPerPacket);

                    incrementalByteCount = incrementalByteCount + (pixelsPerPacket * 3);
                    fileReadQueue.Enqueue(packet.ToArray());
                }
            }
            if (wPcapDevice != null)
            {
                wPcapDevice.SendPacket(CreateEthernetPacket(xilinxDeviceMac, fileReadQueue.ElementAt(0)));
            }
        }

        /// <summary>
        /// Only queues the control packet behind any pending writes. It is sent when it reaches the
        /// head, either after the previous write's acknowledgement or by ManageRetries, and once it
        /// is acknowledged on an otherwise empty queue it triggers a read-back.
        /// </summary>
        public void SendControl()
        {
            if (sourceImage != null)
            {
                lock (fileWriteQueue)
                {
                    fileWriteQueue.Enqueue(BuildControlPacket());
                }
            }
        }

        private void SendStatusPacket()
        {
            if (wPcapDevice != null)
            {
                // Sends a bare STATUS opcode outside the queues, so an unanswered poll is simply
                // repeated on the next 90-tick cycle.
                wPcapDevice.SendPacket(CreateEthernetPacket(xilinxDeviceMac, new byte[] { (byte)OPCODE.STATUS }));
            }
        }

        /// <summary>
        /// userWord must hold at least 2 bytes. This packet bypasses the queues and has no
        /// retry.
        /// </summary>
        public void SendUserDefinedPacket(byte userControl, byte[] userWord)
        {
            if (wPcapDevice != null)
            {
                wPcapDevice.SendPacket(CreateEthernetPacket(xilinxDeviceMac, new byte[] { (byte)OPCODE.USER_DEFINED, userControl, userWord[0], userWord[1] }));
            }
        }

        /// <summary>
        /// Rebuilds the whole control word: flags in bits 15 to 11, buttonLight in bits 4 to 7 and
        /// buttonAck in bits 0 to 3. Example: processing on, light BUTTON_2 and ack BUTTON_1 give
        /// 0x8000 | 0x20 | 0x01 = 0x8021. Flags not passed as true are cleared.
        /// </summary>
        public void SetControl(bool processingChain, bool inputGamma, bool outputGamma, bool bounding,
            bool useDSP, BUTTON buttonAck, BUTTON buttonLight)
        {
            bool changeDSP = false;

            // Compares the requested DSP flag with the current word before that word is
            // overwritten.
            if (useDSP && ((control & (ushort)CONTROL.USE_DSP) != (ushort)CONTROL.USE_DSP))
            {
                changeDSP = true;
            }
            else if ((!useDSP) && ((control & (ushort)CONTROL.USE_DSP) == (ushort)CONTROL.USE_DSP))
            {
                changeDSP = true;
            }

            control = 0;

            if (processingChain)
            {
                control |= (ushort)CONTROL.PROC_EN;
            }
            if (inputGamma)
            {
                control |= (ushort)CONTROL.GAMMA_EN;
            }
            if (outputGamma)
            {
                control |= (ushort)CONTROL.INV_GAMMA_EN;
            }
            if (bounding)
            {
                control |= (ushort)CONTROL.BOUNDING_ABS;
            }
            if (useDSP)
            {
                control |= (ushort)CONTROL.USE_DSP;
            }
            // BUTTON values are at most 0x08, so after the shift they stay within bits 4 to 7.
            control |= (ushort)((ushort)buttonLight << 4);
            control |= (ushort)buttonAck;

            // Toggling DSP resends the whole image, which clears the write queue and queues its
            // own control packet first; SendControl below then queues the new word again after the
            // rows.
            if (changeDSP && (sourceImage != null))
            {
                WriteImage(sourceImage);
            }
            SendControl();
        }

        public void StartDaemon()
        {
            // The thread is a foreground thread by default, so it keeps the process alive until
            // Close ends it.
            commDaemon = new Thread(CommDaemon);
            commDaemon.Start();
        }

        public void UpdateStatus(StatusInfo status)
        {
            // Raised on the calling thread, which is the daemon thread for responses and retries.
            if (updateStatusHandler != null)
            {
                updateStatusHandler(status);
            }
        }

        public void UpdateUserStatus(byte[] userStatus)
        {
            if (updateUserStatusHandler != null)
            {
                updateUserStatusHandler(userStatus);
            }
        }

        /// <summary>
        /// Builds the padded frame with 2 border rows above and below and 2 border pixels on the
        /// left, left as zeros. Queues the control packet and then every row chunk, and sends the
        /// head. The queue is cleared, so any write still in progress is discarded.
        /// </summary>
        public void WriteImage(Bitmap sourceImage)
        {
            Rectangle rect;
            Bitmap image;
            BitmapData data;
            IntPtr ptr;
            int numOfPackets = 0;
            int pixelsPerPacket = 0;
            int incrementalByteCount = 0;
            int rawImageByteWidth = 0;
            int imageStride = 0;
            int rawPadding = 0;
            int paddingBytesPerImageRow = 0;
            byte[] rawData;
            byte[] rawHeaderFooterData;
            Queue<byte> packet;

            rect = new Rectangle(0, 0, sourceImage.Width, sourceImage.Height);
            // The parameter may be the old copy itself (SetControl), so it is disposed only after
            // both new copies are made.
            Bitmap oldSourceImage = this.sourceImage;
            this.sourceImage = new Bitmap(sourceImage);
            image = new Bitmap(sourceImage);
            if (oldSourceImage != null)
            {
                oldSourceImage.Dispose();
            }
            // LockBits converts the data to 24 bpp, so the byte arithmetic below holds for any
            // source format; each row is Stride bytes, padded to a multiple of 4.
            data = image.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            ptr = data.Scan0;

            rawData = new byte[data.Stride * image.Height];
            Marshal.Copy(ptr, rawData, 0, data.Stride * image.Height);

            rawPadding = (16 - ((image.Width + 4) % 16));
            // Row padding bytes in the locked data; this is 0 when Width*3 is already a multiple
            // of 4.
            paddingBytesPerImageRow = (data.Stride - (3 * image.Width));

            // Both branches give (Width + 4 + rawPadding) * 3 when the stride has no padding,
            // because Stride then equals Width*3. Example: width 100 gives 336 bytes per padded
            // row.
            if ((rawPadding > 0) && (paddingBytesPerImageRow > 0))
            {
                rawImageByteWidth = ((image.Width + 4 + rawPadding) * 3);
            }
            else
            {
                rawImageByteWidth = (data.Stride + ((4 + rawPadding) * 3));
            }

            imageStride = (data.Stride);

            // Zero-filled buffer of Height+4 padded rows. Each source row lands at row+2, byte 6,
            // which leaves the two left border pixels and the right padding as zeros.
            rawHeaderFooterData = new byte[rawImageByteWidth * (image.Height + 4)];
            for (int row = 0; row < image.Height; ++row)
            {
                // Copies exactly Width*3 bytes per row, leaving out the bitmap's own stride
                // padding.
                Array.Copy(rawData, row * imageStride, rawHeaderFooterData, (rawImageByteWidth * (row + 2)) + 6, imageStride - paddingBytesPerImageRow);
            }

            if (rawImageByteWidth % BYTES_PER_PACKET == 0)
            {
                numOfPackets = (rawImageByteWidth / BYTES_PER_PACKET);
            }
            else
            {
                numOfPackets = (rawImageByteWidth / BYTES_PER_PACKET + 1);
            }

            lock (fileWriteQueue)
            {
                fileWriteQueue.Clear();

                // The control packet is queued ahead of the rows, so it is the first frame sent
                // and acknowledged.
                fileWriteQueue.Enqueue(BuildControlPacket());

                for (int row = 0; row < image.Height + 4; ++row)
                {
                    incrementalByteCount = 0;
                    for (int j = 0; j < numOfPackets; ++j)
                    {
                        if (rawImageByteWidth - incrementalByteCount < BYTES_PER_PACKET)
                        {
                            pixelsPerPacket = (rawImageByteWidth - incrementalByteCount) / 3;
                        }
                        else
                        {
                            pixelsPerPacket = BYTES_PER_PACKET / 3;
                        }

                        packet = new Queue<byte>();
                        packet.Enqueue((byte)OPCODE.FILE_WRITE);

                        Utils.EnqueueUint16(packet, (ushort)(incrementalByteCount / 3));
                        Utils.EnqueueUint16(packet, (ushort)row);
                        Utils.EnqueueUint16(packet, (ushort)pixelsPerPacket);

                        // Copies pixelsPerPacket*3 bytes starting at this chunk's offset within
                        // padded row number row.
                        for (int i = incrementalByteCount + (row * rawImageByteWidth); i < incrementalByteCount + (row * rawImageByteWidth) + (pixelsPerPacket * 3); ++i)
                        {
                            packet.Enqueue(rawHeaderFooterData[i]);
                        }
                        incrementalByteCount = incrementalByteCount + (pixelsPerPacket * 3);

                        fileWriteQueue.Enqueue(packet.ToArray());
                    }

                }

                // Unlocked and disposed after the packets are built; the padded buffer already
                // holds the pixels, so the locked data is not read again.
                image.UnlockBits(data);
                image.Dispose();
                if (wPcapDevice != null)
                {
                    // Only the head is sent here; each further packet goes out when its
                    // predecessor is acknowledged.
                    wPcapDevice.SendPacket(CreateEthernetPacket(xilinxDeviceMac, fileWriteQueue.ElementAt(0)));
                }
            }
        }
        #endregion
    }
}
