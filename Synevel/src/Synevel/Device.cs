/*
 * Models one module on the host: it keeps the identity and status the module reports, holds the
 * settings the host wants the module to have, and runs chunked file reads, file writes and SPI
 * transfers with it. ParsePacket dispatches each incoming packet by opcode. Status packets are
 * split into tag/length/value records and stored in deviceIDAndStatus, and a CONTROL packet goes
 * back wherever a reported setting differs from the desired one. Each status packet also ticks the
 * active read and write state machines, which otherwise advance only on responses. All sends go
 * through the shared Control object, addressed to this module's MAC.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Drawing;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Synevel
{
    /// <summary>
    /// Host-side model of one module. The setters for power, sign, correction, brightness and fan
    /// mode change only the desired values held here. Those values reach the module when a status
    /// report shows something different and ProcessIDStatusTags sends a correcting control tag. The
    /// parameterless constructor skips Initialize, so an instance made that way has no status
    /// dictionaries until something else fills them.
    /// </summary>
    [Serializable]
    [Descriptor("Device")]
    public class Device : INotifyPropertyChanged
    {
        #region Variables

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Passes straight through to the Control object's map, so every Device that shares one
        /// Control reads and edits a single topology keyed by MAC string. The DET_MAC and
        /// ETHER_STAT handlers update the entries for this module and its neighbours. On an
        /// instance with no Control, reading it throws.
        /// </summary>
        public Dictionary<string, Control.SpanningTreeInfo> SpanningTreeTopology { get { return control.SpanningTreeTopology; } }

        /// <summary>
        /// Carries every outgoing packet and owns the shared topology. Only the parameterless
        /// constructor leaves it null.
        /// </summary>
        protected Control control;

        /// <summary>
        /// Board geometry used to turn LED_STATUS bitmaps into positions. CheckLEDBoardSpecs or
        /// ParseLEDBoardInfoFile creates it, and LED_STATUS records are skipped while it is null.
        /// </summary>
        protected LedBoard ledBoard = null;

        /// <summary>
        /// Always sent as the second value byte of the FAN control tag built by BuildFanTag. The
        /// threshold the module reports is stored separately, in FanThresholdTemp.
        /// </summary>
        const byte FAN_TEMPERATURE_THRESHOLD = 40;
        /// <summary>
        /// Sentinel voltage byte that means no reading. Initialize sets every voltage channel to
        /// it, and VoltageString leaves out any channel still holding it, so a reported value of
        /// 255 is hidden the same way.
        /// </summary>
        protected const byte MT_VOLTAGE_UNAVAILABLE = 0xFF;

        /// <summary>
        /// Desired MODULE_MISC byte. 0x80 and 0x40 are the back and front find-me bits, and 0x20 is
        /// the bit PositionFinderEnabled reads. Whenever a MODULE_MISC report differs from this
        /// value, the whole byte is sent back.
        /// </summary>
        private byte moduleMisc;
        /// <summary>
        /// Desired fan control mode, a CTRL_* value meant for the low nibble. It is compared with
        /// the low nibble of the FanStatus the module reports.
        /// </summary>
        private byte fanControlMode;
        /// <summary>
        /// Desired SIGN_ENABLES bits: power 0x80, sign 0x40, correction 0x20 and color space 0x10.
        /// It is sent as a one-byte SIGN_ENABLES tag when the reported sign, power or correction
        /// bit disagrees.
        /// </summary>
        private byte signEnables;
        /// <summary>
        /// Desired brightness on the 0..128 scale that the Brightness property converts from
        /// percent. It is sent back whenever a BRIGHTNESS report differs.
        /// </summary>
        private byte brightness;

        /// <summary>
        /// Outcome of the last MODULE_ID2 file header report. On NO_ERROR the MAC and device type
        /// below are parsed from that header; on any other code they are reset to null and empty.
        /// </summary>
        public MTDefines.FILE_ERROR secondaryModuleIdEEPROMError;
        public string secondaryModuleIdDeviceType;
        public MAC secondaryModuleIDMac;

        /// <summary>
        /// The same for MODULE_ID. moduleIDTimeStamp is set only by a TIMESTAMP tag, so it keeps
        /// its earlier value when a later header lacks the tag or reports an error.
        /// </summary>
        public MTDefines.FILE_ERROR moduleIdEEPROMError;
        public string moduleIdDeviceType;
        public MAC moduleIDMac;
        public DateTime moduleIDTimeStamp;

        /// <summary>
        /// Error codes from CALIBRATION_DATA and CORRECTION_DATA header reports. Nothing else is
        /// read from those files.
        /// </summary>
        public MTDefines.FILE_ERROR calibrationDataError;
        public MTDefines.FILE_ERROR correctionDataError;

        /// <summary>
        /// Reboot sets REBOOT_SENT, and a REBOOT_RESPONSE packet in ParsePacket sets
        /// REBOOT_ACK_RECEIVED.
        /// </summary>
        protected MTDefines.REBOOT_STATE rebootState;
        /// <summary>
        /// Latest reported identity and status. It is a struct held in a field, so the handlers
        /// here change it in place. The DeviceIDAndStatus getter returns a copy, but the
        /// dictionaries and lists inside that copy are the same instances.
        /// </summary>
        protected IDAndStatusInfo deviceIDAndStatus;
        /// <summary>
        /// Local time of the last accepted IDENTIFICATION or ID_STATUS packet, refreshed by
        /// UpdateStatusTimeout.
        /// </summary>
        private DateTime lastStatusTime;

        /// <summary>
        /// Change flags. NotifyPropertyChanged sets them, and every ParsePacket call clears them
        /// first.
        /// </summary>
        private bool moduleUpdated = false;
        private bool spanningTreeUpdated = false;

        #region Attached Board Variables
        /// <summary>
        /// Serial number of an attached board, replaced by the MAC_SN tag of a reported
        /// ATTACHED_BOARD_INFO file. Initialize gives it a placeholder until then.
        /// </summary>
        protected MAC attachedBoardSerialNumber;
        /// <summary>
        /// Device type text from the DEVICE_TYPE tag of the same file.
        /// </summary>
        protected string attachedBoardDescriptor;
        #endregion

        #region Attached Net Node Variables
        /// <summary>
        /// Filled from the DUT_ID file by ProcessDutIDTag.
        /// </summary>
        protected string attachedSmartNodeDescriptor;
        protected MAC attachedSmartNodeSerialNumber;
        #endregion

        /// <summary>
        /// One progress and result message shared by file reads, file writes and SPI transfers.
        /// Every writer compares the new text first, so a change is flagged only when the text
        /// really differs.
        /// </summary>
        private string fileUpdateStatus;
        #region File Read Methods and Variables
        /// <summary>
        /// Signature of FileReadDone. On success the bytes are everything collected from the
        /// module. verifyResult stays NotRun unless the read was started to verify a write.
        /// </summary>
        public delegate void FileReadDoneHandler(MAC macAddress, bool success,
            FILE_VERIFICATION_RESULT verifyResult, byte[] fileBytes, string message);

        public event FileReadDoneHandler FileReadDone;

        /// <summary>
        /// Descriptor text from a D3 file's DEVICE_CLASS header tag, filled by
        /// ProcessD3FileHeaderTags while ParseD3File runs.
        /// </summary>
        protected string d3FileDeviceDescriptor;

        /// <summary>
        /// State of the single read transfer. It is a struct, so every method updates it through
        /// this field. Initialize leaves it in DONE, so GetFileOperationsPending and ProgramD3File
        /// see no read in progress.
        /// </summary>
        protected D3FileReading d3FileReadControl;
        #endregion

        #region File Write Methods and Variables
        /// <summary>
        /// Signature of FileWriteDone. The event is raised once, when a write reaches
        /// FINISH_PROGRAMMING or ERROR.
        /// </summary>
        public delegate void FileWriteDoneHandler(MAC macAddress, bool success, string message);

        public event FileWriteDoneHandler FileWriteDone;

        /// <summary>
        /// Measures the time since the last write packet was sent or resent.
        /// ProgramD3FileInitializeWorker creates it on first use, and WAIT_FOR_RESPONSE compares it
        /// with 5000 ms.
        /// </summary>
        private Stopwatch programD3FilePacketTimeout;
        /// <summary>
        /// State and payload of the single write transfer. The Program* and Clear* helpers replace
        /// it outright without checking ProgramD3FileDone, so a new write must not be started while
        /// another is running. A verifying read later compares against its FileBytes.
        /// </summary>
        protected D3FileProgramming d3FileUpdateControl;
        /// <summary>
        /// Records whether a finished write is followed by a verifying read.
        /// </summary>
        protected D3ProgramFlags programFileFlags;
        /// <summary>
        /// True while no write is active. ProgramD3FileInitializeWorker clears it, and
        /// FINISH_PROGRAMMING or ERROR set it again. ParsePacket ticks the write machine only while
        /// it is false.
        /// </summary>
        private bool programD3FileDone;
        /// <summary>
        /// Total length from bytes 2..5 and header size from byte 1 of a versioned D3 file.
        /// ProgramD3FileSetup sends the bytes that lie between them.
        /// </summary>
        protected uint d3FileLength;
        protected byte d3FileHeaderSize;
        /// <summary>
        /// Reset to UNDEFINED before each parse. A file without a DEVICE_CLASS tag therefore
        /// matches only a module whose own class is UNDEFINED.
        /// </summary>
        protected MTDefines.DEVICE_CLASS d3FileDeviceClass;
        #endregion

        #region Firmware SPI Transfer Methods and Variables
        /// <summary>
        /// State of the single SPI transfer. SPITransfer replaces it each time a transfer starts.
        /// </summary>
        protected SPITransferInfo spiTransferControl;
        /// <summary>
        /// Started when each SPI packet is sent. It is compared with 5000 ms only when
        /// SPITransferDoWork runs in WAIT_FOR_RESPONSE.
        /// </summary>
        private Stopwatch SPITransferPacketTimeout;
        /// <summary>
        /// Guards SPITransfer: a new transfer is accepted only while this is true.
        /// </summary>
        private bool spiTransferDone = false;
        #endregion

        /// <summary>
        /// LED positions flagged by LED_STATUS reports, keyed by circuit number. Each report for a
        /// circuit replaces that circuit's entry, and a report that flags nothing removes it.
        /// </summary>
        protected Dictionary<byte, List<LedBoard.LED_POSITION>> ledErrorPositions;

        /// <summary>
        /// Contents of the module's LED_BOARD_INFO file, built up record by record by
        /// ProcessLEDBoardInfoTag. It is also the data source for the byte overload of
        /// ProgramLEDBoardFile.
        /// </summary>
        private LEDBoardInfoStruct ledBoardInfo = new LEDBoardInfoStruct();

        #endregion

        #region Property Accessors
        public Dictionary<byte, List<LedBoard.LED_POSITION>> LedErrorPositions
        {
            get { return ledErrorPositions; }
            set { ledErrorPositions = value; }
        }

        public IDAndStatusInfo DeviceIDAndStatus
        {
            get { return deviceIDAndStatus; }
        }

        public DateTime LastStatusTime
        {
            get { return lastStatusTime; }
        }

        public LedBoard LedBoard
        {
            get { return ledBoard; }
            set { ledBoard = value; }
        }

        /// <summary>
        /// Null until an LED_BOARD_INFO file carrying a MAC_SN tag has been parsed.
        /// </summary>
        [Display("LED Board SN")]
        public string LedBoardSerialNumberString
        {
            get
            {
                if (ledBoardInfo.SerialNumber == null)
                    return null;
                return ledBoardInfo.SerialNumber.String;
            }
        }
        #endregion

        #region Basic
        /// <summary>
        /// The default Device constructor.  This should never be called explicitly.
        /// It is necessary for Serializing and Deserializing the DeviceList.
        /// </summary>
        public Device() { control = null; }

        /// <summary>
        /// Initialize runs before control is assigned. That order works because Initialize sends
        /// nothing: it only sets defaults and the status timestamp.
        /// </summary>
        public Device(Control control)
        {
            Initialize();
            this.control = control;
        }

        /// <summary>
        /// Same as the Control-only constructor, then records the MAC that every outgoing packet is
        /// addressed to.
        /// </summary>
        public Device(Control control, MAC macAddress)
        {
            Initialize();
            this.control = control;
            deviceIDAndStatus.Mac = macAddress;
        }

        /// <summary>
        /// Wraps the raw address bytes in a MAC, which then addresses every outgoing packet.
        /// </summary>
        public Device(Control control, byte[] address)
        {
            Initialize();
            this.control = control;
            deviceIDAndStatus.Mac = new MAC(address);
        }

        /// <summary>
        /// Empty hook for subclasses.
        /// </summary>
        public virtual void CloseAndCleanup()
        { }

        /// <summary>
        /// Looks up a public property by name on the Device type itself and casts its value to
        /// string, so it suits the string display properties. An unknown name makes GetProperty
        /// return null and the call throw. A property of any other type fails the cast.
        /// </summary>
        public string GetPropertyValue(string sPropertyName)
        {
            return (string)typeof(Device).GetProperty(sPropertyName).GetValue(this, null);
        }

        /// <summary>
        /// Puts every status field into its nothing-reported state and sets the desired control
        /// values that later status reports are compared against. The collections must exist before
        /// any status packet is parsed, because the tag handlers add to them without null checks.
        /// </summary>
        protected void Initialize()
        {
            deviceIDAndStatus = new IDAndStatusInfo();

            attachedBoardSerialNumber = new MAC(new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 });  // By default serial number is 00:11:22:33:44:55
            moduleMisc = 0x20;                          // Update spanning tree by default = 0x20

            // Each temperature location gets its own map, keyed by the sensor number taken from
            // the low nibble of TEMPERATURE records.
            deviceIDAndStatus.Temperature = new Dictionary<int, int>();
            deviceIDAndStatus.TemperatureAmbient = new Dictionary<int, int>();
            deviceIDAndStatus.TemperatureController = new Dictionary<int, int>();
            deviceIDAndStatus.TemperatureLEDBoard = new Dictionary<int, int>();
            deviceIDAndStatus.TemperatureSensorBoard = new Dictionary<int, int>();
            deviceIDAndStatus.VoltageUnspecified = MT_VOLTAGE_UNAVAILABLE;
            deviceIDAndStatus.VoltageInput = MT_VOLTAGE_UNAVAILABLE;
            deviceIDAndStatus.VoltageRed = MT_VOLTAGE_UNAVAILABLE;
            deviceIDAndStatus.VoltageGreen = MT_VOLTAGE_UNAVAILABLE;
            deviceIDAndStatus.VoltageBlue = MT_VOLTAGE_UNAVAILABLE;

            // Neighbour slots start as freshly constructed MACs, the value DetectedMacString
            // treats as no neighbour.
            deviceIDAndStatus.DetectedMacRight = new MAC();
            deviceIDAndStatus.DetectedMacBelow = new MAC();
            deviceIDAndStatus.DetectedMacLeft = new MAC();
            deviceIDAndStatus.DetectedMacAbove = new MAC();
            deviceIDAndStatus.DetectedMacRemoteHost = new MAC();
            deviceIDAndStatus.RootMac = new MAC();

            deviceIDAndStatus.CircuiteProcessingInfo = new Dictionary<int, CircuitProcessingInfo>();
            deviceIDAndStatus.EthernetStatusInfo = new Dictionary<int, EthernetStatusInfo>();

            deviceIDAndStatus.ReportedChecksums = new List<CHECKSUM_STRUCT>();

            ledErrorPositions = new Dictionary<byte, List<LedBoard.LED_POSITION>>();

            // Through the property setter, 10 percent is stored as 12 on the 0..128 scale.
            Brightness = 10;                            // Brightness default = 10%
            signEnables = 0x00;                         // Signs OFF, Power OFF
            PowerOn = false;                            // Default = Power OFF
            SignEnabled = false;                        // Default = Sign(s) Off
            fanControlMode = (byte)FAN_CTRL_MODE.CTRL_OFF;  // Fans OFF
            SetFanSlowFastThreshold();                  // Fan threshold temperature = FAN_TEMPERATURE_THRESHOLD
            rebootState = MTDefines.REBOOT_STATE.REBOOT_INACTIVE;
            // Both transfer flags start true, so SPITransfer and ProgramD3File accept their first
            // request.
            spiTransferDone = true;
            programD3FileDone = true;
            fileUpdateStatus = "No update in process.";
            // A new read struct starts at enum value 0, which is SEND_NEXT_PACKET, so the next
            // line is needed to make the reader idle.
            d3FileReadControl = new D3FileReading();
            d3FileReadControl.CurrentState = D3_FILE_READ_STATE.DONE;

            // This appears to be a safe place to start the watchdog timers
            UpdateStatusTimeout();
        }

        /// <summary>
        /// Marks the device as changed. Every property name sets ModuleUpdated, and the topology
        /// name also sets SpanningTreeUpdated. ParsePacket clears both flags at its start, so after
        /// it returns they describe only that packet.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName)
        {
            moduleUpdated = true;

            if (propertyName == "SpanningTreeTopology")
                spanningTreeUpdated = true;
        }

        /// <summary>
        /// Virtual so a derived class can react when a DEVICE_CLASS report changes the descriptor.
        /// The base only stores it.
        /// </summary>
        protected virtual void SetDeviceDescriptor(string descriptor)
        {
            deviceIDAndStatus.DeviceClassDescriptor = descriptor;
        }

        private void UpdateStatusTimeout()
        {
            lastStatusTime = DateTime.Now;
        }
        #endregion

        #region Status and Control
        /// <summary>
        /// Percent view of the stored 0..128 value. Both directions truncate by integer division:
        /// setting 10 stores 1280 / 100 = 12, and reading 12 gives 1200 / 128 = 9. Setting 100
        /// stores 128. A setting of 200 or more wraps through the byte cast, for example 200 stores
        /// 0.
        /// </summary>
        public int Brightness
        {
            get
            {
                return brightness * 100 / 128;
            }
            set
            {
                brightness = (byte)((value * 128) / 100);
            }
        }

        /// <summary>
        /// Returns only the value byte. Unlike BuildModuleMiscTag, the caller must wrap it with
        /// CreateTag.
        /// </summary>
        private byte[] BuildSignEnablesTag()
        {
            Queue<byte> tagData = new Queue<byte>();
            tagData.Enqueue(signEnables);
            return tagData.ToArray();
        }

        /// <summary>
        /// Two value bytes, the desired control mode and then the fixed threshold, also unwrapped.
        /// ProcessIDStatusTags adds the FAN tag header.
        /// </summary>
        private byte[] BuildFanTag()
        {
            Queue<byte> tagData = new Queue<byte>();
            tagData.Enqueue(fanControlMode);
            tagData.Enqueue(FAN_TEMPERATURE_THRESHOLD);
            return tagData.ToArray();
        }

        /// <summary>
        /// Returns a complete MODULE_MISC tag (tag byte, length 1, value), ready to queue for
        /// SendControl.
        /// </summary>
        private byte[] BuildModuleMiscTag()
        {
            byte[] tagData = new byte[1];
            tagData[0] = moduleMisc;
            return CreateTag(MTDefines.TAGS.MODULE_MISC, (byte)(tagData.Length), tagData);
        }

        /// <summary>
        /// Nothing in this class sets the 0x10 bit, and the SIGN_ENABLES comparison ignores it, so
        /// it keeps the off state Initialize gives it.
        /// </summary>
        public bool ColorSpaceEnabled
        {
            get
            {
                return ((signEnables & (byte)SIGN_ENABLES.COLORSPACE_EN) > 0);
            }
        }

        /// <summary>
        /// Clearing ANDs with 0xDF, the complement of COLORCORRECT_EN (0x20), so the other enable
        /// bits survive. Like PowerOn and SignEnabled it changes only the desired byte. The module
        /// gets the change once a status report shows a different correction bit.
        /// </summary>
        public bool CorrectionEnabled
        {
            get
            {
                return ((signEnables & (byte)SIGN_ENABLES.COLORCORRECT_EN) > 0);
            }
            set
            {
                signEnables = (value) ? (byte)(signEnables | (byte)SIGN_ENABLES.COLORCORRECT_EN) : (byte)(signEnables & 0xDF);
            }
        }

        /// <summary>
        /// Flash the Back LED when in the Identity Screen
        /// </summary>
        public void FindMeBack(Boolean activateFindMe)
        {
            // Bit 0x80 of MODULE_MISC; masking with 0x7F clears only that bit. The tag is sent at
            // once. Any later report whose MODULE_MISC differs makes the desired byte go out
            // again.
            moduleMisc = (activateFindMe) ? (byte)(moduleMisc | 0x80) : (byte)(moduleMisc & 0x7F);

            Queue<byte[]> tagQueue = new Queue<byte[]>();

            tagQueue.Enqueue(BuildModuleMiscTag());
            SendControl(tagQueue);
        }

        /// <summary>
        /// Flash the Front LED when in the Identity Screen
        /// </summary>
        public void FindMeFront(Boolean activateFindMe)
        {
            // Same as FindMeBack for bit 0x40; ~0x40 clears only that bit.
            moduleMisc = (activateFindMe) ? (byte)(moduleMisc | 0x40) : (byte)(moduleMisc & ~0x40);

            Queue<byte[]> tagQueue = new Queue<byte[]>();

            tagQueue.Enqueue(BuildModuleMiscTag());
            SendControl(tagQueue);
        }


        /// <summary>
        /// Turns the power supply on or off
        /// </summary>
        public bool PowerOn
        {
            get
            {
                return ((signEnables & (byte)SIGN_ENABLES.PS_EN) > 0);
            }
            set
            {
                // PS_DISABLE (0x7F) is the complement of PS_EN, so clearing leaves the sign and
                // correction bits as they were.
                signEnables = (value) ? (byte)(signEnables | (byte)SIGN_ENABLES.PS_EN) : (byte)(signEnables & (byte)SIGN_ENABLES.PS_DISABLE);
            }
        }

        /// <summary>
        /// Resets the module back to its default state : With the most basic routing configurations, default resolution, and sign(s) disabled.
        /// </summary>
        public void Reboot()
        {
            // The state moves to REBOOT_ACK_RECEIVED only when ParsePacket sees a REBOOT_RESPONSE.
            // The one-byte payload goes through Control with no tag wrapper.
            rebootState = MTDefines.REBOOT_STATE.REBOOT_SENT;
            control.SendSynevelPacket(deviceIDAndStatus.Mac, new byte[] { 0x0F });
        }

        /// <summary>
        /// Sends the module into the fan always on mode.  The fans will be at full speed whenever this device is online.
        /// </summary>
        public void SetFanFast()
        {
            // Changes only the desired mode. The FAN control tag is sent when the next FAN status
            // report shows a different control nibble.
            fanControlMode = (byte)FAN_CTRL_MODE.CTRL_FAST;
        }

        /// <summary>
        /// Sends the module into the temperature threshold control mode.  The fan will be switched to slow or fast when the temperature exceeds the corresponding threshold.
        /// </summary>
        public void SetFanSlowFastThreshold()
        {
            // Initialize uses this mode as the default.
            fanControlMode = (byte)FAN_CTRL_MODE.CTRL_TEMP_THRESHOLD_SLOW_FAST;
        }

        /// <summary>
        /// Toggles the enabled state of the signs.  This is equivalent to a soft power on/off.
        /// </summary>
        public bool SignEnabled
        {
            get
            {
                return ((signEnables & (byte)SIGN_ENABLES.SIGN_EN) > 0);
            }
            set
            {
                // SIGN_DISABLE (0xBF) is the complement of SIGN_EN (0x40), so only the sign bit is
                // cleared.
                signEnables = (value) ? (byte)(signEnables | (byte)SIGN_ENABLES.SIGN_EN) : (byte)(signEnables & (byte)SIGN_ENABLES.SIGN_DISABLE);
            }
        }
        #endregion

        #region Basic Accessors
        /// <summary>
        /// ParsePacket clears this at the start of every packet, so it is meaningful only right
        /// after a ParsePacket call.
        /// </summary>
        public bool SpanningTreeUpdated
        {
            get
            {
                return spanningTreeUpdated;
            }
            set
            {
                spanningTreeUpdated = value;
            }
        }

        /// <summary>
        /// Set by any NotifyPropertyChanged call made while a packet is processed, and cleared when
        /// the next packet starts.
        /// </summary>
        public bool ModuleUpdated
        {
            get
            {
                return moduleUpdated;
            }
            set
            {
                moduleUpdated = value;
            }
        }

        /// <summary>
        /// Narrows the reported DEVICE_CLASS to a byte, the width it arrives in.
        /// </summary>
        public byte DeviceClass
        {
            get
            {
                return (byte)deviceIDAndStatus.DeviceClass;
            }
        }

        /// <summary>
        /// Address for every outgoing packet and this module's key in the shared topology. The
        /// setter changes only the stored MAC; topology entries already keyed by the old string
        /// stay as they are.
        /// </summary>
        public MAC MAC
        {
            get
            {
                return deviceIDAndStatus.Mac;
            }

            set
            {
                deviceIDAndStatus.Mac = value;
            }
        }

        /// <summary>
        /// Same field as the attached board serial parsed from ATTACHED_BOARD_INFO.
        /// </summary>
        public MAC TestFixtureSerialNumber
        {
            get
            {
                return attachedBoardSerialNumber;
            }
            set
            {
                attachedBoardSerialNumber = value;
            }
        }

        public byte Version
        {
            get
            {
                return deviceIDAndStatus.Version;
            }
        }

        /// <summary>
        /// Returns a copy of the struct; the setter replaces it whole.
        /// </summary>
        public VideoFormatStruct VideoFormat
        {
            get
            {
                return deviceIDAndStatus.VideoFormat;
            }
            set
            {
                deviceIDAndStatus.VideoFormat = value;
            }
        }

        #region String Accessors
        [Display("Device Class Descriptor")]
        public string DeviceClassDescriptor
        {
            get
            {
                return deviceIDAndStatus.DeviceClassDescriptor;
            }

            set
            {
                deviceIDAndStatus.DeviceClassDescriptor = value;
            }
        }

        /// <summary>
        /// A neighbour is listed only when its string differs from that of a freshly constructed
        /// MAC, the value Initialize uses for nothing detected. A non-empty result starts with a
        /// space. 'None' is returned when no neighbour has been reported.
        /// </summary>
        [Display("Detected MAC")]
        public string DetectedMacString
        {
            get
            {
                string detectedMac = "";

                if (deviceIDAndStatus.DetectedMacRight.String != new MAC().String)
                    detectedMac += string.Format(" Right= {0}", deviceIDAndStatus.DetectedMacRight.String);
                if (deviceIDAndStatus.DetectedMacBelow.String != new MAC().String)
                    detectedMac += string.Format(" Below= {0}", deviceIDAndStatus.DetectedMacBelow.String);
                if (deviceIDAndStatus.DetectedMacLeft.String != new MAC().String)
                    detectedMac += string.Format(" Left= {0}", deviceIDAndStatus.DetectedMacLeft.String);
                if (deviceIDAndStatus.DetectedMacAbove.String != new MAC().String)
                    detectedMac += string.Format(" Above= {0}", deviceIDAndStatus.DetectedMacAbove.String);
                if (deviceIDAndStatus.DetectedMacRemoteHost.String != new MAC().String)
                    detectedMac += string.Format(" Remote= {0}", deviceIDAndStatus.DetectedMacRemoteHost.String);

                if (detectedMac == "")
                    detectedMac = "None";

                return detectedMac;
            }
        }

        /// <summary>
        /// Shows the error byte as high nibble, a dot, then low nibble, so 0x35 becomes '3.5'.
        /// </summary>
        public string Error
        {
            get
            {
                return string.Format("{0}.{1}", deviceIDAndStatus.Error >> 4, deviceIDAndStatus.Error & 0x0F);
            }
        }

        /// <summary>
        /// Uses only the status nibble (0xF0) of the reported byte; the low nibble is the control
        /// mode checked in the FAN tag handler. A report of 0x24 reads 'Slow' (0x20), and a high
        /// nibble of 0x10 reads 'Unknown'.
        /// </summary>
        [Display("Fan Control")]
        public string FanStatusString
        {
            get
            {
                if ((deviceIDAndStatus.FanStatus & (int)FAN_CTRL_MODE.STATUS_MASK) == (int)FAN_CTRL_MODE.STATUS_OFF)
                    return "Off";
                else if ((deviceIDAndStatus.FanStatus & (int)FAN_CTRL_MODE.STATUS_MASK) == (int)FAN_CTRL_MODE.STATUS_SLOW)
                    return "Slow";
                else if ((deviceIDAndStatus.FanStatus & (int)FAN_CTRL_MODE.STATUS_MASK) == (int)FAN_CTRL_MODE.STATUS_FAST)
                    return "Fast";
                else
                    return "Unknown";
            }
        }

        /// <summary>
        /// Read from the module's reported MODULE_MISC rather than the desired moduleMisc, so it
        /// shows what the module has applied.
        /// </summary>
        public bool FindMeFrontEnabled
        {
            get
            {
                return (deviceIDAndStatus.ModuleMisc & 0x40) == 0x40;
            }
        }
        public bool FindMeBackEnabled
        {
            get
            {
                return (deviceIDAndStatus.ModuleMisc & 0x80) == 0x80;
            }
        }

        /// <summary>
        /// Bit 0x20 of the reported byte, the same bit Initialize sets in the desired moduleMisc.
        /// </summary>
        public bool PositionFinderEnabled
        {
            get
            {
                return (deviceIDAndStatus.ModuleMisc & 0x20) == 0x20;
            }
        }

        /// <summary>
        /// One bracketed entry per reported checksum type, in arrival order, each followed by two
        /// spaces. Empty until a CHECKSUM tag arrives.
        /// </summary>
        [Display("Gamma")]
        public string GammaString
        {
            get
            {
                string gamma = "";
                foreach (CHECKSUM_STRUCT cs in deviceIDAndStatus.ReportedChecksums)
                {
                    gamma += string.Format("[{0}: 0x{1:X4}]  ", GetChecksumTypeName(cs.Type), cs.CheckSum);
                }

                return gamma;
            }
        }

        [Display("MAC Address")]
        public string MacString
        {
            get
            {
                return deviceIDAndStatus.Mac.String;
            }
        }

        /// <summary>
        /// 0x23 is shown as '2.3'. A low nibble above 9 prints as two digits, so 0x1A gives '1.10'.
        /// </summary>
        [Display("Version")]
        public string VersionString
        {
            get
            {
                return string.Format("{0}.{1}", deviceIDAndStatus.Version >> 4, deviceIDAndStatus.Version & 0x0F);
            }
        }

        /// <summary>
        /// Joins the five sensor maps, each as a label followed by ' sensor - valueC,' entries.
        /// With only ambient sensor 0 at 25 the result is ' Ambient= 0 - 25C'. 'Unavailable' is
        /// returned when every map is empty.
        /// </summary>
        [Display("Temperature")]
        public string TemperatureString
        {
            get
            {
                StringBuilder temperatureString = new StringBuilder();
                if (deviceIDAndStatus.Temperature.Count > 0)
                {
                    temperatureString.Append(" Misc=");
                    foreach (KeyValuePair<int, int> kvp in deviceIDAndStatus.Temperature)
                    {
                        temperatureString.AppendFormat(" {0} - {1}C,", kvp.Key, kvp.Value);
                    }
                }

                if (deviceIDAndStatus.TemperatureAmbient.Count > 0)
                {
                    temperatureString.Append(" Ambient=");
                    foreach (KeyValuePair<int, int> kvp in deviceIDAndStatus.TemperatureAmbient)
                    {
                        temperatureString.AppendFormat(" {0} - {1}C,", kvp.Key, kvp.Value);
                    }
                }

                if (deviceIDAndStatus.TemperatureController.Count > 0)
                {
                    temperatureString.Append(" Controller=");
                    foreach (KeyValuePair<int, int> kvp in deviceIDAndStatus.TemperatureController)
                    {
                        temperatureString.AppendFormat(" {0} - {1}C,", kvp.Key, kvp.Value);
                    }
                }

                if (deviceIDAndStatus.TemperatureLEDBoard.Count > 0)
                {
                    temperatureString.Append(" LED Board=");
                    foreach (KeyValuePair<int, int> kvp in deviceIDAndStatus.TemperatureLEDBoard)
                    {
                        temperatureString.AppendFormat(" {0} - {1}C,", kvp.Key, kvp.Value);
                    }
                }

                if (deviceIDAndStatus.TemperatureSensorBoard.Count > 0)
                {
                    temperatureString.Append(" Sensor Board=");
                    foreach (KeyValuePair<int, int> kvp in deviceIDAndStatus.TemperatureSensorBoard)
                    {
                        temperatureString.AppendFormat(" {0} - {1}C,", kvp.Key, kvp.Value);
                    }
                }

                // Every group ends in a comma, so a non-empty result drops exactly one trailing
                // character.
                if (temperatureString.Length == 0)
                    temperatureString.Append("Unavailable");
                else
                    temperatureString.Remove(temperatureString.Length - 1, 1);

                return temperatureString.ToString();
            }
        }

        /// <summary>
        /// Formats the first six bytes as colon-separated hex, so Bytes must hold at least six
        /// entries.
        /// </summary>
        [Display("Text Fixture Serial Number")]
        public string TestFixtureSerialNumberStr
        {
            get
            {
                if (attachedBoardSerialNumber != null)
                {
                    return string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
                        attachedBoardSerialNumber.Bytes[0],
                        attachedBoardSerialNumber.Bytes[1],
                        attachedBoardSerialNumber.Bytes[2],
                        attachedBoardSerialNumber.Bytes[3],
                        attachedBoardSerialNumber.Bytes[4],
                        attachedBoardSerialNumber.Bytes[5]
                        );
                }
                else
                {
                    return string.Format("<Not Set>");
                }
            }
        }

        [Display("Text Fixture Descriptor")]
        public string TestFixtureDescriptor
        {
            get
            {
                return attachedBoardDescriptor;
            }
            set
            {
                attachedBoardDescriptor = value;
            }
        }

        /// <summary>
        /// Reported voltages are in tenths of a volt, so a byte of 120 prints as ' Input= 12.0V'.
        /// Channels still at MT_VOLTAGE_UNAVAILABLE are left out, and 'Unavailable' is returned
        /// when all of them are.
        /// </summary>
        [Display("Voltage")]
        public string VoltageString
        {
            get
            {
                string voltageString = "";
                if (deviceIDAndStatus.VoltageUnspecified != MT_VOLTAGE_UNAVAILABLE)
                    voltageString += string.Format(" Misc= {0:F1}V", deviceIDAndStatus.VoltageUnspecified * 0.1f);
                if (deviceIDAndStatus.VoltageInput != MT_VOLTAGE_UNAVAILABLE)
                    voltageString += string.Format(" Input= {0:F1}V", deviceIDAndStatus.VoltageInput * 0.1f);
                if (deviceIDAndStatus.VoltageRed != MT_VOLTAGE_UNAVAILABLE)
                    voltageString += string.Format(" VRED= {0:F1}V", deviceIDAndStatus.VoltageRed * 0.1f);
                if (deviceIDAndStatus.VoltageGreen != MT_VOLTAGE_UNAVAILABLE)
                    voltageString += string.Format(" VGRN= {0:F1}V", deviceIDAndStatus.VoltageGreen * 0.1f);
                if (deviceIDAndStatus.VoltageBlue != MT_VOLTAGE_UNAVAILABLE)
                    voltageString += string.Format(" VBLU= {0:F1}V", deviceIDAndStatus.VoltageBlue * 0.1f);

                if (voltageString == "")
                    voltageString = "Unavailable";

                return voltageString;
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Display names used by GammaString. Any value outside the five known types gives 'error'.
        /// </summary>
        public string GetChecksumTypeName(MTDefines.CHECKSUM_TYPES type)
        {
            switch (type)
            {
                case MTDefines.CHECKSUM_TYPES.NOT_SPECIFIED:
                    return "Not specified";
                case MTDefines.CHECKSUM_TYPES.RED_GAMMA:
                    return "Red Gamma";
                case MTDefines.CHECKSUM_TYPES.GREEN_GAMMA:
                    return "Green Gamma";
                case MTDefines.CHECKSUM_TYPES.BLUE_GAMMA:
                    return "Blue Gamma";
                case MTDefines.CHECKSUM_TYPES.SHARED_GAMMA:
                    return "Shared Gamma";
                default:
                    return "error";
            }
        }

        /// <summary>
        /// The base reports an error through Control and returns an empty list, so jobs come only
        /// from overrides.
        /// </summary>
        public virtual List<DatabaseAccess.JobInfo> GetJobList()
        {
            control.SendDeviceMessage(MessageType.ERROR, "GetJobList must be overridden.");
            return new List<DatabaseAccess.JobInfo>();
        }

        /// <summary>
        /// Builds a label-to-text map from the display properties plus the raw current bytes in
        /// ledBoardInfo, which print as hex such as 0x1F. Dictionary.Add throws on a repeated key,
        /// so an override adding entries must use labels not already present.
        /// </summary>
        public virtual Dictionary<string, string> GetIDAndStatusInfo()
        {
            Dictionary<string, string> statusInfo = new Dictionary<string, string>();

            statusInfo.Add("Device Class Descriptor", DeviceClassDescriptor);
            statusInfo.Add("MAC Address", MacString);
            statusInfo.Add("Temperature", TemperatureString);
            statusInfo.Add("Voltage", VoltageString);
            statusInfo.Add("Test Fixture SN", TestFixtureSerialNumberStr);
            statusInfo.Add("Text Fixture Descriptor", TestFixtureDescriptor);
            statusInfo.Add("File Update Status",FileUpdateStatus);
            statusInfo.Add("LED Board SN", LedBoardSerialNumberString);
            statusInfo.Add("Red Current", string.Format("0x{0:X}", ledBoardInfo.RedCurrent));
            statusInfo.Add("Green Current", string.Format("0x{0:X}", ledBoardInfo.GreenCurrent));
            statusInfo.Add("Blue Current", string.Format("0x{0:X}", ledBoardInfo.BlueCurrent));
            statusInfo.Add("Root MAC", deviceIDAndStatus.RootMac.String);
            statusInfo.Add("Detected MAC", DetectedMacString);
            statusInfo.Add("Firmware Version", VersionString);

            return statusInfo;
        }

        [Display("File Update Status")]
        public string FileUpdateStatus
        {
            get { return fileUpdateStatus; }
        }

        #region File Read Methods
        /// <summary>
        /// True while a write has not set programD3FileDone or a read has not reached DONE.
        /// ProgramD3File uses the same two conditions to refuse a new write.
        /// </summary>
        public bool GetFileOperationsPending()
        {
            if (!programD3FileDone)
            {
                return true;
            }
            else if (d3FileReadControl.CurrentState != D3_FILE_READ_STATE.DONE)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Raises FileReadDone with the bytes gathered in d3FileReadControl.FileBytes as the
        /// payload, copied into a new array.
        /// </summary>
        public void OnFileReadDone(MAC macAddress, bool success, Device.FILE_VERIFICATION_RESULT verifyResult,
            byte[] fileBytes, string message)
        {
            if (FileReadDone != null)
                FileReadDone(macAddress, success, verifyResult, d3FileReadControl.FileBytes.ToArray(), message);
        }

        /// <summary>
        /// Checks one FILE_READ_RESPONSE and appends its data. Layout: opcode, file index, 24-bit
        /// big-endian start address, 16-bit big-endian byte count, status byte, then data. Any
        /// mismatch or error flag sets ERROR and returns without calling ReadD3FileDoWork, so the
        /// error is reported at the next status packet. A valid response moves AddressCounter on
        /// and requests the next chunk at once.
        /// </summary>
        protected void ProcessFileReadResponse(byte[] fileReadPacket)
        {
            Queue<byte> packetBytes = new Queue<byte>(fileReadPacket);
            uint bytesRead = 0;
            byte response = packetBytes.Dequeue();      //Packet Opcode

            if (response != (int)MTDefines.OPCODE.FILE_READ_RESPONSE)
            {
                d3FileReadControl.ErrorMessage = String.Format("File Read Response:  Opcode did not match.");
                d3FileReadControl.CurrentState = D3_FILE_READ_STATE.ERROR;
                return;
            }

            response = packetBytes.Dequeue();
            // Compared with FileIndex, which a PRIMARY_FIRMWARE_DOUBLE request has already changed
            // to PRIMARY_FIRMWARE_DEFAULT.
            if (response != (byte)d3FileReadControl.FileIndex)
            {
                d3FileReadControl.ErrorMessage = String.Format("File Read Response:  FILE_SEL index did not match.");
                d3FileReadControl.CurrentState = D3_FILE_READ_STATE.ERROR;
                return;
            }

            uint startAddress = 0;
            startAddress += ((uint)packetBytes.Dequeue() << 16);
            startAddress += ((uint)packetBytes.Dequeue() << 8);
            startAddress += (packetBytes.Dequeue());
            // A response for any other address than the one awaited, such as a late duplicate of
            // an earlier chunk, puts the reader into ERROR.
            if (startAddress != d3FileReadControl.AddressCounter)
            {
                d3FileReadControl.ErrorMessage = String.Format("File Read Response:  Read start address did not match.");
                d3FileReadControl.CurrentState = D3_FILE_READ_STATE.ERROR;
                return;
            }

            bytesRead += (uint)packetBytes.Dequeue() << 8;
            bytesRead += packetBytes.Dequeue();

            byte statusCode = packetBytes.Dequeue();
            // The flags are tested in priority order, address, then unknown file, then device, so
            // only the first match gives the message.
            if ((statusCode & (byte)FILE_READ_RESPONSE_STATUS_CODE.ADDRESS_ERROR) > 0)
            {
                d3FileReadControl.ErrorMessage = String.Format("File Read Response:  Read start address invalid.");
                d3FileReadControl.CurrentState = D3_FILE_READ_STATE.ERROR;
                return;
            }
            else if ((statusCode & (byte)FILE_READ_RESPONSE_STATUS_CODE.UNKNOWN_FILE) > 0)
            {
                d3FileReadControl.ErrorMessage = String.Format("File Read Response:  Unknown file error.");
                d3FileReadControl.CurrentState = D3_FILE_READ_STATE.ERROR;
                return;
            }
            else if ((statusCode & (byte)FILE_READ_RESPONSE_STATUS_CODE.DEVICE_ERROR) > 0)
            {
                d3FileReadControl.ErrorMessage = String.Format("File Read Response:  Device Error.");
                d3FileReadControl.CurrentState = D3_FILE_READ_STATE.ERROR;
                return;
            }
            byte[] fileBytes = packetBytes.ToArray();
            // The count may be smaller than the bytes present but never larger; only bytesRead
            // bytes are taken.
            if (bytesRead > fileBytes.Length)
            {
                d3FileReadControl.ErrorMessage = String.Format("File Read Response:  Byte count exceeds packet length.");
                d3FileReadControl.CurrentState = D3_FILE_READ_STATE.ERROR;
                return;
            }
            // The address advances by the count the module reports, which may be less than
            // requested, so the next request starts where this one stopped.
            d3FileReadControl.AddressCounter += bytesRead;
            for (int i = 0; i < bytesRead; i++)
                d3FileReadControl.FileBytes.Enqueue(fileBytes[i]);

            // FileLength is zero only when the length must come from the file's own header, so the
            // first reply, the 8-byte request from ReadD3FileDoWork, is checked as a header before
            // its length is used.
            if (d3FileReadControl.FileLength == 0)
            {
                // Needs the version, header size and the four length bytes.
                if (fileBytes.Length < 6)
                {
                    d3FileReadControl.ErrorMessage = String.Format("File Header Invalid:  Header too short.");
                    d3FileReadControl.CurrentState = D3_FILE_READ_STATE.ERROR;
                    return;
                }

                byte headerVersion = fileBytes[0];
                // Only header version 0x10 is accepted, the version the file builders in this
                // class write.
                if (headerVersion != 0x10)
                {
                    d3FileReadControl.ErrorMessage = String.Format("File Header Invalid:  File Version Invalid.");
                    d3FileReadControl.CurrentState = D3_FILE_READ_STATE.ERROR;
                    return;
                }

                byte headerLength = fileBytes[1];
                // A header size of 0xFF, like the all-ones length below, is taken as a blank file.
                if (headerLength == 0xFF)
                {
                    d3FileReadControl.ErrorMessage = String.Format("File Header Invalid:  Detected excess header length, file must be blank.");
                    d3FileReadControl.CurrentState = D3_FILE_READ_STATE.ERROR;
                    return;
                }

                // Big-endian 32-bit length counted from the file's first byte, so the header bytes
                // already read are part of it. Bytes 00 00 03 E8 give 1000, which is then read as
                // 8 + 512 + 480 bytes.
                d3FileReadControl.FileLength = ((uint)fileBytes[2] << 24);
                d3FileReadControl.FileLength += ((uint)fileBytes[3] << 16);
                d3FileReadControl.FileLength += ((uint)fileBytes[4] << 8);
                d3FileReadControl.FileLength += (fileBytes[5]);

                if (d3FileReadControl.FileLength == 0xFFFFFFFF)
                {
                    d3FileReadControl.ErrorMessage = String.Format("File Header Invalid:  Detected excess file length, file must be blank.");
                    d3FileReadControl.CurrentState = D3_FILE_READ_STATE.ERROR;
                    return;
                }
            }

            // Valid data always leads straight to the next request, so chunks follow each other
            // without waiting for a status packet.
            d3FileReadControl.CurrentState = D3_FILE_READ_STATE.SEND_NEXT_PACKET;
            ReadD3FileDoWork();
        }

        /// <summary>
        /// Starts a read of one module file and sends the first request at once. Primary firmware
        /// reads use a fixed length instead of a header, and the double variant reads 384 KiB from
        /// the same file index. Other files take their length from their header. With doVerify, the
        /// length is the size of the last written payload. Nothing here checks whether a read or
        /// write is running. Any exception while starting is shown in FileUpdateStatus instead of
        /// propagating.
        /// </summary>
        public void ReadD3File(MTDefines.FILE fileIndex, uint startAddress, bool doVerify)
        {
            try
            {
                d3FileReadControl.FileIndex = fileIndex;
                if (fileIndex == MTDefines.FILE.PRIMARY_FIRMWARE_DEFAULT)
                {
                    // 192 * 1024 = 196608 bytes.
                    d3FileReadControl.FileLength = 192 * 1024;
                }
                else if (fileIndex == MTDefines.FILE.PRIMARY_FIRMWARE_DOUBLE)
                {

                    // 384 * 1024 = 393216 bytes, read from the default firmware index starting at
                    // startAddress.
                    d3FileReadControl.FileLength = 384 * 1024;
                    d3FileReadControl.FileIndex = MTDefines.FILE.PRIMARY_FIRMWARE_DEFAULT;
                }
                else
                {
                    d3FileReadControl.FileLength = 0;
                }

                if (doVerify)
                {
                    // Overrides the lengths above. FINISH_PROGRAMMING uses this path and passes
                    // the written file type and start address.
                    d3FileReadControl.FileLength = (uint)d3FileUpdateControl.FileBytes.Length;
                }

                d3FileReadControl.AddressCounter = startAddress;
                d3FileReadControl.AddressStartCount = startAddress;

                d3FileReadControl.FileBytes = new Queue<byte>();
                d3FileReadControl.ErrorMessage = "No Error";
                d3FileReadControl.ResendCount = 0;
                // A new Stopwatch starts stopped; ReadD3FileDoWork resets and starts it each time
                // a request goes out.
                d3FileReadControl.ResendTimeout = new Stopwatch();
                d3FileReadControl.DoVerify = doVerify;

                d3FileReadControl.CurrentState = D3_FILE_READ_STATE.SEND_NEXT_PACKET;
                fileUpdateStatus = string.Format("Reading {0}.", fileIndex.ToString());
                // Only the first request is sent from here. After that, progress comes from
                // responses and from status-packet ticks.
                NotifyPropertyChanged("FileUpdateStatus");
                ReadD3FileDoWork();
            }
            catch (Exception ex)
            {
                fileUpdateStatus = string.Format("Reading {0} failed: {1}", fileIndex.ToString(), ex.Message);
                NotifyPropertyChanged("FileUpdateStatus");
            }
        }

        /// <summary>
        /// Advances the read state machine one step. It runs after each valid response, and on each
        /// ID_STATUS or qualifying IDENTIFICATION packet while a read is active. Requests are at
        /// most 512 bytes, and each waits 500 ms before a resend. A finished or failed read is
        /// reported on the call after the state is set. Returns true only when this call has just
        /// moved into FINISH_READING.
        /// </summary>
        public bool ReadD3FileDoWork()
        {
            string msg = "File Read:  Unknown state";
            switch (d3FileReadControl.CurrentState)
            {
                case D3_FILE_READ_STATE.SEND_NEXT_PACKET:
                    d3FileReadControl.ResendCount = 0;
                    uint numBytesToSend = 0;
                    // Before the header is known, only its 8 bytes are requested;
                    // ProcessFileReadResponse then fills in FileLength.
                    if (d3FileReadControl.FileLength == 0)
                        numBytesToSend = 8;
                    else
                    {
                        // Bytes still to read are the total length minus how far AddressCounter
                        // has moved from the start. A 196608-byte firmware read makes 384 requests
                        // of 512 bytes.
                        numBytesToSend = d3FileReadControl.FileLength - (d3FileReadControl.AddressCounter - d3FileReadControl.AddressStartCount);
                        if (numBytesToSend > 512)
                            numBytesToSend = 512;
                    }

                    // Zero remaining means the whole file is in FileBytes; the next call reports
                    // it.
                    if (numBytesToSend != 0)
                    {
                        SendFileReadPacket(d3FileReadControl.FileIndex, d3FileReadControl.AddressCounter, (ushort)(numBytesToSend));
                        d3FileReadControl.CurrentState = D3_FILE_READ_STATE.WAIT_FOR_RESPONSE;
                        d3FileReadControl.ResendTimeout.Reset();
                        d3FileReadControl.ResendTimeout.Start();
                    }
                    else
                        d3FileReadControl.CurrentState = D3_FILE_READ_STATE.FINISH_READING;
                    break;
                case D3_FILE_READ_STATE.WAIT_FOR_RESPONSE:
                    // Checked only when this method runs, so a timeout is noticed at the first
                    // status packet after 500 ms. It only marks DO_RESEND; the request is sent
                    // again on the tick after that.
                    if (d3FileReadControl.ResendTimeout.ElapsedMilliseconds > 500)
                    {
                        // ResendCount counts resends already sent. Once it exceeds 20, the next
                        // timeout fails the read with a message reporting 21 resends.
                        if (d3FileReadControl.ResendCount > 20)
                        {
                            msg = string.Format("File Read: Packet Timeout after {0} resends", d3FileReadControl.ResendCount);

                            //Prevent the same message in a row from clouding the result.
                            if (msg != fileUpdateStatus)
                            {
                                fileUpdateStatus = msg;
                                NotifyPropertyChanged("FileUpdateStatus");
                            }

                            d3FileReadControl.ErrorMessage = string.Format("Timeout after {0} resends", d3FileReadControl.ResendCount);
                            d3FileReadControl.CurrentState = D3_FILE_READ_STATE.ERROR;
                        }
                        else
                        {
                            d3FileReadControl.CurrentState = D3_FILE_READ_STATE.DO_RESEND;
                        }
                    }
                    break;
                case D3_FILE_READ_STATE.DO_RESEND:
                    d3FileReadControl.ResendCount++;
                    d3FileReadControl.CurrentState = D3_FILE_READ_STATE.WAIT_FOR_RESPONSE;
                    // Rebuilds the same request from the current address with the SEND_NEXT_PACKET
                    // length rule: 8 bytes before the header is known, otherwise the remainder
                    // capped at 512.
                    SendFileReadPacket(d3FileReadControl.FileIndex, d3FileReadControl.AddressCounter, (ushort)(d3FileReadControl.FileLength == 0 ? 8 :
                        Math.Min(512, d3FileReadControl.FileLength - (d3FileReadControl.AddressCounter - d3FileReadControl.AddressStartCount))));

                    //Pet the watchdog timer again
                    d3FileReadControl.ResendTimeout.Reset();
                    d3FileReadControl.ResendTimeout.Start();
                    break;
                case D3_FILE_READ_STATE.FINISH_READING:
                    // Without verification the read simply succeeds. With verification, the bytes
                    // read must match the last write's FileBytes in count and at every position,
                    // and the first differing index is reported.
                    Device.FILE_VERIFICATION_RESULT verifyResult = Device.FILE_VERIFICATION_RESULT.NotRun;
                    if (d3FileReadControl.DoVerify)
                    {
                        verifyResult = FILE_VERIFICATION_RESULT.Passed;
                        msg = "Verified Successfully!";
                        if (d3FileUpdateControl.FileBytes != null)
                        {
                            if (d3FileReadControl.FileBytes != null)
                            {
                                if (d3FileReadControl.FileBytes.Count != d3FileUpdateControl.FileBytes.Length)
                                {
                                    verifyResult = FILE_VERIFICATION_RESULT.Failed;
                                    msg = string.Format("Verify Fail:  File size mismatch.  Wrote {0}bytes, Read {1}bytes",
                                        d3FileUpdateControl.FileBytes.Length, d3FileReadControl.FileBytes.Count);
                                }
                                else
                                {
                                    // The queue is copied to an array once so bytes can be
                                    // compared by index.
                                    byte[] readCheckBytes = d3FileReadControl.FileBytes.ToArray();
                                    for (int i = 0; i < d3FileUpdateControl.FileBytes.Length; i++)
                                    {
                                        // Only the first mismatch is reported, and its address is
                                        // an index into the written payload, not a module address;
                                        // e.g. 'Verify failed at address 300, wrote 5A read FF'.
                                        if (readCheckBytes[i] != d3FileUpdateControl.FileBytes[i])
                                        {
                                            verifyResult = FILE_VERIFICATION_RESULT.Failed;
                                            msg = string.Format("Verify failed at address {0}, wrote {1:X2} read {2:X2}",
                                                i, d3FileUpdateControl.FileBytes[i], readCheckBytes[i]);
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                verifyResult = FILE_VERIFICATION_RESULT.Failed;
                                msg = string.Format("Read failed");
                            }
                        }
                        else
                        {
                            verifyResult = FILE_VERIFICATION_RESULT.Failed;
                            msg = string.Format("Write failed.");
                        }
                    }
                    else
                        msg = string.Format("Read {0} successful.", d3FileReadControl.FileIndex.ToString());

                    //Prevent the same message in a row from clouding the result.
                    if (msg != fileUpdateStatus)
                    {
                        fileUpdateStatus = msg;
                        NotifyPropertyChanged("FileUpdateStatus");
                    }
                    // Set before the event is raised, so a FileReadDone handler already sees the
                    // reader idle.
                    d3FileReadControl.CurrentState = D3_FILE_READ_STATE.DONE;

                    OnFileReadDone(this.MAC, true, verifyResult, d3FileReadControl.FileBytes.ToArray(), msg);
                    break;
                case D3_FILE_READ_STATE.ERROR:
                    // On this path the event is raised before FileUpdateStatus changes.
                    OnFileReadDone(this.MAC, false, FILE_VERIFICATION_RESULT.Failed, null,
                        d3FileReadControl.ErrorMessage);
                    if (d3FileReadControl.ErrorMessage != null)
                        msg = string.Format("Error:  {0}", d3FileReadControl.ErrorMessage);
                    else
                        msg = string.Format("Error:  Unknown.");

                    //Prevent the same message in a row from clouding the result.
                    if (msg != fileUpdateStatus)
                    {
                        fileUpdateStatus = msg;
                        NotifyPropertyChanged("FileUpdateStatus");
                    }

                    // DONE is idle; later ticks do nothing until ReadD3File starts another read.
                    d3FileReadControl.CurrentState = D3_FILE_READ_STATE.DONE;
                    break;
                case D3_FILE_READ_STATE.DONE:
                    break;
            }

            if (d3FileReadControl.CurrentState == D3_FILE_READ_STATE.FINISH_READING)
                return true;
            
            return false;
        }

        /// <summary>
        /// Builds the 7-byte request: opcode 2, file index, 24-bit big-endian address, 16-bit
        /// big-endian count. Address 174080 (0x02A800) with 512 bytes gives 02 idx 02 A8 00 02 00.
        /// Address bits above 23 are dropped by the byte casts.
        /// </summary>
        protected void SendFileReadPacket(MTDefines.FILE fileType, uint addr, ushort numBytes)
        {
            Queue<byte> fileReadPacket = new Queue<byte>();
            fileReadPacket.Enqueue((byte)2);
            fileReadPacket.Enqueue((byte)fileType);
            fileReadPacket.Enqueue((byte)(addr >> 16));
            fileReadPacket.Enqueue((byte)(addr >> 8));
            fileReadPacket.Enqueue((byte)(addr & 0x00FF));
            fileReadPacket.Enqueue((byte)(numBytes >> 8));
            fileReadPacket.Enqueue((byte)(numBytes & 0xFF));
            SendSynevelPacket(fileReadPacket.ToArray());
        }
        #endregion

        #region File Write Methods

        /// <summary>
        /// Returns a copy of the struct; its FileBytes and CurrentPacket arrays are the same
        /// instances.
        /// </summary>
        public D3FileProgramming D3FileUpdateControl
        {
            get { return d3FileUpdateControl; }
        }

        /// <summary>
        /// Setting it to false makes ParsePacket tick the write machine with whatever
        /// d3FileUpdateControl holds.
        /// </summary>
        public bool ProgramD3FileDone
        {
            get { return programD3FileDone; }
            set { programD3FileDone = value; }
        }

        public void OnFileWriteDone(MAC macAddress, bool success, string message)
        {
            if (FileWriteDone != null)
                FileWriteDone(macAddress, success, message);
        }

        /// <summary>
        /// Reads a versioned D3 file header: byte 0 version, byte 1 header size, bytes 2..5
        /// big-endian total length, bytes 6..7 checksum, then tag/length/value records up to the
        /// header size. PAD tags are skipped, END stops tag handling, and each complete record goes
        /// to ProcessD3FileHeaderTags. Returns true only when the file's class equals the class the
        /// module reported.
        /// </summary>
        protected bool ParseD3File(byte[] fileBytes)
        {
            TAG_STATE current_state = TAG_STATE.LOOKING_FOR_TAG;

            //Does this file have a header.
            byte headerVersion = fileBytes[0];
            d3FileHeaderSize = fileBytes[1];

            d3FileLength = (uint)((fileBytes[2] << 24));
            d3FileLength += (uint)((fileBytes[3] << 16));
            d3FileLength += (uint)((fileBytes[4] << 8));
            d3FileLength += ((fileBytes[5]));

            ushort checksum = (ushort)(fileBytes[6] << 8);
            checksum += fileBytes[7];

            //Copy file header tags into their own array.
            byte[] headerTags = new byte[d3FileHeaderSize - 8];
            // Only the bytes after the 8-byte preamble and inside the declared header size are
            // scanned, so a header size of 40 gives 32 tag bytes.
            Array.Copy(fileBytes, 8, headerTags, 0, d3FileHeaderSize - 8);

            d3FileDeviceDescriptor = "";
            d3FileDeviceClass = MTDefines.DEVICE_CLASS.UNDEFINED;
            MTDefines.TAGS currentTag = MTDefines.TAGS.PAD_TAG;

            int tagLength = 0;
            Queue<byte> TagBytes = new Queue<byte>();
            //Parse and process header tags.
            foreach (byte data in headerTags)
            {
                switch (current_state)
                {
                    case TAG_STATE.LOOKING_FOR_TAG:
                        currentTag = (MTDefines.TAGS)data;
                        if (currentTag == MTDefines.TAGS.PAD_TAG)
                            current_state = TAG_STATE.LOOKING_FOR_TAG;
                        else if (currentTag == MTDefines.TAGS.END_TAG)
                            current_state = TAG_STATE.STOP_TAG_PROCESS;
                        else
                            current_state = TAG_STATE.LOOKING_FOR_LENGTH;
                        break;
                    case TAG_STATE.LOOKING_FOR_LENGTH:
                        tagLength = data;
                        TagBytes = new Queue<byte>();
                        current_state = TAG_STATE.RETRIEVING_DATA;
                        break;
                    // A record is passed on only once its declared number of data bytes has been
                    // collected.
                    case TAG_STATE.RETRIEVING_DATA:
                        TagBytes.Enqueue(data);
                        tagLength--;

                        if (tagLength == 0)
                        {
                            ProcessD3FileHeaderTags(currentTag, TagBytes.ToArray());
                            current_state = TAG_STATE.LOOKING_FOR_TAG;
                        }
                        break;
                    // After END, every remaining header byte is ignored.
                    case TAG_STATE.STOP_TAG_PROCESS:
                        break;
                }
            }

            if (deviceIDAndStatus.DeviceClass != d3FileDeviceClass)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only DEVICE_CLASS is read: the first data byte is the class, and each following byte
        /// becomes one character of the descriptor. Virtual so a derived class can read more tags.
        /// An override without this case makes ParseD3File accept files only for UNDEFINED modules.
        /// </summary>
        public virtual void ProcessD3FileHeaderTags(MTDefines.TAGS currentTag, byte[] tagData)
        {
            switch (currentTag)
            {
                case MTDefines.TAGS.DEVICE_CLASS:
                    int tagByte = 0;
                    d3FileDeviceDescriptor = "";
                    d3FileDeviceClass = MTDefines.DEVICE_CLASS.UNDEFINED;

                    foreach (byte data in tagData)
                    {
                        if (tagByte == 0)
                        {
                            d3FileDeviceClass = (MTDefines.DEVICE_CLASS)data;
                        }
                        else
                        {
                            d3FileDeviceDescriptor += string.Format("{0}", (char)data);
                        }

                        tagByte++;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Checks one FILE_WRITE_RESPONSE against the write in progress; the layout matches a read
        /// response. A wrong opcode, file or address ends the write with ERROR. An error status bit
        /// asks for a RETRY of the whole file instead, until RetryCount exceeds 10. Only a clean
        /// response advances the address and sends the next chunk at once. ERROR and RETRY are
        /// acted on at the next status-packet tick.
        /// </summary>
        protected void ProcessFileWriteResponse(byte[] fileWriteResponsePacket)
        {
            Queue<byte> packetBytes = new Queue<byte>(fileWriteResponsePacket);
            uint bytesWritten = 0;
            byte response = packetBytes.Dequeue();                  //Packet Opcode

            if (response != (int)MTDefines.OPCODE.FILE_WRITE_RESPONSE)
            {
                d3FileUpdateControl.ErrorMessage = String.Format("File Write Response:  Opcode did not match.");
                d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.ERROR;
                return;
            }

            response = packetBytes.Dequeue();
            if (response != (byte)d3FileUpdateControl.FileType)
            {
                d3FileUpdateControl.ErrorMessage = String.Format("File Write Response:  FILE_SEL index did not match.");
                d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.ERROR;
                return;
            }
            uint startAddress = 0;
            startAddress += (uint)packetBytes.Dequeue() << 16;
            startAddress += (uint)packetBytes.Dequeue() << 8;
            startAddress += packetBytes.Dequeue();
            if (startAddress != d3FileUpdateControl.AddressCounter)
            {
                d3FileUpdateControl.ErrorMessage = String.Format("File Write Response:  Write start address did not match.");
                d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.ERROR;
                return;
            }

            bytesWritten += (uint)packetBytes.Dequeue() << 8;
            bytesWritten += packetBytes.Dequeue();

            byte statusCode = packetBytes.Dequeue();
            if ((statusCode & (byte)FILE_WRITE_RESPONSE_STATUS_CODE.ADDRESS_ERROR) > 0)
            {
                d3FileUpdateControl.ErrorMessage = String.Format("File Write Response:  Write start address invalid.");
                // RetryCount counts restarts already done, so the error response that arrives when
                // it is 11, the twelfth overall, ends the write.
                if (d3FileUpdateControl.RetryCount > 10)
                    d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.ERROR;
                else
                    d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.RETRY;
            }
            else if ((statusCode & (byte)FILE_WRITE_RESPONSE_STATUS_CODE.UNKNOWN_FILE) > 0)
            {
                d3FileUpdateControl.ErrorMessage = String.Format("File Write Response:  Unknown file error.");
                if (d3FileUpdateControl.RetryCount > 10)
                    d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.ERROR;
                else
                    d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.RETRY;
            }
            else if ((statusCode & (byte)FILE_WRITE_RESPONSE_STATUS_CODE.DEVICE_ERROR) > 0)
            {
                d3FileUpdateControl.ErrorMessage = String.Format("File Write Response:  Device Error.");
                if (d3FileUpdateControl.RetryCount > 10)
                    d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.ERROR;
                else
                    d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.RETRY;
            }
            else if ((statusCode & (byte)FILE_WRITE_RESPONSE_STATUS_CODE.READBACK_FAILED) > 0)
            {
                d3FileUpdateControl.ErrorMessage = String.Format("File Write Response:  Readback failed.");
                if (d3FileUpdateControl.RetryCount > 10)
                    d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.ERROR;
                else
                    d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.RETRY;
            }
            else
            {
                // Advances by the count the module reports, so a partial write continues from
                // where the module stopped.
                d3FileUpdateControl.AddressCounter += bytesWritten;
                d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
                ProgramD3FileDoWork();
            }
        }

        /// <summary>
        /// Starts writing a file image. It does nothing while a write or read is still active. A
        /// file that ProgramD3FileSetup rejects is only marked ERROR: programD3FileDone stays true,
        /// so the machine is never ticked, no event is raised and FileUpdateStatus is unchanged. An
        /// accepted file sends its first chunk at once.
        /// </summary>
        public void ProgramD3File(byte[] d3FileBytes, bool doVerify)
        {

            if (programD3FileDone && d3FileReadControl.CurrentState == D3_FILE_READ_STATE.DONE)
            {
                if (!ProgramD3FileSetup(d3FileBytes))
                {
                    d3FileUpdateControl.ErrorMessage = "Invalid file type.";
                    d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.ERROR;
                }
                else
                {
                    // Setup must come first, because it builds the d3FileUpdateControl that the
                    // worker and DoWork use.
                    ProgramD3FileInitializeWorker(doVerify);

                    ProgramD3FileDoWork();
                }
            }
        }

        /// <summary>
        /// Advances the write state machine one step. It runs after each clean write response, and
        /// on each ID_STATUS or qualifying IDENTIFICATION packet while programD3FileDone is false.
        /// Chunks are up to 1024 bytes, and each waits 5000 ms before a resend. RETRY rewinds to
        /// the start and leaves the send to the next tick. FINISH_PROGRAMMING and ERROR end the
        /// write, raise FileWriteDone and set programD3FileDone.
        /// </summary>
        protected void ProgramD3FileDoWork()
        {
            string msg = string.Format("Unknown update status.");
            if (!programD3FileDone)
            {
                switch (d3FileUpdateControl.CurrentState)
                {
                    case D3_PROGRAM_STATE.SEND_NEXT_PACKET:
                        // Bytes left are the payload length minus progress from the start address,
                        // so a 3000-byte payload goes out as 1024, 1024 and 952 bytes.
                        uint bytesRemaining = ((uint)d3FileUpdateControl.FileBytes.Length - (d3FileUpdateControl.AddressCounter - d3FileUpdateControl.AddressStartCounter));

                        // 'Starting update.' is posted at offset zero, which also happens after
                        // every RETRY rewind.
                        if ((d3FileUpdateControl.AddressCounter - d3FileUpdateControl.AddressStartCounter) == 0)
                        {
                            msg = string.Format("Starting update.");
                            if (msg != fileUpdateStatus)
                            {
                                fileUpdateStatus = msg;
                                NotifyPropertyChanged("FileUpdateStatus");
                            }
                        }

                        if (bytesRemaining != 0)
                        {
                            uint numBytesToSend = (bytesRemaining > 1024) ? 1024 : bytesRemaining;
                            d3FileUpdateControl.CurrentPacket = new byte[numBytesToSend];
                            // The chunk is copied into CurrentPacket, so a resend repeats exactly
                            // the same bytes.
                            Array.Copy(d3FileUpdateControl.FileBytes, d3FileUpdateControl.AddressCounter - d3FileUpdateControl.AddressStartCounter, d3FileUpdateControl.CurrentPacket, 0, numBytesToSend);
                            d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.WAIT_FOR_RESPONSE;
                            d3FileUpdateControl.ResendCount = 0;
                            SendFileWritePacket(d3FileUpdateControl.FileType, d3FileUpdateControl.AddressCounter, d3FileUpdateControl.CurrentPacket);
                            programD3FilePacketTimeout.Reset();
                            programD3FilePacketTimeout.Start();
                        }
                        else
                        {
                            d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.FINISH_PROGRAMMING;
                        }
                        break;
                    case D3_PROGRAM_STATE.WAIT_FOR_RESPONSE:
                        // Checked only on ticks, so a reply later than five seconds is noticed at
                        // the next status packet. The resend itself happens on the tick after
                        // that.
                        if (programD3FilePacketTimeout.ElapsedMilliseconds > 5000)
                        {
                            // The write fails on the timeout that follows the 21st resend of the
                            // same chunk.
                            if (d3FileUpdateControl.ResendCount > 20)
                            {
                                msg = string.Format("Packet Timeout after {0} resends", d3FileUpdateControl.ResendCount);

                                //Prevent the same message in a row from clouding the result.
                                if (msg != fileUpdateStatus)
                                {
                                    fileUpdateStatus = msg;
                                    NotifyPropertyChanged("FileUpdateStatus");
                                }

                                d3FileUpdateControl.ErrorMessage = string.Format("Timeout after {0} resends", d3FileUpdateControl.ResendCount);
                                d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.ERROR;
                            }
                            else
                            {
                                d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.DO_RESEND;
                            }
                        }
                        break;
                    case D3_PROGRAM_STATE.DO_RESEND:
                        d3FileUpdateControl.ResendCount++;
                        Console.WriteLine("Doing resend number {0}", d3FileUpdateControl.ResendCount);
                        d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.WAIT_FOR_RESPONSE;
                        SendFileWritePacket(d3FileUpdateControl.FileType, d3FileUpdateControl.AddressCounter, d3FileUpdateControl.CurrentPacket);

                        //Pet the watchdog timer again
                        programD3FilePacketTimeout.Reset();
                        programD3FilePacketTimeout.Start();
                        break;
                    case D3_PROGRAM_STATE.FINISH_PROGRAMMING:
                        msg = string.Format("Programming Complete.");
                        if (msg != fileUpdateStatus)
                        {
                            fileUpdateStatus = msg;
                            NotifyPropertyChanged("FileUpdateStatus");
                        }
                        // Verification starts a fresh read of the same file from the write's start
                        // address. Its result comes later through FileReadDone, while
                        // FileWriteDone below reports the write as successful either way.
                        if (programFileFlags.doVerify)
                            ReadD3File(d3FileUpdateControl.FileType, d3FileUpdateControl.AddressStartCounter, true);

                        // Set before FileWriteDone is raised. A verifying read, if one started,
                        // still keeps ProgramD3File from accepting a new write until that read is
                        // done.
                        programD3FileDone = true;

                        OnFileWriteDone(this.MAC, true, "File Written Successfully.");
                        break;
                    case D3_PROGRAM_STATE.RETRY:
                        d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
                        // A retry sends the whole file again from its start, not just the failed
                        // chunk.
                        d3FileUpdateControl.AddressCounter = d3FileUpdateControl.AddressStartCounter;
                        d3FileUpdateControl.RetryCount++;

                        Console.WriteLine("Retry #{0} for module {1}", d3FileUpdateControl.RetryCount, Utils.MakeMACStr(deviceIDAndStatus.Mac.Bytes));
                        break;
                    case D3_PROGRAM_STATE.ERROR:
                        // On this path FileWriteDone is raised before FileUpdateStatus changes.
                        OnFileWriteDone(this.MAC, false, d3FileUpdateControl.ErrorMessage);
                        if (d3FileUpdateControl.ErrorMessage != null)
                            msg = string.Format("Error:  {0}", d3FileUpdateControl.ErrorMessage);
                        else
                            msg = string.Format("Error:  Unknown.");

                        //Prevent the same message in a row from clouding the result.
                        if (msg != fileUpdateStatus)
                        {
                            fileUpdateStatus = msg;
                            NotifyPropertyChanged("FileUpdateStatus");
                        }

                        programD3FileDone = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Marks a write as active so ParsePacket starts ticking it. It sends nothing itself, so
        /// helpers that do not then call ProgramD3FileDoWork send their first chunk on the next
        /// status packet. The stopwatch is reset and stays stopped until a chunk goes out.
        /// </summary>
        protected void ProgramD3FileInitializeWorker(bool doVerify)
        {
            if (programD3FilePacketTimeout == null)
                programD3FilePacketTimeout = new Stopwatch();
            programD3FilePacketTimeout.Reset();
            programFileFlags.doVerify = doVerify;
            programD3FileDone = false;
        }

        /// <summary>
        /// Turns a raw image into a write payload and target file. With more than two bytes, a
        /// first byte of 0x10 marks a tagged D3 file; otherwise the first ten bytes are read as a
        /// text signature. Images of two bytes or fewer are written unchanged. Returns false for a
        /// D3 file made for another device class, a signed image whose sizes do not add up, or an
        /// unknown signature.
        /// </summary>
        protected bool ProgramD3FileSetup(byte[] fileBytes)
        {
            if (fileBytes.Length > 2)
            {
                Queue<byte> headerBytes = new Queue<byte>(fileBytes);
                if(fileBytes[0] == 0x10)
                {
                    if (!ParseD3File(fileBytes))
                        return false;

                    d3FileUpdateControl = new D3FileProgramming();

                    d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
                    d3FileUpdateControl.FileType = MTDefines.FILE.PRIMARY_FIRMWARE_DEFAULT;

                    d3FileUpdateControl.AddressCounter = 0;
                    d3FileUpdateControl.AddressStartCounter = 0x00;
                    d3FileUpdateControl.RetryCount = 0;

                    // Sends the bytes from the header size up to the length in the header: header
                    // 64 and length 2112 give a 2048-byte payload. Bytes past that length are left
                    // out.
                    d3FileUpdateControl.FileBytes = new byte[d3FileLength - d3FileHeaderSize];
                    Array.Copy(fileBytes, d3FileHeaderSize, d3FileUpdateControl.FileBytes, 0, d3FileLength - d3FileHeaderSize);
                    return true;
                }
                else
                {
                    // Each of the first ten bytes becomes one character, and the signature only
                    // has to contain the keyword.
                    string imageSignature;
                    imageSignature = "";
                    for (int i = 0; i < 10; i++)
                        imageSignature += string.Format("{0}", (char)headerBytes.Dequeue());
                    if (imageSignature.Contains("Bootloader"))
                    {
                        UInt32 locationOfGARFIELD;
                        UInt32 locationOfNode;
                        UInt32 length;
                        // Two big-endian 32-bit section sizes follow the signature, and together
                        // they must equal the bytes left after these 18 leading bytes.
                        locationOfGARFIELD = (uint)(headerBytes.Dequeue() << 24);
                        locationOfGARFIELD += (uint)(headerBytes.Dequeue() << 16);
                        locationOfGARFIELD += (uint)(headerBytes.Dequeue() << 8);
                        locationOfGARFIELD += headerBytes.Dequeue();
                        locationOfNode = (uint)(headerBytes.Dequeue() << 24);
                        locationOfNode += (uint)(headerBytes.Dequeue() << 16);
                        locationOfNode += (uint)(headerBytes.Dequeue() << 8);
                        locationOfNode += headerBytes.Dequeue();
                        length = locationOfGARFIELD + locationOfNode;
                        if (length != headerBytes.Count)
                        {
                            return false;
                        }
                        d3FileUpdateControl = new D3FileProgramming();

                        d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
                        d3FileUpdateControl.FileType = MTDefines.FILE.PRIMARY_FIRMWARE_DEFAULT;

                        d3FileUpdateControl.AddressCounter = 0;
                        d3FileUpdateControl.AddressStartCounter = 0x00;
                        d3FileUpdateControl.RetryCount = 0;
                        // Lays the image out as the first section at 0, 0xFF fill up to 170 KiB
                        // (174080), then the second section at 174080. The total is 174080 plus
                        // the second section's size, so sections of 100000 and 20000 bytes give
                        // 194080 bytes with 74080 fill bytes.
                        length = locationOfGARFIELD + locationOfNode + (170 * 1024 - locationOfGARFIELD);
                        d3FileUpdateControl.FileBytes = new byte[length];
                        Array.Copy(headerBytes.ToArray(), 0, d3FileUpdateControl.FileBytes, 0, locationOfGARFIELD);
                        // The fill starts at the end of the first section and stops at 174080.
                        for (uint i = locationOfGARFIELD; i < 170 * 1024; i++)
                        {
                            d3FileUpdateControl.FileBytes[i] = 0xFF;
                        }
                        // Next is (the bootloader + secondary app)
                        Array.Copy(headerBytes.ToArray(), locationOfGARFIELD, d3FileUpdateControl.FileBytes, 170 * 1024, locationOfNode);
                        return true;
                    }
                    else if (imageSignature.Contains("Video"))
                    {
                        // 'Video' images carry two 32-bit values whose sum must equal the
                        // remaining byte count. The whole remainder is then written to
                        // SECONDARY_FIRMWARE.
                        UInt32 gammaStart, gammaEnd, totalLength;
                        gammaStart = (uint)(headerBytes.Dequeue() << 24);
                        gammaStart += (uint)(headerBytes.Dequeue() << 16);
                        gammaStart += (uint)(headerBytes.Dequeue() << 8);
                        gammaStart += headerBytes.Dequeue();
                        gammaEnd = (uint)(headerBytes.Dequeue() << 24);
                        gammaEnd += (uint)(headerBytes.Dequeue() << 16);
                        gammaEnd += (uint)(headerBytes.Dequeue() << 8);
                        gammaEnd += headerBytes.Dequeue();
                        totalLength = gammaStart + gammaEnd;
                        if (totalLength != headerBytes.Count)
                        {
                            return false;
                        }
                        d3FileUpdateControl = new D3FileProgramming();

                        d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
                        d3FileUpdateControl.FileType = MTDefines.FILE.SECONDARY_FIRMWARE;

                        d3FileUpdateControl.AddressCounter = 0;
                        d3FileUpdateControl.AddressStartCounter = 0x00;
                        d3FileUpdateControl.RetryCount = 0;
                        d3FileUpdateControl.FileBytes = headerBytes.ToArray();
                        // The checksum is only written to the console; nothing here sends it.
                        ushort checksum = Utils.CalculateChecksum(d3FileUpdateControl.FileBytes, d3FileUpdateControl.FileBytes.Length);
                        Console.WriteLine("D3 file checksum is {0:X4}.", checksum);
                        return true;
                    }
                }
            }
            else
            {
                // Images of two bytes or fewer are written as they are to the default primary
                // firmware file.
                d3FileUpdateControl = new D3FileProgramming();

                d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
                d3FileUpdateControl.FileType = MTDefines.FILE.PRIMARY_FIRMWARE_DEFAULT;

                d3FileUpdateControl.AddressCounter = 0;
                d3FileUpdateControl.AddressStartCounter = 0x00;
                d3FileUpdateControl.RetryCount = 0;

                d3FileUpdateControl.FileBytes = fileBytes;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Packet layout: opcode 3, file index, 24-bit big-endian address, 16-bit big-endian data
        /// length, one zero byte, then the data. The header is 8 bytes, so a full 1024-byte chunk
        /// makes a 1032-byte packet.
        /// </summary>
        protected void SendFileWritePacket(MTDefines.FILE fileType, uint addr, byte[] packetBytes)
        {
            Queue<byte> filewritePacket = new Queue<byte>();
            filewritePacket.Enqueue((byte)3);       //OPCode
            filewritePacket.Enqueue((byte)fileType);
            filewritePacket.Enqueue((byte)(addr >> 16));
            filewritePacket.Enqueue((byte)(addr >> 8));
            filewritePacket.Enqueue((byte)(addr & 0x00FF));
            filewritePacket.Enqueue((byte)(packetBytes.Length >> 8));
            filewritePacket.Enqueue((byte)(packetBytes.Length & 0x00FF));
            filewritePacket.Enqueue(0);

            byte[] fullPacket = new byte[filewritePacket.Count + packetBytes.Length];
            Array.Copy(filewritePacket.ToArray(), fullPacket, filewritePacket.Count);
            Array.Copy(packetBytes, 0, fullPacket, filewritePacket.Count, packetBytes.Length);

            control.SendSynevelPacket(deviceIDAndStatus.Mac, fullPacket);
        }
        #endregion

        #region SPI Transfer Methods

        /// <summary>
        /// Accepts a SYNCHRONOUS_SERIAL_RESPONSE only if it echoes the serial control byte and
        /// exactly the number of bits just sent. A mismatch sets ERROR, which SPITransferDoWork
        /// reports only when it is next called. A match counts the bits and sends the next chunk at
        /// once.
        /// </summary>
        private void ProcessSPITransferResponse(byte[] packetData)
        {
            Queue<byte> packetBytes = new Queue<byte>(packetData);
            ushort bitsCaptured = 0;
            byte response = packetBytes.Dequeue();          //Packet Opcode

            if (response != (int)MTDefines.OPCODE.SYNCHRONOUS_SERIAL_RESPONSE)
            {
                spiTransferControl.ErrorMessage = String.Format("Synchronous Serial Response:  Opcode did not match.");
                spiTransferControl.CurrentState = SPI_TRANSFER_STATE.ERROR;
                return;
            }

            response = packetBytes.Dequeue();
            if (response != spiTransferControl.SerialControl)
            {
                spiTransferControl.ErrorMessage = String.Format("Synchronous Serial Response:  Serial Control did not match.");
                spiTransferControl.CurrentState = SPI_TRANSFER_STATE.ERROR;
                return;
            }

            bitsCaptured += (ushort)(packetBytes.Dequeue() << 8);
            bitsCaptured += packetBytes.Dequeue();
            if (bitsCaptured != spiTransferControl.BitsToTransfer)
            {
                spiTransferControl.ErrorMessage = String.Format("Synchronous Serial Response: Number of bits captured did not match number sent.");
                spiTransferControl.CurrentState = SPI_TRANSFER_STATE.ERROR;
                return;
            }

            spiTransferControl.BitsTransferred += bitsCaptured;
            spiTransferControl.CurrentState = SPI_TRANSFER_STATE.SEND_NEXT_PACKET;
            SPITransferDoWork();
        }

        /// <summary>
        /// Layout: opcode 18, serial control byte, 16-bit big-endian count, then the data bytes.
        /// The count is in bits, not bytes.
        /// </summary>
        protected void SendSPIPacket(byte serialControl, ushort numBits, byte[] packetBytes)
        {
            Queue<byte> spiPacket = new Queue<byte>();

            spiPacket.Enqueue((byte)18);                            // OPCode
            spiPacket.Enqueue(serialControl);
            spiPacket.Enqueue((byte)(numBits >> 8));
            spiPacket.Enqueue((byte)(numBits & 0x00FF));

            byte[] fullPacket = new byte[spiPacket.Count + packetBytes.Length];
            Array.Copy(spiPacket.ToArray(), fullPacket, spiPacket.Count);
            Array.Copy(packetBytes, 0, fullPacket, spiPacket.Count, packetBytes.Length);

            control.SendSynevelPacket(deviceIDAndStatus.Mac, fullPacket);
        }

        /// <summary>
        /// Starts an SPI stream of numBits taken from MOSI and sends the first chunk; it does
        /// nothing while a previous transfer is unfinished. The array reference is kept, not
        /// copied, so its contents must stay unchanged until the transfer ends.
        /// </summary>
        public void SPITransfer(byte controlBits, int numBits, byte[] MOSI)
        {
            if (spiTransferDone)
            {
                //Clear out the control structure.
                spiTransferControl = new SPITransferInfo();

                spiTransferControl.CurrentState = SPI_TRANSFER_STATE.SEND_NEXT_PACKET;
                spiTransferControl.SerialControl = controlBits;
                spiTransferControl.TotalNumberOfBits = numBits;
                spiTransferControl.BitsTransferred = 0;
                spiTransferControl.BitsToTransfer = 0;
                spiTransferControl.RetryCount = 0;

                spiTransferControl.FileBytes = MOSI;
                if (SPITransferPacketTimeout == null)
                    SPITransferPacketTimeout = new Stopwatch();
                SPITransferPacketTimeout.Reset();
                //Set inital variables.
                spiTransferDone = false;
                SPITransferDoWork();
            }
        }

        /// <summary>
        /// Advances the SPI state machine one step. ParsePacket never calls it, so it runs only
        /// from SPITransfer, ProcessSPITransferResponse or a derived class, and timeouts are
        /// checked only then. Completion sets spiTransferDone inside SEND_NEXT_PACKET. No event is
        /// raised on success or error; the result shows only in FileUpdateStatus.
        /// </summary>
        protected void SPITransferDoWork()
        {
            string msg = string.Format("Unknown update status.");
            if (!spiTransferDone)
            {
                switch (spiTransferControl.CurrentState)
                {
                    case SPI_TRANSFER_STATE.SEND_NEXT_PACKET:
                        int bitsRemaining = (spiTransferControl.TotalNumberOfBits - spiTransferControl.BitsTransferred);

                        // 'Starting update.' is posted only while no bits have been acknowledged
                        // yet.
                        if ((spiTransferControl.BitsTransferred == 0))
                        {
                            msg = string.Format("Starting update.");
                            if (msg != fileUpdateStatus)
                            {
                                fileUpdateStatus = msg;
                                NotifyPropertyChanged("FileUpdateStatus");
                            }
                        }

                        if (bitsRemaining > 0)
                        {
                            // Chunks are at most 11968 bits (1496 bytes), so 30000 bits go out as
                            // 11968, 11968 and 6064.
                            if (bitsRemaining > 11968)
                                spiTransferControl.BitsToTransfer = 11968;
                            else
                                spiTransferControl.BitsToTransfer = (ushort)(bitsRemaining);

                            // The byte count is the bit count divided by 8 with integer division,
                            // so 6064 bits copy 758 bytes.
                            int numBytesToSend = spiTransferControl.BitsToTransfer / 8;
                            spiTransferControl.CurrentPacket = new byte[numBytesToSend];
                            // The source offset is BitsTransferred / 8, which stays byte-aligned
                            // because every full chunk of 11968 bits is a multiple of 8.
                            Array.Copy(spiTransferControl.FileBytes, spiTransferControl.BitsTransferred / 8, spiTransferControl.CurrentPacket, 0, numBytesToSend);
                            spiTransferControl.CurrentState = SPI_TRANSFER_STATE.WAIT_FOR_RESPONSE;
                            spiTransferControl.ResendCount = 0;
                            SendSPIPacket(spiTransferControl.SerialControl, spiTransferControl.BitsToTransfer, spiTransferControl.CurrentPacket);
                            SPITransferPacketTimeout.Reset();
                            SPITransferPacketTimeout.Start();
                        }
                        else
                        {
                            spiTransferControl.CurrentState = SPI_TRANSFER_STATE.FINISH_PROGRAMMING;
                            msg = string.Format("Programming Complete.");
                            if (msg != fileUpdateStatus)
                            {
                                fileUpdateStatus = msg;
                                NotifyPropertyChanged("FileUpdateStatus");
                            }
                            spiTransferDone = true;
                        }
                        break;
                    case SPI_TRANSFER_STATE.WAIT_FOR_RESPONSE:
                        if (SPITransferPacketTimeout.ElapsedMilliseconds > 5000)
                        {
                            if (spiTransferControl.ResendCount > 20)
                            {
                                msg = string.Format("Packet Timeout after {0} resends", spiTransferControl.ResendCount);

                                //Prevent the same message in a row from clouding the result.
                                if (msg != fileUpdateStatus)
                                {
                                    fileUpdateStatus = msg;
                                    NotifyPropertyChanged("FileUpdateStatus");
                                }

                                spiTransferControl.ErrorMessage = string.Format("Timeout after {0} resends", spiTransferControl.ResendCount);
                                spiTransferControl.CurrentState = SPI_TRANSFER_STATE.ERROR;
                            }
                            else
                            {
                                spiTransferControl.CurrentState = SPI_TRANSFER_STATE.DO_RESEND;

                            }
                        }
                        break;
                    case SPI_TRANSFER_STATE.DO_RESEND:
                        spiTransferControl.ResendCount++;
                        Console.WriteLine("Doing resend number {0}", spiTransferControl.ResendCount);
                        spiTransferControl.CurrentState = SPI_TRANSFER_STATE.WAIT_FOR_RESPONSE;
                        SendSPIPacket(spiTransferControl.SerialControl, spiTransferControl.BitsToTransfer, spiTransferControl.CurrentPacket);

                        //Pet the watchdog timer again
                        SPITransferPacketTimeout.Reset();
                        SPITransferPacketTimeout.Start();
                        break;
                    case SPI_TRANSFER_STATE.RETRY:
                        spiTransferControl.CurrentState = SPI_TRANSFER_STATE.SEND_NEXT_PACKET;
                        spiTransferControl.BitsToTransfer = 0;
                        spiTransferControl.BitsTransferred = 0;
                        spiTransferControl.RetryCount++;

                        Console.WriteLine("Retry #{0} for module {1}", spiTransferControl.RetryCount, Utils.MakeMACStr(deviceIDAndStatus.Mac.Bytes));
                        break;
                    case SPI_TRANSFER_STATE.ERROR:
                        if (spiTransferControl.ErrorMessage != null)
                            msg = string.Format("Error:  {0}", spiTransferControl.ErrorMessage);
                        else
                            msg = string.Format("Error:  Unknown.");

                        //Prevent the same message in a row from clouding the result.
                        if (msg != fileUpdateStatus)
                        {
                            fileUpdateStatus = msg;
                            NotifyPropertyChanged("FileUpdateStatus");
                        }

                        spiTransferDone = true;
                        break;
                }
            }
        }
        #endregion

        #region D3 File Convenience Programs

        /// <summary>
        /// 16-bit ones' complement checksum. Big-endian byte pairs are summed, any carry out of 16
        /// bits is added back in, an odd last byte counts as the high byte of a final word, and the
        /// result is inverted. Bytes 12 34 56 sum to 0x1234 + 0x5600 = 0x6834, giving 0x97CB. The
        /// file builders run it with bytes 6 and 7 still zero, then store the result there.
        /// </summary>
        public ushort CalculateChecksum(byte[] buffer, int length)
        {
            int i = 0;
            uint sum = 0, data = 0;

            while (length > 1)
            {
                data = ((uint)buffer[i] << 8) | (buffer[i + 1] & 0xFFu);
                sum = sum + data;
                // End-around carry: 0xFFFF + 0x0002 = 0x10001 becomes 0x0001 + 1 = 0x0002.
                if ((sum & 0xFFFF0000) != 0)
                {
                    sum = sum & 0xFFFF;
                    sum++;
                }
                i = i + 2;
                length = length - 2;
            }

            if (length > 0)
            {
                sum += (uint)(buffer[i] << 8);
                if ((sum & 0xFFFF0000) != 0)
                {
                    sum = sum & 0xFFFF;
                    sum++;
                }
            }
            sum = ~sum;
            sum = sum & 0xFFFF;
            return (ushort)sum;
        }

        /// <summary>
        /// Arms an unverified write of twenty 0xFF bytes to the start of MODULE_ID.
        /// ProgramD3FileDoWork is not called here, so the first packet goes out on the next status
        /// packet.
        /// </summary>
        public void ClearEEPROM()
        {
            byte[] blankFile = new byte[20];
            for (int i = 0; i < blankFile.Length; i++)
                blankFile[i] = 0xFF;

            d3FileUpdateControl = new D3FileProgramming();

            d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
            d3FileUpdateControl.FileType = MTDefines.FILE.MODULE_ID;

            d3FileUpdateControl.AddressCounter = 0;
            d3FileUpdateControl.AddressStartCounter = 0x00;
            d3FileUpdateControl.RetryCount = 0;

            d3FileUpdateControl.FileBytes = blankFile;

            ProgramD3FileInitializeWorker(false);
        }


        /// <summary>
        /// Arms a write of four zero bytes to the start of LED_BOARD_INFO, which also starts on the
        /// next status packet. The new struct's defaults leave AddressStartCounter and RetryCount
        /// at zero.
        /// </summary>
        public void ClearLEDBoardInfo()
        {

            byte[] blankFile = new byte[4];

            //Clear out the control structure.
            d3FileUpdateControl = new D3FileProgramming();

            d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
            d3FileUpdateControl.FileType = MTDefines.FILE.LED_BOARD_INFO;

            d3FileUpdateControl.AddressCounter = 0;
            d3FileUpdateControl.FileBytes = blankFile;

            ProgramD3FileInitializeWorker(false);
        }

        /// <summary>
        /// Same as ClearLEDBoardInfo for any file index.
        /// </summary>
        public void ClearInfoFile(MTDefines.FILE fileType)
        {

            byte[] blankFile = new byte[4];

            //Clear out the control structure.
            d3FileUpdateControl = new D3FileProgramming();

            d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
            d3FileUpdateControl.FileType = fileType;

            d3FileUpdateControl.AddressCounter = 0;
            d3FileUpdateControl.FileBytes = blankFile;

            ProgramD3FileInitializeWorker(false);
        }
    
        /// <summary>
        /// Builds a CPAC configuration file in memory: the 8-byte preamble, MAC, three VOLTAGE
        /// tags, DC_BRIGHTNESS and TIMESTAMP, zero padding so the map starts at byte 256, then the
        /// map words. The header-size byte records where the tags end, before the padding, while
        /// the length field covers the whole file. Voltages are stored in tenths, so 4.5 V becomes
        /// 45, and values must stay at or below 25.5 V to fit the byte.
        /// </summary>
        public byte[] CreateCPACConfigLEDMAP(MAC mac, float redVoltage, float greenVoltage, float blueVoltage,
            byte redCurrentMultiplier, byte greenCurrentMultiplier, byte blueCurrentMultiplier, ushort[] mapShorts)
        {
            byte headerLength = 0x00;

            Queue<byte> hdr = new Queue<byte>();
            hdr.Enqueue(0x10);          //File Version
            hdr.Enqueue(0x00);          //Header Length in Bytes (will calculate later)
            hdr.Enqueue(0x00);          //File Length High Byte (will be calculated later)
            hdr.Enqueue(0x00);          //File Length Mid High Byte
            hdr.Enqueue(0x00);          //File Length Mid Low Byte
            hdr.Enqueue(0x00);          //File Length Low Byte
            hdr.Enqueue(0x00);          //Checksum High Byte
            hdr.Enqueue(0x00);          //Checksum Low Byte

            //MAC
            hdr.Enqueue((int)MTDefines.TAGS.MAC_SN);                                    //Tag
            hdr.Enqueue(6);                                                             //Tag Length
            hdr.Enqueue(mac.Bytes[0]);                                                  //First byte of MAC  
            hdr.Enqueue(mac.Bytes[1]);                                                  //Second Byte of MAC
            hdr.Enqueue(mac.Bytes[2]);                                                  //Third Byte of MAC
            hdr.Enqueue(mac.Bytes[3]);                                                  //Fourth byte of MAC
            hdr.Enqueue(mac.Bytes[4]);                                                  //Fifth byte of MAC
            hdr.Enqueue(mac.Bytes[5]);                                                  //Last byte of MAC

            //Voltages
            hdr.Enqueue((int)MTDefines.TAGS.VOLTAGE);                                   //Tag
            hdr.Enqueue(3);                                                             //Tag Length
            // Each VOLTAGE tag carries three bytes: the channel type in the high nibble, the
            // value, then a zero byte. ProcessLEDBoardInfoTag reads the same type nibble and
            // value.
            hdr.Enqueue((int)MT_VOLTAGE_TYPE.VRED << 4);                                //VRED
            hdr.Enqueue((byte)(redVoltage * 10));                                       //VRED Voltage
            hdr.Enqueue(0x00);                                                          //0x00
            hdr.Enqueue((int)MTDefines.TAGS.VOLTAGE);                                   //Tag
            hdr.Enqueue(3);                                                             //Tag Length
            hdr.Enqueue((int)MT_VOLTAGE_TYPE.VGREEN << 4);                              //VGREEN
            hdr.Enqueue((byte)(greenVoltage * 10));                                     //VGREEN Voltage
            hdr.Enqueue(0x00);                                                          //0x00
            hdr.Enqueue((int)MTDefines.TAGS.VOLTAGE);                                   //Tag
            hdr.Enqueue(3);                                                             //Tag Length
            hdr.Enqueue((int)MT_VOLTAGE_TYPE.VBLUE << 4);                               //VBLUE
            hdr.Enqueue((byte)(blueVoltage * 10));                                      //VBLUE Voltage
            hdr.Enqueue(0x00);                                                          //0x00

            //DC_Brightness
            hdr.Enqueue((int)MTDefines.TAGS.DC_BRIGHTNESS);                             //Tag
            hdr.Enqueue(4);                                                             //Tag Length
            hdr.Enqueue(0x10);                                                          //Driver Type
            hdr.Enqueue(redCurrentMultiplier);                                          //Red Current Multiplier
            hdr.Enqueue(greenCurrentMultiplier);                                        //Green Current Multiplier
            hdr.Enqueue(blueCurrentMultiplier);                                         //Blue Current Multiplier

            //Timestamp in local time
            uint time_stamp = CreateTimeStamp(DateTime.Now);
            hdr.Enqueue((int)MTDefines.TAGS.TIMESTAMP);                                 //Tag
            hdr.Enqueue(4);                                                             //Tag Length
            hdr.Enqueue((byte)(time_stamp >> 24));                                      //Timestamp first byte
            hdr.Enqueue((byte)(time_stamp >> 16));                                      //Timestamp second byte
            hdr.Enqueue((byte)(time_stamp >> 8));                                       //Timestamp third byte
            hdr.Enqueue((byte)(time_stamp));                                            //Timestamp last byte

            //Add padding between the header and the configuration to start location on a 256 byte boundary.
            headerLength = (byte)(hdr.Count);
            // Padding puts the map at byte 256 whatever the tag sizes, as long as the tags fit
            // below it.
            while (hdr.Count < 256)
                hdr.Enqueue(0);

            //Add in LED Center Positions information
            for (int i = 0; i < mapShorts.Length; i++)
                Utils.EnqueueUint16(hdr, mapShorts[i]);

            byte[] ledMapFile = hdr.ToArray();

            ledMapFile[1] = headerLength;

            // Written after the padding and map are added, so the big-endian length covers the
            // whole file.
            ledMapFile[2] = (byte)(ledMapFile.Length >> 24);
            ledMapFile[3] = (byte)(ledMapFile.Length >> 16);
            ledMapFile[4] = (byte)(ledMapFile.Length >> 8);
            ledMapFile[5] = (byte)(ledMapFile.Length & 0xFF);

            //Calculate checksum and add to file.
            ushort checksum = CalculateChecksum(ledMapFile, ledMapFile.Length);
            ledMapFile[6] = (byte)(checksum >> 8);
            ledMapFile[7] = (byte)(checksum & 0xFF);

            return ledMapFile;
        }

        /// <summary>
        /// Builds a header-only identity file: the preamble, then MAC_SN, TIMESTAMP and a
        /// DEVICE_TYPE tag holding the name one byte per character. With no body, the header-size
        /// byte and the length field both hold the full file length. The timestamp and checksum
        /// come from the Utils methods, whereas CreateGarfieldID uses this class's own.
        /// </summary>
        public byte[] CreatePACID(string pacName, MAC mac)
        {
            Queue<byte> hdr = new Queue<byte>();
            hdr.Enqueue((byte)PAC_ID_CONSTANTS.FILE_VER);          //Header version
            hdr.Enqueue(0x00);          //Header Length in Bytes (will calculate later)
            hdr.Enqueue(0x00);          //File Length High Byte (will be calculated later)
            hdr.Enqueue(0x00);          //File Length Mid High Byte
            hdr.Enqueue(0x00);          //File Length Mid Low Byte
            hdr.Enqueue(0x00);          //File Length Low Byte
            hdr.Enqueue(0x00);          //Checksum High Byte
            hdr.Enqueue(0x00);          //Checksum Low Byte
            hdr.Enqueue((int)MTDefines.TAGS.MAC_SN);
            hdr.Enqueue(6);

            hdr.Enqueue(mac.Bytes[0]);
            hdr.Enqueue(mac.Bytes[1]);
            hdr.Enqueue(mac.Bytes[2]);
            hdr.Enqueue(mac.Bytes[3]);
            hdr.Enqueue(mac.Bytes[4]);
            hdr.Enqueue(mac.Bytes[5]);

            //Timestamp in local time
            uint time_stamp = Utils.CreateTimeStamp(DateTime.Now);
            hdr.Enqueue((int)MTDefines.TAGS.TIMESTAMP);
            hdr.Enqueue(4);
            hdr.Enqueue((byte)(time_stamp >> 24));
            hdr.Enqueue((byte)(time_stamp >> 16));
            hdr.Enqueue((byte)(time_stamp >> 8));
            hdr.Enqueue((byte)(time_stamp));

            //Build Type
            hdr.Enqueue((int)MTDefines.TAGS.DEVICE_TYPE);
            string build_type = pacName;
            // The length and every character are each cast to a single byte.
            hdr.Enqueue((byte)build_type.Length);
            foreach (char ch in build_type.ToCharArray())
                hdr.Enqueue((byte)(ch));

            byte[] pacIdFile = hdr.ToArray();

            pacIdFile[1] = (byte)(pacIdFile.Length);   //Header size in bytes.

            pacIdFile[2] = (byte)(pacIdFile.Length >> 24);
            pacIdFile[3] = (byte)(pacIdFile.Length >> 16);
            pacIdFile[4] = (byte)(pacIdFile.Length >> 8);
            pacIdFile[5] = (byte)(pacIdFile.Length & 0xFF);
            ushort checksum = Utils.CalculateChecksum(pacIdFile, pacIdFile.Length);
            pacIdFile[6] = (byte)(checksum >> 8);
            pacIdFile[7] = (byte)(checksum & 0xFF);
            return pacIdFile;
        }

        /// <summary>
        /// Packs a time into 32 bits: years since 2000 in bits 26..31 (0..63), month in 22..25, day
        /// in 17..21, hour in 12..16, minute in 6..11, second in 0..5. Years before 2000 are not
        /// offset; the mask keeps them modulo 64. For 13:05:09 the low 17 bits are (13 &lt;&lt; 12)
        /// | (5 &lt;&lt; 6) | 9 = 53577.
        /// </summary>
        public uint CreateTimeStamp(DateTime tm)
        {
            uint retVal = 0;
            uint year = (uint)tm.Year;

            if (year >= 2000)
                year -= 2000;

            retVal = ((year) & 0x3F) << 26;
            retVal |= (uint)((tm.Month & 0x0F) << 22);
            retVal |= (uint)((tm.Day & 0x1F) << 17);
            retVal |= (uint)((tm.Hour & 0x1F) << 12);
            retVal |= (uint)((tm.Minute & 0x3F) << 6);
            retVal |= (uint)((tm.Second & 0x3F));

            return retVal;
        }

        /// <summary>
        /// Builds a 4096-entry table from 12-bit input to 16-bit output. Inputs below ClippingLow
        /// give 0. Inputs below LinearThreshold follow a line whose slope meets the power curve at
        /// the threshold, and the rest follow (input - ClippingLow) ^ Gamma. Every value is divided
        /// by (Clipping - ClippingLow) ^ Gamma, scaled to 65535 and clamped. With CreateGammaFile's
        /// settings (gamma 2.4, range 0..4095), input 2048 gives 12423 and 4095 gives 65535.
        /// </summary>
        private ushort[] GeneratePalette(COLORDATA paletteData)
        {
            double linFunc = 1;

            // Both clipping points are limited to the 12-bit input range.
            if (paletteData.Clipping > 4095)
            {
                paletteData.Clipping = 4095;
            }
            if (paletteData.ClippingLow > 4095)
            {
                paletteData.ClippingLow = 4095;
            }

            double normFact = Math.Pow(paletteData.Clipping - paletteData.ClippingLow, paletteData.Gamma);

            // A LinearThreshold of 0 gives a pure power curve with no linear segment.
            if (paletteData.LinearThreshold != 0)
            {
                double levelAtThreshold = Math.Pow(paletteData.LinearThreshold - paletteData.ClippingLow, paletteData.Gamma);
                linFunc = levelAtThreshold / (paletteData.LinearThreshold - paletteData.ClippingLow);
            }


            ushort[] tempPalette = new ushort[4096];

            for (int i = 0; i <= 4095; i++)
            {
                double newLevel;
                int adjInput = i - paletteData.ClippingLow;
                if (adjInput < 0)
                {
                    newLevel = 0;
                }
                else if (adjInput < paletteData.LinearThreshold - paletteData.ClippingLow)
                {
                    newLevel = adjInput * linFunc;
                }
                else
                {
                    newLevel = Math.Pow(adjInput, paletteData.Gamma);
                }
                newLevel /= normFact;
                newLevel *= 65535;

                // The cast truncates. Inputs above Clipping produce levels over 65535, which are
                // clamped.
                uint output = (uint)newLevel;
                if (output > 65535)
                {
                    output = 65535;
                }
                tempPalette[i] = (ushort)output;
            }
            return tempPalette;
        }

        /// <summary>
        /// Arms a write of the given bytes, unchanged, to CORRECTION_DATA; it starts on the next
        /// status packet, and doVerify asks for a read-back afterwards.
        /// </summary>
        public void ProgramCorrectionDataFile(byte[] correctionFile, bool doVerify)
        {
            d3FileUpdateControl = new D3FileProgramming();

            d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
            d3FileUpdateControl.FileType = MTDefines.FILE.CORRECTION_DATA;

            d3FileUpdateControl.AddressCounter = 0;
            d3FileUpdateControl.FileBytes = correctionFile;

            ProgramD3FileInitializeWorker(doVerify);
        }

        /// <summary>
        /// Builds the file with CreateCPACConfigLEDMAP and arms an unverified write to CPAC_CONFIG
        /// that starts on the next status packet.
        /// </summary>
        public void ProgramCPACConfigLEDMapFile(MAC mac, float redVoltage, float greenVoltage, float blueVoltage,
            byte redCurrentMultiplier, byte greenCurrentMultiplier, byte blueCurrentMultiplier, ushort[] mapShorts)
        {
            byte[] ledMapFile = CreateCPACConfigLEDMAP(mac, redVoltage, greenVoltage, blueVoltage, redCurrentMultiplier, greenCurrentMultiplier, blueCurrentMultiplier, mapShorts);

            d3FileUpdateControl = new D3FileProgramming();

            d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
            d3FileUpdateControl.FileType = MTDefines.FILE.CPAC_CONFIG;

            d3FileUpdateControl.AddressCounter = 0;
            d3FileUpdateControl.FileBytes = ledMapFile;

            ProgramD3FileInitializeWorker(false);

        }

        /// <summary>
        /// Builds three identical 4096-entry tables from one gamma 2.4 palette, stored big-endian,
        /// and also writes them to a local binary file named after the bit depth. At 8 or 12 bits
        /// each 16-bit value is rounded to that depth and shifted back to the top bits; any other
        /// value keeps all 16 bits. So 12423 becomes 0x3100 at 8 bits (48 remainder 135 rounds up
        /// to 49) and 0x3080 at 12 bits (776 remainder 7 stays).
        /// </summary>
        public byte[] CreateGammaFile(params int[] optionalNumBits)
        {
            int numBits = 16;
            // Only the first optional value is used; with none the depth is 16 bits.
            if (optionalNumBits.Length > 0)
                numBits = optionalNumBits[0];
            ushort[] tempPalette = new ushort[4096];
            //4096 times 3 gammas; two bytes each

            //Setup Color Data Sets.
            COLORDATA palette;
            palette.Clipping = 4095;
            palette.ClippingLow = 0;
            palette.Gamma = 2.4f;
            palette.LinearThreshold = 0;

            tempPalette = GeneratePalette(palette);

            // 4096 entries, 2 bytes each, three tables.
            byte[] gammaTables = new byte[24576];
            int gammaIndex = 0;
            foreach (ushort shrt in tempPalette)
            {
                if (numBits == 8)
                {
                    UInt16 newVal;
                    newVal = (UInt16)(shrt / 256);
                    // Rounds half up, since a remainder of 128 or more adds one. The clamp keeps
                    // 65535 at 255, because it would otherwise round to 256.
                    if ((shrt % 256) > 127)
                        newVal++;
                    if (newVal > 255)
                        newVal = 255;
                    newVal <<= 8;
                    gammaTables[gammaIndex] = (byte)(newVal >> 8);
                    gammaIndex++;
                    gammaTables[gammaIndex] = (byte)(newVal & 0x00FF);
                    gammaIndex++;
                }
                else if (numBits == 12)
                {
                    UInt16 newVal;
                    newVal = (UInt16)(shrt / 16);
                    // Same rounding at 12 bits, where a remainder of 8 or more rounds up. 65535
                    // would round to 4096, so it is clamped to 4095.
                    if ((shrt % 16) > 7)
                        newVal++;
                    if (newVal > 4095)
                        newVal = 4095;
                    newVal <<= 4;
                    gammaTables[gammaIndex] = (byte)(newVal >> 8);
                    gammaIndex++;
                    gammaTables[gammaIndex] = (byte)(newVal & 0x00FF);
                    gammaIndex++;
                }
                else //(numBits == 16)
                {
                    gammaTables[gammaIndex] = (byte)(shrt >> 8);
                    gammaIndex++;
                    gammaTables[gammaIndex] = (byte)(shrt & 0x00FF);
                    gammaIndex++;
                }
            }

            // The second and third passes repeat the first exactly, and gammaIndex runs on through
            // all three tables.
            foreach (ushort shrt in tempPalette)
            {
                if (numBits == 8)
                {
                    UInt16 newVal;
                    newVal = (UInt16)(shrt / 256);
                    if ((shrt % 256) > 127)
                        newVal++;
                    if (newVal > 255)
                        newVal = 255;
                    newVal <<= 8;
                    gammaTables[gammaIndex] = (byte)(newVal >> 8);
                    gammaIndex++;
                    gammaTables[gammaIndex] = (byte)(newVal & 0x00FF);
                    gammaIndex++;
                }
                else if (numBits == 12)
                {
                    UInt16 newVal;
                    newVal = (UInt16)(shrt / 16);
                    if ((shrt % 16) > 7)
                        newVal++;
                    if (newVal > 4095)
                        newVal = 4095;
                    newVal <<= 4;
                    gammaTables[gammaIndex] = (byte)(newVal >> 8);
                    gammaIndex++;
                    gammaTables[gammaIndex] = (byte)(newVal & 0x00FF);
                    gammaIndex++;
                }
                else //(numBits == 16)
                {
                    gammaTables[gammaIndex] = (byte)(shrt >> 8);
                    gammaIndex++;
                    gammaTables[gammaIndex] = (byte)(shrt & 0x00FF);
                    gammaIndex++;
                }
            }

            foreach (ushort shrt in tempPalette)
            {
                if (numBits == 8)
                {
                    UInt16 newVal;
                    newVal = (UInt16)(shrt / 256);
                    if ((shrt % 256) > 127)
                        newVal++;
                    if (newVal > 255)
                        newVal = 255;
                    newVal <<= 8;
                    gammaTables[gammaIndex] = (byte)(newVal >> 8);
                    gammaIndex++;
                    gammaTables[gammaIndex] = (byte)(newVal & 0x00FF);
                    gammaIndex++;
                }
                else if (numBits == 12)
                {
                    UInt16 newVal;
                    newVal = (UInt16)(shrt / 16);
                    if ((shrt % 16) > 7)
                        newVal++;
                    if (newVal > 4095)
                        newVal = 4095;
                    newVal <<= 4;
                    gammaTables[gammaIndex] = (byte)(newVal >> 8);
                    gammaIndex++;
                    gammaTables[gammaIndex] = (byte)(newVal & 0x00FF);
                    gammaIndex++;
                }
                else //(numBits == 16)
                {
                    gammaTables[gammaIndex] = (byte)(shrt >> 8);
                    gammaIndex++;
                    gammaTables[gammaIndex] = (byte)(shrt & 0x00FF);
                    gammaIndex++;
                }
            }

            // FileMode.Create overwrites any existing file of that name. An I/O failure throws
            // before the tables are returned.
            BinaryWriter binWriter = new BinaryWriter(File.Open("C:\\gamma" + numBits.ToString() + ".bin", FileMode.Create));
            binWriter.Write(gammaTables);
            binWriter.Close();

            return gammaTables;
        }

        /// <summary>
        /// Builds the ATTACHED_BOARD_INFO file in the same header-only form as CreatePACID (MAC_SN,
        /// TIMESTAMP and DEVICE_TYPE) and arms an unverified write that starts on the next status
        /// packet. ParseAttachedBoardInfoFile reads the MAC_SN and DEVICE_TYPE tags back when the
        /// module reports this file.
        /// </summary>
        public void ProgramAttachedBoardFile(MAC serialNumber, string deviceType)
        {

            Queue<byte> hdr = new Queue<byte>();
            hdr.Enqueue(0x10);          //Header version
            hdr.Enqueue(0x00);          //Header Length in Bytes (will calculate later)
            hdr.Enqueue(0x00);          //File Length High Byte (will be calculated later)
            hdr.Enqueue(0x00);          //File Length Mid High Byte
            hdr.Enqueue(0x00);          //File Length Mid Low Byte
            hdr.Enqueue(0x00);          //File Length Low Byte
            hdr.Enqueue(0x00);          //Checksum High Byte
            hdr.Enqueue(0x00);          //Checksum Low Byte

            hdr.Enqueue((int)MTDefines.TAGS.MAC_SN);                                    //Tag Type
            hdr.Enqueue(6);                                                             //Tag Length
            hdr.Enqueue(serialNumber.Bytes[0]);                                         //First byte of MAC
            hdr.Enqueue(serialNumber.Bytes[1]);                                         //Second Byte of MAC
            hdr.Enqueue(serialNumber.Bytes[2]);                                         //Third Byte of MAC
            hdr.Enqueue(serialNumber.Bytes[3]);                                         //Fourth byte of MAC
            hdr.Enqueue(serialNumber.Bytes[4]);                                         //Fifth byte of MAC
            hdr.Enqueue(serialNumber.Bytes[5]);                                         //Last byte of MAC

            //Timestamp        
            uint time_stamp = CreateTimeStamp(DateTime.Now);
            hdr.Enqueue((int)MTDefines.TAGS.TIMESTAMP);                                 //Tag Type
            hdr.Enqueue(4);                                                             //Tag Lenth
            hdr.Enqueue((byte)(time_stamp >> 24));                                      //Timestamp first byte
            hdr.Enqueue((byte)(time_stamp >> 16));                                      //Timestamp second byte
            hdr.Enqueue((byte)(time_stamp >> 8));                                       //Timestamp third byte
            hdr.Enqueue((byte)(time_stamp));                                            //Timestamp last byte

            //Build Type
            hdr.Enqueue((int)MTDefines.TAGS.DEVICE_TYPE);                               //Tag Type
            string build_type = deviceType;                                             //Descriptor
            hdr.Enqueue((byte)build_type.Length);
            foreach (char ch in build_type.ToCharArray())
                hdr.Enqueue((byte)(ch));

            byte[] file = hdr.ToArray();

            file[1] = (byte)(file.Length);                                              //Header length. 

            file[2] = (byte)(file.Length >> 24);
            file[3] = (byte)(file.Length >> 16);
            file[4] = (byte)(file.Length >> 8);
            file[5] = (byte)(file.Length & 0xFF);
            ushort checksum = CalculateChecksum(file, file.Length);
            file[6] = (byte)(checksum >> 8);
            file[7] = (byte)(checksum & 0xFF);

            d3FileUpdateControl = new D3FileProgramming();

            d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
            d3FileUpdateControl.FileType = MTDefines.FILE.ATTACHED_BOARD_INFO;

            d3FileUpdateControl.AddressCounter = 0;
            d3FileUpdateControl.AddressStartCounter = 0x00;
            d3FileUpdateControl.RetryCount = 0;

            d3FileUpdateControl.FileBytes = file;

            ProgramD3FileInitializeWorker(false);
        }

        /// <summary>
        /// Arms an unverified write of the CreateGammaFile tables to GAMMA_TABLES, starting on the
        /// next status packet.
        /// </summary>
        public void ProgramGamma(bool reboot, params int[] optionalNumBits)
        {
            byte[] gammaFile = CreateGammaFile(optionalNumBits);

            d3FileUpdateControl = new D3FileProgramming();

            d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
            d3FileUpdateControl.FileType = MTDefines.FILE.GAMMA_TABLES;

            d3FileUpdateControl.AddressCounter = 0;
            d3FileUpdateControl.AddressStartCounter = 0x00;
            d3FileUpdateControl.RetryCount = 0;

            d3FileUpdateControl.FileBytes = gammaFile;

            ProgramD3FileInitializeWorker(false);
        }

        /// <summary>
        /// Same layout as CreatePACID with fixed DEVICE_TYPE text, but it uses this class's own
        /// CreateTimeStamp and CalculateChecksum.
        /// </summary>
        public byte[] CreateGarfieldID(MAC mac)
        {

            Queue<byte> hdr = new Queue<byte>();
            hdr.Enqueue((byte)GARFIELD_ID_CONSTANTS.FILE_VER);          //Header version
            hdr.Enqueue(0x00);          //Header Length in Bytes (will calculate later)
            hdr.Enqueue(0x00);          //File Length High Byte (will be calculated later)
            hdr.Enqueue(0x00);          //File Length Mid High Byte
            hdr.Enqueue(0x00);          //File Length Mid Low Byte
            hdr.Enqueue(0x00);          //File Length Low Byte
            hdr.Enqueue(0x00);          //Checksum High Byte
            hdr.Enqueue(0x00);          //Checksum Low Byte
            hdr.Enqueue((int)MTDefines.TAGS.MAC_SN);
            hdr.Enqueue(6);

            hdr.Enqueue(mac.Bytes[0]);
            hdr.Enqueue(mac.Bytes[1]);
            hdr.Enqueue(mac.Bytes[2]);
            hdr.Enqueue(mac.Bytes[3]);
            hdr.Enqueue(mac.Bytes[4]);
            hdr.Enqueue(mac.Bytes[5]);

            //Timestamp in local time
            uint time_stamp = CreateTimeStamp(DateTime.Now);
            hdr.Enqueue((int)MTDefines.TAGS.TIMESTAMP);
            hdr.Enqueue(4);
            hdr.Enqueue((byte)(time_stamp >> 24));
            hdr.Enqueue((byte)(time_stamp >> 16));
            hdr.Enqueue((byte)(time_stamp >> 8));
            hdr.Enqueue((byte)(time_stamp));
            hdr.Enqueue((int)MTDefines.TAGS.DEVICE_TYPE);
            string build_type = "GARFIELD";
            hdr.Enqueue((byte)build_type.Length);
            foreach (char ch in build_type.ToCharArray())
                hdr.Enqueue((byte)(ch));

            byte[] file = hdr.ToArray();

            file[1] = (byte)(file.Length);                                              //Header length.

            file[2] = (byte)(file.Length >> 24);
            file[3] = (byte)(file.Length >> 16);
            file[4] = (byte)(file.Length >> 8);
            file[5] = (byte)(file.Length & 0xFF);
            ushort checksum = CalculateChecksum(file, file.Length);
            file[6] = (byte)(checksum >> 8);
            file[7] = (byte)(checksum & 0xFF);
            return file;
        }

        /// <summary>
        /// Unlike most helpers here, it calls ProgramD3FileDoWork at once, so the first chunk goes
        /// out immediately; no verification follows.
        /// </summary>
        public void ProgramGarfieldIDFile(MAC mac)
        {
            byte[] garfieldID = CreateGarfieldID(mac);

            d3FileUpdateControl = new D3FileProgramming();

            d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
            d3FileUpdateControl.FileType = MTDefines.FILE.MODULE_ID;

            d3FileUpdateControl.AddressCounter = 0;
            d3FileUpdateControl.AddressStartCounter = 0x00;
            d3FileUpdateControl.RetryCount = 0;

            d3FileUpdateControl.FileBytes = garfieldID;
            ProgramD3FileInitializeWorker(false);
            ProgramD3FileDoWork();
        }


        /// <summary>
        /// Rebuilds an LED_BOARD_INFO file from the current LedBoardInfo with new voltage bytes and
        /// starts writing it at once. LedBoardInfo must already hold a serial number, a descriptor
        /// and a position queue, such as those ParseLEDBoardInfoFile fills in, because each of them
        /// is dereferenced. Voltage bytes are written exactly as given.
        /// </summary>
        public void ProgramLEDBoardFile(byte redVoltage, byte greenVoltage, byte blueVoltage)
        {
            Queue<byte> hdr = new Queue<byte>();
            hdr.Enqueue(0x10);          //Header version
            hdr.Enqueue(0x00);          //Header Length in Bytes (will calculate later)
            hdr.Enqueue(0x00);          //File Length High Byte (will be calculated later)
            hdr.Enqueue(0x00);          //File Length Mid High Byte
            hdr.Enqueue(0x00);          //File Length Mid Low Byte
            hdr.Enqueue(0x00);          //File Length Low Byte
            hdr.Enqueue(0x00);          //Checksum High Byte
            hdr.Enqueue(0x00);          //Checksum Low Byte

            hdr.Enqueue((int)MTDefines.TAGS.MAC_SN);                                        //Tag Type 
            hdr.Enqueue(6);                                                                 //Tag Length
            hdr.Enqueue(LedBoardInfo.SerialNumber.Bytes[0]);                                //First byte of MAC
            hdr.Enqueue(LedBoardInfo.SerialNumber.Bytes[1]);                                //Second Byte of MAC
            hdr.Enqueue(LedBoardInfo.SerialNumber.Bytes[2]);                                //Third Byte of MAC
            hdr.Enqueue(LedBoardInfo.SerialNumber.Bytes[3]);                                //Fourth byte of MAC
            hdr.Enqueue(LedBoardInfo.SerialNumber.Bytes[4]);                                //Fifth byte of MAC
            hdr.Enqueue(LedBoardInfo.SerialNumber.Bytes[5]);                                //Last byte of MAC

            //Vvoltages
            hdr.Enqueue((int)MTDefines.TAGS.VOLTAGE);
            hdr.Enqueue(3);
            hdr.Enqueue((int)MT_VOLTAGE_TYPE.VRED << 4);
            hdr.Enqueue(redVoltage);
            hdr.Enqueue(0x00);
            hdr.Enqueue((int)MTDefines.TAGS.VOLTAGE);
            hdr.Enqueue(3);
            hdr.Enqueue((int)MT_VOLTAGE_TYPE.VGREEN << 4);
            hdr.Enqueue(greenVoltage);
            hdr.Enqueue(0x00);
            hdr.Enqueue((int)MTDefines.TAGS.VOLTAGE);
            hdr.Enqueue(3);
            hdr.Enqueue((int)MT_VOLTAGE_TYPE.VBLUE << 4);
            hdr.Enqueue(blueVoltage);
            hdr.Enqueue(0x00);

            //DC_Brightness
            hdr.Enqueue((int)MTDefines.TAGS.DC_BRIGHTNESS);
            hdr.Enqueue(4);
            hdr.Enqueue((byte)LedBoardInfo.DriverType);
            hdr.Enqueue(LedBoardInfo.RedCurrent);
            hdr.Enqueue(LedBoardInfo.GreenCurrent);
            hdr.Enqueue(LedBoardInfo.BlueCurrent);

            //Timestamp in local time
            uint time_stamp = CreateTimeStamp(DateTime.Now);
            hdr.Enqueue((int)MTDefines.TAGS.TIMESTAMP);             //description timestamp
            hdr.Enqueue(4);
            hdr.Enqueue((byte)(time_stamp >> 24));
            hdr.Enqueue((byte)(time_stamp >> 16));
            hdr.Enqueue((byte)(time_stamp >> 8));
            hdr.Enqueue((byte)(time_stamp));
            hdr.Enqueue((int)MTDefines.TAGS.DEVICE_TYPE);           //Descriptor
            string build_type = LedBoardInfo.Descriptor;
            hdr.Enqueue((byte)build_type.Length);
            foreach (char ch in build_type.ToCharArray())
                hdr.Enqueue((byte)(ch));

            //Physical Pixels
            hdr.Enqueue((int)MTDefines.TAGS.PHYS_PIXELS);
            hdr.Enqueue(4);
            // Pitch, then horizontal, then vertical pixel counts: the order ProcessLEDBoardInfoTag
            // reads back.
            Utils.EnqueueUint16(hdr, LedBoardInfo.PhysicalPitch);
            hdr.Enqueue(LedBoardInfo.PhysicalHorizontalPixels);
            hdr.Enqueue(LedBoardInfo.PhysicalVerticalPixels);

            //LED Positions
            foreach (LedBoard.LED_POSITION ledpos in LedBoardInfo.LedPositions)
            {
                // One CKT_HW_DESC record per LED position: circuit, colour, X, Y. When reading,
                // ProcessLEDBoardInfoTag keeps only the first record for each circuit and colour
                // pair.
                hdr.Enqueue((int)MTDefines.TAGS.CKT_HW_DESC);               //position description header
                hdr.Enqueue(4);
                hdr.Enqueue(ledpos.CircuitNumber);
                hdr.Enqueue((byte)(ledpos.CircuitColor));
                hdr.Enqueue(ledpos.PositionX);
                hdr.Enqueue(ledpos.PositionY);
            }

            byte[] file = hdr.ToArray();

            // Header-only file, so the header-size byte and the length field both describe the
            // whole file.
            file[1] = (byte)(file.Length);                                          //Header length.

            file[2] = (byte)(file.Length >> 24);
            file[3] = (byte)(file.Length >> 16);
            file[4] = (byte)(file.Length >> 8);
            file[5] = (byte)(file.Length & 0xFF);
            ushort checksum = CalculateChecksum(file, file.Length);
            file[6] = (byte)(checksum >> 8);
            file[7] = (byte)(checksum & 0xFF);

            d3FileUpdateControl = new D3FileProgramming();

            d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
            d3FileUpdateControl.FileType = MTDefines.FILE.LED_BOARD_INFO;

            d3FileUpdateControl.AddressCounter = 0;
            d3FileUpdateControl.AddressStartCounter = 0x00;
            d3FileUpdateControl.RetryCount = 0;

            d3FileUpdateControl.FileBytes = file;

            ProgramD3FileInitializeWorker(false);
            ProgramD3FileDoWork();

        }

        /// <summary>
        /// Turns the database LED descriptions into LED_POSITION values and passes everything to
        /// the string overload. The parameter set must contain every key read below, or the
        /// dictionary indexer throws. The overload takes vertical pixels before horizontal, and the
        /// call keeps that order.
        /// </summary>
        public void ProgramLEDBoardFile(MAC serialNumber, Dictionary<TestParameter.PARAMETERS, string> parameterSet, DatabaseAccess.DeviceTypeInfo deviceType, bool reboot, bool verify)
        {

            List<LedBoard.LED_POSITION> ledPositions = new List<LedBoard.LED_POSITION>();
            foreach (DatabaseAccess.CircuitHardwareDescriptionInfo ledPosition in deviceType.CircuitHardwareDescription)
                ledPositions.Add(new LedBoard.LED_POSITION((LedBoard.LED_COLOR)(ledPosition.CircuitColor), Convert.ToByte(ledPosition.CircuitNumber), Convert.ToByte(ledPosition.XPosition), Convert.ToByte(ledPosition.YPosition)));

            ProgramLEDBoardFile(serialNumber, parameterSet[TestParameter.PARAMETERS.DEVICE_TYPE], parameterSet[TestParameter.PARAMETERS.DC_BRIGHTNESS_DRIVER_CHIP_TYPE],
                parameterSet[TestParameter.PARAMETERS.RED_LED_VOLTAGE], parameterSet[TestParameter.PARAMETERS.GREEN_LED_VOLTAGE], parameterSet[TestParameter.PARAMETERS.BLUE_LED_VOLTAGE],
                parameterSet[TestParameter.PARAMETERS.DC_BRIGHTNESS_RED_CURRENT], parameterSet[TestParameter.PARAMETERS.DC_BRIGHTNESS_GREEN_CURRENT], parameterSet[TestParameter.PARAMETERS.DC_BRIGHTNESS_BLUE_CURRENT],
                ledPositions, deviceType.PhysicalPitch, deviceType.PhysicalPixelsVertical, deviceType.PhysicalPixelsHorizontal, reboot, verify);
        }

        /// <summary>
        /// Same file layout as the byte overload, but every value comes from the arguments:
        /// voltages and currents arrive as text converted by Utils helpers, and the driver chip
        /// name is matched against DC_BRIGHTNESS_DC_TYPE. The write starts at once, and verify
        /// requests a read-back afterwards.
        /// </summary>
        public void ProgramLEDBoardFile(MAC serialNumber, string deviceType, string driverChipType, string redVoltage,
            string greenVoltage, string blueVoltage, string redCurrent, string greenCurrent, string blueCurrent,
            List<LedBoard.LED_POSITION> circuitHardwareDescription, int physicalPitch, int physicalPixelsVertical, int physicalPixelsHorizontal,
            bool reboot, bool verify)
        {
            Queue<byte> hdr = new Queue<byte>();
            hdr.Enqueue(0x10);          //Header version
            hdr.Enqueue(0x00);          //Header Length in Bytes (will calculate later)
            hdr.Enqueue(0x00);          //File Length High Byte (will be calculated later)
            hdr.Enqueue(0x00);          //File Length Mid High Byte
            hdr.Enqueue(0x00);          //File Length Mid Low Byte
            hdr.Enqueue(0x00);          //File Length Low Byte
            hdr.Enqueue(0x00);          //Checksum High Byte
            hdr.Enqueue(0x00);          //Checksum Low Byte

            hdr.Enqueue((int)MTDefines.TAGS.MAC_SN);                                        //Tag Type 
            hdr.Enqueue(6);                                                                 //Tag Length
            hdr.Enqueue(serialNumber.Bytes[0]);                                             //First byte of MAC
            hdr.Enqueue(serialNumber.Bytes[1]);                                             //Second Byte of MAC
            hdr.Enqueue(serialNumber.Bytes[2]);                                             //Third Byte of MAC
            hdr.Enqueue(serialNumber.Bytes[3]);                                             //Fourth byte of MAC
            hdr.Enqueue(serialNumber.Bytes[4]);                                             //Fifth byte of MAC
            hdr.Enqueue(serialNumber.Bytes[5]);                                             //Last byte of MAC

            //Vvoltages
            hdr.Enqueue((int)MTDefines.TAGS.VOLTAGE);
            hdr.Enqueue(3);
            hdr.Enqueue((int)MT_VOLTAGE_TYPE.VRED << 4);
            hdr.Enqueue(Utils.ConvertStringDoubleToByteTimesTen(redVoltage));
            hdr.Enqueue(0x00);
            hdr.Enqueue((int)MTDefines.TAGS.VOLTAGE);
            hdr.Enqueue(3);
            hdr.Enqueue((int)MT_VOLTAGE_TYPE.VGREEN << 4);
            hdr.Enqueue(Utils.ConvertStringDoubleToByteTimesTen(greenVoltage));
            hdr.Enqueue(0x00);
            hdr.Enqueue((int)MTDefines.TAGS.VOLTAGE);
            hdr.Enqueue(3);
            hdr.Enqueue((int)MT_VOLTAGE_TYPE.VBLUE << 4);
            hdr.Enqueue(Utils.ConvertStringDoubleToByteTimesTen(blueVoltage));
            hdr.Enqueue(0x00);

            //DC_Brightness for Driver chip
            hdr.Enqueue((int)MTDefines.TAGS.DC_BRIGHTNESS);
            hdr.Enqueue(4);
            hdr.Enqueue(Utils.ConvertStringEnumToByte(driverChipType, typeof(MTDefines.DC_BRIGHTNESS_DC_TYPE)));
            hdr.Enqueue(Utils.ConvertStringHexToByte(redCurrent));
            hdr.Enqueue(Utils.ConvertStringHexToByte(greenCurrent));
            hdr.Enqueue(Utils.ConvertStringHexToByte(blueCurrent));

            //Timestamp in local time
            uint time_stamp = CreateTimeStamp(DateTime.Now);
            hdr.Enqueue((int)MTDefines.TAGS.TIMESTAMP);             //description timestamp
            hdr.Enqueue(4);
            hdr.Enqueue((byte)(time_stamp >> 24));
            hdr.Enqueue((byte)(time_stamp >> 16));
            hdr.Enqueue((byte)(time_stamp >> 8));
            hdr.Enqueue((byte)(time_stamp));
            hdr.Enqueue((int)MTDefines.TAGS.DEVICE_TYPE);           //Descriptor
            string build_type = deviceType;
            hdr.Enqueue((byte)build_type.Length);
            foreach (char ch in build_type.ToCharArray())
                hdr.Enqueue((byte)(ch));

            //Physical Pixels
            hdr.Enqueue((int)MTDefines.TAGS.PHYS_PIXELS);
            hdr.Enqueue(4);
            // Pitch is cut to 16 bits and each pixel count to one byte.
            Utils.EnqueueUint16(hdr, (ushort)physicalPitch);
            hdr.Enqueue((byte)physicalPixelsHorizontal);
            hdr.Enqueue((byte)physicalPixelsVertical);

            //LED Positions
            foreach (LedBoard.LED_POSITION ledpos in circuitHardwareDescription)
            {
                hdr.Enqueue((int)MTDefines.TAGS.CKT_HW_DESC);               //position description header
                hdr.Enqueue(4);
                hdr.Enqueue(ledpos.CircuitNumber);
                hdr.Enqueue((byte)(ledpos.CircuitColor));
                hdr.Enqueue(ledpos.PositionX);
                hdr.Enqueue(ledpos.PositionY);
            }

            byte[] file = hdr.ToArray();

            file[1] = (byte)(file.Length);                                          //Header length.

            file[2] = (byte)(file.Length >> 24);
            file[3] = (byte)(file.Length >> 16);
            file[4] = (byte)(file.Length >> 8);
            file[5] = (byte)(file.Length & 0xFF);
            ushort checksum = CalculateChecksum(file, file.Length);
            file[6] = (byte)(checksum >> 8);
            file[7] = (byte)(checksum & 0xFF);

            d3FileUpdateControl = new D3FileProgramming();

            d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
            d3FileUpdateControl.FileType = MTDefines.FILE.LED_BOARD_INFO;

            d3FileUpdateControl.AddressCounter = 0;
            d3FileUpdateControl.AddressStartCounter = 0x00;
            d3FileUpdateControl.RetryCount = 0;

            d3FileUpdateControl.FileBytes = file;

            ProgramD3FileInitializeWorker(verify);
            ProgramD3FileDoWork();
        }

        /// <summary>
        /// Takes a 'Bootloader' image, checks its two section sizes as ProgramD3FileSetup does, and
        /// writes only the second section into the default primary firmware file at 170 KiB,
        /// leaving the first section alone. Any other image, or sizes that do not add up, are
        /// ignored without a status message. The write is unverified and starts on the next status
        /// packet.
        /// </summary>
        public void ProgramLEDMap(byte[] fileBytes)
        {
            Queue<byte> headerBytes = new Queue<byte>(fileBytes);
            string imageSignature;
            imageSignature = "";
            for (int i = 0; i < 10; i++)
                imageSignature += string.Format("{0}", (char)headerBytes.Dequeue());
            if (imageSignature.Contains("Bootloader"))
            {
                UInt32 locationOfGARFIELD;
                UInt32 locationOfNode;
                UInt32 length;
                locationOfGARFIELD = (uint)(headerBytes.Dequeue() << 24);
                locationOfGARFIELD += (uint)(headerBytes.Dequeue() << 16);
                locationOfGARFIELD += (uint)(headerBytes.Dequeue() << 8);
                locationOfGARFIELD += headerBytes.Dequeue();
                locationOfNode = (uint)(headerBytes.Dequeue() << 24);
                locationOfNode += (uint)(headerBytes.Dequeue() << 16);
                locationOfNode += (uint)(headerBytes.Dequeue() << 8);
                locationOfNode += headerBytes.Dequeue();
                length = locationOfGARFIELD + locationOfNode;
                if (length != headerBytes.Count)
                {
                    return;
                }
                // Need to process this separately
                byte[] ledMap = new byte[locationOfNode];
                // The second section follows the first in the image.
                Array.Copy(headerBytes.ToArray(), locationOfGARFIELD, ledMap, 0, locationOfNode);
                d3FileUpdateControl = new D3FileProgramming();

                d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
                d3FileUpdateControl.FileType = MTDefines.FILE.PRIMARY_FIRMWARE_DEFAULT;

                // Both counters start at 174080, so progress and resends are measured from that
                // address and packet addresses begin at 02 A8 00.
                d3FileUpdateControl.AddressCounter = (170 * 1024);
                d3FileUpdateControl.AddressStartCounter = (170 * 1024);
                d3FileUpdateControl.RetryCount = 0;
                d3FileUpdateControl.FileBytes = ledMap;
                ushort checksum = Utils.CalculateChecksum(d3FileUpdateControl.FileBytes, d3FileUpdateControl.FileBytes.Length);
                Console.WriteLine("D3 file checksum is {0:X4}.", checksum);
                ProgramD3FileInitializeWorker(false);
            }
        }

        /// <summary>
        /// Writes a CreatePACID file to MODULE_ID, optionally verified, starting on the next status
        /// packet.
        /// </summary>
        public void ProgramPACIDFile(string pacName, MAC mac, bool doVerify)
        {
            byte[] pacIDFile = CreatePACID(pacName, mac);

            d3FileUpdateControl = new D3FileProgramming();

            d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
            d3FileUpdateControl.FileType = MTDefines.FILE.MODULE_ID;

            d3FileUpdateControl.AddressCounter = 0;
            d3FileUpdateControl.AddressStartCounter = 0x00;
            d3FileUpdateControl.RetryCount = 0;

            d3FileUpdateControl.FileBytes = pacIDFile;

            ProgramD3FileInitializeWorker(doVerify);
        }

        /// <summary>
        /// Writes the same kind of file to MODULE_ID2, without verification.
        /// </summary>
        public void ProgramSecondaryIDFile(string pacName, MAC mac)
        {
            byte[] pacIDFile = CreatePACID(pacName, mac);

            d3FileUpdateControl = new D3FileProgramming();

            d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
            d3FileUpdateControl.FileType = MTDefines.FILE.MODULE_ID2;

            d3FileUpdateControl.AddressCounter = 0;
            d3FileUpdateControl.AddressStartCounter = 0x00;
            d3FileUpdateControl.RetryCount = 0;

            d3FileUpdateControl.FileBytes = pacIDFile;

            ProgramD3FileInitializeWorker(false);
        }

        /// <summary>
        /// Writes the caller's bytes unchanged to DUT_ID. When the module reports this file back,
        /// ParseDutIDFile expects the tagged header format.
        /// </summary>
        public void ProgramSmartNodeInformationFile(byte[] fileBytes)
        {
            d3FileUpdateControl = new D3FileProgramming();

            d3FileUpdateControl.CurrentState = D3_PROGRAM_STATE.SEND_NEXT_PACKET;
            d3FileUpdateControl.FileType = MTDefines.FILE.DUT_ID;

            d3FileUpdateControl.AddressCounter = 0;
            d3FileUpdateControl.FileBytes = fileBytes;

            ProgramD3FileInitializeWorker(false);
        }

        /// <summary>
        /// Walks a reported file header byte by byte. The first eight bytes fill the version, size,
        /// length and checksum fields in turn, then tag/length/value records follow until END. Only
        /// the records have an effect, through ProcessAttachedBoardInfoTag; the preamble values are
        /// read but not checked.
        /// </summary>
        protected void ParseAttachedBoardInfoFile(byte[] header)
        {
            TAG_STATE current_state = TAG_STATE.LOOKING_FOR_FILE_VER;

            byte file_ver = 0;
            int hdr_size = 0;
            uint file_length = 0;
            ushort checksum = 0;

            MTDefines.TAGS current_tag = MTDefines.TAGS.PAD_TAG;
            int tag_length = 0;
            Queue<byte> tag_data = new Queue<byte>();
            foreach (byte data in header)
            {
                switch (current_state)
                {
                    case TAG_STATE.LOOKING_FOR_FILE_VER:
                        file_ver = data;
                        current_state = TAG_STATE.LOOKING_FOR_HDR_SIZE;
                        break;
                    case TAG_STATE.LOOKING_FOR_HDR_SIZE:
                        hdr_size = data;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B1;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B1:
                        file_length = (uint)(data) << 24;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B2;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B2:
                        file_length += (uint)(data) << 16;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B3;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B3:
                        file_length += (uint)(data) << 8;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B4;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B4:
                        file_length += (data);
                        current_state = TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B1;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B1:
                        checksum = (ushort)(data * 0x100);
                        current_state = TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B2;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B2:
                        checksum += (data);
                        current_state = TAG_STATE.LOOKING_FOR_TAG;
                        break;
                    case TAG_STATE.LOOKING_FOR_TAG:
                        current_tag = (MTDefines.TAGS)data;
                        if (current_tag == MTDefines.TAGS.PAD_TAG)
                            current_state = TAG_STATE.LOOKING_FOR_TAG;
                        else if (current_tag == MTDefines.TAGS.END_TAG)
                            current_state = TAG_STATE.STOP_TAG_PROCESS;
                        else
                            current_state = TAG_STATE.LOOKING_FOR_LENGTH;

                        break;
                    case TAG_STATE.LOOKING_FOR_LENGTH:
                        tag_length = data;
                        tag_data = new Queue<byte>();
                        current_state = TAG_STATE.RETRIEVING_DATA;
                        break;
                    case TAG_STATE.RETRIEVING_DATA:
                        tag_data.Enqueue(data);
                        tag_length--;

                        // A record is complete when its declared data length has been counted down
                        // to zero.
                        if (tag_length == 0)
                        {
                            ProcessAttachedBoardInfoTag(current_tag, tag_data.ToArray());
                            current_state = TAG_STATE.LOOKING_FOR_TAG;
                        }
                        break;
                    case TAG_STATE.STOP_TAG_PROCESS:
                        // END ends the walk at the following byte; if END is the last byte, the
                        // loop simply finishes.
                        return;
                }
            }
        }

        /// <summary>
        /// Same walk as ParseAttachedBoardInfoFile, except that tags stay plain ints, are compared
        /// with TAGS values cast to int and are passed to ProcessDutIDTag.
        /// </summary>
        protected void ParseDutIDFile(byte[] header)
        {

            TAG_STATE current_state = TAG_STATE.LOOKING_FOR_FILE_VER;

            byte file_ver = 0;
            int hdr_size = 0;
            uint file_length = 0;
            ushort checksum = 0;

            int current_tag = 0;
            int tag_length = 0;
            Queue<byte> tag_data = new Queue<byte>();
            foreach (byte data in header)
            {
                switch (current_state)
                {
                    case TAG_STATE.LOOKING_FOR_FILE_VER:
                        file_ver = data;
                        current_state = TAG_STATE.LOOKING_FOR_HDR_SIZE;
                        break;
                    case TAG_STATE.LOOKING_FOR_HDR_SIZE:
                        hdr_size = data;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B1;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B1:
                        file_length = (uint)(data) << 24;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B2;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B2:
                        file_length += (uint)(data) << 16;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B3;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B3:
                        file_length += (uint)(data) << 8;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B4;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B4:
                        file_length += (data);
                        current_state = TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B1;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B1:
                        checksum = (ushort)(data * 0x100);
                        current_state = TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B2;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B2:
                        checksum += (data);
                        current_state = TAG_STATE.LOOKING_FOR_TAG;
                        break;
                    case TAG_STATE.LOOKING_FOR_TAG:
                        current_tag = data;
                        if (current_tag == (int)MTDefines.TAGS.PAD_TAG)
                            current_state = TAG_STATE.LOOKING_FOR_TAG;
                        else if (current_tag == (int)MTDefines.TAGS.END_TAG)
                            current_state = TAG_STATE.STOP_TAG_PROCESS;
                        else
                            current_state = TAG_STATE.LOOKING_FOR_LENGTH;

                        break;
                    case TAG_STATE.LOOKING_FOR_LENGTH:
                        tag_length = data;
                        tag_data = new Queue<byte>();
                        current_state = TAG_STATE.RETRIEVING_DATA;
                        break;
                    case TAG_STATE.RETRIEVING_DATA:
                        tag_data.Enqueue(data);
                        tag_length--;

                        if (tag_length == 0)
                        {
                            ProcessDutIDTag(current_tag, tag_data.ToArray());
                            current_state = TAG_STATE.LOOKING_FOR_TAG;
                        }
                        break;
                    case TAG_STATE.STOP_TAG_PROCESS:
                        return;
                }
            }
        }

        /// <summary>
        /// DEVICE_TYPE data becomes a string, one byte per character, and MAC_SN data becomes the
        /// serial that TestFixtureSerialNumberStr shows. Other tags are ignored.
        /// </summary>
        public virtual void ProcessAttachedBoardInfoTag(MTDefines.TAGS currentTag, byte[] tagData)
        {
            string tag_data_string;

            switch (currentTag)
            {
                case MTDefines.TAGS.DEVICE_TYPE:
                    tag_data_string = "";
                    foreach (byte data in tagData)
                    {
                        tag_data_string += string.Format("{0}", (char)data);
                    }
                    attachedBoardDescriptor = tag_data_string;
                    break;
                case MTDefines.TAGS.MAC_SN:
                    attachedBoardSerialNumber = new MAC(tagData);
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Same handling for the DUT_ID file, filling the smart node descriptor and serial instead.
        /// </summary>
        public virtual void ProcessDutIDTag(int current_tag, byte[] tag_data)
        {

            string tag_data_string;

            switch (current_tag)
            {
                case (int)MTDefines.TAGS.DEVICE_TYPE:
                    tag_data_string = "";
                    foreach (byte data in tag_data)
                    {
                        tag_data_string += string.Format("{0}", (char)data);
                    }
                    attachedSmartNodeDescriptor = tag_data_string;
                    break;
                case (int)MTDefines.TAGS.MAC_SN:
                    attachedSmartNodeSerialNumber = new MAC(tag_data);
                    break;
                default:
                    break;
            }

        }

        #endregion

        /// <summary>
        /// Handles the older identification layout: byte 4 is the firmware version, and bytes 2 and
        /// 3 form the descriptor, so 01 and 0A give 'Module Type 010A'. Change flags are raised
        /// only when a value actually changes.
        /// </summary>
        public void ParseOldSchoolIdentificationPacket(byte[] packetData)
        {
            if (deviceIDAndStatus.Version != packetData[4])
            {
                deviceIDAndStatus.Version = packetData[4];
                NotifyPropertyChanged("VersionString");
            }
            if (deviceIDAndStatus.DeviceClassDescriptor != string.Format("Module Type {0:X2}{1:X2}", packetData[2], packetData[3]))
            {
                deviceIDAndStatus.DeviceClassDescriptor = string.Format("Module Type {0:X2}{1:X2}", packetData[2], packetData[3]);
                NotifyPropertyChanged("DeviceClassDescriptor");
            }
        }

        /// <summary>
        /// Entry point for every packet from this module, with byte 0 as the opcode. Both update
        /// flags are cleared first, so afterwards they report only this packet's changes.
        /// IDENTIFICATION and ID_STATUS refresh LastStatusTime and tick any active read and write.
        /// Responses go to their own handlers, which move transfers on directly. Returns false for
        /// an opcode not handled here.
        /// </summary>
        public virtual bool ParsePacket(byte[] packetData)
        {
            moduleUpdated = false;
            spanningTreeUpdated = false;

            switch ((MTDefines.OPCODE)packetData[0])
            {
                case MTDefines.OPCODE.IDENTIFICATION:
                    // Only identification packets whose byte 3 is 1, 2 or 3 are handled; any
                    // others still return true but change nothing.
                    if (packetData[3] == 1 || packetData[3] == 2 || packetData[3] == 3)
                    {
                        UpdateStatusTimeout();
                        ParseOldSchoolIdentificationPacket(packetData);
                        if (d3FileReadControl.CurrentState != D3_FILE_READ_STATE.DONE)
                            ReadD3FileDoWork();

                        if (!programD3FileDone)
                            ProgramD3FileDoWork();
                    }
                    break;
                case MTDefines.OPCODE.ID_STATUS:
                    UpdateStatusTimeout();
                    // Strips the opcode so the tag parser sees only tag/length/value records.
                    byte[] tag_data = new byte[packetData.Length - 1];
                    Array.Copy(packetData, 1, tag_data, 0, tag_data.Length);
                    ProcessIDStatusPacket(tag_data);

                    // The read is ticked before the write. A verifying read started when a write
                    // finishes here sends its first request at once and is ticked from the next
                    // status packet.
                    if (d3FileReadControl.CurrentState != D3_FILE_READ_STATE.DONE)
                        ReadD3FileDoWork();

                    if (!programD3FileDone)
                        ProgramD3FileDoWork();
                    break;
                case MTDefines.OPCODE.REBOOT_RESPONSE:
                    rebootState = MTDefines.REBOOT_STATE.REBOOT_ACK_RECEIVED;
                    break;
                case MTDefines.OPCODE.DROP2PRIMARY_RESPONSE:
                    break;
                case MTDefines.OPCODE.FILE_READ_RESPONSE:
                    ProcessFileReadResponse(packetData);
                    break;
                case MTDefines.OPCODE.FILE_WRITE_RESPONSE:
                    ProcessFileWriteResponse(packetData);
                    break;
                case MTDefines.OPCODE.SYNCHRONOUS_SERIAL_RESPONSE:
                    ProcessSPITransferResponse(packetData);
                    break;
                case MTDefines.OPCODE.TEST_PATTERN_ACK:
                    ProcessTestPatternAck();
                    break;
                case MTDefines.OPCODE.VIDEO_DATA_ACK:
                    break;
                case MTDefines.OPCODE.JTAG_RESPONSE:
                    ProcessJTAGResponse(packetData);
                    break;
                case MTDefines.OPCODE.GET_DATA_RESPONSE:
                    ProcessGetDataResponse(packetData);
                    break;
                default:                    // Unmatched opcode found
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Empty hook for GET_DATA_RESPONSE packets.
        /// </summary>
        protected virtual void ProcessGetDataResponse(byte[] packetData)
        { }

        /// <summary>
        /// Routes a FILE_HEADER report by file index: the error code is stored and, on NO_ERROR,
        /// the header bytes are parsed into the matching fields. Errors on the module ID files
        /// clear the stored MAC and type, while LED board, attached board and DUT_ID errors keep
        /// values parsed earlier. USAGE_METERS and unlisted indexes are ignored.
        /// </summary>
        protected void ProcessFileHeaders(MTDefines.FILE fileIndex, MTDefines.FILE_ERROR fileError, byte[] header)
        {
            switch (fileIndex)
            {
                case MTDefines.FILE.CORRECTION_DATA:
                    correctionDataError = fileError;
                    break;
                case MTDefines.FILE.MODULE_ID:
                    moduleIdEEPROMError = fileError;

                    if (fileError == MTDefines.FILE_ERROR.NO_ERROR)
                        ParseModuleID(header);
                    else
                    {
                        moduleIDMac = null;
                        moduleIdDeviceType = String.Empty;
                    }

                    break;
                case MTDefines.FILE.USAGE_METERS:
                    break;
                case MTDefines.FILE.MODULE_ID2:
                    secondaryModuleIdEEPROMError = fileError;

                    if (fileError == MTDefines.FILE_ERROR.NO_ERROR)
                        ParseModuleIDSecondary(header);
                    else
                    {
                        secondaryModuleIDMac = null;
                        secondaryModuleIdDeviceType = String.Empty;
                    }
                    break;
                case MTDefines.FILE.CALIBRATION_DATA:
                    calibrationDataError = fileError;
                    break;
                case MTDefines.FILE.LED_BOARD_INFO:
                    ledBoardInfo.FileError = fileError;

                    if (fileError == MTDefines.FILE_ERROR.NO_ERROR)
                        ParseLEDBoardInfoFile(header);
                    break;
                case MTDefines.FILE.ATTACHED_BOARD_INFO:
                    if (fileError == MTDefines.FILE_ERROR.NO_ERROR)
                        ParseAttachedBoardInfoFile(header);
                    break;
                case MTDefines.FILE.DUT_ID:
                    if (fileError == MTDefines.FILE_ERROR.NO_ERROR)
                        ParseDutIDFile(header);
                    break;
            }
        }

        /// <summary>
        /// The base only writes a console message.
        /// </summary>
        protected virtual void ProcessJTAGResponse(byte[] packetData)
        { Console.WriteLine("Must override Process JTAG Response"); }

        /// <summary>
        /// Splits an ID_STATUS payload into records of a tag byte, a length byte and that many data
        /// bytes, so 'T 02 31 19' hands tag T the two bytes 31 19. PAD tags are skipped, END stops
        /// processing, and each complete record goes to ProcessIDStatusTags in order.
        /// </summary>
        protected virtual void ProcessIDStatusPacket(byte[] idStatusData)
        {
            TAG_STATE current_state = TAG_STATE.LOOKING_FOR_TAG;
            MTDefines.TAGS incomingTag = MTDefines.TAGS.PAD_TAG;
            int tag_length = 0;
            Queue<byte> tag_data = new Queue<byte>();

            foreach (byte data in idStatusData)
            {
                switch (current_state)
                {
                    case TAG_STATE.LOOKING_FOR_TAG:
                        incomingTag = (MTDefines.TAGS)data;
                        if (incomingTag == MTDefines.TAGS.PAD_TAG)
                            current_state = TAG_STATE.LOOKING_FOR_TAG;
                        else if (incomingTag == MTDefines.TAGS.END_TAG)
                            current_state = TAG_STATE.STOP_TAG_PROCESS;
                        else
                            current_state = TAG_STATE.LOOKING_FOR_LENGTH;

                        break;
                    case TAG_STATE.LOOKING_FOR_LENGTH:
                        tag_length = data;
                        tag_data = new Queue<byte>();
                        current_state = TAG_STATE.RETRIEVING_DATA;
                        break;
                    case TAG_STATE.RETRIEVING_DATA:
                        tag_data.Enqueue(data);
                        tag_length--;

                        if (tag_length == 0)
                        {
                            ProcessIDStatusTags(incomingTag, tag_data.ToArray());
                            current_state = TAG_STATE.LOOKING_FOR_TAG;
                        }

                        break;
                    case TAG_STATE.STOP_TAG_PROCESS:
                        return;
                }
            }
        }

        /// <summary>
        /// Applies one status record. Most tags update deviceIDAndStatus and flag a change only
        /// when the value differs. SIGN_ENABLES, FAN, MODULE_MISC and BRIGHTNESS are also compared
        /// with the desired settings, and a differing report makes a corrective control tag go out;
        /// that is how the setters in this class reach the module. DET_MAC and ETHER_STAT also keep
        /// the shared topology map. Tags not listed go to ProcessUnknownTags.
        /// </summary>
        protected virtual void ProcessIDStatusTags(MTDefines.TAGS currentTag, byte[] tagData)
        {
            byte tagByte;
            Queue<byte[]> tagQueue;
            byte[] newTagValue;
            Control.SpanningTreeInfo spanningtreeinfo;

            switch (currentTag)
            {
                // The first data byte is the class, and each later byte is one character of the
                // descriptor.
                case MTDefines.TAGS.DEVICE_CLASS:
                    int index = 0;
                    string descriptor = "";
                    MTDefines.DEVICE_CLASS deviceClass = MTDefines.DEVICE_CLASS.UNDEFINED;

                    foreach (byte dataByte in tagData)
                    {
                        if (index == 0)
                        {
                            deviceClass = (MTDefines.DEVICE_CLASS)dataByte;
                        }
                        else
                        {
                            descriptor += string.Format("{0}", (char)dataByte);
                        }

                        index++;
                    }

                    if (deviceClass != deviceIDAndStatus.DeviceClass)
                    {
                        deviceIDAndStatus.DeviceClass = deviceClass;
                        NotifyPropertyChanged("DeviceClass");
                    }
                    if (descriptor != deviceIDAndStatus.DeviceClassDescriptor)
                    {
                        // Stored through the virtual SetDeviceDescriptor before the flag is set.
                        SetDeviceDescriptor(descriptor);
                        NotifyPropertyChanged("DeviceClassDescriptor");
                    }

                    // In boot mode CheckLEDBoardSpecs picks the board geometry from the
                    // descriptor, replacing the current board when it differs.
                    if (deviceClass == MTDefines.DEVICE_CLASS.MODULE_BOOT_MODE)
                    {
                        CheckLEDBoardSpecs(deviceIDAndStatus.DeviceClassDescriptor);
                    }

                    break;
                case MTDefines.TAGS.TEMPERATURE:
                    // The high nibble picks the sensor location and the low nibble the sensor
                    // number, so 0x31 is sensor 1 on the LED board. The reading byte is converted
                    // by Utils.ConvertByteToInt.
                    byte sensor_assemblyLocation = (byte)((tagData[0] >> 4));
                    int sensor_number = ((tagData[0] & 0x0F));
                    int temperature = Utils.ConvertByteToInt(tagData[1]);
                    switch ((MT_TEMPERATURE_LOCATIONS)sensor_assemblyLocation)
                    {
                        // A sensor number seen for the first time is added; an existing one is
                        // rewritten only when its reading changes.
                        case MT_TEMPERATURE_LOCATIONS.Unspecified:
                            if (!deviceIDAndStatus.Temperature.ContainsKey(sensor_number))
                            {
                                deviceIDAndStatus.Temperature.Add(sensor_number, temperature);
                                NotifyPropertyChanged("TemperatureString");
                            }
                            else if (deviceIDAndStatus.Temperature[sensor_number] != temperature)
                            {
                                deviceIDAndStatus.Temperature[sensor_number] = temperature;
                                NotifyPropertyChanged("TemperatureString");
                            }
                            break;
                        case MT_TEMPERATURE_LOCATIONS.Ambient:
                            if (!deviceIDAndStatus.TemperatureAmbient.ContainsKey(sensor_number))
                            {
                                deviceIDAndStatus.TemperatureAmbient.Add(sensor_number, temperature);
                                NotifyPropertyChanged("TemperatureString");
                            }
                            else if (deviceIDAndStatus.TemperatureAmbient[sensor_number] != temperature)
                            {
                                deviceIDAndStatus.TemperatureAmbient[sensor_number] = temperature;
                                NotifyPropertyChanged("TemperatureString");
                            }
                            break;
                        case MT_TEMPERATURE_LOCATIONS.Controller:
                            if (!deviceIDAndStatus.TemperatureController.ContainsKey(sensor_number))
                            {
                                deviceIDAndStatus.TemperatureController.Add(sensor_number, temperature);
                                NotifyPropertyChanged("TemperatureString");
                            }
                            else if (deviceIDAndStatus.TemperatureController[sensor_number] != temperature)
                            {
                                deviceIDAndStatus.TemperatureController[sensor_number] = temperature;
                                NotifyPropertyChanged("TemperatureString");
                            }
                            break;
                        case MT_TEMPERATURE_LOCATIONS.LEDboard:
                            if (!deviceIDAndStatus.TemperatureLEDBoard.ContainsKey(sensor_number))
                            {
                                deviceIDAndStatus.TemperatureLEDBoard.Add(sensor_number, temperature);
                                NotifyPropertyChanged("TemperatureString");
                            }
                            else if (deviceIDAndStatus.TemperatureLEDBoard[sensor_number] != temperature)
                            {
                                deviceIDAndStatus.TemperatureLEDBoard[sensor_number] = temperature;
                                NotifyPropertyChanged("TemperatureString");
                            }
                            break;
                        case MT_TEMPERATURE_LOCATIONS.SensorBoard:
                            if (!deviceIDAndStatus.TemperatureSensorBoard.ContainsKey(sensor_number))
                            {
                                deviceIDAndStatus.TemperatureSensorBoard.Add(sensor_number, temperature);
                                NotifyPropertyChanged("TemperatureString");
                            }
                            else if (deviceIDAndStatus.TemperatureSensorBoard[sensor_number] != temperature)
                            {
                                deviceIDAndStatus.TemperatureSensorBoard[sensor_number] = temperature;
                                NotifyPropertyChanged("TemperatureString");
                            }
                            break;
                        // Location nibbles 5 to 15 are ignored.
                        default:
                            break;
                    }
                    break;
                case MTDefines.TAGS.VERSION:
                    if (deviceIDAndStatus.Version != tagData[0])
                    {
                        deviceIDAndStatus.Version = tagData[0];
                        NotifyPropertyChanged("Version");
                    }
                    break;
                case MTDefines.TAGS.ERROR:
                    // Stored without a change flag.
                    deviceIDAndStatus.Error = Utils.ReadByte(ref tagData);
                    break;
                case MTDefines.TAGS.FILE_HEADER:
                    // The first byte is the file index, the second its error code, and the rest is
                    // that file's header. A one-byte record carries no error code and is ignored.
                    MTDefines.FILE fileIndex = (MTDefines.FILE)tagData[0];
                    if (tagData.Length > 1)
                    {
                        MTDefines.FILE_ERROR fileError = (MTDefines.FILE_ERROR)tagData[1];
                        byte[] header = new byte[tagData.Length - 2];
                        Array.Copy(tagData, 2, header, 0, header.Length);

                        ProcessFileHeaders(fileIndex, fileError, header);
                    }
                    break;
                case MTDefines.TAGS.VOLTAGE:

                    // The high nibble of the first byte picks the channel; the second byte is the
                    // value in tenths of a volt, as VoltageString shows it.
                    switch ((MT_VOLTAGE_TYPE)(tagData[0] >> 4))
                    {
                        case MT_VOLTAGE_TYPE.Unspecified:
                            if (deviceIDAndStatus.VoltageUnspecified != tagData[1])
                            {
                                deviceIDAndStatus.VoltageUnspecified = tagData[1];
                                NotifyPropertyChanged("VoltageString");
                            }
                            break;
                        case MT_VOLTAGE_TYPE.Input:
                            if (deviceIDAndStatus.VoltageInput != tagData[1])
                            {
                                deviceIDAndStatus.VoltageInput = tagData[1];
                                NotifyPropertyChanged("VoltageString");
                            }
                            break;
                        case MT_VOLTAGE_TYPE.VRED:
                            if (deviceIDAndStatus.VoltageRed != tagData[1])
                            {
                                deviceIDAndStatus.VoltageRed = tagData[1];
                                NotifyPropertyChanged("VoltageString");
                            }
                            break;
                        case MT_VOLTAGE_TYPE.VGREEN:
                            if (deviceIDAndStatus.VoltageGreen != tagData[1])
                            {
                                deviceIDAndStatus.VoltageGreen = tagData[1];
                                NotifyPropertyChanged("VoltageString");
                            }
                            break;
                        case MT_VOLTAGE_TYPE.VBLUE:
                            if (deviceIDAndStatus.VoltageBlue != tagData[1])
                            {
                                deviceIDAndStatus.VoltageBlue = tagData[1];
                                NotifyPropertyChanged("VoltageString");

                            }
                            break;
                        default:
                            break;
                    }
                    break;
                case MTDefines.TAGS.DET_MAC:
                    // The direction byte selects which neighbour slot receives the MAC built from
                    // tagData.
                    switch ((MT_DETECTED_MAC_DIRECTION)Utils.ReadByte(ref tagData))
                    {
                        case MT_DETECTED_MAC_DIRECTION.Right:
                            deviceIDAndStatus.DetectedMacRight = new MAC(tagData);
                            // When this module's entry names a different right neighbour, the old
                            // neighbour's Left link is cleared before Right is updated. Entries
                            // are copied out, changed and stored back.
                            if (SpanningTreeTopology.ContainsKey(this.MAC.String) && SpanningTreeTopology[this.MAC.String].Right != deviceIDAndStatus.DetectedMacRight.String)
                            {
                                if (SpanningTreeTopology.ContainsKey(SpanningTreeTopology[this.MAC.String].Right))
                                {
                                    spanningtreeinfo = SpanningTreeTopology[SpanningTreeTopology[this.MAC.String].Right];
                                    spanningtreeinfo.Left = new MAC().String;
                                    SpanningTreeTopology[SpanningTreeTopology[this.MAC.String].Right] = spanningtreeinfo;
                                }
                                spanningtreeinfo = SpanningTreeTopology[this.MAC.String];
                                spanningtreeinfo.Right = deviceIDAndStatus.DetectedMacRight.String;
                                SpanningTreeTopology[this.MAC.String] = spanningtreeinfo;
                                NotifyPropertyChanged("SpanningTreeTopology");
                            }
                            else if (!SpanningTreeTopology.ContainsKey(this.MAC.String))
                            {
                                // The constructor arguments line up as root, child, above, below,
                                // left and right, the links the updates in this method change;
                                // here only Right is set.
                                SpanningTreeTopology.Add(this.MAC.String,
                                    new Control.SpanningTreeInfo(new MAC().String, new MAC().String, new MAC().String, new MAC().String, new MAC().String, deviceIDAndStatus.DetectedMacRight.String));
                                NotifyPropertyChanged("SpanningTreeTopology");
                            }
                            // Then the reverse link: the right neighbour's Left must name this
                            // module. A neighbour with no entry gets a new one unless its MAC
                            // string is the all-zero literal.
                            string right = deviceIDAndStatus.DetectedMacRight.String;
                            if (SpanningTreeTopology.ContainsKey(right) && SpanningTreeTopology[right].Left != this.MAC.String)
                            {
                                spanningtreeinfo = SpanningTreeTopology[right];
                                spanningtreeinfo.Left = this.MAC.String;
                                SpanningTreeTopology[right] = spanningtreeinfo;
                                NotifyPropertyChanged("SpanningTreeTopology");
                            }
                            else if (!SpanningTreeTopology.ContainsKey(right) && right != "00:00:00:00:00:00")
                            {
                                SpanningTreeTopology.Add(right,
                                    new Control.SpanningTreeInfo(new MAC().String, new MAC().String, new MAC().String, new MAC().String, this.MAC.String, new MAC().String));
                                NotifyPropertyChanged("SpanningTreeTopology");
                            }
                            break;
                        case MT_DETECTED_MAC_DIRECTION.Below:
                            deviceIDAndStatus.DetectedMacBelow = new MAC(tagData);
                            // Same two-way bookkeeping as Right, pairing this module's Below with
                            // the neighbour's Above.
                            if (SpanningTreeTopology.ContainsKey(this.MAC.String) && SpanningTreeTopology[this.MAC.String].Below != deviceIDAndStatus.DetectedMacBelow.String)
                            {
                                if (SpanningTreeTopology.ContainsKey(SpanningTreeTopology[this.MAC.String].Below))
                                {
                                    spanningtreeinfo = SpanningTreeTopology[SpanningTreeTopology[this.MAC.String].Below];
                                    spanningtreeinfo.Above = new MAC().String;
                                    SpanningTreeTopology[SpanningTreeTopology[this.MAC.String].Below] = spanningtreeinfo;
                                }
                                spanningtreeinfo = SpanningTreeTopology[this.MAC.String];
                                spanningtreeinfo.Below = deviceIDAndStatus.DetectedMacBelow.String;
                                SpanningTreeTopology[this.MAC.String] = spanningtreeinfo;
                                NotifyPropertyChanged("SpanningTreeTopology");
                            }
                            else if (!SpanningTreeTopology.ContainsKey(this.MAC.String))
                            {
                                SpanningTreeTopology.Add(this.MAC.String,
                                    new Control.SpanningTreeInfo(new MAC().String, new MAC().String, new MAC().String, deviceIDAndStatus.DetectedMacBelow.String, new MAC().String, new MAC().String));
                                NotifyPropertyChanged("SpanningTreeTopology");
                            }
                            string below = deviceIDAndStatus.DetectedMacBelow.String;
                            if (SpanningTreeTopology.ContainsKey(below) && SpanningTreeTopology[below].Above != this.MAC.String)
                            {
                                spanningtreeinfo = SpanningTreeTopology[below];
                                spanningtreeinfo.Above = this.MAC.String;
                                SpanningTreeTopology[below] = spanningtreeinfo;
                                NotifyPropertyChanged("SpanningTreeTopology");
                            }
                            else if (!SpanningTreeTopology.ContainsKey(below) && below != "00:00:00:00:00:00")
                            {
                                SpanningTreeTopology.Add(below,
                                    new Control.SpanningTreeInfo(new MAC().String, new MAC().String, this.MAC.String, new MAC().String, new MAC().String, new MAC().String));
                                NotifyPropertyChanged("SpanningTreeTopology");
                            }
                            break;
                        case MT_DETECTED_MAC_DIRECTION.Left:
                            // Left, Above and remote host neighbours are stored but do not touch
                            // the topology map.
                            deviceIDAndStatus.DetectedMacLeft = new MAC(tagData);
                            break;
                        case MT_DETECTED_MAC_DIRECTION.Above:
                            deviceIDAndStatus.DetectedMacAbove = new MAC(tagData);
                            break;
                        case MT_DETECTED_MAC_DIRECTION.RemoteHost:
                            deviceIDAndStatus.DetectedMacRemoteHost = new MAC(tagData);
                            break;
                    }
                    break;
                case MTDefines.TAGS.ETHER_STAT:
                    // Fixed layout: port; byte 1 with disable (bit 7), PoE (bit 6) and link state
                    // (bits 0..4); byte 2 with root flag (bit 7) and spanning tree status (bits
                    // 0..6); root priority at 3..4, root MAC at 5..10, root cost at 11..14, bridge
                    // priority at 15..16, bridge MAC at 17..22 and bridge port at 23..24, all
                    // big-endian.
                    byte[] bytes = new byte[6];
                    EthernetStatusInfo ethernetStatusInfo = new EthernetStatusInfo();
                    ethernetStatusInfo.PortNumber = tagData[0];
                    ethernetStatusInfo.PortDisable = Utils.TestBitInByte(7, tagData[1]);
                    ethernetStatusInfo.POEPresent = Utils.TestBitInByte(6, tagData[1]);
                    ethernetStatusInfo.Linked = tagData[1] & 0x1F;
                    ethernetStatusInfo.Root = Utils.TestBitInByte(7, tagData[2]);
                    ethernetStatusInfo.SpanningTreeStatus = (MTDefines.SPANNING_TREE_STATUS)(tagData[2] & 0x7F);
                    ethernetStatusInfo.RootPriority = (tagData[3] << 8) + tagData[4];
                    Array.Copy(tagData, 5, bytes, 0, 6);
                    ethernetStatusInfo.RootMac = new MAC(bytes);
                    ethernetStatusInfo.RootCost = (tagData[11] << 24) + (tagData[12] << 16) + (tagData[13] << 8) + tagData[14];
                    ethernetStatusInfo.BridgePriority = (tagData[15] << 8) + tagData[16];
                    Array.Copy(tagData, 17, bytes, 0, 6);
                    ethernetStatusInfo.BridgeMac = new MAC(bytes);
                    ethernetStatusInfo.BridgePort = (tagData[23] << 8) + tagData[24];

                    // One entry per port number, replaced on each report.
                    if (deviceIDAndStatus.EthernetStatusInfo.ContainsKey(ethernetStatusInfo.PortNumber))
                        deviceIDAndStatus.EthernetStatusInfo[ethernetStatusInfo.PortNumber] = ethernetStatusInfo;
                    else
                        deviceIDAndStatus.EthernetStatusInfo.Add(ethernetStatusInfo.PortNumber, ethernetStatusInfo);

                    // Spanning Tree Topology
                    byte busStatus = tagData[2];
                    bool isRoot = Utils.TestBitInByte(7, busStatus);
                    byte[] remotemac = new byte[6];
                    // With the root flag set, the MAC at bytes 17..22 becomes RootMac, this
                    // module's entry points to it as root, and the root's Child is set to this
                    // module. Without the flag, the same MAC becomes this module's Child and the
                    // status bits are recorded.
                    if (isRoot && tagData.Length > 23)
                    {
                        Array.Copy(tagData, 17, remotemac, 0, 6);
                        deviceIDAndStatus.RootMac = new MAC(remotemac);
                        if (SpanningTreeTopology.ContainsKey(this.MAC.String) && SpanningTreeTopology[this.MAC.String].Root != deviceIDAndStatus.RootMac.String)
                        {
                            if (SpanningTreeTopology.ContainsKey(SpanningTreeTopology[this.MAC.String].Root))
                            {
                                spanningtreeinfo = SpanningTreeTopology[SpanningTreeTopology[this.MAC.String].Root];
                                spanningtreeinfo.Child = new MAC().String;
                                SpanningTreeTopology[SpanningTreeTopology[this.MAC.String].Root] = spanningtreeinfo;
                            }
                            spanningtreeinfo = SpanningTreeTopology[this.MAC.String];
                            spanningtreeinfo.Root = deviceIDAndStatus.RootMac.String;
                            spanningtreeinfo.Child = new MAC().String;
                            SpanningTreeTopology[this.MAC.String] = spanningtreeinfo;
                            NotifyPropertyChanged("SpanningTreeTopology");
                        }
                        else if (!control.SpanningTreeTopology.ContainsKey(this.MAC.String))
                        {
                            SpanningTreeTopology.Add(this.MAC.String,
                                new Control.SpanningTreeInfo(deviceIDAndStatus.RootMac.String, new MAC().String, new MAC().String, new MAC().String, new MAC().String, new MAC().String));
                            NotifyPropertyChanged("SpanningTreeTopology");
                        }

                        // The root's Child link is updated only when the root MAC string contains
                        // the prefix tested here and is not the one excluded literal.
                        if (SpanningTreeTopology.ContainsKey(deviceIDAndStatus.RootMac.String) && SpanningTreeTopology[deviceIDAndStatus.RootMac.String].Child != this.MAC.String
                            && deviceIDAndStatus.RootMac.String != "00:18:B7:DD:DD:DD" && deviceIDAndStatus.RootMac.String.Contains("00:18:B7"))
                        {
                            spanningtreeinfo = SpanningTreeTopology[deviceIDAndStatus.RootMac.String];
                            spanningtreeinfo.Child = this.MAC.String;
                            SpanningTreeTopology[deviceIDAndStatus.RootMac.String] = spanningtreeinfo;
                            NotifyPropertyChanged("SpanningTreeTopology");
                        }
                        else if (!SpanningTreeTopology.ContainsKey(deviceIDAndStatus.RootMac.String))
                        {
                            SpanningTreeTopology.Add(deviceIDAndStatus.RootMac.String,
                            new Control.SpanningTreeInfo(new MAC().String, this.MAC.String, new MAC().String, new MAC().String, new MAC().String, new MAC().String));
                            NotifyPropertyChanged("SpanningTreeTopology");
                        }
                    }
                    else if (tagData.Length > 23)
                    {
                        Array.Copy(tagData, 17, remotemac, 0, 6);
                        MAC bridgemac = new MAC(remotemac);
                        // An all-FF MAC string is never stored as a child.
                        if (SpanningTreeTopology.ContainsKey(this.MAC.String) && SpanningTreeTopology[this.MAC.String].Child != bridgemac.String && bridgemac.String != "FF:FF:FF:FF:FF:FF")
                        {
                            spanningtreeinfo = SpanningTreeTopology[this.MAC.String];
                            spanningtreeinfo.Child = bridgemac.String;
                            SpanningTreeTopology[this.MAC.String] = spanningtreeinfo;
                            NotifyPropertyChanged("SpanningTreeTopology");
                        }

                        // Only the low seven bits of byte 2 are the status; the root bit is masked
                        // off before comparing.
                        if (SpanningTreeTopology.ContainsKey(this.MAC.String) && SpanningTreeTopology[this.MAC.String].Status != (MTDefines.SPANNING_TREE_STATUS)(busStatus & 0x7F))
                        {
                            spanningtreeinfo = SpanningTreeTopology[this.MAC.String];
                            spanningtreeinfo.Status = (MTDefines.SPANNING_TREE_STATUS)(busStatus & 0x7F);
                            SpanningTreeTopology[this.MAC.String] = spanningtreeinfo;
                            NotifyPropertyChanged("SpanningTreeTopology");
                        }
                    }
                    break;
                case MTDefines.TAGS.HOURS:
                    // Operating hours arrive as a 24-bit value.
                    deviceIDAndStatus.TotalOperatingHours = Utils.ReadUint24(ref tagData);
                    break;
                case MTDefines.TAGS.SIGN_ENABLES:
                    // The reported byte is stored, then its sign, power and correction bits are
                    // compared with the desired signEnables. Any difference sends the whole
                    // desired byte back as a SIGN_ENABLES tag, so PowerOn = true reaches the
                    // module after its next report.
                    tagByte = Utils.ReadByte(ref tagData);
                    deviceIDAndStatus.SignEnabled = tagByte;
                    bool signenabled = (tagByte & (byte)SIGN_ENABLES.SIGN_EN) > 0;
                    bool power = (tagByte & (byte)SIGN_ENABLES.PS_EN) > 0;
                    bool correction = (tagByte & (byte)SIGN_ENABLES.COLORCORRECT_EN) > 0;

                    if (signenabled != SignEnabled || power != PowerOn || correction != CorrectionEnabled)
                    {
                        tagQueue = new Queue<byte[]>();
                        newTagValue = BuildSignEnablesTag();
                        tagQueue.Enqueue(CreateTag(MTDefines.TAGS.SIGN_ENABLES, (byte)(newTagValue.Length), newTagValue));
                        SendControl(tagQueue);
                    }
                    break;
                case MTDefines.TAGS.CHECKSUM:
                    // A type byte then a 16-bit value. A known type is replaced only when its
                    // value changes, and a new type is appended.
                    CHECKSUM_STRUCT reportedChecksum = new CHECKSUM_STRUCT();
                    reportedChecksum.Type = (MTDefines.CHECKSUM_TYPES)Utils.ReadByte(ref tagData);
                    reportedChecksum.CheckSum = Utils.ReadUint16(ref tagData);

                    bool checksumAdded = false;

                    for (int i = 0; i < deviceIDAndStatus.ReportedChecksums.Count; i++)
                    {
                        if (deviceIDAndStatus.ReportedChecksums[i].Type == reportedChecksum.Type)
                        {
                            checksumAdded = true;
                            if (deviceIDAndStatus.ReportedChecksums[i].CheckSum != reportedChecksum.CheckSum)
                            {
                                deviceIDAndStatus.ReportedChecksums[i] = reportedChecksum;
                                NotifyPropertyChanged("GammaString");
                            }
                        }
                    }

                    if (!checksumAdded)
                    {
                        deviceIDAndStatus.ReportedChecksums.Add(reportedChecksum);
                        NotifyPropertyChanged("GammaString");
                    }
                    break;

                case MTDefines.TAGS.FAN:
                    // Status byte, then threshold. Only the low control nibble is compared with
                    // fanControlMode; if the module runs another mode, the desired mode and the
                    // fixed threshold are sent back.
                    deviceIDAndStatus.FanStatus = Utils.ReadByte(ref tagData);
                    deviceIDAndStatus.FanThresholdTemp = Utils.ReadByte(ref tagData);
                    if ((deviceIDAndStatus.FanStatus & (int)FAN_CTRL_MODE.CTRL_MASK) != fanControlMode)
                    {
                        tagQueue = new Queue<byte[]>();
                        newTagValue = BuildFanTag();
                        tagQueue.Enqueue(CreateTag(MTDefines.TAGS.FAN, (byte)(newTagValue.Length), newTagValue));
                        SendControl(tagQueue);
                    }
                    break;
                case MTDefines.TAGS.MODULE_MISC:

                    // Any difference from the desired moduleMisc, find-me bits included, sends the
                    // whole desired byte back.
                    deviceIDAndStatus.ModuleMisc = Utils.ReadByte(ref tagData);
                    if (deviceIDAndStatus.ModuleMisc != moduleMisc)
                    {
                        tagQueue = new Queue<byte[]>();
                        tagQueue.Enqueue(BuildModuleMiscTag());
                        SendControl(tagQueue);
                    }
                    break;
                case MTDefines.TAGS.LED_STATUS:
                    // Turns a per-circuit bitmap into LED positions. Utils.ReadByte gives the
                    // circuit, and each byte left in tagData covers eight LEDs, most significant
                    // bit first, so bit 7 of byte i is LED i*8. An LED index becomes y = index /
                    // width and x = index % width; indexes at or past width x height are skipped.
                    // With width 20, bit 6 of byte 3 is LED 25, at x 5 and y 1. The colour comes
                    // from the first board position with that circuit, or WHITE.
                    if (ledBoard != null)
                    {
                        List<LedBoard.LED_POSITION> ledPositions = new List<LedBoard.LED_POSITION>();
                        LedBoard.LED_COLOR currentcolor = LedBoard.LED_COLOR.WHITE;
                        byte currentcircuit = Utils.ReadByte(ref tagData);
                        byte circuitdata = 0;
                        byte xpos = 0;
                        byte ypos = 0;

                        foreach (LedBoard.LED_POSITION ledpos in LedBoard.LedPositionQueue)
                        {
                            if (ledpos.CircuitNumber == currentcircuit)
                            {
                                currentcolor = ledpos.CircuitColor;
                                break;
                            }
                        }

                        for (int i = 0; i < tagData.Length; i++)
                        {
                            circuitdata = tagData[i];
                            if (Utils.TestBitInByte(7, circuitdata) && i * 8 < this.LedBoard.BoardDimensions.Width * this.LedBoard.BoardDimensions.Height)
                            {
                                ypos = (byte)(Math.Floor((double)(i * 8) / (double)ledBoard.BoardDimensions.Width));
                                xpos = (byte)((i * 8) % ledBoard.BoardDimensions.Width);
                                ledPositions.Add(new LedBoard.LED_POSITION(currentcolor, currentcircuit, xpos, ypos));
                            }
                            if (Utils.TestBitInByte(6, circuitdata) && i * 8 + 1 < this.LedBoard.BoardDimensions.Width * this.LedBoard.BoardDimensions.Height)
                            {
                                ypos = (byte)(Math.Floor((double)(i * 8 + 1) / (double)ledBoard.BoardDimensions.Width));
                                xpos = (byte)((i * 8 + 1) % ledBoard.BoardDimensions.Width);
                                ledPositions.Add(new LedBoard.LED_POSITION(currentcolor, currentcircuit, xpos, ypos));
                            }
                            if (Utils.TestBitInByte(5, circuitdata) && i * 8 + 2 < this.LedBoard.BoardDimensions.Width * this.LedBoard.BoardDimensions.Height)
                            {
                                ypos = (byte)(Math.Floor((double)(i * 8 + 2) / (double)ledBoard.BoardDimensions.Width));
                                xpos = (byte)((i * 8 + 2) % ledBoard.BoardDimensions.Width);
                                ledPositions.Add(new LedBoard.LED_POSITION(currentcolor, currentcircuit, xpos, ypos));
                            }
                            if (Utils.TestBitInByte(4, circuitdata) && i * 8 + 3 < this.LedBoard.BoardDimensions.Width * this.LedBoard.BoardDimensions.Height)
                            {
                                ypos = (byte)(Math.Floor((double)(i * 8 + 3) / (double)ledBoard.BoardDimensions.Width));
                                xpos = (byte)((i * 8 + 3) % ledBoard.BoardDimensions.Width);
                                ledPositions.Add(new LedBoard.LED_POSITION(currentcolor, currentcircuit, xpos, ypos));
                            }
                            if (Utils.TestBitInByte(3, circuitdata) && i * 8 + 4 < this.LedBoard.BoardDimensions.Width * this.LedBoard.BoardDimensions.Height)
                            {
                                ypos = (byte)(Math.Floor((double)(i * 8 + 4) / (double)ledBoard.BoardDimensions.Width));
                                xpos = (byte)((i * 8 + 4) % ledBoard.BoardDimensions.Width);
                                ledPositions.Add(new LedBoard.LED_POSITION(currentcolor, currentcircuit, xpos, ypos));
                            }
                            if (Utils.TestBitInByte(2, circuitdata) && i * 8 + 5 < this.LedBoard.BoardDimensions.Width * this.LedBoard.BoardDimensions.Height)
                            {
                                ypos = (byte)(Math.Floor((double)(i * 8 + 5) / (double)ledBoard.BoardDimensions.Width));
                                xpos = (byte)((i * 8 + 5) % ledBoard.BoardDimensions.Width);
                                ledPositions.Add(new LedBoard.LED_POSITION(currentcolor, currentcircuit, xpos, ypos));
                            }
                            if (Utils.TestBitInByte(1, circuitdata) && i * 8 + 6 < this.LedBoard.BoardDimensions.Width * this.LedBoard.BoardDimensions.Height)
                            {
                                ypos = (byte)(Math.Floor((double)(i * 8 + 6) / (double)ledBoard.BoardDimensions.Width));
                                xpos = (byte)((i * 8 + 6) % ledBoard.BoardDimensions.Width);
                                ledPositions.Add(new LedBoard.LED_POSITION(currentcolor, currentcircuit, xpos, ypos));
                            }
                            if (Utils.TestBitInByte(0, circuitdata) && i * 8 + 7 < this.LedBoard.BoardDimensions.Width * this.LedBoard.BoardDimensions.Height)
                            {
                                ypos = (byte)(Math.Floor((double)(i * 8 + 7) / (double)ledBoard.BoardDimensions.Width));
                                xpos = (byte)((i * 8 + 7) % ledBoard.BoardDimensions.Width);
                                ledPositions.Add(new LedBoard.LED_POSITION(currentcolor, currentcircuit, xpos, ypos));
                            }
                        }

                        if (ledPositions.Count > 0)
                        {
                            if (ledErrorPositions.ContainsKey(currentcircuit))
                                ledErrorPositions[currentcircuit] = ledPositions;
                            else
                                ledErrorPositions.Add(currentcircuit, ledPositions);
                        }
                        else
                        {
                            ledErrorPositions.Remove(currentcircuit);
                        }
                    }
                    break;
                case MTDefines.TAGS.VIDEO_FMT:
                    // Two 16-bit sizes, then each overlap as the sum of a byte's two nibbles (0x23
                    // gives 5), then a pixel-mode byte and a bit-depth byte.
                    VideoFormatStruct vf = new VideoFormatStruct();
                    vf.SizeX = Utils.ReadUint16(ref tagData);
                    vf.SizeY = Utils.ReadUint16(ref tagData);
                    byte temp = Utils.ReadByte(ref tagData);
                    vf.OverlapX = (temp & 0x0F) + (temp >> 4);
                    temp = Utils.ReadByte(ref tagData);
                    vf.OverlapY = (temp & 0x0F) + ((temp >> 4) & 0x0F);
                    byte pixmod = Utils.ReadByte(ref tagData);
                    // Bits 2..4 are tested from the most specific pattern down: 0x1C is RAW, 0x0C
                    // BGR, any other value with bit 2 MONOCHROME, 0x18 RAW_BYPASS, bit 3 alone RG,
                    // and everything else RGB, because the last test always passes. So 0x14 gives
                    // MONOCHROME and 0x10 gives RGB.
                    if ((pixmod & 0x1C) == 0x1C)
                        vf.PixelMode = MTDefines.PIXEL_MODE.RAW;
                    else if ((pixmod & 0x0C) == 0x0C)
                        vf.PixelMode = MTDefines.PIXEL_MODE.BGR;
                    else if ((pixmod & 0x04) == 0x04)
                        vf.PixelMode = MTDefines.PIXEL_MODE.MONOCHROME;
                    else if ((pixmod & 0x18) == 0x18)
                        vf.PixelMode = MTDefines.PIXEL_MODE.RAW_BYPASS;
                    else if ((pixmod & 0x08) == 0x08)
                        vf.PixelMode = MTDefines.PIXEL_MODE.RG;
                    else if ((pixmod & 0x00) == 0x00)
                        vf.PixelMode = MTDefines.PIXEL_MODE.RGB;

                    pixmod = Utils.ReadByte(ref tagData);
                    // The low two bits give the depth: 00 is 8, 11 is 16, 10 is 12 and 01 is 10
                    // bits. 11 has to be tested before the single-bit patterns.
                    if ((pixmod & 0x03) == 0x00)
                        vf.BitsPerColor = MTDefines.BITS_PER_COLOR.BIT8;
                    else if ((pixmod & 0x03) == 0x03)
                        vf.BitsPerColor = MTDefines.BITS_PER_COLOR.BIT16;
                    else if ((pixmod & 0x02) == 0x02)
                        vf.BitsPerColor = MTDefines.BITS_PER_COLOR.BIT12;
                    else if ((pixmod & 0x01) == 0x01)
                        vf.BitsPerColor = MTDefines.BITS_PER_COLOR.BIT10;

                    if (vf.BitsPerColor != deviceIDAndStatus.VideoFormat.BitsPerColor ||
                        vf.OverlapX != deviceIDAndStatus.VideoFormat.OverlapX ||
                        vf.OverlapY != deviceIDAndStatus.VideoFormat.OverlapY ||
                        vf.PixelMode != deviceIDAndStatus.VideoFormat.PixelMode ||
                        vf.SizeX != deviceIDAndStatus.VideoFormat.SizeX ||
                        vf.SizeY != deviceIDAndStatus.VideoFormat.SizeY)
                    {
                        // NotifyPropertyChanged only sets flags, so flagging before storing the
                        // new format makes no difference.
                        NotifyPropertyChanged("VideoFormat");
                        deviceIDAndStatus.VideoFormat = vf;
                    }
                    break;
                case MTDefines.TAGS.AVG_RGB:
                    // Stored without change flags.
                    deviceIDAndStatus.AverageRed = Utils.ReadByte(ref tagData);
                    deviceIDAndStatus.AverageGreen = Utils.ReadByte(ref tagData);
                    deviceIDAndStatus.AverageBlue = Utils.ReadByte(ref tagData);
                    break;
                case MTDefines.TAGS.PROC_DESC:
                    deviceIDAndStatus.ProcessingDescription = Utils.ReadByte(ref tagData);
                    break;
                case MTDefines.TAGS.CKT_PROC_DESC:
                    byte data;

                    // Circuit number and colour, then X offset in the high nibble and Y offset in
                    // the low nibble of one byte (0x2A gives X 2 and Y 10), then the M and N
                    // weights from the last byte. Entries are kept per circuit and replaced on
                    // each report.
                    CircuitProcessingInfo circuitProcessingInfo = new CircuitProcessingInfo();
                    circuitProcessingInfo.CircuitNumber = Utils.ReadByte(ref tagData);
                    circuitProcessingInfo.CircuitColor = Utils.ReadByte(ref tagData);
                    data = Utils.ReadByte(ref tagData);
                    circuitProcessingInfo.XOffset = (byte)((data & 0xf0) >> 4);
                    circuitProcessingInfo.YOffset = (byte)(data & 0x0f);
                    data = Utils.ReadByte(ref tagData);
                    circuitProcessingInfo.MWeight = (byte)((data & 0x70) >> 4);
                    circuitProcessingInfo.NWeight = (byte)(data & 0x1F);

                    if (deviceIDAndStatus.CircuiteProcessingInfo.ContainsKey(circuitProcessingInfo.CircuitNumber))
                        deviceIDAndStatus.CircuiteProcessingInfo[circuitProcessingInfo.CircuitNumber] = circuitProcessingInfo;
                    else
                        deviceIDAndStatus.CircuiteProcessingInfo.Add(circuitProcessingInfo.CircuitNumber, circuitProcessingInfo);
                    break;
                case MTDefines.TAGS.BRIGHTNESS:
                    // Compares the raw reported value with the desired 0..128 byte, not with the
                    // percent, and sends the desired byte back when they differ.
                    byte reportedBrightness = Utils.ReadByte(ref tagData);
                    if (reportedBrightness != brightness)
                    {
                        tagQueue = new Queue<byte[]>();

                        newTagValue = new byte[] { brightness };
                        tagQueue.Enqueue(CreateTag(MTDefines.TAGS.BRIGHTNESS, (byte)(newTagValue.Length), newTagValue));
                        SendControl(tagQueue);
                    }
                    break;
                default:
                    ProcessUnknownTags(currentTag, tagData);
                    break;
            }
        }

        /// <summary>
        /// Walks a MODULE_ID header the same way as ParseAttachedBoardInfoFile, passing each record
        /// to ProcessModuleIDTag.
        /// </summary>
        public virtual void ParseModuleID(byte[] header)
        {
            TAG_STATE current_state = TAG_STATE.LOOKING_FOR_FILE_VER;

            byte file_ver = 0;
            int hdr_size = 0;
            uint file_length = 0;
            ushort checksum = 0;

            MTDefines.TAGS current_tag = MTDefines.TAGS.PAD_TAG;
            int tag_length = 0;
            Queue<byte> tag_data = new Queue<byte>();

            foreach (byte data in header)
            {
                switch (current_state)
                {
                    case TAG_STATE.LOOKING_FOR_FILE_VER:
                        file_ver = data;
                        current_state = TAG_STATE.LOOKING_FOR_HDR_SIZE;
                        break;
                    case TAG_STATE.LOOKING_FOR_HDR_SIZE:
                        hdr_size = data;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B1;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B1:
                        file_length = (uint)(data) << 24;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B2;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B2:
                        file_length += (uint)(data) << 16;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B3;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B3:
                        file_length += (uint)(data) << 8;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B4;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B4:
                        file_length += (data);
                        current_state = TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B1;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B1:
                        checksum = (ushort)(data * 0x100);
                        current_state = TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B2;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B2:
                        checksum += (data);
                        current_state = TAG_STATE.LOOKING_FOR_TAG;
                        break;
                    case TAG_STATE.LOOKING_FOR_TAG:
                        current_tag = (MTDefines.TAGS)data;
                        if (current_tag == MTDefines.TAGS.PAD_TAG)
                            current_state = TAG_STATE.LOOKING_FOR_TAG;
                        else if (current_tag == MTDefines.TAGS.END_TAG)
                            current_state = TAG_STATE.STOP_TAG_PROCESS;
                        else
                            current_state = TAG_STATE.LOOKING_FOR_LENGTH;

                        break;
                    case TAG_STATE.LOOKING_FOR_LENGTH:
                        tag_length = data;
                        tag_data = new Queue<byte>();
                        current_state = TAG_STATE.RETRIEVING_DATA;
                        break;
                    case TAG_STATE.RETRIEVING_DATA:
                        tag_data.Enqueue(data);
                        tag_length--;

                        if (tag_length == 0)
                        {
                            ProcessModuleIDTag(current_tag, tag_data.ToArray());
                            current_state = TAG_STATE.LOOKING_FOR_TAG;
                        }
                        break;
                    case TAG_STATE.STOP_TAG_PROCESS:
                        return;
                }
            }
        }

        /// <summary>
        /// DEVICE_TYPE becomes the text type and MAC_SN the module ID MAC. TIMESTAMP is read as a
        /// 32-bit value and turned into a DateTime by Utils.CreateTimeStamp.
        /// </summary>
        public virtual void ProcessModuleIDTag(MTDefines.TAGS currentTag, byte[] tagData)
        {
            string tag_data_string;

            switch (currentTag)
            {
                case MTDefines.TAGS.DEVICE_TYPE:
                    tag_data_string = "";
                    foreach (byte data in tagData)
                    {
                        tag_data_string += string.Format("{0}", (char)data);
                    }
                    moduleIdDeviceType = tag_data_string;
                    break;
                case MTDefines.TAGS.MAC_SN:
                    moduleIDMac = new MAC(tagData);
                    break;
                case MTDefines.TAGS.TIMESTAMP:
                    moduleIDTimeStamp = Utils.CreateTimeStamp(Utils.ReadUint32(ref tagData));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Same walk for MODULE_ID2, passing records to ProcessModuleIDSecondaryTag, which keeps no
        /// timestamp.
        /// </summary>
        public virtual void ParseModuleIDSecondary(byte[] header)
        {
            TAG_STATE current_state = TAG_STATE.LOOKING_FOR_FILE_VER;

            byte file_ver = 0;
            int hdr_size = 0;
            uint file_length = 0;
            ushort checksum = 0;

            MTDefines.TAGS current_tag = MTDefines.TAGS.PAD_TAG;
            int tag_length = 0;
            Queue<byte> tag_data = new Queue<byte>();

            foreach (byte data in header)
            {
                switch (current_state)
                {
                    case TAG_STATE.LOOKING_FOR_FILE_VER:
                        file_ver = data;
                        current_state = TAG_STATE.LOOKING_FOR_HDR_SIZE;
                        break;
                    case TAG_STATE.LOOKING_FOR_HDR_SIZE:
                        hdr_size = data;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B1;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B1:
                        file_length = (uint)(data) << 24;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B2;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B2:
                        file_length += (uint)(data) << 16;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B3;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B3:
                        file_length += (uint)(data) << 8;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B4;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B4:
                        file_length += (data);
                        current_state = TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B1;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B1:
                        checksum = (ushort)(data * 0x100);
                        current_state = TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B2;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B2:
                        checksum += (data);
                        current_state = TAG_STATE.LOOKING_FOR_TAG;
                        break;
                    case TAG_STATE.LOOKING_FOR_TAG:
                        current_tag = (MTDefines.TAGS)data;
                        if (current_tag == MTDefines.TAGS.PAD_TAG)
                            current_state = TAG_STATE.LOOKING_FOR_TAG;
                        else if (current_tag == MTDefines.TAGS.END_TAG)
                            current_state = TAG_STATE.STOP_TAG_PROCESS;
                        else
                            current_state = TAG_STATE.LOOKING_FOR_LENGTH;

                        break;
                    case TAG_STATE.LOOKING_FOR_LENGTH:
                        tag_length = data;
                        tag_data = new Queue<byte>();
                        current_state = TAG_STATE.RETRIEVING_DATA;
                        break;
                    case TAG_STATE.RETRIEVING_DATA:
                        tag_data.Enqueue(data);
                        tag_length--;

                        if (tag_length == 0)
                        {
                            ProcessModuleIDSecondaryTag(current_tag, tag_data.ToArray());
                            current_state = TAG_STATE.LOOKING_FOR_TAG;
                        }
                        break;
                    case TAG_STATE.STOP_TAG_PROCESS:
                        return;
                }
            }
        }

        public virtual void ProcessModuleIDSecondaryTag(MTDefines.TAGS currentTag, byte[] tagData)
        {
            string tag_data_string;

            switch (currentTag)
            {
                case MTDefines.TAGS.DEVICE_TYPE:
                    tag_data_string = "";
                    foreach (byte data in tagData)
                    {
                        tag_data_string += string.Format("{0}", (char)data);
                    }
                    secondaryModuleIdDeviceType = tag_data_string;
                    break;
                case MTDefines.TAGS.MAC_SN:
                    secondaryModuleIDMac = new MAC(tagData);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Empty hook for TEST_PATTERN_ACK packets.
        /// </summary>
        protected virtual void ProcessTestPatternAck()
        { }

        /// <summary>
        /// Receives every status tag ProcessIDStatusTags does not handle; the base ignores them.
        /// </summary>
        protected virtual void ProcessUnknownTags(MTDefines.TAGS currentTag, byte[] tagData)
        { }

        /// <summary>
        /// Returns a copy of the struct; its position queue and serial MAC are the same instances.
        /// </summary>
        public LEDBoardInfoStruct LedBoardInfo
        {
            get
            {
                return ledBoardInfo;
            }
            set
            {
                ledBoardInfo = value;
            }
        }

        /// <summary>
        /// For the two descriptors matched here, makes ledBoard the fixed geometry tied to that
        /// descriptor, creating it or replacing it only when the current board is not equal. Any
        /// other descriptor leaves ledBoard as it is.
        /// </summary>
        private void CheckLEDBoardSpecs(string descriptor)
        {
            if (descriptor == "WS10PAC")
            {
                if (ledBoard != null)
                {
                    if (!(ledBoard.IsEqualTo(new LedBoard(this, 4, 50, new byte[8] { 0, 1, 1, 1, 2, 2, 3, 3 }))))
                        ledBoard = new LedBoard(this, 4, 50, new byte[8] { 0, 1, 1, 1, 2, 2, 3, 3 });
                }
                else
                {
                    ledBoard = new LedBoard(this, 4, 50, new byte[8] { 0, 1, 1, 1, 2, 2, 3, 3 });
                }
            }
            else if (descriptor == "RS10PAC")
            {
                if (ledBoard != null)
                {
                    if (!(ledBoard.IsEqualTo(new LedBoard(this, 20, 20, new byte[8] { 0, 1, 1, 1, 2, 2, 3, 3 }))))
                        ledBoard = new LedBoard(this, 20, 20, new byte[8] { 0, 1, 1, 1, 2, 2, 3, 3 });
                }
                else
                {
                    ledBoard = new LedBoard(this, 20, 20, new byte[8] { 0, 1, 1, 1, 2, 2, 3, 3 });
                }
            }
        }

        /// <summary>
        /// Parses the LED_BOARD_INFO header into ledBoardInfo. When the walk goes through the whole
        /// header, ledBoard is then made to match the parsed size and positions, and it is replaced
        /// only when IsEqualTo reports a difference.
        /// </summary>
        public void ParseLEDBoardInfoFile(byte[] header)
        {
            TAG_STATE current_state = TAG_STATE.LOOKING_FOR_FILE_VER;

            byte file_ver = 0;
            int hdr_size = 0;
            uint file_length = 0;
            ushort checksum = 0;

            MTDefines.TAGS current_tag = MTDefines.TAGS.PAD_TAG;
            int tag_length = 0;
            Queue<byte> tag_data = new Queue<byte>();

            foreach (byte data in header)
            {
                switch (current_state)
                {
                    case TAG_STATE.LOOKING_FOR_FILE_VER:
                        file_ver = data;
                        current_state = TAG_STATE.LOOKING_FOR_HDR_SIZE;
                        break;
                    case TAG_STATE.LOOKING_FOR_HDR_SIZE:
                        hdr_size = data;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B1;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B1:
                        file_length = (uint)(data) << 24;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B2;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B2:
                        file_length += (uint)(data) << 16;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B3;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B3:
                        file_length += (uint)(data) << 8;
                        current_state = TAG_STATE.LOOKING_FOR_FILE_LENGTH_B4;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_LENGTH_B4:
                        file_length += (data);
                        current_state = TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B1;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B1:
                        checksum = (ushort)(data * 0x100);
                        current_state = TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B2;
                        break;
                    case TAG_STATE.LOOKING_FOR_FILE_CHECKSUM_B2:
                        checksum += (data);
                        current_state = TAG_STATE.LOOKING_FOR_TAG;
                        break;
                    case TAG_STATE.LOOKING_FOR_TAG:
                        current_tag = (MTDefines.TAGS)data;
                        if (current_tag == MTDefines.TAGS.PAD_TAG)
                            current_state = TAG_STATE.LOOKING_FOR_TAG;
                        else if (current_tag == MTDefines.TAGS.END_TAG)
                            current_state = TAG_STATE.STOP_TAG_PROCESS;
                        else
                            current_state = TAG_STATE.LOOKING_FOR_LENGTH;

                        break;
                    case TAG_STATE.LOOKING_FOR_LENGTH:
                        tag_length = data;
                        tag_data = new Queue<byte>();
                        current_state = TAG_STATE.RETRIEVING_DATA;
                        break;
                    case TAG_STATE.RETRIEVING_DATA:
                        tag_data.Enqueue(data);
                        tag_length--;

                        if (tag_length == 0)
                        {
                            ProcessLEDBoardInfoTag(current_tag, tag_data.ToArray());
                            current_state = TAG_STATE.LOOKING_FOR_TAG;
                        }
                        break;
                    case TAG_STATE.STOP_TAG_PROCESS:
                        return;
                }
            }

            LedBoard newBoard = new LedBoard(this, ledBoardInfo.PhysicalHorizontalPixels,
                ledBoardInfo.PhysicalVerticalPixels, ledBoardInfo.LedPositions);

            if (ledBoard != null)
            {
                if (!(ledBoard.IsEqualTo(newBoard)))
                    ledBoard = new LedBoard(this, ledBoardInfo.PhysicalHorizontalPixels, ledBoardInfo.PhysicalVerticalPixels, ledBoardInfo.LedPositions);
            }
            else
            {
                ledBoard = new LedBoard(this, ledBoardInfo.PhysicalHorizontalPixels, ledBoardInfo.PhysicalVerticalPixels, ledBoardInfo.LedPositions);
            }
        }

        /// <summary>
        /// Fills ledBoardInfo from one record. VOLTAGE uses the same type nibble and value layout
        /// as status voltages. PHYS_PIXELS is a 16-bit pitch followed by horizontal and vertical
        /// counts. Each CKT_HW_DESC adds circuit, colour, X and Y unless that circuit and colour
        /// pair is already queued, so parsing the file again keeps the positions seen first.
        /// </summary>
        public virtual void ProcessLEDBoardInfoTag(MTDefines.TAGS currentTag, byte[] tagData)
        {
            string tag_data_string;
            switch (currentTag)
            {
                case MTDefines.TAGS.VOLTAGE:
                    switch ((MT_VOLTAGE_TYPE)(tagData[0] >> 4))
                    {
                        case MT_VOLTAGE_TYPE.Unspecified:
                            if (ledBoardInfo.UnspecifiedVoltage != tagData[1])
                                ledBoardInfo.UnspecifiedVoltage = tagData[1];
                            break;
                        case MT_VOLTAGE_TYPE.Input:
                            if (ledBoardInfo.InputVoltage != tagData[1])
                                ledBoardInfo.InputVoltage = tagData[1];
                            break;
                        case MT_VOLTAGE_TYPE.VRED:
                            if (ledBoardInfo.RedVoltage != tagData[1])
                                ledBoardInfo.RedVoltage = tagData[1];
                            break;
                        case MT_VOLTAGE_TYPE.VGREEN:
                            if (ledBoardInfo.GreenVoltage != tagData[1])
                                ledBoardInfo.GreenVoltage = tagData[1];
                            break;
                        case MT_VOLTAGE_TYPE.VBLUE:
                            if (ledBoardInfo.BlueVoltage != tagData[1])
                                ledBoardInfo.BlueVoltage = tagData[1];
                            break;
                        default:
                            break;
                    }
                    break;
                case MTDefines.TAGS.TIMESTAMP:
                    ledBoardInfo.TimeStamp = Utils.CreateTimeStamp(Utils.ReadUint32(ref tagData));
                    break;
                case MTDefines.TAGS.DC_BRIGHTNESS:
                    ledBoardInfo.DriverType = (MTDefines.DC_BRIGHTNESS_DC_TYPE)Utils.ReadByte(ref tagData);
                    ledBoardInfo.RedCurrent = Utils.ReadByte(ref tagData);
                    ledBoardInfo.GreenCurrent = Utils.ReadByte(ref tagData);
                    ledBoardInfo.BlueCurrent = Utils.ReadByte(ref tagData);
                    break;
                case MTDefines.TAGS.DEVICE_TYPE:
                    tag_data_string = "";
                    foreach (byte data in tagData)
                    {
                        tag_data_string += string.Format("{0}", (char)data);
                    }
                    ledBoardInfo.Descriptor = tag_data_string;
                    break;
                case MTDefines.TAGS.PHYS_PIXELS:
                    ledBoardInfo.PhysicalPitch = Utils.ReadUint16(ref tagData);
                    ledBoardInfo.PhysicalHorizontalPixels = Utils.ReadByte(ref tagData);
                    ledBoardInfo.PhysicalVerticalPixels = Utils.ReadByte(ref tagData);
                    break;
                case MTDefines.TAGS.CKT_HW_DESC:
                    LedBoard.LED_POSITION newLedPosition = new LedBoard.LED_POSITION();
                    newLedPosition.CircuitNumber = Utils.ReadByte(ref tagData);
                    newLedPosition.CircuitColor = (LedBoard.LED_COLOR)Utils.ReadByte(ref tagData);
                    newLedPosition.PositionX = Utils.ReadByte(ref tagData);
                    newLedPosition.PositionY = Utils.ReadByte(ref tagData);
                    bool positionAdded = false;
                    // The default struct has no queue, so it is created on first use.
                    if (ledBoardInfo.LedPositions == null)
                        ledBoardInfo.LedPositions = new Queue<LedBoard.LED_POSITION>();

                    foreach (LedBoard.LED_POSITION ledpos in ledBoardInfo.LedPositions)
                    {
                        if (newLedPosition.CircuitNumber == ledpos.CircuitNumber)
                        {
                            if (newLedPosition.CircuitColor == ledpos.CircuitColor)
                                positionAdded = true;
                        }
                    }

                    if (!positionAdded)
                        ledBoardInfo.LedPositions.Enqueue(newLedPosition);
                    break;
                case MTDefines.TAGS.MAC_SN:
                    ledBoardInfo.SerialNumber = new MAC(tagData);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Puts the opcode byte in front of the tag bytes, so a 6-byte body gives a 7-byte packet.
        /// </summary>
        protected byte[] CreateSynevelPacket(MTDefines.OPCODE opCode, byte[] tag)
        {
            byte[] packet = new byte[1 + tag.Length];
            packet[0] = (byte)opCode;
            Array.Copy(tag, 0, packet, 1, tag.Length);
            return packet;
        }

        /// <summary>
        /// Tag byte, length byte, then the first tagLength bytes of tagData; tagData must hold at
        /// least that many bytes or Array.Copy throws.
        /// </summary>
        protected byte[] CreateTag(MTDefines.TAGS tagName, byte tagLength, byte[] tagData)
        {
            byte[] tag = new byte[tagLength + 2];

            tag[0] = (byte)tagName;
            tag[1] = tagLength;
            Array.Copy(tagData, 0, tag, 2, tagLength);

            return tag;
        }

        /// <summary>
        /// Joins every queued tag into one CONTROL packet sent to this module. The caller's queue
        /// is emptied in the process, and an empty queue sends nothing. Tags of 3 and 4 bytes give
        /// a 7-byte body and an 8-byte packet.
        /// </summary>
        public void SendControl(Queue<byte[]> tagQueue)
        {
            int index = 0;
            int length = 0;
            if (tagQueue.Count > 0)
            {
                foreach (byte[] tag in tagQueue)
                {
                    length += tag.Length;
                }

                byte[] controlData = new byte[length];
                while (tagQueue.Count > 0)
                {
                    byte[] tag = tagQueue.Dequeue();
                    Array.Copy(tag, 0, controlData, index, tag.Length);
                    index += tag.Length;
                }

                byte[] packet = CreateSynevelPacket(MTDefines.OPCODE.CONTROL, controlData);
                control.SendSynevelPacket(deviceIDAndStatus.Mac, packet);
            }
        }

        /// <summary>
        /// Sends the bytes exactly as given, with no opcode added; callers such as
        /// SendFileReadPacket put the opcode in themselves.
        /// </summary>
        public void SendSynevelPacket(byte[] data)
        {
            control.SendSynevelPacket(deviceIDAndStatus.Mac, data);
        }

        #region Structures
        /// <summary>
        /// Everything the module has reported, filled by the status tag handlers. Initialize must
        /// create its collections before any of them are used.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IDAndStatusInfo
        {
            public MAC Mac;
            public byte Version;
            public Dictionary<int, int> Temperature;
            public Dictionary<int, int> TemperatureAmbient;
            public Dictionary<int, int> TemperatureController;
            public Dictionary<int, int> TemperatureLEDBoard;
            public Dictionary<int, int> TemperatureSensorBoard;
            public MTDefines.DEVICE_CLASS DeviceClass;
            public string DeviceClassDescriptor;
            /// <summary>
            /// Holds the whole reported SIGN_ENABLES byte, while Device.SignEnabled reads the
            /// desired byte.
            /// </summary>
            public byte SignEnabled;
            /// <summary>
            /// Voltage bytes are tenths of a volt, and MT_VOLTAGE_UNAVAILABLE means no reading.
            /// </summary>
            public byte VoltageUnspecified;
            public byte VoltageInput;
            public byte VoltageRed;
            public byte VoltageGreen;
            public byte VoltageBlue;
            public MAC DetectedMacRight;
            public MAC DetectedMacBelow;
            public MAC DetectedMacLeft;
            public MAC DetectedMacAbove;
            public MAC DetectedMacRemoteHost;
            public MAC RootMac;
            public List<CHECKSUM_STRUCT> ReportedChecksums;
            public VideoFormatStruct VideoFormat;
            public uint TotalOperatingHours;
            /// <summary>
            /// High nibble is the fan status, low nibble the active control mode.
            /// </summary>
            public byte FanStatus;
            public byte FanThresholdTemp;
            /// <summary>
            /// Reported byte, compared with the desired moduleMisc.
            /// </summary>
            public byte ModuleMisc;
            public byte AverageRed;
            public byte AverageGreen;
            public byte AverageBlue;
            /// <summary>
            /// Shown as high.low nibble by the Error property.
            /// </summary>
            public byte Error;
            public byte ProcessingDescription;
            /// <summary>
            /// Keyed by circuit number from CKT_PROC_DESC records.
            /// </summary>
            public Dictionary<int, CircuitProcessingInfo> CircuiteProcessingInfo;
            public Dictionary<int, EthernetStatusInfo> EthernetStatusInfo;
        }
        /// <summary>
        /// Parsed LED_BOARD_INFO contents. Voltages are the raw bytes of VOLTAGE records, and the
        /// currents are raw DC_BRIGHTNESS bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LEDBoardInfoStruct
        {
            public string Descriptor;
            public byte GreenVoltage;
            public byte RedVoltage;
            public byte BlueVoltage;
            public byte InputVoltage;
            public byte UnspecifiedVoltage;
            public ushort PhysicalPitch;
            public byte PhysicalHorizontalPixels;
            public byte PhysicalVerticalPixels;
            public byte RedCurrent;
            public byte GreenCurrent;
            public byte BlueCurrent;
            public MTDefines.DC_BRIGHTNESS_DC_TYPE DriverType;
            public MAC SerialNumber;
            public DateTime TimeStamp;
            public MTDefines.FILE_ERROR FileError;

            /// <summary>
            /// In arrival order, with one entry per circuit and colour pair.
            /// </summary>
            public Queue<LedBoard.LED_POSITION> LedPositions;
        }
        /// <summary>
        /// Decoded VIDEO_FMT report, compared field by field in ProcessIDStatusTags to decide
        /// whether the format changed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct VideoFormatStruct
        {
            public int SizeX;
            public int SizeY;
            public int OverlapX;
            public int OverlapY;
            public MTDefines.PIXEL_MODE PixelMode;
            public MTDefines.BITS_PER_COLOR BitsPerColor;

            public VideoFormatStruct(int sizeX, int sizeY, int overlapX, int overlapY, MTDefines.PIXEL_MODE pixelMode, MTDefines.BITS_PER_COLOR bitsPerColor)
            {
                SizeX = sizeX;
                SizeY = sizeY;
                OverlapX = overlapX;
                OverlapY = overlapY;
                PixelMode = pixelMode;
                BitsPerColor = bitsPerColor;
            }

            public string PixelModeString
            {
                get
                {
                    switch (PixelMode)
                    {
                        case MTDefines.PIXEL_MODE.BGR:
                            return "BGR";
                        case MTDefines.PIXEL_MODE.MONOCHROME:
                            return "Monochrome";
                        case MTDefines.PIXEL_MODE.RAW:
                            return "Raw";
                        case MTDefines.PIXEL_MODE.RAW_BYPASS:
                            return "Raw Bypass";
                        case MTDefines.PIXEL_MODE.RG:
                            return "RG";
                        case MTDefines.PIXEL_MODE.RGB:
                            return "RGB";
                    }
                    return "Unknown";
                }
            }

            public string BitsPerColorString
            {
                get
                {
                    switch (BitsPerColor)
                    {
                        case MTDefines.BITS_PER_COLOR.BIT8:
                            return "8 Bit";
                        case MTDefines.BITS_PER_COLOR.BIT16:
                            return "16 Bit";
                        case MTDefines.BITS_PER_COLOR.BIT12:
                            return "12 Bit";
                        case MTDefines.BITS_PER_COLOR.BIT10:
                            return "10 Bit";
                        default:
                            return "Unknown";
                    }
                }
            }

        }

        /// <summary>
        /// Decoded CKT_PROC_DESC record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CircuitProcessingInfo
        {
            public byte CircuitNumber;
            public byte CircuitColor;
            public byte XOffset;
            public byte YOffset;
            public byte MWeight; //b6 - b4
            public byte NWeight; //b4 - b0

            /// <summary>
            /// Names the raw colour byte for display; values above 3 show 'Unknown'.
            /// </summary>
            public string CircuitColorValue
            {
                get
                {
                    switch (CircuitColor)
                    {
                        case 0x00:
                            return "Undefined";
                        case 0x01:
                            return "Red";
                        case 0x02:
                            return "Green";
                        case 0x03:
                            return "Blue";
                        default:
                            return "Unknown";
                    }
                }
            }
        }

        /// <summary>
        /// Decoded ETHER_STAT record for one port.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct EthernetStatusInfo
        {
            public byte PortNumber;
            public bool PortDisable;
            public bool POEPresent;
            public bool Root;
            public MTDefines.SPANNING_TREE_STATUS SpanningTreeStatus;
            public int Linked;
            public int RootPriority;
            public MAC RootMac;
            public int RootCost;
            public int BridgePriority;
            public MAC BridgeMac;
            public int BridgePort;

            /// <summary>
            /// Only link codes 0 and 1 have names. Linked holds the low five bits of the flags
            /// byte.
            /// </summary>
            public string LinkedValue
            {
                get
                {
                    switch (Linked)
                    {
                        case 0:
                            return "No Link";
                        case 1:
                            return "Linked, 100 Mbps";
                        default:
                            return "Unknown";
                    }
                }
            }
        }

        /// <summary>
        /// One reported checksum; ReportedChecksums keeps at most one per Type.
        /// </summary>
        public struct CHECKSUM_STRUCT
        {
            public MTDefines.CHECKSUM_TYPES Type;
            public ushort CheckSum;
        }

        /// <summary>
        /// Parameters for GeneratePalette; clipping and threshold values are 12-bit input levels.
        /// </summary>
        private struct COLORDATA
        {
            public double Gamma;
            public ushort Clipping;
            public ushort ClippingLow;
            public ushort LinearThreshold;
        }

        /// <summary>
        /// Write transfer state. AddressCounter is the module address of the next chunk and
        /// AddressStartCounter the address of payload byte 0, so their difference is the payload
        /// offset. ResendCount counts resends of the current chunk, and RetryCount counts
        /// whole-file restarts.
        /// </summary>
        public struct D3FileProgramming
        {
            public D3_PROGRAM_STATE CurrentState;
            public byte[] CurrentPacket;
            public MTDefines.FILE FileType;
            public uint AddressCounter;
            public uint AddressStartCounter;
            public byte[] FileBytes;
            public string ErrorMessage;
            public int ResendCount;
            public int RetryCount;
        }

        /// <summary>
        /// Read transfer state. FileLength 0 means the length still has to come from the file
        /// header, and FileBytes collects the data in address order.
        /// </summary>
        public struct D3FileReading
        {
            public D3_FILE_READ_STATE CurrentState;
            public MTDefines.FILE FileIndex;
            public uint FileLength;
            public uint AddressCounter;
            public uint AddressStartCount;
            public Queue<byte> FileBytes;
            public string ErrorMessage;
            public int ResendCount;
            public Stopwatch ResendTimeout;
            public bool DoVerify;
        }

        public struct D3ProgramFlags
        {
            public bool doVerify;
        }

        /// <summary>
        /// SPI transfer state. Counts are in bits, and BitsToTransfer is the size of the chunk
        /// awaiting a response.
        /// </summary>
        public struct SPITransferInfo
        {
            public SPI_TRANSFER_STATE CurrentState;
            public byte[] CurrentPacket;
            public byte SerialControl;
            public ushort BitsToTransfer;
            public int BitsTransferred;
            public int TotalNumberOfBits;
            public byte[] FileBytes;
            public string ErrorMessage;
            public int ResendCount;
            public int RetryCount;
        }
        #endregion

        #region Enumerations
        /// <summary>
        /// DONE is the idle state. SEND_NEXT_PACKET is 0, so a default-constructed reader is not
        /// idle.
        /// </summary>
        public enum D3_FILE_READ_STATE
        {
            SEND_NEXT_PACKET = 0,
            WAIT_FOR_RESPONSE = 1,
            DO_RESEND = 2,
            FINISH_READING = 3,
            ERROR = 4,
            DONE = 5,
        }

        /// <summary>
        /// There is no idle value; programD3FileDone tracks that instead.
        /// </summary>
        public enum D3_PROGRAM_STATE
        {
            SEND_NEXT_PACKET = 0,
            WAIT_FOR_RESPONSE = 1,
            DO_RESEND = 2,
            FINISH_PROGRAMMING = 3,
            RETRY = 4,
            ERROR = 5,
        }

        /// <summary>
        /// Covers both nibbles of one byte: the STATUS_* values belong to the high nibble, which
        /// reports fan speed, and the CTRL_* values to the low nibble, which picks the control
        /// mode.
        /// </summary>
        private enum FAN_CTRL_MODE
        {
            STATUS_MASK = 0xF0,
            STATUS_OFF = 0x00,
            STATUS_SLOW = 0x20,
            STATUS_FAST = 0x30,
            CTRL_MASK = 0x0F,
            CTRL_OFF = 0x00,
            CTRL_SLOW = 0x02,
            CTRL_FAST = 0x03,
            CTRL_TEMP_THRESHOLD_SLOW_FAST = 0x04,
            CTRL_TEMP_THRESHOLD_ON_OFF = 0x05,
        }

        /// <summary>
        /// Flag bits in a read response's status byte; ProcessFileReadResponse tests them from the
        /// highest bit down.
        /// </summary>
        protected enum FILE_READ_RESPONSE_STATUS_CODE
        {
            ADDRESS_ERROR = 0x80,
            UNKNOWN_FILE = 0x40,
            DEVICE_ERROR = 0x20,
        }

        /// <summary>
        /// NotRun is used for plain reads; Passed and Failed only when a read verifies a write.
        /// </summary>
        public enum FILE_VERIFICATION_RESULT
        {
            Passed = 0,
            Failed = 1,
            NotRun = 2,
        }

        /// <summary>
        /// Write response flags; each one leads to a whole-file RETRY rather than an immediate
        /// error.
        /// </summary>
        protected enum FILE_WRITE_RESPONSE_STATUS_CODE
        {
            ADDRESS_ERROR = 0x80,
            UNKNOWN_FILE = 0x40,
            DEVICE_ERROR = 0x20,
            READBACK_FAILED = 0x10,
        }

        /// <summary>
        /// Header version written by CreateGarfieldID, the same 0x10 that the read and write checks
        /// accept.
        /// </summary>
        private enum GARFIELD_ID_CONSTANTS
        {
            FILE_VER = 0x10,
        }

        /// <summary>
        /// First data byte of a DET_MAC record.
        /// </summary>
        protected enum MT_DETECTED_MAC_DIRECTION : byte
        {
            Right = 0,
            Below = 1,
            Left = 2,
            Above = 3,
            RemoteHost = 4,
        }

        /// <summary>
        /// High nibble of the first TEMPERATURE data byte.
        /// </summary>
        protected enum MT_TEMPERATURE_LOCATIONS
        {
            Unspecified = 0,
            Ambient = 1,
            Controller = 2,
            LEDboard = 3,
            SensorBoard = 4,
        }

        /// <summary>
        /// High nibble of the first VOLTAGE data byte, in status reports and in LED board files
        /// alike.
        /// </summary>
        protected enum MT_VOLTAGE_TYPE
        {
            Unspecified = 0,
            Input = 1,
            VRED = 2,
            VGREEN = 3,
            VBLUE = 4,
        }

        /// <summary>
        /// Message kind passed to Control.SendDeviceMessage, as GetJobList does.
        /// </summary>
        public enum MessageType
        {
            ERROR = 0,
            STATUS = 1,
        }

        private enum PAC_ID_CONSTANTS
        {
            FILE_VER = 0x10,
        }

        /// <summary>
        /// Bits of the SIGN_ENABLES byte; the *_DISABLE members are AND masks that clear the
        /// matching *_EN bit.
        /// </summary>
        public enum SIGN_ENABLES : byte
        {
            PS_EN = 0x80,
            PS_DISABLE = 0x7F,
            SIGN_EN = 0x40,
            SIGN_DISABLE = 0xBF,
            COLORCORRECT_EN = 0x20,
            COLORSPACE_EN = 0x10,
        }

        /// <summary>
        /// FINISH_PROGRAMMING is set, together with spiTransferDone, when no bits remain after the
        /// last acknowledged chunk.
        /// </summary>
        public enum SPI_TRANSFER_STATE
        {
            SEND_NEXT_PACKET = 0,
            WAIT_FOR_RESPONSE = 1,
            DO_RESEND = 2,
            FINISH_PROGRAMMING = 3,
            RETRY = 4,
            ERROR = 5,
        }

        /// <summary>
        /// States shared by all the tag walkers. The LOOKING_FOR_FILE_* states consume the 8-byte
        /// file preamble, and after that each walker cycles through tag, length and data.
        /// </summary>
        private enum TAG_STATE
        {
            LOOKING_FOR_TAG = 0,
            LOOKING_FOR_LENGTH = 1,
            RETRIEVING_DATA = 2,
            STOP_TAG_PROCESS = 3,
            LOOKING_FOR_FILE_VER = 4,
            LOOKING_FOR_HDR_SIZE = 5,
            LOOKING_FOR_FILE_LENGTH_B1 = 6,
            LOOKING_FOR_FILE_LENGTH_B2 = 7,
            LOOKING_FOR_FILE_LENGTH_B3 = 8,
            LOOKING_FOR_FILE_LENGTH_B4 = 9,
            LOOKING_FOR_FILE_CHECKSUM_B1 = 10,
            LOOKING_FOR_FILE_CHECKSUM_B2 = 11,
        }
        #endregion
    }
}
