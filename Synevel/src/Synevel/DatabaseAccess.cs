using System;
using System.Data;
using System.Text;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlServerCe;


namespace Synevel
{
    /// <summary>
    /// Every command goes through the single dbConnection field, so all calls on one instance share
    /// one connection and one status string. With SqlClient, a connection carries only one open
    /// data reader at a time unless the connection string enables multiple active result sets, so
    /// each method here closes its reader, by leaving a using block, before it builds and runs the
    /// next statement. A reader handed out by GetDataReader keeps the connection busy in the same
    /// way until the caller disposes it.
    /// </summary>
    public class DatabaseAccess
    {
        /// <summary>
        /// Subscribers receive a status text and an error flag through the
        /// DatabaseAccessMessageHandler delegate. Within this class, only
        /// RaiseDatabaseAccessMessageEvent invokes it, and that helper is called only from the
        /// retry path of ReadFirmwareLite(int). Ordinary reads and writes report through
        /// CurrentStatus and exceptions instead.
        /// </summary>
        public event DatabaseAccessMessageHandler DatabaseAccessMessageEvent;

        /// <summary>
        /// Picks the provider classes. OpenConnection and BuildDbCommand each switch on this value
        /// and handle exactly these two members, so a new member needs a case in both places, or
        /// BuildDbCommand returns a null command.
        /// </summary>
        public enum DatabaseType
        {
            SqlServer,
            SqlCeServer
        };
        /// <summary>
        /// Member names double as SQL identifiers. ManualCheckOut and ReadIDs turn a member into
        /// text with Enum.GetName and use it as both the table name and the key column name, so
        /// renaming a member changes the SQL those methods send. Each matching table is created by
        /// a CreateD3...Table method with a BIGINT identity key named after the table.
        /// </summary>
        public enum D3Tables
        {
            D3LEDSN,
            D3MAC,
            D3RubySN,
            D3SmartNodeSN,
            D3TestFixtureSN
        };
        /// <summary>
        /// One entry of an LED driver map, matching one LedDriverMap row without its MapID.
        /// WriteLedDriverMap stores a whole list of these under one new MapID. ReadDeviceType and
        /// ReadDeviceTypeFromParameterSetID read them back for the MapID held in
        /// DeviceTypes.LedDriverMapID.
        /// </summary>
        public struct LedDriverMapInfo
        {
            private int deviceTypeID;
            private int scanOrderIndex;
            private int rowIndex;
            private int columnIndex;
            private int circuitNumber;
            private String color;
            private String driverRefDes;
            private String driverPin;
            private String netName;

            public int DeviceTypeID { get { return deviceTypeID; } set { deviceTypeID = value; } }
            public int ScanOrderIndex { get { return scanOrderIndex; } set { scanOrderIndex = value; } }
            public int RowIndex { get { return rowIndex; } set { rowIndex = value; } }
            public int ColumnIndex { get { return columnIndex; } set { columnIndex = value; } }
            public int CircuitNumber { get { return circuitNumber; } set { circuitNumber = value; } }
            public String Color { get { return color; } set { color = value; } }
            public String DriverRefDes { get { return driverRefDes; } set { driverRefDes = value; } }
            public String DriverPin { get { return driverPin; } set { driverPin = value; } }
            public String NetName { get { return netName; } set { netName = value; } }
            /// <summary>
            /// Copies the nine values as given and checks none of them. The string fields end up in
            /// NOT NULL columns, and WriteLedDriverMap sends a null string as empty text through
            /// AddTextParameter.
            /// </summary>
            public LedDriverMapInfo(int deviceTypeID, int scanOrderIndex, int rowIndex, int columnIndex, int circuitNumber, String color, String driverRefDes, String driverPin, String netName)
            {
                this.deviceTypeID = deviceTypeID;
                this.scanOrderIndex = scanOrderIndex;
                this.rowIndex = rowIndex;
                this.columnIndex = columnIndex;
                this.circuitNumber = circuitNumber;
                this.color = color;
                this.driverRefDes = driverRefDes;
                this.driverPin = driverPin;
                this.netName = netName;
            }
        }
        /// <summary>
        /// One Jobs row plus two values taken from joins. ReadJobs fills ParameterSetName from
        /// ParameterSets and a minimal DeviceType from DeviceTypes. WriteJob writes only JobName,
        /// ParameterSetID, Active and NumExpectedDevices, and it uses the name, not JobID, to
        /// choose between insert and update.
        /// </summary>
        public struct JobInfo
        {
            private int jobID;
            private String jobName;
            private int parameterSetID;
            private String parameterSetName;
            /// <summary>
            /// ReadJobs fills this through the two-argument DeviceTypeInfo constructor, so only the
            /// ID and DeviceType text are real and the remaining numeric fields are -1. A default
            /// JobInfo holds a default DeviceTypeInfo, whose lists and image are null.
            /// </summary>
            private DeviceTypeInfo deviceType;
            private Boolean active;
            private int numExpectedDevices;

            public int JobID { get { return jobID; } set { jobID = value; } }
            public String JobName { get { return jobName; } set { jobName = value; } }
            public int ParameterSetID { get { return parameterSetID; } set { parameterSetID = value; } }
            public String ParameterSetName { get { return parameterSetName; } set { parameterSetName = value; } }
            public DeviceTypeInfo DeviceType { get { return deviceType; } set { deviceType = value; } }
            public Boolean Active { get { return active; } set { active = value; } }
            public int NumExpectedDevices { get { return numExpectedDevices; } set { numExpectedDevices = value; } }

            /// <summary>
            /// The parameter set name starts empty and the device type starts as a default struct.
            /// Only the values passed in are filled.
            /// </summary>
            public JobInfo(int jobID, String jobName, int parameterSetID, Boolean active, int numExpectedDevices)
            {
                this.jobID = jobID;
                this.jobName = jobName;
                this.parameterSetID = parameterSetID;
                this.parameterSetName = String.Empty;
                this.deviceType = new DeviceTypeInfo();
                this.active = active;
                this.numExpectedDevices = numExpectedDevices;
            }
        }
        /// <summary>
        /// One CircuitHardwareDescriptions row. Rows sharing a DescriptionID make up one
        /// description, and a device type points at that group through its
        /// CircuitHardwareDescriptionID. The two single device-type readers load these rows, and no
        /// method in this class writes them.
        /// </summary>
        public struct CircuitHardwareDescriptionInfo
        {
            private int circuitNumber;
            private int circuitColor;
            private int xPosition;
            private int yPosition;

            public int CircuitNumber { get { return circuitNumber; } set { circuitNumber = value; } }
            public int CircuitColor { get { return circuitColor; } set { circuitColor = value; } }
            public int XPosition { get { return xPosition; } set { xPosition = value; } }
            public int YPosition { get { return yPosition; } set { yPosition = value; } }

            public CircuitHardwareDescriptionInfo(int circuitNumber, int circuitColor, int xPosition, int yPosition)
            {
                this.circuitNumber = circuitNumber;
                this.circuitColor = circuitColor;
                this.xPosition = xPosition;
                this.yPosition = yPosition;
            }
        }
        /// <summary>
        /// Pairs a DeviceClassNumbers row key with the number value and its text. Firmware rows
        /// store only the key. ReadFirmware fills all three fields, the Lite reads fill only the
        /// key, and ReadFirmwareFile fills only the number, so which fields hold data depends on
        /// the reader that produced the struct.
        /// </summary>
        public struct DeviceClassNumberInfo
        {
            private int deviceClassNumberID;
            private int deviceClassNumber;
            private String description;

            public int DeviceClassNumberID { get { return deviceClassNumberID; } set { deviceClassNumberID = value; } }
            public int DeviceClassNumber { get { return deviceClassNumber; } set { deviceClassNumber = value; } }
            public String Description { get { return description; } set { description = value; } }

            public DeviceClassNumberInfo(int deviceClassNumberID, int deviceClassNumber, String description)
            {
                this.deviceClassNumberID = deviceClassNumberID;
                this.deviceClassNumber = deviceClassNumber;
                this.description = description;
            }
        }
        /// <summary>
        /// Describes one DeviceTypes row and, when ReadDeviceType or
        /// ReadDeviceTypeFromParameterSetID loads it, its circuit description and driver map rows.
        /// Values differ by origin. A default struct has 0 in every number and null lists and
        /// image. The two-argument constructor uses -1 and empty collections. The readers leave 0
        /// where a column is NULL. WriteDeviceType stores 0 in the optional numeric columns as NULL
        /// but writes -1 as the number -1.
        /// </summary>
        public struct DeviceTypeInfo
        {
            private int deviceTypeID;
            private String deviceType;
            private String deviceName;
            private int circuitHardwareDescriptionID;
            private int physicalPitch;
            private int physicalPixelsHorizontal;
            private int physicalPixelsVertical;
            private int ledDriverMapID;
            /// <summary>
            /// Null on a default struct and after ReadDeviceTypes. The list exists only when a
            /// constructor sets it or when one of the single device-type readers finds its row.
            /// </summary>
            private List<CircuitHardwareDescriptionInfo> circuitHardwareDescription;
            private List<LedDriverMapInfo> ledDriverMap;
            /// <summary>
            /// Bytes for the IMAGE column DeviceImage. WriteDeviceType sends them as a binary
            /// parameter and replaces null with an empty array first. None of the read methods in
            /// this class select DeviceImage, so the structs they return carry null here.
            /// </summary>
            private Byte[] deviceImage;

            public int DeviceTypeID { get { return deviceTypeID; } set { deviceTypeID = value; } }
            public String DeviceType { get { return deviceType; } set { deviceType = value; } }
            public String DeviceName { get { return deviceName; } set { deviceName = value; } }
            public int CircuitHardwareDescriptionID { get { return circuitHardwareDescriptionID; } set { circuitHardwareDescriptionID = value; } }
            public int PhysicalPitch { get { return physicalPitch; } set { physicalPitch = value; } }
            public int PhysicalPixelsHorizontal { get { return physicalPixelsHorizontal; } set { physicalPixelsHorizontal = value; } }
            public int PhysicalPixelsVertical { get { return physicalPixelsVertical; } set { physicalPixelsVertical = value; } }
            public int LedDriverMapID { get { return ledDriverMapID; } set { ledDriverMapID = value; } }
            public List<CircuitHardwareDescriptionInfo> CircuitHardwareDescription { get { return circuitHardwareDescription; } set { circuitHardwareDescription = value; } }
            public List<LedDriverMapInfo> LedDriverMap { get { return ledDriverMap; } set { ledDriverMap = value; } }
            public Byte[] DeviceImage { get { return deviceImage; } set { deviceImage = value; } }

            /// <summary>
            /// Stores the list and array references as given, so the struct and the caller share
            /// the same collections. Adding to the caller's list afterwards also changes what this
            /// struct holds.
            /// </summary>
            public DeviceTypeInfo(int deviceTypeID, String deviceType, String deviceName, int circuitHardwareDescriptionID, int physicalPitch,
                int physicalPixelsHorizontal, int physicalPixelsVertical, int ledDriverMapID, List<CircuitHardwareDescriptionInfo> circuitHardwareDescription,
                List<LedDriverMapInfo> ledDriverMap, Byte[] deviceImage)
            {
                this.deviceTypeID = deviceTypeID;
                this.deviceType = deviceType;
                this.deviceName = deviceName;
                this.circuitHardwareDescriptionID = circuitHardwareDescriptionID;
                this.physicalPitch = physicalPitch;
                this.physicalPixelsHorizontal = physicalPixelsHorizontal;
                this.physicalPixelsVertical = physicalPixelsVertical;
                this.ledDriverMapID = ledDriverMapID;
                this.circuitHardwareDescription = circuitHardwareDescription;
                this.ledDriverMap = ledDriverMap;
                this.deviceImage = deviceImage;
            }

            /// <summary>
            /// ReadJobs uses this form to build the device type from the two joined columns it
            /// selects.
            /// </summary>
            public DeviceTypeInfo(int deviceTypeID, String deviceType)
            {
                this.deviceTypeID = deviceTypeID;
                this.deviceType = deviceType;
                this.deviceName = String.Empty;
                // -1 marks fields that were not read. Empty lists and an empty image avoid nulls
                // for callers.
                this.circuitHardwareDescriptionID = -1;
                this.physicalPitch = -1;
                this.physicalPixelsHorizontal = -1;
                this.physicalPixelsVertical = -1;
                this.ledDriverMapID = -1;
                this.circuitHardwareDescription = new List<CircuitHardwareDescriptionInfo>();
                this.ledDriverMap = new List<LedDriverMapInfo>();
                this.deviceImage = new Byte[0];
            }
        }
        /// <summary>
        /// One Firmware row with its lookups. ReadFirmware fills names through joins. The two
        /// ReadFirmwareLite methods fill IDs and leave the names empty. ReadFirmwareFile fills the
        /// ID, version, file bytes, descriptor text and class number. WriteFirmware and
        /// UpdateFirmware take only the IDs of the nested structs plus the scalar fields, so names
        /// set on the nested structs are never written.
        /// </summary>
        public struct FirmwareInfo
        {
            private int firmwareID;
            private String firmwareReadableName;
            private String fileName;
            private String firmwareVersion;
            /// <summary>
            /// The firmware image. Writers bind it as a parameter with the array as its value, and
            /// readers cast the column value straight to byte[], so the bytes travel unchanged in
            /// both directions.
            /// </summary>
            private byte[] firmwareFile;
            private DateTime releaseDate;
            private DeviceClassDescriptorInfo deviceClassDescriptor;
            private DeviceClassNumberInfo deviceClassNumber;
            private DeviceTypeInfo usedOnDevice;
            private Boolean attachedDeviceRequired;
            /// <summary>
            /// Holds data only when DeviceTypeID is non-zero. The writers store an ID of 0 as NULL,
            /// and readers leave a default struct, with ID 0, when the column is NULL.
            /// </summary>
            private DeviceTypeInfo attachedDevice;
            private SeverityLevelInfo severityLevel;
            private FirmwareStatusInfo status;
            /// <summary>
            /// Written to the TINYINT FlashFormatCode column as its decimal value. FlashTypeInfo
            /// carries a field with the same name and type.
            /// </summary>
            private byte flashFormatCode;
            private String information;
            private Boolean jobSpecific;
            /// <summary>
            /// Follows the same rule as the attached device: JobID 0 is stored as NULL, and a NULL
            /// column leaves a default JobInfo with JobID 0. Readers fill only JobID and, in
            /// ReadFirmware, the job name.
            /// </summary>
            private JobInfo job;

            public String FirmwareReadableName { get { return firmwareReadableName; } set { firmwareReadableName = value; } }
            public String FileName { get { return fileName; } set { fileName = value; } }
            public DateTime ReleaseDate { get { return releaseDate; } set { releaseDate = value; } }
            public DeviceClassDescriptorInfo DeviceClassDescriptor { get { return deviceClassDescriptor; } set { deviceClassDescriptor = value; } }
            public DeviceClassNumberInfo DeviceClassNumber { get { return deviceClassNumber; } set { deviceClassNumber = value; } }
            public DeviceTypeInfo UsedOnDevice { get { return usedOnDevice; } set { usedOnDevice = value; } }
            public Boolean AttachedDeviceRequired { get { return attachedDeviceRequired; } set { attachedDeviceRequired = value; } }
            public byte FlashFormatCode { get { return flashFormatCode; } set { flashFormatCode = value; } }
            public DeviceTypeInfo AttachedDevice { get { return attachedDevice; } set { attachedDevice = value; } }
            public SeverityLevelInfo SeverityLevel { get { return severityLevel; } set { severityLevel = value; } }
            public FirmwareStatusInfo Status { get { return status; } set { status = value; } }
            public String Information { get { return information; } set { information = value; } }
            public Boolean JobSpecific { get { return jobSpecific; } set { jobSpecific = value; } }
            public JobInfo Job { get { return job; } set { job = value; } }
            public int FirmwareID { get { return firmwareID; } set { firmwareID = value; } }
            public byte[] FirmwareFile { get { return firmwareFile; } set { firmwareFile = value; } }
            public String FirmwareVersion { get { return firmwareVersion; } set { firmwareVersion = value; } }
        }
        /// <summary>
        /// One FlashTypes row. ProductID is unsigned in memory but the column is a signed SMALLINT,
        /// so writers cast to short and readers cast back to ushort, and all 16 bits survive. For
        /// example, 0x8001 (32769) is stored as -32767 and read back as 32769.
        /// </summary>
        public struct FlashTypeInfo
        {
            private int flashTypeID;
            private byte flashFormatCode;
            private string flashName;
            private ushort productID;

            public int FlashTypeID { get { return flashTypeID; } set { flashTypeID = value; } }
            public byte FlashFormatCode { get { return flashFormatCode; } set { flashFormatCode = value; } }
            public ushort ProductID { get { return productID; } set { productID = value; } }
            public String FlashName { get { return flashName; } set { flashName = value; } }

            /// <summary>
            /// Getting always gives exactly four upper-case hex digits, and setting reads only the
            /// first four characters. A value taken from here and set again leaves ProductID
            /// unchanged, and any characters after the fourth are ignored.
            /// </summary>
            public String ProductIDByteString
            {
                get
                {
                    // Each byte is written as two hex digits. For example, ProductID 0x0A05 gives
                    // "0A" and "05", so the result is "0A05".
                    return String.Format("{0:X2}{1:X2}", (productID >> 8), (productID & 0xFF));
                }
                set
                {
                    // The first four characters are read as two hex bytes, high byte first. For
                    // example, "12AB" gives (0x12 << 8) + 0xAB = 0x12AB = 4779. A value shorter
                    // than four characters throws from Substring, and non-hex text throws from
                    // Byte.Parse.
                    productID = (ushort)((Byte.Parse(value.Substring(0, 2), System.Globalization.NumberStyles.HexNumber) << 8) + (Byte.Parse(value.Substring(2, 2), System.Globalization.NumberStyles.HexNumber)));
                }
            }
        }
       
        /// <summary>
        /// One column as INFORMATION_SCHEMA.COLUMNS describes it. GetSchema builds these keyed by
        /// column name. Position is the column's ordinal, and IsNullable is derived from the YES/NO
        /// text.
        /// </summary>
        public struct SchemaInfo
        {
            private int position;
            private String columnName;
            private String dataType;
            private int maxCharacterLength;
            private Boolean isNullable;

            public int Position { get { return position; } set { position = value; } }
            public String ColumnName { get { return columnName; } set { columnName = value; } }
            public int MaxCharacterLength { get { return maxCharacterLength; } set { maxCharacterLength = value; } }
            public String DataType { get { return dataType; } set { dataType = value; } }
            public Boolean IsNullable { get { return isNullable; } set { isNullable = value; } }
        }
        /// <summary>
        /// A DeviceClassDescriptors row. WriteDeviceClassDescriptor inserts only the text, so the
        /// ID here is ignored on write and the identity column assigns it. ReadFirmwareFile fills
        /// only the text and leaves the ID 0.
        /// </summary>
        public struct DeviceClassDescriptorInfo
        {
            private int deviceClassDescriptorID;
            private String deviceClassDescriptor;

            public int DeviceClassDescriptorID { get { return deviceClassDescriptorID; } set { deviceClassDescriptorID = value; } }
            public String DeviceClassDescriptor { get { return deviceClassDescriptor; } set { deviceClassDescriptor = value; } }

            public DeviceClassDescriptorInfo(int deviceClassDescriptorID, String deviceClassDescriptor)
            {
                this.deviceClassDescriptorID = deviceClassDescriptorID;
                this.deviceClassDescriptor = deviceClassDescriptor;
            }
        }
        /// <summary>
        /// A FirmwareSeverityLevels row, with SeverityLevelID holding the FirmwareSeverityLevelID
        /// column. Firmware writers use only the ID, and the Lite readers leave the name empty.
        /// </summary>
        public struct SeverityLevelInfo
        {
            private int severityLevelID;
            private String severityName;

            public int SeverityLevelID { get { return severityLevelID; } set { severityLevelID = value; } }
            public String SeverityName { get { return severityName; } set { severityName = value; } }

            public SeverityLevelInfo(int severityLevelID, String severityName)
            {
                this.severityLevelID = severityLevelID;
                this.severityName = severityName;
            }
        }
        /// <summary>
        /// A FirmwareStatuses row, with StatusID holding the FirmwareStatusID column. As with
        /// severity levels, only the ID is written with firmware.
        /// </summary>
        public struct FirmwareStatusInfo
        {
            private int statusID;
            private String statusName;

            public int StatusID { get { return statusID; } set { statusID = value; } }
            public String StatusName { get { return statusName; } set { statusName = value; } }

            public FirmwareStatusInfo(int statusID, String statusName)
            {
                this.statusID = statusID;
                this.statusName = statusName;
            }
        }
        /// <summary>
        /// One row of a D3 number table as ReadIDs returns it, with the checking-out and assigning
        /// computers resolved to names through the Computers table. ReadIDs fills ID, both times,
        /// JobID, both computer names and the notes. CheckOutByComputerID, AssignedByComputerID and
        /// DeviceID stay 0.
        /// </summary>
        public struct IdInfo
        {
            /// <summary>
            /// Declared as long because every D3 table key is a BIGINT identity. Readers use
            /// GetInt64 to match.
            /// </summary>
            private long id;
            private DateTime checkOutTime;
            private int checkOutByComputerID;
            private int jobID;
            private String checkOutByComputer;
            private DateTime assignedTime;
            private int assignedByComputerID;
            private String assignedByComputer;
            private String assignedNotes;
            private int deviceID;

            public long ID { get { return id; } set { id = value; } }
            public DateTime CheckOutTime { get { return checkOutTime; } set { checkOutTime = value; } }
            public int CheckOutByComputerID { get { return checkOutByComputerID; } set { checkOutByComputerID = value; } }
            public String CheckOutByComputer { get { return checkOutByComputer; } set { checkOutByComputer = value; } }
            public int JobID { get { return jobID; } set { jobID = value; } }
            public DateTime AssignedTime { get { return assignedTime; } set { assignedTime = value; } }
            public int AssignedByComputerID { get { return assignedByComputerID; } set { assignedByComputerID = value; } }
            public String AssignedByComputer { get { return assignedByComputer; } set { assignedByComputer = value; } }
            public String AssignedNotes { get { return assignedNotes; } set { assignedNotes = value; } }
            public int DeviceID { get { return deviceID; } set { deviceID = value; } }
        }
        /// <summary>
        /// A ParameterSets row with its device type and, only from the ReadParameterSet overloads,
        /// its Parameters rows as a dictionary. ReadParameterSets returns these with Parameters
        /// null. WriteParameterSet takes a list of TestParameter instead of this struct.
        /// </summary>
        public struct ParameterSetInfo
        {
            private int parameterSetID;
            private String parameterSetName;
            private int deviceTypeID;
            private String deviceType;
            /// <summary>
            /// Keys are parsed from the ParameterName text into TestParameter.PARAMETERS, so each
            /// key appears at most once. Values keep the text stored in ParameterValue.
            /// </summary>
            private Dictionary<TestParameter.PARAMETERS, String> parameters;

            public int ParameterSetID { get { return parameterSetID; } set { parameterSetID = value; } }
            public String ParameterSetName { get { return parameterSetName; } set { parameterSetName = value; } }
            public int DeviceTypeID { get { return deviceTypeID; } set { deviceTypeID = value; } }
            public String DeviceType { get { return deviceType; } set { deviceType = value; } }
            public Dictionary<TestParameter.PARAMETERS, String> Parameters { get { return parameters; } set { parameters = value; } }
            public ParameterSetInfo(int parameterSetID, String parameterSetName, int deviceTypeID, String deviceType, Dictionary<TestParameter.PARAMETERS, String> parameters)
            {
                this.parameterSetID = parameterSetID;
                this.parameterSetName = parameterSetName;
                this.deviceTypeID = deviceTypeID;
                this.deviceType = deviceType;
                this.parameters = parameters;
            }
        }
        /// <summary>
        /// One TestResults row. WriteTestResult ignores TestResultID, letting the identity column
        /// assign it, and always writes Uploaded as 0. ReadTestResults selects neither FlashType
        /// nor Uploaded, so those come back as 0 and false.
        /// </summary>
        public struct TestResultInfo
        {
            private int testResultID;
            private DateTime testTime;
            private int computerID;
            private int jobID;
            private long testFixtureSN;
            private long deviceUnderTestSN;
            private Boolean passed;
            private string testState;
            private String testErrorName;
            private String testErrorData;
            private ushort flashType;
            private Boolean uploaded;

            public int TestResultID { get { return testResultID; } set { testResultID = value; } }
            public DateTime TestTime { get { return testTime; } set { testTime = value; } }
            public int ComputerID { get { return computerID; } set { computerID = value; } }
            public int JobID { get { return jobID; } set { jobID = value; } }
            public long TestFixtureSN { get { return testFixtureSN; } set { testFixtureSN = value; } }
            public long DeviceUnderTestSN { get { return deviceUnderTestSN; } set { deviceUnderTestSN = value; } }
            public Boolean Passed { get { return passed; } set { passed = value; } }
            public String TestState { get { return testState; } set { testState = value; } }
            public String TestErrorName { get { return testErrorName; } set { testErrorName = value; } }
            public String TestErrorData { get { return testErrorData; } set { testErrorData = value; } }
            public ushort FlashType { get { return flashType; } set { flashType = value; } }
            public Boolean Uploaded { get { return uploaded; } set { uploaded = value; } }

            /// <summary>
            /// The parameters deviceUnderTest and passFail fill DeviceUnderTestSN and Passed.
            /// </summary>
            public TestResultInfo(int testResultID, DateTime testTime, int computerID, int jobID, long testFixtureSN, long deviceUnderTest, Boolean passFail, String testState, String testErrorName, String testErrorData, ushort flashType, Boolean uploaded)
            {
                this.testResultID = testResultID;
                this.testTime = testTime;
                this.computerID = computerID;
                this.jobID = jobID;
                this.testFixtureSN = testFixtureSN;
                this.deviceUnderTestSN = deviceUnderTest;
                this.passed = passFail;
                this.testState = testState;
                this.testErrorName = testErrorName;
                this.testErrorData = testErrorData;
                this.flashType = flashType;
                this.uploaded = uploaded;
            }
        }


        /// <summary>
        /// Set once by the constructor and read by every OpenConnection and BuildDbCommand call, so
        /// the connection and its commands always come from the same provider.
        /// </summary>
        private DatabaseType dbType;
        /// <summary>
        /// Null until the first OpenConnection. Each OpenConnection closes the current object and
        /// assigns a new one, so this field refers to a different object after every reconnect,
        /// while commands built earlier keep the old one.
        /// </summary>
        private IDbConnection dbConnection = null;
        /// <summary>
        /// Holds the latest message from a success or failure. Many methods overwrite it in their
        /// catch block before rethrowing, and OpenConnection also sets it on success.
        /// ReadFirmwareLite(int) sets it at the start and appends to it on each retry.
        /// </summary>
        private String currentStatus;
        /// <summary>
        /// Kept so that OpenConnection can build a fresh connection object each time it is called.
        /// </summary>
        private String dbConnectionString;

        /// <summary>
        /// Returns the current connection object. OpenConnection replaces the object rather than
        /// reopening it, so a reference read before a reconnect points at the old, closed object,
        /// and the property has to be read again.
        /// </summary>
        public IDbConnection Connection
        {
            get
            {
                return dbConnection;
            }
        }
        /// <summary>
        /// Read-only view of currentStatus. A failed open in the constructor shows up only here.
        /// </summary>
        public String CurrentStatus
        {
            get
            {
                return currentStatus;
            }
        }
        /// <summary>
        /// Constructor.
        /// </summary>
        public DatabaseAccess(String connectionString, DatabaseType dbType)
        {
            // Stores both settings before OpenConnection runs, because OpenConnection reads them
            // to pick and build the connection.
            this.dbConnectionString = connectionString;
            this.dbType = dbType;
            // The connection opens at construction time. A failure shows only in CurrentStatus.
            OpenConnection();
        }
        /// <summary>
        /// Stores one checksum per table name in Checksums, the table CreateChecksumTable sets up.
        /// ReadChecksum later returns the stored value for the same name, and CalculateChecksum
        /// produces an integer of the kind stored here. The lookup and the write run as two
        /// separate statements on the same connection.
        /// </summary>
        public void AddTableChecksum(String tableName, int checksum)
        {
            // Set only when the SELECT finds a row. The using block closes the reader before the
            // UPDATE or INSERT runs on the same connection.
            Boolean updateExisting = false;
            try
            {
                // The table name is the key. An existing row gets its checksum updated, and
                // otherwise a new row is added.
                String statement = "SELECT ChecksumID from Checksums WHERE TableName=@TableName";

                IDbCommand cmd = BuildDbCommand(statement);
                AddTextParameter(cmd, "@TableName", tableName);

                using (IDataReader dataReader = cmd.ExecuteReader())
                {
                    if (dataReader.Read())
                        updateExisting = true;
                }
                if (updateExisting)
                {
                    //Update the table checksum in the database
                    statement = String.Format("UPDATE Checksums SET Checksum={0} WHERE TableName=@TableName;", checksum);
                    // The checksum is formatted into the text while the name stays a parameter. A
                    // checksum of -17 gives Checksum=-17, which the server reads as a negative
                    // literal.
                    cmd = BuildDbCommand(statement);
                    AddTextParameter(cmd, "@TableName", tableName);
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    // Add the table checksum
                    statement = String.Format("INSERT INTO Checksums (TableName,Checksum) VALUES ");
                    // The INSERT is pieced together as INSERT INTO Checksums (TableName,Checksum)
                    // VALUES (@TableName,-17); for a checksum of -17.
                    statement += "(@TableName,";
                    statement += String.Format("{0});", checksum);
                    cmd = BuildDbCommand(statement);
                    AddTextParameter(cmd, "@TableName", tableName);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                // Only the original message survives. The new Exception carries no inner
                // exception, so callers see a plain Exception whose message matches CurrentStatus.
                // The same pattern recurs in many methods below.
                currentStatus = String.Format("Unable to add checksum: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Adds a computer to the database.
        /// </summary>
        public void AddComputerID()
        {
            // Inserts a Computers row for this machine from Environment values. Nothing checks for
            // an existing row, so a second call adds another row with the same ComputerName, and
            // ReadComputerID then returns whichever matching row the server gives first.
            // StandardName is the zone's name text, not an offset.
            try
            {
                // Create SQL command to add the current computer into the database.
                String statement = "INSERT INTO Computers ( ComputerName,UserName,TimeZone ) VALUES " +
                    "(@ComputerName,@UserName,@TimeZone);";
                IDbCommand cmd = BuildDbCommand(statement);
                AddTextParameter(cmd, "@ComputerName", Environment.MachineName);
                AddTextParameter(cmd, "@UserName", Environment.UserName);
                AddTextParameter(cmd, "@TimeZone", System.TimeZone.CurrentTimeZone.StandardName);
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to add computer ID: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Builds a command to perform various tasks using the database.
        /// </summary>
        /// <param name="dbStatement">A string containing the statement to run against the database server.</param>
        /// <returns>An object which implements IDbCommand</returns>
        private IDbCommand BuildDbCommand(String dbStatement)
        {
            // Every statement in this class goes through here. The command is bound to whatever
            // dbConnection holds at this moment. If the connection is null, the cast still
            // succeeds and the failure appears only when the command is executed. An unknown
            // dbType returns null, and the caller's first use of the command throws.
            IDbCommand dbCommand = null;
            switch (dbType)
            {
                case DatabaseType.SqlServer:
                    // The concrete command type has to match the connection type created in
                    // OpenConnection for the same dbType.
                    dbCommand = new SqlCommand(dbStatement, (SqlConnection)dbConnection);
                    break;
                case DatabaseType.SqlCeServer:
                    dbCommand = new SqlCeCommand(dbStatement, (SqlCeConnection)dbConnection);
                    break;
            }
            return dbCommand;
        }
        /// <summary>
        /// Adds a text parameter to a command.
        /// </summary>
        private static void AddTextParameter(IDbCommand command, String name, Object value)
        {
            // CreateParameter returns the provider's own parameter type, SqlParameter or
            // SqlCeParameter, matching the command from BuildDbCommand.
            IDbDataParameter param = command.CreateParameter();
            param.ParameterName = name;
            // Null becomes an empty string, and every value is sent as text. The database converts
            // the text to the column type.
            param.Value = (value == null) ? String.Empty : value.ToString();
            command.Parameters.Add(param);
        }
        /// <summary>
        /// Calculates the check sum on the entire table.
        /// </summary>
        public int CalculateChecksum(String tableName)
        {
            // Asks SQL Server for one aggregate over every row: BINARY_CHECKSUM(*) hashes each
            // row's columns, and CHECKSUM_AGG combines those hashes. Equal contents give equal
            // values, but unequal contents can also collide. The table name goes into the SQL text
            // as given, so it has to be a bare table name. Exceptions are not caught and reach the
            // caller unchanged.
            int checksum = 0;

            IDbCommand cmd;
            // Calculate the aggregate checksum of the database table.
            String statement = String.Format("SELECT CHECKSUM_AGG(BINARY_CHECKSUM(*)) FROM {0};", tableName);

            // Build the database command.
            cmd = BuildDbCommand(statement);

            using (IDataReader dataReader = cmd.ExecuteReader())
            {
                // The result comes back as a nullable int, and an empty table gives NULL, which
                // leaves the checksum 0. Any other failure propagates without being caught.
                if (dataReader.Read() && !dataReader.IsDBNull(0))
                    checksum = dataReader.GetInt32(0);
            }
            return checksum;
        }
        /// <summary>
        /// Checkout out a D3LED SN.  Creates one if there is not an available blank serial number.
        /// </summary>
        public int CheckOutLEDSNs(int numRequested, int computerID)
        {
            // Keeps a pool of numbers reserved for one computer, made of rows checked out by
            // computerID whose AssignedTime is still NULL. It counts that pool, inserts just
            // enough new rows to reach numRequested, and returns a fresh count. With 3 free rows
            // and 5 requested, it inserts 2 and returns 5 if nothing else changed the table. With
            // 7 free and 5 requested, it inserts nothing and returns 7. A request of zero or less
            // only counts. Exceptions are not wrapped.
            int availableNumbers = 0;
            int numNumbersToCreate = 0;
            // Taken once so that every new row shares one CheckOutTime. It reaches the SQL text
            // through ToString(), which formats with the current culture, and the server parses
            // that text into the DATETIME column.
            DateTime currentTime = DateTime.Now.ToUniversalTime();

            String statement;
            IDbCommand dbCommand;

            // First determine how many un-used D3LEDSN exists in the database.
            statement = String.Format("SELECT COUNT(*) FROM D3LEDSN WHERE (CheckOutByComputerID={0} AND AssignedTime IS NULL);", computerID);
            dbCommand = BuildDbCommand(statement);
            availableNumbers = (int)dbCommand.ExecuteScalar();

            // If the number of available is less than requested, we need to increase the table
            // to support the requested numbers.
            if (availableNumbers >= numRequested)
                return availableNumbers;

            // Determine the difference between the available numbers and the number requested.
            numNumbersToCreate = numRequested - availableNumbers;

            // Build the database command to add the numbers to the table.
            statement = String.Format("INSERT INTO D3LEDSN (CheckOutByComputerID, CheckOutTime) VALUES");
            // A single multi-row INSERT is built. Every row except the last ends with a comma, and
            // the last ends with a semicolon. The identity column supplies each new number.
            for (int i = 0; i < numNumbersToCreate; ++i)
            {
                // The number of rows is at least 1 here, because the early return handled
                // numRequested <= availableNumbers. For 2 rows and computer 7, i = 0 appends
                // (7,'time'), with a trailing comma and i = 1 appends (7,'time'); giving
                // VALUES(7,'time'),(7,'time');. The new rows get no JobID, AssignedTime or notes,
                // so they join the free pool.
                if (i < numNumbersToCreate - 1)
                    statement += String.Format("({0},'{1}'),", computerID, currentTime.ToString());
                else
                    statement += String.Format("({0},'{1}');", computerID, currentTime.ToString());
            }

            dbCommand = BuildDbCommand(statement);
            // Each inserted row takes the next identity value, and that value is the number
            // ReadNextLEDSN later hands out.
            dbCommand.ExecuteNonQuery();

            // Now determine how many un-used D3LEDSN exists in the database.
            statement = String.Format("SELECT COUNT(*) FROM D3LEDSN WHERE (CheckOutByComputerID={0} AND AssignedTime IS NULL);", computerID);
            dbCommand = BuildDbCommand(statement);
            availableNumbers = (int)dbCommand.ExecuteScalar();
            // The returned count is read again after the insert, so it reports what the table now
            // holds for this computer. It can be more than numRequested.
            return availableNumbers;
        }
        /// <summary>
        /// Checkout out a D3MAC.  Creates one if there is not an available blank mac address.
        /// </summary>
        public int CheckOutD3MACs(int numRequested, int computerID)
        {
            // Follows the same flow as CheckOutLEDSNs for the D3MAC table: count this computer's
            // unassigned rows, top up to numRequested with one multi-row INSERT, and count again.
            // The identity key of each new row is the number that ReadNextD3MAC later assigns.
            // Errors reach the caller unwrapped.
            int availableNumbers = 0;
            int numNumbersToCreate = 0;
            // One UTC timestamp for all new rows, formatted by ToString() with the current
            // culture.
            DateTime currentTime = DateTime.Now.ToUniversalTime();

            String statement;
            IDbCommand dbCommand;

            // First determine how many un-used D3MAC exists in the database.
            statement = String.Format("SELECT Count(*) FROM D3MAC WHERE (CheckOutByComputerID={0} AND AssignedTime IS NULL);", computerID);
            dbCommand = BuildDbCommand(statement);
            // This counts this computer's numbers that are checked out but not yet assigned.
            availableNumbers = (int)dbCommand.ExecuteScalar();

            // If the number of available is less than requested, we need to increase the table
            // to support the requested numbers.
            if (availableNumbers >= numRequested)
                return availableNumbers;

            // Determine the difference between the available numbers and the number requested.
            numNumbersToCreate = numRequested - availableNumbers;

            // Build the database command to add the numbers to the table.
            statement = String.Format("INSERT INTO D3MAC (CheckOutByComputerID, CheckOutTime) VALUES");
            // The rows are built as one multi-row VALUES list. Only the last row is terminated
            // with a semicolon.
            for (int i = 0; i < numNumbersToCreate; ++i)
            {
                // With a single row to create, numNumbersToCreate - 1 is 0, so the first branch
                // never runs and the statement is VALUES followed by one row ending in a
                // semicolon.
                if (i < numNumbersToCreate - 1)
                    statement += String.Format("({0},'{1}'),", computerID, currentTime.ToString());
                else
                    statement += String.Format("({0},'{1}');", computerID, currentTime.ToString());
            }

            dbCommand = BuildDbCommand(statement);
            // The inserted rows have AssignedTime NULL, so the recount below includes them.
            dbCommand.ExecuteNonQuery();

            // Now determine how many un-used D3MAC exists in the database.
            statement = String.Format("SELECT Count(*) FROM D3MAC WHERE (CheckOutByComputerID={0} AND AssignedTime IS NULL);", computerID);
            dbCommand = BuildDbCommand(statement);
            availableNumbers = (int)dbCommand.ExecuteScalar();
            // This is the fresh count after the insert, not the number that was inserted.
            return availableNumbers;
        }
        /// <summary>
        /// Checkout out a D3SmartNodeSN.  Creates one if there is not an available blank serial number.
        /// </summary>
        public int CheckOutSmartNodeSNs(int numRequested, int computerID)
        {
            // A third copy of the check-out flow, here for D3SmartNodeSN. The numbers it creates
            // are assigned later by ReadNextSmartNodeSN. A change to the counting or INSERT logic
            // in one of the three check-out methods has no effect on the other two.
            int availableNumbers = 0;
            int numNumbersToCreate = 0;
            DateTime currentTime = DateTime.Now.ToUniversalTime();

            String statement;
            IDbCommand dbCommand;

            // First determine how many un-used D3SmartNodeSN exists in the database.
            statement = String.Format("SELECT COUNT(*) FROM D3SmartNodeSN WHERE (CheckOutByComputerID={0} AND AssignedTime IS NULL);", computerID);
            dbCommand = BuildDbCommand(statement);

            // ExecuteScalar on COUNT(*) returns an int, which makes the cast valid.
            availableNumbers = (int)dbCommand.ExecuteScalar();

            // If the number of available is less than requested, we need to increase the table
            // to support the requested numbers.
            if (availableNumbers >= numRequested)
                return availableNumbers;

            // Determine the difference between the available numbers and the number requested.
            numNumbersToCreate = numRequested - availableNumbers;

            // Build the database command to add the numbers to the table.
            statement = String.Format("INSERT INTO D3SmartNodeSN (CheckOutByComputerID, CheckOutTime) VALUES");
            // The same multi-row INSERT is used as for LED serials. The separator logic depends on
            // numNumbersToCreate being at least 1, which the early return guarantees.
            for (int i = 0; i < numNumbersToCreate; ++i)
            {
                if (i < numNumbersToCreate - 1)
                    statement += String.Format("({0},'{1}'),", computerID, currentTime.ToString());
                else
                    statement += String.Format("({0},'{1}');", computerID, currentTime.ToString());
            }

            dbCommand = BuildDbCommand(statement);
            dbCommand.ExecuteNonQuery();

            // Now determine how many un-used D3SmartNodeSN exists in the database.
            statement = String.Format("SELECT COUNT(*) FROM D3SmartNodeSN WHERE (CheckOutByComputerID={0} AND AssignedTime IS NULL);", computerID);
            dbCommand = BuildDbCommand(statement);

            // The count is taken again after the insert, so the result reflects the table rather
            // than the arithmetic above, and it can exceed numRequested.
            availableNumbers = (int)dbCommand.ExecuteScalar();
            return availableNumbers;
        }
        /// <summary>
        /// Adds the requested number of assigned ids to the table and reads them back.
        /// </summary>
        public List<long> ManualCheckOut(D3Tables table, int numRequested, int computerID, String notes, int jobID, DateTime utcTime, int deviceID)
        {
            // Creates numRequested rows that are already assigned, skipping the check-out pool.
            // CheckOutTime and AssignedTime are the same moment. Because AssignedTime is set, the
            // CheckOut methods never count these rows and the ReadNext methods never pick them.
            // The keys are then read back by matching job, computer, notes and timestamp. Errors
            // are not wrapped.
            List<long> ids = new List<long>();
            String statement;

            // The timestamp is formatted to whole seconds so that the same text can be matched
            // exactly in the read-back query below.
            String jobTimeStamp = utcTime.ToString("yyyy-MM-dd HH:mm:ss");

            statement = String.Empty;
            // The test fixture table also has a NOT NULL DeviceTypeID column, so it needs its own
            // INSERT form.
            if (table == D3Tables.D3TestFixtureSN)
            {
                // Enum.GetName turns the enum member into the table name. Each of these tables
                // names its key column the same as the table.
                statement = String.Format("Insert into {0} (CheckOutTime, CheckOutByComputerID, JobID, DeviceTypeID, AssignedTime, AssignedByComputerID, AssignedNotes) Values ('{1}', {2}, {3}, {4}, '{5}', {2}, @Notes)", Enum.GetName(typeof(D3Tables), table), jobTimeStamp, computerID, jobID, deviceID, jobTimeStamp);
            }
            else
            {
                // The {2} placeholder appears twice, so computerID fills both CheckOutByComputerID
                // and AssignedByComputerID. The deviceID argument takes part only in the test
                // fixture branch above, where it fills DeviceTypeID.
                statement = String.Format("Insert into {0} (CheckOutTime, CheckOutByComputerID, JobID, AssignedTime, AssignedByComputerID, AssignedNotes) Values ('{1}', {2}, {3}, '{4}', {2}, @Notes)", Enum.GetName(typeof(D3Tables), table), jobTimeStamp, computerID, jobID, jobTimeStamp);
            }

            // One INSERT runs per requested number, and each one takes the next identity value. A
            // numRequested of zero inserts nothing, and the read-back can still find earlier
            // matching rows.
            for (int i = 0; i < numRequested; i++)
            {
                // Each row gets a new command with its own @Notes parameter. The INSERT text is
                // identical every time, and only the identity value differs. Null notes become an
                // empty string through AddTextParameter, and the read-back query matches them the
                // same way.
                IDbCommand DataBaseCommand = BuildDbCommand(statement);
                AddTextParameter(DataBaseCommand, "@Notes", notes);
                DataBaseCommand.ExecuteNonQuery();
            }

            // Rows are found again by job, computer, notes and the second-resolution timestamp.
            // Any rows sharing all four values are returned along with the new ones.
            statement = String.Format("SELECT {0} FROM {0} WHERE JobID={1} AND AssignedByComputerID={2} AND AssignedNotes=@Notes AND AssignedTime='{3}'", Enum.GetName(typeof(D3Tables), table), jobID, computerID, jobTimeStamp);
            IDbCommand DBCommand = BuildDbCommand(statement);
            AddTextParameter(DBCommand, "@Notes", notes);

            using (IDataReader dataReader = DBCommand.ExecuteReader())
            {
                // The SELECT has no ORDER BY, so the IDs come back in whatever order the server
                // returns, not necessarily the insert order.
                while (dataReader.Read())
                    ids.Add(dataReader.GetInt64(0));
            }
            return ids;
        }
        /// <summary>
        /// Closes a database connection.
        /// </summary>
        public void Close()
        {
            // This does nothing when no connection was ever created.
            if (dbConnection != null)
            {
                // Closes the connection but keeps the object in dbConnection. A later
                // ManageDatabaseConnection sees a state other than Open and calls OpenConnection,
                // which replaces the object with a new one.
                dbConnection.Close();
            }
        }
        /// <summary>
        /// Read all IDs from the table from the job and the notes in the table.
        /// </summary>
        public List<IdInfo> ReadIDs(D3Tables table, int jobID, String notes)
        {
            // Lists every row of a D3 table for one job, optionally narrowed by notes. Rows get a
            // JobID only when assigned, by the ReadNext methods or ManualCheckOut, and both of
            // those also set AssignedTime, so column 4 is read below without a NULL check. Errors
            // are not wrapped.
            List<IdInfo> IDInfoList = new List<IdInfo>();
            IdInfo idInfo = new IdInfo();
            IDbCommand dbCommand;

            String statement = String.Empty;
            // Empty or null notes mean no notes filter. Otherwise the notes are matched anywhere
            // in AssignedNotes through LIKE with % on both sides.
            if (String.IsNullOrEmpty(notes))
                statement = String.Format("Select {0},CheckOutTime,CheckOut.ComputerName,JobID,AssignedTime,Assigned.ComputerName,AssignedNotes FROM {0} LEFT JOIN Computers CheckOut ON ({0}.CheckOutByComputerID=CheckOut.ComputerID)LEFT JOIN Computers Assigned ON ({0}.AssignedByComputerID=Assigned.ComputerID) WHERE JobID={1}", Enum.GetName(typeof(D3Tables), table), jobID);
            else
                statement = String.Format("Select {0},CheckOutTime,CheckOut.ComputerName,JobID,AssignedTime,Assigned.ComputerName,AssignedNotes FROM {0} LEFT JOIN Computers CheckOut ON ({0}.CheckOutByComputerID=CheckOut.ComputerID) LEFT JOIN Computers Assigned ON ({0}.AssignedByComputerID=Assigned.ComputerID) WHERE JobID={1} AND AssignedNotes LIKE @Notes", Enum.GetName(typeof(D3Tables), table), jobID);

            dbCommand = BuildDbCommand(statement);
            // For notes A1 the pattern is %A1%, which matches A1, xA1 or A1y. Any % or _ inside
            // the notes also acts as a LIKE wildcard.
            if (!String.IsNullOrEmpty(notes))
                AddTextParameter(dbCommand, "@Notes", "%" + notes + "%");

            using (IDataReader dataReader = dbCommand.ExecuteReader())
            {
                while (dataReader.Read())
                {
                    idInfo = new IdInfo();
                    idInfo.ID = dataReader.GetInt64(0);
                    idInfo.CheckOutTime = dataReader.GetDateTime(1);
                    // Column 2 is ComputerName from the Computers row joined as CheckOut on
                    // CheckOutByComputerID.
                    idInfo.CheckOutByComputer = dataReader.GetString(2);
                    idInfo.JobID = dataReader.GetInt32(3);
                    idInfo.AssignedTime = dataReader.GetDateTime(4);
                    // Column 5 comes from the second Computers join, on AssignedByComputerID. It
                    // is NULL when no Computers row matches, and AssignedByComputer then stays
                    // null.
                    if (!dataReader.IsDBNull(5))
                        idInfo.AssignedByComputer = dataReader.GetString(5);
                    if (!dataReader.IsDBNull(6))
                        idInfo.AssignedNotes = dataReader.GetString(6);
                    // IdInfo is a struct, so Add stores a copy of this row's field values.
                    IDInfoList.Add(idInfo);
                }
            }

            return IDInfoList;
        }
        /// <summary>
        /// Delete the entire firmware table from the database.
        /// </summary>
        public void DropFirmware()
        {
            // Removes the Firmware table itself, rows and definition. CreateFirmwareTable rebuilds
            // it empty, and every firmware read or write fails until then.
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "DROP TABLE Firmware";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to drop Firmware table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Creates checksum table.
        /// </summary>
        public void CreateChecksumTable()
        {
            // Creates the Checksums table that AddTableChecksum and ReadChecksum use. TableName is
            // NVARCHAR(50), so the database rejects longer names. CREATE TABLE fails when the
            // table already exists, and TableExists can check first.
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "CREATE TABLE Checksums(ChecksumID INTEGER IDENTITY(1,1) CONSTRAINT PK_ChecksumID Primary Key, TableName NVARCHAR(50) NOT NULL, Checksum INTEGER NOT NULL);";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create checksum table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Determine and re-establish the database connection if needed.
        /// </summary>
        public Boolean ManageDatabaseConnection()
        {
            // This reopens when there is no connection, or when the connection is in any state
            // other than Open.
            if (dbConnection != null)
            {
                // Returns true without touching a connection whose State is Open. In every other
                // case, including a null connection, the result is whatever OpenConnection
                // returns.
                if (dbConnection.State != ConnectionState.Open)
                {
                    return OpenConnection();
                }
            }
            else
            {
                return OpenConnection();
            }
            return true;
        }
        /// <summary>
        /// Opens the database connection.
        /// </summary>
        /// <returns>Boolean value indicating success or failure of opening database.</returns>
        public Boolean OpenConnection()
        {
            // Closes any current connection, builds a fresh one for dbType from the stored
            // connection string, and opens it. The constructor and ManageDatabaseConnection call
            // this. It never throws and reports failure by returning false.
            try
            {
                // Any existing connection is closed and then replaced, so callers holding the old
                // Connection object see it closed.
                if (dbConnection != null) dbConnection.Close();
                switch (dbType)
                {
                    case DatabaseType.SqlServer:
                        dbConnection = new SqlConnection(dbConnectionString);
                        break;
                    case DatabaseType.SqlCeServer:
                        dbConnection = new SqlCeConnection(dbConnectionString);
                        break;
                }
                // dbConnection already holds the new object when Open runs. If Open throws, the
                // field keeps that unopened connection, its State is not Open, and the next
                // ManageDatabaseConnection call tries again with yet another new object.
                dbConnection.Open();
                currentStatus = "Database Connection Opened.";
            }
            catch (Exception e)
            {
                // Failure is reported only through the return value and currentStatus. The
                // constructor ignores the return value, so a failed open leaves the object in
                // place.
                currentStatus = String.Format("Unable to open database connection: {0}", e.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Read the computer id from the database for the current running computer.
        /// </summary>
        public int ReadComputerID()
        {
            // Finds this machine's ComputerID by matching Environment.MachineName, the same value
            // AddComputerID writes, so a call after AddComputerID finds the new row. With several
            // rows for one name, the first row returned wins.
            String statement;
            IDbCommand DataBaseCommand;
            int computerID = 0;

            try
            {
                // The first column is read as the ID. In the Computers table as created here, that
                // column is ComputerID.
                statement = "SELECT * FROM Computers WHERE (ComputerName=@ComputerName);";
                DataBaseCommand = BuildDbCommand(statement);
                AddTextParameter(DataBaseCommand, "@ComputerName", Environment.MachineName);

                using (IDataReader dataReader = DataBaseCommand.ExecuteReader())
                {
                    if (dataReader.Read())
                        computerID = dataReader.GetInt32(0);
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to retrieve ComputerID: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            // Zero means this machine name has no row. Identity values start at 1.
            return computerID;
        }
        /// <summary>
        /// Read the next available LED serial number.
        /// </summary>
        /// <returns>Returns 0 if none are available.</returns>
        public long ReadNextLEDSN(String jobName, int computerID)
        {
            //Look up the job ID to assign the number to
            int jobID = ReadJobIDfromName(jobName);

            // Hands out one free LED serial to a job. It finds any row whose AssignedTime is NULL
            // and sets its JobID, AssignedTime and AssignedByComputerID. The job name was resolved
            // just above, outside the try block, so a failed lookup reaches the caller as the
            // provider's own exception, and an unknown name yields JobID 0, which is then stored.
            long ledSN = 0;
            IDbCommand DataBaseCommand;
            try
            {
                // This takes the first unassigned row the server returns. The row is not limited
                // to numbers checked out by this computer.
                String statement = "SELECT D3LEDSN FROM D3LEDSN WHERE AssignedTime IS NULL;";
                DataBaseCommand = BuildDbCommand(statement);
                using (IDataReader dataReader = DataBaseCommand.ExecuteReader())
                {
                    if (dataReader.Read())
                        ledSN = dataReader.GetInt64(0);
                    else
                        ledSN = 0;
                }
                // Identity values start at 1, so 0 can only mean no unassigned row was found. In
                // that case nothing is updated and 0 is returned.
                if (ledSN != 0)
                {
                    //Update the table with the next available SN.
                    statement = String.Format("UPDATE D3LEDSN SET JobID={0}, AssignedTime='{1}', AssignedByComputerID={2} WHERE D3LEDSN={3}", jobID, DateTime.Now.ToUniversalTime().ToString(),computerID, ledSN);
                    // AssignedTime is the current UTC time formatted with the current culture. The
                    // WHERE clause uses the serial just read, so only that row changes.
                    DataBaseCommand = BuildDbCommand(statement);
                    DataBaseCommand.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to retrieve next D3LEDSN: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            return ledSN;
        }
        /// <summary>
        /// Read the next available SmartNode serial number.
        /// </summary>
        /// <returns>Returns 0 if none are available.</returns>
        public long ReadNextSmartNodeSN(String jobName, int computerID)
        {
            //Look up the job ID to assign the number to
            int jobID = ReadJobIDfromName(jobName);

            // Performs the same two steps as ReadNextLEDSN on the D3SmartNodeSN table: pick any
            // row with AssignedTime NULL, then assign it to the job and computer. The job lookup
            // above sits outside the try, so its failures are not wrapped, and an unknown job name
            // stores JobID 0.
            long smartNodeSN = 0;
            IDbCommand DataBaseCommand;
            try
            {
                // Without ORDER BY the server chooses which free row comes first, so numbers are
                // not necessarily handed out in ascending order.
                String statement = "SELECT D3SmartNodeSN FROM D3SmartNodeSN WHERE AssignedTime IS NULL;";
                DataBaseCommand = BuildDbCommand(statement);
                using (IDataReader dataReader = DataBaseCommand.ExecuteReader())
                {
                    if (dataReader.Read())
                        smartNodeSN = dataReader.GetInt64(0);
                    else
                        smartNodeSN = 0;
                }
                // Zero means no unassigned SmartNode serial was available, so the table is left
                // unchanged.
                if (smartNodeSN != 0)
                {
                    //Update the table with the next available SN.
                    statement = String.Format("UPDATE D3SmartNodeSN SET JobID={0}, AssignedTime='{1}', AssignedByComputerID={2} WHERE D3SmartNodeSN={3}", jobID, DateTime.Now.ToUniversalTime().ToString(), computerID, smartNodeSN);
                    // The key column shares the table's name, so WHERE D3SmartNodeSN={3} selects
                    // the single row read above.
                    DataBaseCommand = BuildDbCommand(statement);
                    DataBaseCommand.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to retrieve next D3SmartNodeSN: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            return smartNodeSN;
        }
        /// <summary>
        /// Read the next available MAC address.
        /// </summary>
        /// <returns>Returns 0 if none are available.</returns>
        public long ReadNextD3MAC(String jobName, int computerID)
        {
            //Look up the job ID to assign the number to
            int jobID = ReadJobIDfromName(jobName);

            // Performs the same two steps again for D3MAC: take any unassigned row, then mark it
            // with job, time and computer. The returned value is the row's identity number as a
            // long, and 0 means nothing was free.
            long mac = 0;
            IDbCommand DataBaseCommand;
            try
            {
                // As in the other ReadNext methods, no ORDER BY is given, so the server picks
                // which unassigned row is read first.
                String statement = "SELECT D3MAC FROM D3MAC WHERE AssignedTime IS NULL;";
                DataBaseCommand = BuildDbCommand(statement);
                using (IDataReader dataReader = DataBaseCommand.ExecuteReader())
                {
                    if (dataReader.Read())
                        mac = dataReader.GetInt64(0);
                    else
                        mac = 0;
                }
                // Zero means no unassigned MAC was available. Identity numbering starts at 1.
                if (mac != 0)
                {
                    //Update the table with the next available MAC.
                    statement = String.Format("UPDATE D3MAC SET JobID={0}, AssignedTime='{1}', AssignedByComputerID={2} WHERE D3MAC={3}", jobID, DateTime.Now.ToUniversalTime().ToString(),computerID, mac);
                    DataBaseCommand = BuildDbCommand(statement);
                    DataBaseCommand.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to retrieve next D3MAC: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            return mac;
        }
        /// <summary>
        /// Reports forward voltages for led status color.
        /// </summary>
        /// <param name="blockSN">Current 16 byte block id serial number.</param>
        /// <param name="testFixtureSN">8 byte test fixture SN.</param>
        public void ReportLEDForwardFoltage(byte[] blockSN, long testFixtureSN, int computerID, String jobName, int temperature, String color, int rowsPerMeasurement, int currentRow, float voltage, float current)
        {
            // Inserts one forward-voltage measurement into LEDForwardVoltages. SampleTime is the
            // current UTC time, the job name becomes a JobID, with 0 for an unknown name, and
            // color goes in as a parameter. Every other value is formatted into the SQL text with
            // its default ToString, and Uploaded is fixed at 0. Here the job lookup runs inside
            // the try, so its failures are wrapped with the rest.
            try
            {
                String statement;
                IDbCommand DataBaseCommand;
                //Look up the job ID to assign the number to
                int jobID = ReadJobIDfromName(jobName);
                
                // The column order of this INSERT matches the column order
                // CreateLEDForwardVoltagesTable defines, and the VALUES pieces below follow it one
                // by one.
                statement = String.Format("INSERT INTO LEDForwardVoltages (SampleTime,ComputerID,TestFixtureSN,JobID,Temperature,Color,RowsPerMeasurement,CurrentRow,ForwardVoltage,ForwardCurrent,Uploaded) VALUES ");
                statement += String.Format("('{0}',", DateTime.Now.ToUniversalTime().ToString());
                statement += String.Format("{0},", computerID);
                statement += String.Format("{0},", testFixtureSN);
                statement += String.Format("{0},", jobID);
                statement += String.Format("{0},", temperature);
                statement += "@Color,";
                statement += String.Format("{0},", rowsPerMeasurement);
                statement += String.Format("{0},", currentRow);
                statement += String.Format("{0},", voltage);
                statement += String.Format("{0},", current);
                // Each new reading is stored with Uploaded set to 0.
                statement += String.Format("0);");
                DataBaseCommand = BuildDbCommand(statement);
                AddTextParameter(DataBaseCommand, "@Color", color);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // Every failure here is reported through currentStatus and then rethrown as a new
                // Exception.
                currentStatus = String.Format("Unable to retrieve ComputerID: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Loads one device type with its circuit description and LED driver map in three queries:
        /// the DeviceTypes row, the CircuitHardwareDescriptions rows for its description ID, and
        /// the LedDriverMap rows for its map ID. When no DeviceTypes row matches, the struct stays
        /// default, with DeviceTypeID 0 and null lists.
        /// </summary>
        public DeviceTypeInfo ReadDeviceType(int deviceTypeID)
        {
            // A default struct, so a NULL column later leaves 0, not -1, in the returned value.
            // Only the two local keys declared below start at -1.
            DeviceTypeInfo getDeviceType = new DeviceTypeInfo();
            CircuitHardwareDescriptionInfo newCircuitHardwareDescription;
            LedDriverMapInfo newLedDriverMap;
            String statement;
            IDbCommand cmd;
            // -1 stays in place when the device type has no row or the column is NULL. The
            // follow-up queries then use -1 as the key.
            int circuitHardwareDescriptionsID = -1;
            int ledDriverMapID = -1;

            try
            {
                statement =String.Format("SELECT DeviceTypeID, DeviceType, DeviceName, CircuitHardwareDescriptionID ," +
                    "PhysicalPitch, PhysicalPixelsHorizontal, PhysicalPixelsVertical, LedDriverMapID FROM DeviceTypes " +
                    "Where DeviceTypeID={0};", deviceTypeID);

                cmd = BuildDbCommand(statement);

                using (IDataReader dataReader = cmd.ExecuteReader())
                {
                    if (dataReader.Read())
                    {
                        // Both lists are created here so that the two loops below can Add to them.
                        // They exist only when this row was found.
                        getDeviceType = new DeviceTypeInfo();
                        getDeviceType.CircuitHardwareDescription = new List<CircuitHardwareDescriptionInfo>();
                        getDeviceType.LedDriverMap = new List<LedDriverMapInfo>();
                        getDeviceType.DeviceTypeID = dataReader.GetInt32(0);
                        getDeviceType.DeviceType = dataReader.GetString(1);
                        getDeviceType.DeviceName = dataReader.GetString(2);

                        if (!dataReader.IsDBNull(3))
                            circuitHardwareDescriptionsID = getDeviceType.CircuitHardwareDescriptionID = dataReader.GetInt32(3);
                        if (!dataReader.IsDBNull(4))
                            getDeviceType.PhysicalPitch = dataReader.GetInt32(4);
                        if (!dataReader.IsDBNull(5))
                            getDeviceType.PhysicalPixelsHorizontal = dataReader.GetInt32(5);
                        if (!dataReader.IsDBNull(6))
                            getDeviceType.PhysicalPixelsVertical = dataReader.GetInt32(6);
                        if (!dataReader.IsDBNull(7))
                            ledDriverMapID = getDeviceType.LedDriverMapID = dataReader.GetInt32(7);
                    }
                }

                // Circuit rows are grouped by DescriptionID, which is the value stored in
                // DeviceTypes.CircuitHardwareDescriptionID.
                statement = String.Format("SELECT CircuitNumber,CircuitColor,XPosition,YPosition FROM CircuitHardwareDescriptions "+
                    "Where DescriptionID={0};", circuitHardwareDescriptionsID);

                cmd = BuildDbCommand(statement);

                using (IDataReader dataReader = cmd.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        // A fresh struct per row. List.Add stores a copy, so reusing the variable
                        // does not change earlier entries.
                        newCircuitHardwareDescription = new CircuitHardwareDescriptionInfo();
                        newCircuitHardwareDescription.CircuitNumber = dataReader.GetInt32(0);
                        newCircuitHardwareDescription.CircuitColor = dataReader.GetInt32(1);
                        newCircuitHardwareDescription.XPosition = dataReader.GetInt32(2);
                        newCircuitHardwareDescription.YPosition = dataReader.GetInt32(3);

                        getDeviceType.CircuitHardwareDescription.Add(newCircuitHardwareDescription);
                    }
                }
                // Driver map rows share a MapID, which is the value WriteLedDriverMap returns and
                // DeviceTypes.LedDriverMapID stores.
                statement = String.Format("SELECT DeviceTypeID,ScanOrderIndex,RowIndex,ColumnIndex,CircuitNumber,Color,DriverRefDes,DriverPin,NetName FROM LedDriverMap "+
                    "Where mapID={0};", ledDriverMapID);

                cmd = BuildDbCommand(statement);

                using (IDataReader dataReader = cmd.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        newLedDriverMap = new LedDriverMapInfo();
                        newLedDriverMap.DeviceTypeID = dataReader.GetInt32(0);
                        newLedDriverMap.ScanOrderIndex = dataReader.GetInt32(1);
                        newLedDriverMap.RowIndex = dataReader.GetInt32(2);
                        newLedDriverMap.ColumnIndex = dataReader.GetInt32(3);
                        newLedDriverMap.CircuitNumber = dataReader.GetInt32(4);
                        newLedDriverMap.Color = dataReader.GetString(5);
                        newLedDriverMap.DriverRefDes = dataReader.GetString(6);
                        newLedDriverMap.DriverPin = dataReader.GetString(7);
                        newLedDriverMap.NetName = dataReader.GetString(8);

                        getDeviceType.LedDriverMap.Add(newLedDriverMap);
                    }
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to read device type from database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            return getDeviceType;
        }

        /// <summary>
        /// Performs the same three-query load as ReadDeviceType, but finds the DeviceTypes row
        /// through the parameter set. If the parameter set is missing, the IN subquery is empty and
        /// a default struct with null lists comes back.
        /// </summary>
        public DeviceTypeInfo ReadDeviceTypeFromParameterSetID(int parameterSetID)
        {
            DeviceTypeInfo getDeviceType = new DeviceTypeInfo();
            CircuitHardwareDescriptionInfo newCircuitHardwareDescription;
            LedDriverMapInfo newLedDriverMap;
            String statement;
            IDbCommand cmd;
            int circuitHardwareDescriptionsID = -1;
            int ledDriverMapID = -1;

            try
            {
                // This resolves the device type through the parameter set's DeviceTypeID and then
                // loads it the same way as ReadDeviceType.
                statement = String.Format("SELECT DeviceTypeID, DeviceType, DeviceName, CircuitHardwareDescriptionID ," +
                    "PhysicalPitch, PhysicalPixelsHorizontal, PhysicalPixelsVertical, LedDriverMapID FROM DeviceTypes " +
                    "Where DeviceTypeID IN (Select DeviceTypeID from ParameterSets where ParameterSetID={0});", parameterSetID);

                cmd = BuildDbCommand(statement);

                using (IDataReader dataReader = cmd.ExecuteReader())
                {
                    if (dataReader.Read())
                    {
                        // ParameterSetID is the ParameterSets primary key, so the subquery yields
                        // at most one DeviceTypeID and at most one row reaches this point.
                        getDeviceType = new DeviceTypeInfo();
                        getDeviceType.CircuitHardwareDescription = new List<CircuitHardwareDescriptionInfo>();
                        getDeviceType.LedDriverMap = new List<LedDriverMapInfo>();
                        getDeviceType.DeviceTypeID = dataReader.GetInt32(0);
                        getDeviceType.DeviceType = dataReader.GetString(1);
                        getDeviceType.DeviceName = dataReader.GetString(2);

                        if (!dataReader.IsDBNull(3))
                            circuitHardwareDescriptionsID = getDeviceType.CircuitHardwareDescriptionID = dataReader.GetInt32(3);
                        if (!dataReader.IsDBNull(4))
                            getDeviceType.PhysicalPitch = dataReader.GetInt32(4);
                        if (!dataReader.IsDBNull(5))
                            getDeviceType.PhysicalPixelsHorizontal = dataReader.GetInt32(5);
                        if (!dataReader.IsDBNull(6))
                            getDeviceType.PhysicalPixelsVertical = dataReader.GetInt32(6);
                        if (!dataReader.IsDBNull(7))
                            ledDriverMapID = getDeviceType.LedDriverMapID = dataReader.GetInt32(7);
                    }
                }

                statement = String.Format("SELECT CircuitNumber,CircuitColor,XPosition,YPosition FROM CircuitHardwareDescriptions " +
                    "Where DescriptionID={0};", circuitHardwareDescriptionsID);

                cmd = BuildDbCommand(statement);

                using (IDataReader dataReader = cmd.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        newCircuitHardwareDescription = new CircuitHardwareDescriptionInfo();
                        newCircuitHardwareDescription.CircuitNumber = dataReader.GetInt32(0);
                        newCircuitHardwareDescription.CircuitColor = dataReader.GetInt32(1);
                        newCircuitHardwareDescription.XPosition = dataReader.GetInt32(2);
                        newCircuitHardwareDescription.YPosition = dataReader.GetInt32(3);

                        getDeviceType.CircuitHardwareDescription.Add(newCircuitHardwareDescription);
                    }
                }
                statement = String.Format("SELECT DeviceTypeID,ScanOrderIndex,RowIndex,ColumnIndex,CircuitNumber,Color,DriverRefDes,DriverPin,NetName FROM LedDriverMap " +
                    "Where mapID={0};", ledDriverMapID);

                cmd = BuildDbCommand(statement);

                using (IDataReader dataReader = cmd.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        newLedDriverMap = new LedDriverMapInfo();
                        newLedDriverMap.DeviceTypeID = dataReader.GetInt32(0);
                        newLedDriverMap.ScanOrderIndex = dataReader.GetInt32(1);
                        newLedDriverMap.RowIndex = dataReader.GetInt32(2);
                        newLedDriverMap.ColumnIndex = dataReader.GetInt32(3);
                        newLedDriverMap.CircuitNumber = dataReader.GetInt32(4);
                        newLedDriverMap.Color = dataReader.GetString(5);
                        newLedDriverMap.DriverRefDes = dataReader.GetString(6);
                        newLedDriverMap.DriverPin = dataReader.GetString(7);
                        newLedDriverMap.NetName = dataReader.GetString(8);

                        getDeviceType.LedDriverMap.Add(newLedDriverMap);
                    }
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to read device type from database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            return getDeviceType;
        }
        /// <summary>
        /// Lists every device type ordered by the DeviceType text, reading only the DeviceTypes
        /// columns. Circuit descriptions, driver maps and images are not loaded, so those fields
        /// are null in each entry, and NULL columns leave 0. Errors are not wrapped.
        /// </summary>
        public List<DeviceTypeInfo> ReadDeviceTypes()
        {
            DeviceTypeInfo getDeviceType;
            List<DeviceTypeInfo> deviceTypes = new List<DeviceTypeInfo>();

            String statement = "SELECT DeviceTypeID, DeviceType, DeviceName, CircuitHardwareDescriptionID, PhysicalPitch, PhysicalPixelsHorizontal, PhysicalPixelsVertical, LedDriverMapID FROM DeviceTypes ORDER BY DeviceType;";

            IDbCommand dbCommand = BuildDbCommand(statement);

            using (IDataReader dataReader = dbCommand.ExecuteReader())
            {
                while (dataReader.Read())
                {
                    getDeviceType = new DeviceTypeInfo();
                    getDeviceType.DeviceTypeID = dataReader.GetInt32(0);
                    getDeviceType.DeviceType = dataReader.GetString(1);
                    getDeviceType.DeviceName = dataReader.GetString(2);

                    if (!dataReader.IsDBNull(3))
                        getDeviceType.CircuitHardwareDescriptionID = dataReader.GetInt32(3);
                    if (!dataReader.IsDBNull(4))
                        getDeviceType.PhysicalPitch = dataReader.GetInt32(4);
                    if (!dataReader.IsDBNull(5))
                        getDeviceType.PhysicalPixelsHorizontal = dataReader.GetInt32(5);
                    if (!dataReader.IsDBNull(6))
                        getDeviceType.PhysicalPixelsVertical = dataReader.GetInt32(6);
                    if (!dataReader.IsDBNull(7))
                        getDeviceType.LedDriverMapID = dataReader.GetInt32(7);
                    deviceTypes.Add(getDeviceType);
                }
            }
            return deviceTypes;
        }
        /// <summary>
        /// Lists all flash types in server order, with no ordering clause. Errors are not wrapped.
        /// </summary>
        public List<FlashTypeInfo> ReadFlashTypes()
        {
            FlashTypeInfo getFlashType;
            List<FlashTypeInfo> flashTypes = new List<FlashTypeInfo>();

            String statement = "SELECT FlashTypeID, FlashFormatCode, ProductID, FlashName FROM FlashTypes";

            IDbCommand dbCommand = BuildDbCommand(statement);

            using (IDataReader dataReader = dbCommand.ExecuteReader())
            {
                while (dataReader.Read())
                {
                    getFlashType = new FlashTypeInfo();
                    getFlashType.FlashTypeID = dataReader.GetInt32(0);
                    getFlashType.FlashFormatCode = dataReader.GetByte(1);
                    // ProductID is stored in a signed SMALLINT column, so values above 0x7FFF come
                    // back negative. Casting to ushort restores them; for example, a stored -1
                    // becomes 65535 (0xFFFF).
                    getFlashType.ProductID = (ushort)dataReader.GetInt16(2);
                    getFlashType.FlashName = dataReader.GetString(3);
                    flashTypes.Add(getFlashType);
                }
            }
            return flashTypes;
        }
        /// <summary>
        /// Finds one flash type by product ID. The ID is cast to short for the query so that it
        /// matches the signed stored value: 0x9000 (36864) is searched as -28672. With several
        /// matches, the first row returned is used. Errors are not wrapped.
        /// </summary>
        public FlashTypeInfo ReadFlashType(UInt16 productID)
        {
            FlashTypeInfo flashTypeInfo = new FlashTypeInfo();

            String statement = String.Format("SELECT FlashTypeID, FlashFormatCode, ProductID, FlashName FROM FlashTypes where productID={0}", (short)productID);

            IDbCommand dbCommand = BuildDbCommand(statement);

            using (IDataReader dataReader = dbCommand.ExecuteReader())
            {
                // When no flash type has this product ID, the default struct with FlashTypeID 0 is
                // returned.
                if (dataReader.Read())
                {
                    flashTypeInfo = new FlashTypeInfo();
                    flashTypeInfo.FlashTypeID = dataReader.GetInt32(0);
                    flashTypeInfo.FlashFormatCode = dataReader.GetByte(1);
                    // ProductID is read as a signed 16-bit value and cast back to unsigned, the
                    // same as in ReadFlashTypes.
                    flashTypeInfo.ProductID = (ushort)dataReader.GetInt16(2);
                    flashTypeInfo.FlashName = dataReader.GetString(3);
                }
            }
            return flashTypeInfo;
        }
        /// <summary>
        /// On SQL Server, INFORMATION_SCHEMA.TABLES lists views as well as tables and covers every
        /// schema, so a view, or a table in another schema with this name, also counts as existing.
        /// </summary>
        public Boolean TableExists(String tableName)
        {
            Boolean tableExists = false;

            IDbCommand cmd;
            // Look up the table in the database schema.
            String statement = "SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @TableName";

            // Build the database command.
            cmd = BuildDbCommand(statement);
            AddTextParameter(cmd, "@TableName", tableName);

            using (IDataReader dataReader = cmd.ExecuteReader())
            {
                // Any row at all means the table exists.
                if (dataReader.Read())
                    tableExists = true;
            }

            return tableExists;
        }
        /// <summary>
        /// Deletes the parameter rows first and then the set row, as two separate statements. Jobs
        /// that still reference this ParameterSetID are not changed.
        /// </summary>
        public void DeleteParameterSet(int parameterSetID)
        {
            try
            {
                String statement;
                IDbCommand cmd;
                // Create the first statement to delete parameters.
                statement = String.Format("DELETE FROM parameters WHERE parameterSetID={0}", parameterSetID);
                cmd = BuildDbCommand(statement);
                cmd.ExecuteNonQuery();

                statement = String.Format("DELETE FROM parametersets WHERE parameterSetID={0}", parameterSetID);
                cmd = BuildDbCommand(statement);
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to delete parameter set {0} from database: {1}", parameterSetID, e.Message);
                throw new Exception(currentStatus);
            }
        }

        /// <summary>
        /// Reads jobs, optionally only the Active ones, ordered by name. ParameterSetName and the
        /// device type come from LEFT JOINs, so a job whose parameter set or device type is missing
        /// still appears, with a null name or a default DeviceType.
        /// </summary>
        public List<JobInfo> ReadJobs(Boolean activeOnly)
        {
            String statement;
            List<JobInfo> readJobs = new List<JobInfo>();

            try
            {
                if (activeOnly)
                    statement = "SELECT JobID, JobName, Jobs.ParameterSetID, ParameterSetName, DeviceTypes.DeviceTypeID, DeviceTypes.DeviceType, Active, NumExpectedDevices FROM Jobs LEFT JOIN ParameterSets ON (Jobs.ParameterSetID=ParameterSets.ParameterSetID) LEFT JOIN DeviceTypes ON (ParameterSets.DeviceTypeID=DeviceTypes.DeviceTypeID) where Active=1 ORDER BY JobName;";
                else
                    statement = "SELECT JobID, JobName, Jobs.ParameterSetID, ParameterSetName, DeviceTypes.DeviceTypeID, DeviceTypes.DeviceType, Active, NumExpectedDevices FROM Jobs LEFT JOIN ParameterSets ON (Jobs.ParameterSetID=ParameterSets.ParameterSetID) LEFT JOIN DeviceTypes ON (ParameterSets.DeviceTypeID=DeviceTypes.DeviceTypeID) ORDER BY JobName;";

                JobInfo jobInfo;

                IDbCommand dbCommand = BuildDbCommand(statement);

                using (IDataReader dataReader = dbCommand.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        jobInfo = new JobInfo();
                        jobInfo.JobID = dataReader.GetInt32(0);
                        jobInfo.JobName = dataReader.GetString(1);
                        // Read without a NULL check because Jobs.ParameterSetID is NOT NULL in the
                        // table CreateJobsTable makes.
                        jobInfo.ParameterSetID = dataReader.GetInt32(2);

                        if (!dataReader.IsDBNull(3))
                            jobInfo.ParameterSetName = dataReader.GetString(3);

                        // Columns 4 and 5 come from the same DeviceTypes row, where DeviceType is
                        // NOT NULL, so a non-NULL ID means the text is there too.
                        if (!dataReader.IsDBNull(4))
                            jobInfo.DeviceType = new DeviceTypeInfo(dataReader.GetInt32(4), dataReader.GetString(5));

                        // Active is a BIT column and is read as a Boolean.
                        jobInfo.Active = dataReader.GetBoolean(6);
                        jobInfo.NumExpectedDevices = dataReader.GetInt32(7);
                        readJobs.Add(jobInfo);
                    }
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to read Jobs table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            return readJobs;
        }

        /// <summary>
        /// Returns active jobs whose parameter set belongs to a device type whose DeviceType text
        /// equals one of the given strings. Each string becomes its own parameter, so device names
        /// reach the server as values, not as SQL text.
        /// </summary>
        public List<JobInfo> ReadJobs(String[] devices)
        {
            String statement;

            StringBuilder deviceSelect = new StringBuilder();
            List<JobInfo> readJobs = new List<JobInfo>();

            try
            {
                for (int i = 0; i < devices.Length; i++)
                {
                    // For example, two devices give "DeviceType=@Device0 OR DeviceType=@Device1".
                    // Each placeholder is filled by the loop below in the same order.
                    if (i > 0)
                        deviceSelect.AppendFormat(" OR DeviceType=@Device{0}", i);
                    else
                        deviceSelect.AppendFormat("DeviceType=@Device{0}", i);
                }

                // The subquery lists the ParameterSetIDs of every matching device type. The outer
                // query keeps active jobs that use one of them and joins the names in the same way
                // as the other ReadJobs overload.
                statement = String.Format("SELECT JobID, JobName, Jobs.ParameterSetID, ParameterSetName, DeviceTypes.DeviceTypeID, DeviceTypes.DeviceType, Active, NumExpectedDevices " +
                    "FROM Jobs LEFT JOIN ParameterSets ON (Jobs.ParameterSetID=ParameterSets.ParameterSetID) " +
                    "LEFT JOIN DeviceTypes ON (ParameterSets.DeviceTypeID=DeviceTypes.DeviceTypeID) " +
                    "WHERE Jobs.ParameterSetID in (Select Params.ParameterSetID From DeviceTypes " +
                    "LEFT JOIN ParameterSets Params ON Params.DeviceTypeID = DeviceTypes.DeviceTypeID WHERE {0}) AND Active=1 ORDER BY JobName",
                    deviceSelect.ToString());

                JobInfo jobInfo;

                IDbCommand dbCommand = BuildDbCommand(statement);
                // The parameter names must match the placeholders built above, index for index.
                for (int i = 0; i < devices.Length; i++)
                    AddTextParameter(dbCommand, String.Format("@Device{0}", i), devices[i]);

                using (IDataReader dataReader = dbCommand.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        jobInfo = new JobInfo();
                        jobInfo.JobID = dataReader.GetInt32(0);
                        jobInfo.JobName = dataReader.GetString(1);
                        jobInfo.ParameterSetID = dataReader.GetInt32(2);

                        if (!dataReader.IsDBNull(3))
                            jobInfo.ParameterSetName = dataReader.GetString(3);

                        if (!dataReader.IsDBNull(4))
                            jobInfo.DeviceType = new DeviceTypeInfo(dataReader.GetInt32(4), dataReader.GetString(5));

                        jobInfo.Active = dataReader.GetBoolean(6);
                        jobInfo.NumExpectedDevices = dataReader.GetInt32(7);
                        readJobs.Add(jobInfo);
                    }
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to read Jobs table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            return readJobs;
        }
        /// <summary>
        /// Reads all severity levels in server order, each as an ID and a name.
        /// </summary>
        public List<SeverityLevelInfo> ReadSeverityLevels()
        {
            String statement;
            List<SeverityLevelInfo> readSeverityLevels = new List<SeverityLevelInfo>();
            try
            {
                statement = "SELECT FirmwareSeverityLevelID, SeverityName FROM FirmwareSeverityLevels;";
                IDbCommand dbCommand = BuildDbCommand(statement);

                using (IDataReader dataReader = dbCommand.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        readSeverityLevels.Add(new SeverityLevelInfo(dataReader.GetInt32(0), dataReader.GetString(1)));
                    }
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to read FirmwareSeverityLevels table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            return readSeverityLevels;
        }
        /// <summary>
        /// Reads all class descriptors in server order, each as an ID and its text.
        /// </summary>
        public List<DeviceClassDescriptorInfo> ReadDeviceClassDescriptors()
        {
            String statement;
            List<DeviceClassDescriptorInfo> readDeviceClassDescriptors = new List<DeviceClassDescriptorInfo>();
            try
            {
                statement = "SELECT DeviceClassDescriptorID, DeviceClassDescriptor FROM DeviceClassDescriptors;";
                IDbCommand dbCommand = BuildDbCommand(statement);

                using (IDataReader dataReader = dbCommand.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        readDeviceClassDescriptors.Add(new DeviceClassDescriptorInfo(dataReader.GetInt32(0), dataReader.GetString(1)));
                    }
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to read DeviceClassDescriptors table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            return readDeviceClassDescriptors;
        }
        /// <summary>
        /// Reads all firmware statuses in server order, each as an ID and a name.
        /// </summary>
        public List<FirmwareStatusInfo> ReadFirmwareStatuses()
        {
            String statement;
            List<FirmwareStatusInfo> readFirmwareStatuses = new List<FirmwareStatusInfo>();
            try
            {
                statement = "SELECT FirmwareStatusID, StatusName FROM FirmwareStatuses;";
                IDbCommand dbCommand = BuildDbCommand(statement);

                using (IDataReader dataReader = dbCommand.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        readFirmwareStatuses.Add(new FirmwareStatusInfo(dataReader.GetInt32(0), dataReader.GetString(1)));
                    }
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to read FirmwareStatuses table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            return readFirmwareStatuses;
        }
        /// <summary>
        /// Returns the stored checksum for a table name, or 0 when none is stored.
        /// CalculateChecksum also returns 0 for an empty table, so a 0 from here does not show
        /// whether a row exists. Errors are not wrapped.
        /// </summary>
        public int ReadChecksum(String tableName)
        {
            String statement;
            int checksum = 0;
            statement = "SELECT Checksum FROM Checksums WHERE TableName=@TableName;";
            IDbCommand dbCommand = BuildDbCommand(statement);
            AddTextParameter(dbCommand, "@TableName", tableName);

            using (IDataReader dataReader = dbCommand.ExecuteReader())
            {
                // Zero is returned when no checksum row exists for the table.
                if (dataReader.Read())
                    checksum = dataReader.GetInt32(0);
            }
            return checksum;
        }
        /// <summary>
        /// Reads all class numbers ordered by the number value rather than by the row key.
        /// </summary>
        public List<DeviceClassNumberInfo> ReadDeviceClassNumbers()
        {
            String statement;

            List<DeviceClassNumberInfo> readDeviceClassNumbers = new List<DeviceClassNumberInfo>();
            try
            {
                statement = "SELECT DeviceClassNumberID, DeviceClassNumber, Description FROM DeviceClassNumbers ORDER BY DeviceClassNumber";
                IDbCommand dbCommand = BuildDbCommand(statement);

                using (IDataReader dataReader = dbCommand.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        readDeviceClassNumbers.Add(new DeviceClassNumberInfo(dataReader.GetInt32(0), dataReader.GetInt32(1), dataReader.GetString(2)));
                    }
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to read DeviceClassNumbers table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            return readDeviceClassNumbers;
        }
        /// <summary>
        /// Looks up a job's ID by exact name and returns 0 when none matches. The Jobs table does
        /// not make names unique, but WriteJob updates an existing name instead of inserting, so
        /// rows written through it keep names unique. The ReadNext methods, ReportLEDForwardFoltage
        /// and ReadParameterSet(String) all depend on this lookup.
        /// </summary>
        public int ReadJobIDfromName(String jobName)
        {
            int JobID = 0;
            String statement = "SELECT JobID FROM Jobs WHERE (JobName=@JobName)";
            IDbCommand dbCommand = BuildDbCommand(statement);

            IDbDataParameter param = dbCommand.CreateParameter();
            param.ParameterName = "@JobName";
            // This is set directly rather than through AddTextParameter, so a null jobName is
            // passed as null instead of as an empty string.
            param.Value = jobName;
            dbCommand.Parameters.Add(param);

            using (IDataReader dataReader = dbCommand.ExecuteReader())
            {
                if (dataReader.Read())
                    JobID = dataReader.GetInt32(0);
            }
            // Zero is returned when no job has this name. Callers then store or query JobID 0.
            return JobID;
        }
        /// <summary>
        /// Lists every parameter set with its device type name, ordered by set name. The Parameters
        /// rows are not loaded, so Parameters stays null in each entry.
        /// </summary>
        public List<ParameterSetInfo> ReadParameterSets()
        {
            List<ParameterSetInfo> parameterSets = new List<ParameterSetInfo>();
            ParameterSetInfo newSet;
            String statement = "SELECT ParameterSetID,ParameterSetName,ParameterSets.DeviceTypeID, DeviceType " +
              "FROM ParameterSets LEFT JOIN DeviceTypes ON (ParameterSets.DeviceTypeID=DeviceTypes.DeviceTypeID) ORDER BY ParameterSetName;";
            IDbCommand DataBaseCommand = BuildDbCommand(statement);

            try
            {
                using (IDataReader dataReader = DataBaseCommand.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        newSet = new ParameterSetInfo();
                        newSet.ParameterSetID = dataReader.GetInt32(0);
                        newSet.ParameterSetName = dataReader.GetString(1);
                        newSet.DeviceTypeID = dataReader.GetInt32(2);
                        newSet.DeviceType = dataReader.GetString(3);
                        parameterSets.Add(newSet);
                    }
                }
                return parameterSets;
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to read parameter sets from database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Works like ReadParameterSets() but keeps only sets whose ParameterSets.DeviceTypeID
        /// equals deviceID.
        /// </summary>
        public List<ParameterSetInfo> ReadParameterSets(int deviceID)
        {
            List<ParameterSetInfo> parameterSets = new List<ParameterSetInfo>();
            ParameterSetInfo newSet;
            String statement = String.Format("SELECT ParameterSetID,ParameterSetName,ParameterSets.DeviceTypeID, DeviceType " +
              "FROM ParameterSets LEFT JOIN DeviceTypes ON (ParameterSets.DeviceTypeID=DeviceTypes.DeviceTypeID) where ParameterSets.DeviceTypeID={0} ORDER BY ParameterSetName;",
              deviceID);
            IDbCommand DataBaseCommand = BuildDbCommand(statement);

            try
            {
                using (IDataReader dataReader = DataBaseCommand.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        newSet = new ParameterSetInfo();
                        newSet.ParameterSetID = dataReader.GetInt32(0);
                        newSet.ParameterSetName = dataReader.GetString(1);
                        newSet.DeviceTypeID = dataReader.GetInt32(2);
                        newSet.DeviceType = dataReader.GetString(3);
                        parameterSets.Add(newSet);
                    }
                }
                return parameterSets;
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to read parameter set from database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Loads one parameter set and its parameters. The ID is quoted in the SQL text, and the
        /// server converts the quoted digits to the integer column. If no set row matches, the
        /// struct keeps ParameterSetID 0 and null names, yet for a non-negative ID Parameters is
        /// still built from whatever Parameters rows carry that ID.
        /// </summary>
        public ParameterSetInfo ReadParameterSet(int parameterSetID)
        {
            ParameterSetInfo parameterSetInfo = new ParameterSetInfo();
            String statement;
            IDbCommand cmd;
            try
            {
                statement = String.Format("SELECT ParameterSetName, ParameterSets.DeviceTypeID, DeviceType " +
                    "FROM ParameterSets LEFT JOIN DeviceTypes ON (ParameterSets.DeviceTypeID=DeviceTypes.DeviceTypeID) where ParameterSetID='{0}'", parameterSetID);
                cmd = BuildDbCommand(statement);
                // Fetch the parameter set name and make the connection in the returned struct.
                using (IDataReader dataReader = cmd.ExecuteReader())
                {
                    if (dataReader.Read())
                    {
                        parameterSetInfo.ParameterSetID = parameterSetID;
                        parameterSetInfo.ParameterSetName = dataReader.GetString(0);
                        parameterSetInfo.DeviceTypeID = dataReader.GetInt32(1);
                        parameterSetInfo.DeviceType = dataReader.GetString(2);
                    }
                }
                // The parameters query is built for every ID but runs only inside the check below.
                statement = String.Format("SELECT ParameterName, ParameterValue from parameters where ParameterSetID='{0}'",parameterSetID);
                cmd = BuildDbCommand(statement);
                // The Parameters dictionary is created only for a non-negative ID. Otherwise it
                // stays null.
                if (parameterSetID >= 0)
                {
                    parameterSetInfo.Parameters = new Dictionary<TestParameter.PARAMETERS, String>();
                    using (IDataReader dataReader = cmd.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            // The parameter name is parsed case-insensitively into the enum. An
                            // unknown name throws, and a repeated name throws from Dictionary.Add.
                            // Either way the whole read fails.
                            parameterSetInfo.Parameters.Add((TestParameter.PARAMETERS)Enum.Parse(typeof(TestParameter.PARAMETERS),dataReader.GetString(0),true),dataReader.GetString(1));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to read parameter set from database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            return parameterSetInfo;
        }
        /// <summary>
        /// Resolves a job name to its parameter set and loads it: job name to JobID, JobID to
        /// ParameterSetID, then the set row and its parameters. Unlike the int overload, it does
        /// not fill the DeviceType text. An unknown name gives JobID 0, which matches no Jobs row
        /// because the identity starts at 1, so parameterSetID stays -1.
        /// </summary>
        public ParameterSetInfo ReadParameterSet(String jobName)
        {
            ParameterSetInfo parameterSetInfo = new ParameterSetInfo();
            int parameterSetID = -1;
            String statement;
            IDbCommand cmd;

            try
            {
                //first find the id for the parameter set based on job name
                statement = String.Format("Select ParameterSetID from Jobs where JobID={0}",ReadJobIDfromName(jobName));
                cmd = BuildDbCommand(statement);

                using (IDataReader dataReader = cmd.ExecuteReader())
                {
                    if (dataReader.Read())
                        parameterSetID = dataReader.GetInt32(0);
                }
                // -1 means the job or its parameter set was not found. In that case the returned
                // struct keeps its defaults and Parameters stays null.
                if(parameterSetID != -1)
                {
                    // Fetch the parameter set name and make the connection in the returned struct.
                    statement = String.Format("SELECT ParameterSetName, DeviceTypeID from ParameterSets where ParameterSetID='{0}'", parameterSetID);
                    cmd = BuildDbCommand(statement);
                    using (IDataReader dataReader = cmd.ExecuteReader())
                    {
                        if (dataReader.Read())
                        {
                            // ParameterSetID is set only when the set row exists. Otherwise it
                            // stays 0 while Parameters is still filled below.
                            parameterSetInfo.ParameterSetID = parameterSetID;
                            parameterSetInfo.ParameterSetName = dataReader.GetString(0);
                            parameterSetInfo.DeviceTypeID = dataReader.GetInt32(1);
                        }
                    }

                    // Fetch the parameter set conditions.  
                    statement = String.Format("SELECT ParameterName, ParameterValue from parameters where ParameterSetID='{0}'", parameterSetID);
                    cmd = BuildDbCommand(statement);

                    // Fill out the parameter "string" results
                    if (parameterSetID >= 0)
                    {
                        parameterSetInfo.Parameters = new Dictionary<TestParameter.PARAMETERS, String>();
                        using (IDataReader dataReader = cmd.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                // The same rule applies here as in ReadParameterSet(int): names
                                // must parse into TestParameter.PARAMETERS and must not repeat.
                                parameterSetInfo.Parameters.Add((TestParameter.PARAMETERS)Enum.Parse(typeof(TestParameter.PARAMETERS), dataReader.GetString(0),true), dataReader.GetString(1));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to read parameter set from database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            return parameterSetInfo;
        }
        /// <summary>
        /// Reads every test result in server order. FlashType and Uploaded are not selected and
        /// stay 0 and false.
        /// </summary>
        public List<TestResultInfo> ReadTestResults()
        {
            List<TestResultInfo> testResults = new List<TestResultInfo>();
            TestResultInfo newTest;
            String statement = "SELECT TestResultID, TestTime, ComputerID, JobID, TestFixtureSN, DeviceUnderTestSN, " +
                "Passed, TestState, TestErrorName, TestErrorData from TestResults";
            IDbCommand DataBaseCommand = BuildDbCommand(statement);

            try
            {
                using (IDataReader dataReader = DataBaseCommand.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        newTest = new TestResultInfo();
                        newTest.TestResultID = dataReader.GetInt32(0);
                        newTest.TestTime = dataReader.GetDateTime(1);
                        newTest.ComputerID = dataReader.GetInt32(2);
                        newTest.JobID = dataReader.GetInt32(3);
                        newTest.TestFixtureSN = dataReader.GetInt64(4);
                        newTest.DeviceUnderTestSN = dataReader.GetInt64(5);
                        newTest.Passed = dataReader.GetBoolean(6);
                        newTest.TestState = dataReader.GetString(7);
                        newTest.TestErrorName = dataReader.GetString(8);
                        newTest.TestErrorData = dataReader.GetString(9);
                        testResults.Add(newTest);
                    }
                }
                return testResults;
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to TestResults from database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Inserts a descriptor's text. The struct's ID is ignored and the identity column assigns
        /// a new one, so calling twice with the same text adds two rows.
        /// </summary>
        public void WriteDeviceClassDescriptor(DeviceClassDescriptorInfo descriptor)
        {
            try
            {
                String statement = String.Format("INSERT INTO DeviceClassDescriptors (DeviceClassDescriptor)");
                statement += "VALUES (@DeviceClassDescriptor)";

                IDbCommand DataBaseCommand = BuildDbCommand(statement);
                AddTextParameter(DataBaseCommand, "@DeviceClassDescriptor", descriptor.DeviceClassDescriptor);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to write device class descriptor to database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Inserts a class number and its description. The ID in the struct is ignored and assigned
        /// by the identity column.
        /// </summary>
        public void WriteDeviceClassNumber(DeviceClassNumberInfo number)
        {
            try
            {
                String statement = String.Format("INSERT INTO DeviceClassNumbers (DeviceClassNumber, Description)");
                statement += String.Format("VALUES ({0},", number.DeviceClassNumber);
                statement += "@Description)";

                IDbCommand DataBaseCommand = BuildDbCommand(statement);
                AddTextParameter(DataBaseCommand, "@Description", number.Description);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to write device class number to database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Inserts one Firmware row. Text fields and the image go in as parameters, and the rest is
        /// formatted into the SQL text in column order. Nested structs contribute only their IDs,
        /// and an attached device or job with ID 0 becomes NULL.
        /// </summary>
        public void WriteFirmware(FirmwareInfo firmware, Boolean useFirmwareID)
        {
            try
            {
                String statement;
                // With useFirmwareID the caller's FirmwareID is written as the key. The Firmware
                // table has no identity column.
                if (useFirmwareID)
                {
                    statement = String.Format("INSERT INTO Firmware (FirmwareID, FirmwareReadableName,FirmwareFileName,FirmwareVersion,FirmwareFile,ReleaseDate," +
                        "DeviceClassNumberID,DeviceClassDescriptorID,UsedOnDeviceID,AttachedDeviceRequired,AttachedDeviceID,SeverityLevelID,StatusID," +
                        "Information,JobSpecific,FlashFormatCode,JobID)");
                    statement += String.Format("VALUES ({0},", firmware.FirmwareID);
                    statement += "@ReadableName,";
                }
                else
                {
                    statement = String.Format("INSERT INTO Firmware (FirmwareReadableName,FirmwareFileName,FirmwareVersion,FirmwareFile,ReleaseDate," +
                        "DeviceClassNumberID,DeviceClassDescriptorID,UsedOnDeviceID,AttachedDeviceRequired,AttachedDeviceID,SeverityLevelID,StatusID," +
                        "Information,JobSpecific,FlashFormatCode,JobID)");
                    // This form leaves FirmwareID out of the column list, so its value comes from
                    // the database side.
                    statement += "VALUES (@ReadableName,";
                }
                statement += "@FileName,";
                statement += "@FirmwareVersion,";
                statement += String.Format("@FileData,");
                // ReleaseDate is formatted with the current culture and quoted, and the server
                // parses that text into the DATETIME column.
                statement += String.Format("'{0}',", firmware.ReleaseDate);
                // Only the IDs of the nested structs are written. Any names they carry are not
                // stored in Firmware.
                statement += String.Format("{0},", firmware.DeviceClassNumber.DeviceClassNumberID);
                statement += String.Format("{0},", firmware.DeviceClassDescriptor.DeviceClassDescriptorID);
                statement += String.Format("{0},", firmware.UsedOnDevice.DeviceTypeID);
                // A Boolean formats as 'True' or 'False', and SQL Server converts that text to
                // BIT.
                statement += String.Format("'{0}',", firmware.AttachedDeviceRequired);
                // AttachedDeviceID 0 means no attached device and is stored as NULL, as UpdateFirmware does.
                statement += (firmware.AttachedDevice.DeviceTypeID == 0) ? "NULL," : String.Format("{0},", firmware.AttachedDevice.DeviceTypeID);
                statement += String.Format("{0},", firmware.SeverityLevel.SeverityLevelID);
                statement += String.Format("{0},", firmware.Status.StatusID);
                statement += "@Information,";
                statement += String.Format("'{0}',", firmware.JobSpecific);
                // FlashFormatCode is a byte, so its decimal text always fits the TINYINT column.
                statement += String.Format("{0},", firmware.FlashFormatCode);
                // JobID 0 means no job and is stored as NULL.
                if (firmware.Job.JobID == 0)
                    statement += String.Format("NULL);");
                else
                    statement += String.Format("{0});", firmware.Job.JobID);
                
                IDbCommand DataBaseCommand = BuildDbCommand(statement);

                IDbDataParameter param = DataBaseCommand.CreateParameter();
                param.ParameterName = "@FileData";
                // The image data is set directly rather than through AddTextParameter, so the
                // bytes are not converted to text.
                param.Value = firmware.FirmwareFile;
                DataBaseCommand.Parameters.Add(param);
                AddTextParameter(DataBaseCommand, "@ReadableName", firmware.FirmwareReadableName);
                AddTextParameter(DataBaseCommand, "@FileName", firmware.FileName);
                AddTextParameter(DataBaseCommand, "@FirmwareVersion", firmware.FirmwareVersion);
                AddTextParameter(DataBaseCommand, "@Information", firmware.Information);

                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to write firmware to database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Overwrites every column of the Firmware row with this FirmwareID, including the image.
        /// If no row has that ID, the UPDATE changes nothing and raises no error.
        /// </summary>
        public void UpdateFirmware(FirmwareInfo firmware)
        {
            String statement;
            IDbCommand DataBaseCommand;
            String jobID = "NULL";
            String attachedDeviceID = "NULL";
            try
            {
                // We either have a device id or job id, but not both.
                // Make sure we set one or none to the database tables proper.
                if (firmware.Job.JobID != 0)
                   jobID = String.Format("{0}",firmware.Job.JobID);
                if (firmware.AttachedDevice.DeviceTypeID != 0)
                    attachedDeviceID = String.Format("{0}", firmware.AttachedDevice.DeviceTypeID);

                // attachedDeviceID and jobID hold either digits or the word NULL and go into the
                // text unquoted, so each column receives either an integer or SQL NULL.
                statement = String.Format("UPDATE Firmware SET FirmwareReadableName=@ReadableName,FirmwareFileName=@FileName,FirmwareVersion=@FirmwareVersion,FirmwareFile=@FileData,ReleaseDate='{0}',DeviceClassNumberID={1},DeviceClassDescriptorID={2}," +
                    "UsedOnDeviceID={3},AttachedDeviceRequired='{4}',AttachedDeviceID={5},SeverityLevelID={6},StatusID={7},Information=@Information,JobSpecific='{8}'," +
                    "JobID={9},FlashFormatCode={10} WHERE FirmwareID={11}",
                    firmware.ReleaseDate, firmware.DeviceClassNumber.DeviceClassNumberID, firmware.DeviceClassDescriptor.DeviceClassDescriptorID,
                    firmware.UsedOnDevice.DeviceTypeID, firmware.AttachedDeviceRequired, attachedDeviceID, firmware.SeverityLevel.SeverityLevelID, firmware.Status.StatusID, firmware.JobSpecific,
                    jobID, firmware.FlashFormatCode, firmware.FirmwareID);
                
                DataBaseCommand = BuildDbCommand(statement);
                
                IDbDataParameter param = DataBaseCommand.CreateParameter();
                param.ParameterName = "@FileData";
                param.Value = firmware.FirmwareFile;
                DataBaseCommand.Parameters.Add(param);
                AddTextParameter(DataBaseCommand, "@ReadableName", firmware.FirmwareReadableName);
                AddTextParameter(DataBaseCommand, "@FileName", firmware.FileName);
                AddTextParameter(DataBaseCommand, "@FirmwareVersion", firmware.FirmwareVersion);
                AddTextParameter(DataBaseCommand, "@Information", firmware.Information);
                
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to write firmware to database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Inserts or updates a flash type, depending on whether a row with its FlashTypeID exists.
        /// A default struct with FlashTypeID 0 always inserts, since identity values start at 1.
        /// </summary>
        public void WriteFlashType(FlashTypeInfo flashType)
        {
            String statement;
            IDbCommand DataBaseCommand;

            Boolean updateExistingFlashType = false;

            try
            {
                statement = String.Format("SELECT COUNT(*) from FlashTypes where FlashTypeID={0}", flashType.FlashTypeID);
                DataBaseCommand = BuildDbCommand(statement);
                using (IDataReader dataReader = DataBaseCommand.ExecuteReader())
                {
                    // COUNT(*) greater than zero means a row already has this FlashTypeID, so the
                    // code updates instead of inserting.
                    if (dataReader.Read() &&
                       (dataReader.GetInt32(0) > 0))
                        updateExistingFlashType = true;
                }

                if (!updateExistingFlashType)
                {
                    // An insert ignores the FlashTypeID passed in and lets the identity column
                    // assign one.
                    statement = String.Format("INSERT INTO FlashTypes (FlashFormatCode, ProductID, FlashName) VALUES ({0},{1},@FlashName);",
                        flashType.FlashFormatCode, (short)flashType.ProductID);
                    // ProductID was cast to short in the text above: 0xC000 (49152) is written as
                    // -16384, which ReadFlashTypes casts back to 49152.
                    DataBaseCommand = BuildDbCommand(statement);
                    AddTextParameter(DataBaseCommand, "@FlashName", flashType.FlashName);
                    DataBaseCommand.ExecuteNonQuery();
                }
                else
                {
                    statement = String.Format("UPDATE FlashTypes SET FlashFormatCode={0}, ProductID={1}, FlashName=@FlashName WHERE FlashTypeID={2}",
                        flashType.FlashFormatCode, (short)flashType.ProductID, flashType.FlashTypeID);
                    DataBaseCommand = BuildDbCommand(statement);
                    AddTextParameter(DataBaseCommand, "@FlashName", flashType.FlashName);
                    DataBaseCommand.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to write FlashType to database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Inserts or updates a job keyed by JobName. The name parameter gets the raw value rather
        /// than going through AddTextParameter. An existing job keeps its JobID and name, while
        /// ParameterSetID, Active and NumExpectedDevices are overwritten.
        /// </summary>
        public void WriteJob(JobInfo job)
        {
            String statement = "SELECT JobID from Jobs where JobName=@JobName";
            // Built outside the try, since building a command does not touch the database. The
            // lookup itself runs inside the try.
            IDbCommand DataBaseCommand = BuildDbCommand(statement);

            IDbDataParameter param = DataBaseCommand.CreateParameter();
            Boolean update = false;
            int existingJobID = 0;
            
            try
            {
                param.ParameterName = "@JobName";
                param.Value = job.JobName;
                DataBaseCommand.Parameters.Add(param);

                using (IDataReader dataReader = DataBaseCommand.ExecuteReader())
                {
                    // The job name is the key. An existing job keeps its ID and name, and only the
                    // other columns are updated.
                    if (dataReader.Read())
                    {
                        existingJobID = dataReader.GetInt32(0);
                        update = true;
                    }
                }

                if (!update)
                {
                    // Active is formatted as 'True' or 'False' text for the BIT column.
                    statement = String.Format("INSERT INTO Jobs (JobName,ParameterSetID,Active,NumExpectedDevices) VALUES (@JobName,{0},'{1}',{2});", 
                        job.ParameterSetID, job.Active, job.NumExpectedDevices);
                    // The INSERT needs a new command, so the @JobName parameter is created again
                    // for it.
                    DataBaseCommand = BuildDbCommand(statement);

                    param = DataBaseCommand.CreateParameter();
                    param.ParameterName = "@JobName";
                    param.Value = job.JobName;
                    DataBaseCommand.Parameters.Add(param);

                    DataBaseCommand.ExecuteNonQuery();
                }
                else
                {
                    statement = String.Format("UPDATE Jobs SET ParameterSetID={0}, Active='{1}', NumExpectedDevices={2} WHERE JobID={3}", job.ParameterSetID, job.Active, job.NumExpectedDevices, existingJobID);
                    DataBaseCommand = BuildDbCommand(statement);
                    DataBaseCommand.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to write job to database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Runs any statement and hands back an open reader. The caller disposes it before this
        /// instance runs another command on the connection. Errors are not wrapped.
        /// </summary>
        public IDataReader GetDataReader(String statement)
        {
            IDbCommand dbCommand = BuildDbCommand(statement);
            // The caller owns the returned reader and must dispose it.
            return dbCommand.ExecuteReader();
        }
        public IDbCommand GetCommand(String statement)
        {
            // The command is bound to the current connection. If the connection is reopened later,
            // the command still points to the old one.
            return BuildDbCommand(statement);
        }
        /// <summary>
        /// Describes the columns of a table through INFORMATION_SCHEMA.COLUMNS, keyed by column
        /// name. A table name that matches nothing gives an empty dictionary. Errors are not
        /// wrapped.
        /// </summary>
        public Dictionary<String, SchemaInfo> GetSchema(String table)
        {
            String statement;
            statement = "SELECT COLUMN_NAME, ORDINAL_POSITION, IS_NULLABLE, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH " +
                "FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@TableName";

            IDbCommand DataBaseCommand = BuildDbCommand(statement);
            AddTextParameter(DataBaseCommand, "@TableName", table);
            Dictionary<String, SchemaInfo> schemas = new Dictionary<String, SchemaInfo>();
            SchemaInfo schemaInfo;

            schemaInfo = new SchemaInfo();
            using (IDataReader dataReader = DataBaseCommand.ExecuteReader())
            {
                while (dataReader.Read())
                {
                    schemaInfo = new SchemaInfo();
                    schemaInfo.ColumnName = dataReader.GetString(0);
                    // ORDINAL_POSITION starts at 1 for a table's first column.
                    schemaInfo.Position = dataReader.GetInt32(1);
                    // Only the exact text "NO" means not nullable. Any other value is treated as
                    // nullable.
                    if (dataReader.GetString(2) == "NO")
                        schemaInfo.IsNullable = false;
                    else
                        schemaInfo.IsNullable = true;
                    schemaInfo.DataType = dataReader.GetString(3);
                    // A NULL length, as for non-character columns, leaves MaxCharacterLength at 0.
                    if (!dataReader.IsDBNull(4))
                        schemaInfo.MaxCharacterLength = dataReader.GetInt32(4);
                    // Column names are dictionary keys, so a duplicate name throws.
                    schemas.Add(schemaInfo.ColumnName, schemaInfo);
                }
            }
            return schemas;
        }
        /// <summary>
        /// Runs any statement as given, with no parameters, throws away the affected-row count, and
        /// lets errors reach the caller unwrapped.
        /// </summary>
        public void ExecuteNonQuery(String statement)
        {
            IDbCommand DataBaseCommand = BuildDbCommand(statement);
            DataBaseCommand.ExecuteNonQuery();
        }
        /// <summary>
        /// Inserts or replaces a parameter set keyed by its name. A new set gets its ID from
        /// SCOPE_IDENTITY in the same batch, followed by one Parameters row per option. An existing
        /// set keeps its ID and gets the new DeviceTypeID, and its Parameters rows are deleted and
        /// rewritten, so options missing from the list are gone afterward. The statements run one
        /// at a time.
        /// </summary>
        public void WriteParameterSet(String setName, int deviceTypeID, List<TestParameter> parameterOptions)
        {
            // Determine if the parameter set already exists.
            String statement = "SELECT ParameterSetID from ParameterSets where ParameterSetName=@SetName";
            IDbCommand DataBaseCommand = BuildDbCommand(statement);
            AddTextParameter(DataBaseCommand, "@SetName", setName);
            Boolean updateExistingParameterSet = false;
            int parameterSetID = 0;

            try
            {
                using (IDataReader dataReader = DataBaseCommand.ExecuteReader())
                {
                    if (dataReader.Read())
                    {
                        parameterSetID = dataReader.GetInt32(0);
                        updateExistingParameterSet = true;
                    }
                }
                if (!updateExistingParameterSet)
                {
                    // Add the new conditions.
                    statement = String.Format("INSERT INTO ParameterSets (ParameterSetName,DeviceTypeID) VALUES (@SetName,{0});SELECT CAST(SCOPE_IDENTITY() AS int);;",deviceTypeID);
                    DataBaseCommand = BuildDbCommand(statement);
                    AddTextParameter(DataBaseCommand, "@SetName", setName);
                    // The INSERT returns no result set, so ExecuteScalar reads the first column of
                    // the SELECT, which the server has already cast to int.
                    parameterSetID = (int)DataBaseCommand.ExecuteScalar();

                    // Add the various parameter sets.
                    foreach (TestParameter parameterOption in parameterOptions)
                    {
                        statement = String.Format("INSERT INTO Parameters (ParameterSetID,ParameterName,ParameterValue) VALUES ({0},@ParameterName,@ParameterValue);", parameterSetID);
                        DataBaseCommand = BuildDbCommand(statement);
                        // Names go through AddTextParameter as text. ReadParameterSet later parses
                        // them into TestParameter.PARAMETERS ignoring case, so a name that is not
                        // an enum member makes that later read fail.
                        AddTextParameter(DataBaseCommand, "@ParameterName", parameterOption.Name);
                        AddTextParameter(DataBaseCommand, "@ParameterValue", parameterOption.Value);
                        DataBaseCommand.ExecuteNonQuery();
                    }
                }
                else
                {
                    
                    // For an existing set, the name is the key. Only the device type is updated
                    // and the parameters are rebuilt.
                    statement = String.Format("Update ParameterSets SET DeviceTypeID={0} WHERE ParameterSetID={1}",deviceTypeID,parameterSetID);
                    DataBaseCommand = BuildDbCommand(statement);
                    DataBaseCommand.ExecuteNonQuery();

                    // Purge all existing first.
                    statement = String.Format("DELETE FROM Parameters WHERE ParameterSetID={0}",parameterSetID);
                    DataBaseCommand = BuildDbCommand(statement);
                    DataBaseCommand.ExecuteNonQuery();

                    // Add the various parameter sets.
                    foreach (TestParameter parameterOption in parameterOptions)
                    {
                        statement = String.Format("INSERT INTO Parameters (ParameterSetID,ParameterName,ParameterValue) VALUES ({0},@ParameterName,@ParameterValue);", parameterSetID);
                        DataBaseCommand = BuildDbCommand(statement);
                        AddTextParameter(DataBaseCommand, "@ParameterName", parameterOption.Name);
                        AddTextParameter(DataBaseCommand, "@ParameterValue", parameterOption.Value);
                        DataBaseCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to write parameter set to database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Writes a whole LED driver map under one new MapID and returns that ID. ReadDeviceType
        /// finds these rows again only once the returned ID has been placed in
        /// DeviceTypeInfo.LedDriverMapID and stored by WriteDeviceType.
        /// </summary>
        public int WriteLedDriverMap(List<LedDriverMapInfo> ledDriverMap)
        {
            String statement;
            IDbCommand DataBaseCommand;

            // Starts at 1, which stays in place for an empty table where MAX returns NULL.
            int ledDriverMapID = 1;
            try
            {
                statement = "SELECT MAX(MapID) FROM LedDriverMap";
                DataBaseCommand = BuildDbCommand(statement);
                using (IDataReader dataReader = DataBaseCommand.ExecuteReader())
                {
                    // The new MapID is one more than the highest existing MapID, or 1 when the
                    // table is empty, since WriteDeviceType stores a MapID of 0 as NULL. For
                    // example, a highest value of 4 gives 5.
                    if (dataReader.Read() && !(dataReader.IsDBNull(0)))
                        ledDriverMapID = dataReader.GetInt32(0) + 1;
                }

                // Every row in the list shares the same MapID. An empty list inserts nothing but
                // still returns the computed ID.
                foreach (LedDriverMapInfo mapEntry in ledDriverMap)
                {
                    // One INSERT runs per entry. The numbers go into the text and the four strings
                    // go in as parameters, with null strings sent as empty text.
                    statement = "INSERT INTO LedDriverMap (MapID, DeviceTypeID, ScanOrderIndex, RowIndex, ColumnIndex, CircuitNumber, Color, DriverRefDes, DriverPin, NetName) Values";
                    statement += String.Format("({0},", ledDriverMapID);
                    statement += String.Format("{0},", mapEntry.DeviceTypeID);
                    statement += String.Format("{0},", mapEntry.ScanOrderIndex);
                    statement += String.Format("{0},", mapEntry.RowIndex);
                    statement += String.Format("{0},", mapEntry.ColumnIndex);
                    statement += String.Format("{0},", mapEntry.CircuitNumber);
                    statement += "@Color,";
                    statement += "@DriverRefDes,";
                    statement += "@DriverPin,";
                    statement += "@NetName)";
                    DataBaseCommand = BuildDbCommand(statement);
                    AddTextParameter(DataBaseCommand, "@Color", mapEntry.Color);
                    AddTextParameter(DataBaseCommand, "@DriverRefDes", mapEntry.DriverRefDes);
                    AddTextParameter(DataBaseCommand, "@DriverPin", mapEntry.DriverPin);
                    AddTextParameter(DataBaseCommand, "@NetName", mapEntry.NetName);
                    DataBaseCommand.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to write LedDriverMap to the database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            return ledDriverMapID;
        }
        /// <summary>
        /// Inserts or updates a device type by DeviceTypeID and returns its ID: the new identity
        /// for an insert, or the given ID for an update. A zero in any optional number is stored as
        /// NULL, and the device readers turn NULL back into 0, so a value of 0 survives a write and
        /// read.
        /// </summary>
        public int WriteDeviceType(DeviceTypeInfo deviceTypeInfo)
        {
            String statement;
            IDbCommand DataBaseCommand;

            Boolean updateExistingDeviceType = false;
            int deviceTypeID = 0;
            // Each starts as the SQL word NULL and is replaced below by the number's text when the
            // field is non-zero. All of them go into the statement unquoted.
            String circuitHardwareDescriptionID = "NULL";
            String physicalPitch = "NULL";
            String physicalPixelsHorizontal = "NULL";
            String physicalPixelsVertical = "NULL";
            String ledDriverMapID = "NULL";
            // DeviceTypeInfo is a struct passed by value, so replacing a null image here does not
            // affect the caller. A null image becomes an empty array so the parameter always has a
            // value.
            if (deviceTypeInfo.DeviceImage == null)
                deviceTypeInfo.DeviceImage = new Byte[0];

            try
            {
                // Values that are not set are stored as NULL.
                if (deviceTypeInfo.CircuitHardwareDescriptionID != 0)
                    circuitHardwareDescriptionID = deviceTypeInfo.CircuitHardwareDescriptionID.ToString();
                if (deviceTypeInfo.PhysicalPitch != 0)
                    physicalPitch = deviceTypeInfo.PhysicalPitch.ToString();
                if (deviceTypeInfo.PhysicalPixelsHorizontal != 0)
                    physicalPixelsHorizontal = deviceTypeInfo.PhysicalPixelsHorizontal.ToString();
                if (deviceTypeInfo.PhysicalPixelsVertical != 0)
                    physicalPixelsVertical = deviceTypeInfo.PhysicalPixelsVertical.ToString();
                if (deviceTypeInfo.LedDriverMapID != 0)
                    ledDriverMapID = deviceTypeInfo.LedDriverMapID.ToString();

                // The DeviceTypeID decides between update and insert. An ID that is not in the
                // table leads to an insert, which gets a new identity.
                statement = String.Format("SELECT COUNT(*) from DeviceTypes where DeviceTypeID={0}", deviceTypeInfo.DeviceTypeID);
                DataBaseCommand = BuildDbCommand(statement);
                using (IDataReader dataReader = DataBaseCommand.ExecuteReader())
                {
                    if (dataReader.Read() &&
                       (dataReader.GetInt32(0) > 0))
                        updateExistingDeviceType = true;
                }

                if (!updateExistingDeviceType)
                {
                    statement = "Insert Into DeviceTypes (DeviceType, DeviceName, CircuitHardwareDescriptionID, PhysicalPitch, PhysicalPixelsHorizontal, PhysicalPixelsVertical, LedDriverMapID, DeviceImage) Values";
                    statement += "(@DeviceType,";
                    statement += "@DeviceName,";
                    statement += String.Format("{0},", circuitHardwareDescriptionID);
                    statement += String.Format("{0},", physicalPitch);
                    statement += String.Format("{0},", physicalPixelsHorizontal);
                    statement += String.Format("{0},", physicalPixelsVertical);
                    statement += String.Format("{0},", ledDriverMapID);
                    statement += String.Format("@DeviceImage);");
                    // The INSERT and the identity SELECT are sent as one batch, so ExecuteScalar
                    // returns the new DeviceTypeID.
                    statement += "SELECT CAST(SCOPE_IDENTITY() AS int)";

                    DataBaseCommand = BuildDbCommand(statement);

                    // The image is bound as a parameter with the byte array as its value, not
                    // through AddTextParameter, so it is not turned into text.
                    IDbDataParameter param = DataBaseCommand.CreateParameter();
                    param.ParameterName = "@DeviceImage";
                    param.Value = deviceTypeInfo.DeviceImage;
                    DataBaseCommand.Parameters.Add(param);
                    AddTextParameter(DataBaseCommand, "@DeviceType", deviceTypeInfo.DeviceType);
                    AddTextParameter(DataBaseCommand, "@DeviceName", deviceTypeInfo.DeviceName);

                    deviceTypeID = (int)DataBaseCommand.ExecuteScalar();
                }
                else
                {
                    // Updates every column, including DeviceType and DeviceName, for the existing
                    // ID.
                    statement = "Update DeviceTypes SET DeviceType=@DeviceType, DeviceName=@DeviceName, CircuitHardwareDescriptionID={0}," +
                                "PhysicalPitch={1}, PhysicalPixelsHorizontal={2}, PhysicalPixelsVertical={3}, " +
                                "LedDriverMapID={4}, DeviceImage=@DeviceImage WHERE DeviceTypeID={5}";
                    statement = String.Format(statement, circuitHardwareDescriptionID, 
                                                         physicalPitch, physicalPixelsHorizontal, physicalPixelsVertical, 
                                                         ledDriverMapID, deviceTypeInfo.DeviceTypeID);

                    DataBaseCommand = BuildDbCommand(statement);

                    IDbDataParameter param = DataBaseCommand.CreateParameter();
                    param.ParameterName = "@DeviceImage";
                    param.Value = deviceTypeInfo.DeviceImage;
                    DataBaseCommand.Parameters.Add(param);
                    AddTextParameter(DataBaseCommand, "@DeviceType", deviceTypeInfo.DeviceType);
                    AddTextParameter(DataBaseCommand, "@DeviceName", deviceTypeInfo.DeviceName);

                    DataBaseCommand.ExecuteNonQuery();
                    // When updating, the ID passed in is returned unchanged.
                    deviceTypeID = deviceTypeInfo.DeviceTypeID;
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to write device type to the database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            return deviceTypeID;
        }
        /// <summary>
        /// Inserts one test result. Numbers and the Passed flag go into the SQL text, TestTime goes
        /// in through ToString with the current culture, and the three texts go in as parameters.
        /// AddTextParameter turns null texts into empty strings, which the NOT NULL text columns of
        /// TestResults accept.
        /// </summary>
        public void WriteTestResult(TestResultInfo testResultInfo)
        {
            try
            {
                // A job ID of 0 is replaced with 42 before the row is written.
                if (testResultInfo.JobID == 0)
                    testResultInfo.JobID = 42;
                String statement = "Insert Into TestResults (TestTime, ComputerID, JobID, TestFixtureSN, DeviceUnderTestSN, Passed, TestState, TestErrorName, TestErrorData, FlashType, Uploaded) Values";
                statement += String.Format("('{0}',", testResultInfo.TestTime.ToString());
                statement += String.Format("{0},", testResultInfo.ComputerID);
                statement += String.Format("{0},", testResultInfo.JobID);
                statement += String.Format("{0},", testResultInfo.TestFixtureSN);
                statement += String.Format("{0},", testResultInfo.DeviceUnderTestSN);
                // Passed is formatted as 'True' or 'False' text and converted to BIT.
                statement += String.Format("'{0}',", testResultInfo.Passed);
                statement += "@TestState,";
                statement += "@TestErrorName,";
                statement += "@TestErrorData,";
                statement += String.Format("{0},", testResultInfo.FlashType);
                // Uploaded always starts as 0 for new results.
                statement += String.Format("0);");
                IDbCommand DataBaseCommand = BuildDbCommand(statement);
                AddTextParameter(DataBaseCommand, "@TestState", testResultInfo.TestState);
                AddTextParameter(DataBaseCommand, "@TestErrorName", testResultInfo.TestErrorName);
                AddTextParameter(DataBaseCommand, "@TestErrorData", testResultInfo.TestErrorData);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to write test result to the database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Reads every firmware row with names from six lookup tables through LEFT JOINs, using two
        /// aliases of DeviceTypes, one for the used-on device and one for the attached device. Each
        /// row includes its full image, and the list is ordered by readable name.
        /// </summary>
        public List<FirmwareInfo> ReadFirmware()
        {
            String statement;
            IDbCommand DataBaseCommand;

            List<FirmwareInfo> firmware = new List<FirmwareInfo>();
            try
            {
                statement = "SELECT FirmwareID, FirmwareReadableName, FirmwareFileName, FirmwareVersion, " +
                    "FirmwareFile, ReleaseDate, Firmware.DeviceClassDescriptorID, DeviceClassDescriptor, Firmware.DeviceClassNumberID, DeviceClassNumber, DeviceClassNumbers.Description, " +
                    "Firmware.UsedOnDeviceID, UsedDeviceTypes.DeviceType, AttachedDeviceRequired, Firmware.AttachedDeviceID, " +
                    "AttachedDevice.DeviceType, Firmware.SeverityLevelID, SeverityName, Firmware.StatusID,StatusName, Information, JobSpecific, " +
                    "Firmware.JobID, JobName, FlashFormatCode FROM Firmware LEFT JOIN DeviceClassDescriptors ON (Firmware.DeviceClassDescriptorID=DeviceClassDescriptors.DeviceClassDescriptorID) " +
                    "LEFT JOIN DeviceClassNumbers ON (Firmware.DeviceClassNumberID=DeviceClassNumbers.DeviceClassNumberID) "+
                    "LEFT JOIN DeviceTypes as UsedDeviceTypes ON (Firmware.UsedOnDeviceID=UsedDeviceTypes.DeviceTypeID) " +
                    "LEFT JOIN FirmwareSeverityLevels ON (Firmware.SeverityLevelID=FirmwareSeverityLevels.FirmwareSeverityLevelID) " +
                    "LEFT JOIN Jobs ON (Firmware.JobID=Jobs.JobID) " +
                    "LEFT JOIN DeviceTypes as AttachedDevice ON (Firmware.AttachedDeviceID=AttachedDevice.DeviceTypeID) " +
                    "LEFT JOIN FirmwareStatuses ON (Firmware.StatusID=FirmwareStatuses.FirmwareStatusID) ORDER BY FirmwareReadableName";
                DataBaseCommand = BuildDbCommand(statement);
                FirmwareInfo currentFirmware;
                DeviceTypeInfo currentDevice;
                using (IDataReader dataReader = DataBaseCommand.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        currentFirmware = new FirmwareInfo();
                        currentDevice = new DeviceTypeInfo();

                        currentFirmware.FirmwareID = dataReader.GetInt32(0);
                        currentFirmware.FirmwareReadableName = dataReader.GetString(1);
                        currentFirmware.FileName = dataReader.GetString(2);
                        currentFirmware.FirmwareVersion = dataReader.GetString(3);
                        // The image column is read by name and cast directly to a byte array.
                        // FirmwareFile is declared NOT NULL, so a DBNull is not expected here.
                        currentFirmware.FirmwareFile = (byte[])dataReader["FirmwareFile"];
                        currentFirmware.ReleaseDate = dataReader.GetDateTime(5);
                        // Column 7 is the descriptor text from DeviceClassDescriptors, and column
                        // 10 is the class number description.
                        currentFirmware.DeviceClassDescriptor = new DeviceClassDescriptorInfo(dataReader.GetInt32(6), dataReader.GetString(7));
                        currentFirmware.DeviceClassNumber = new DeviceClassNumberInfo(dataReader.GetInt32(8), dataReader.GetInt32(9), dataReader.GetString(10));
                        currentDevice.DeviceTypeID = dataReader.GetInt32(11);
                        currentDevice.DeviceType = dataReader.GetString(12);
                        // FirmwareInfo stores a copy of the DeviceTypeInfo struct here. Changing
                        // currentDevice for the attached device below therefore leaves
                        // UsedOnDevice as it is.
                        currentFirmware.UsedOnDevice = currentDevice;
                        currentFirmware.AttachedDeviceRequired = dataReader.GetBoolean(13);
                        if (!dataReader.IsDBNull(14))
                        {
                            // This reuses the local struct for the attached device. It is
                            // independent of UsedOnDevice because that field already holds its own
                            // copy.
                            currentDevice.DeviceTypeID = dataReader.GetInt32(14);
                            currentDevice.DeviceType = dataReader.GetString(15);
                            currentFirmware.AttachedDevice = currentDevice;
                        }
                        // Columns 16 to 19 hold the severity ID and name, followed by the status
                        // ID and name.
                        currentFirmware.SeverityLevel = new SeverityLevelInfo(dataReader.GetInt32(16), dataReader.GetString(17));
                        currentFirmware.Status = new FirmwareStatusInfo(dataReader.GetInt32(18), dataReader.GetString(19));
                        currentFirmware.Information = dataReader.GetString(20);
                        currentFirmware.JobSpecific = dataReader.GetBoolean(21);
                        if (!dataReader.IsDBNull(22))
                        {
                            // Only the job ID and name are known from this join. -1 marks the
                            // parameter set and the expected device count as not loaded.
                            currentFirmware.Job = new JobInfo(dataReader.GetInt32(22), dataReader.GetString(23),-1,false,-1);
                        }
                        currentFirmware.FlashFormatCode = dataReader.GetByte(24);
                        
                        firmware.Add(currentFirmware);
                    }
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to read firmware list from the database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            return firmware;
        }
        /// <summary>
        /// Creates CircuitHardwareDescriptions. Rows sharing a DescriptionID form one description.
        /// CircuitHardwareDescriptionID here is only a row key, separate from the DeviceTypes
        /// column of the same name, which holds a DescriptionID.
        /// </summary>
        public void CreateCircuitHardwareDescriptionsTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "CREATE TABLE CircuitHardwareDescriptions(CircuitHardwareDescriptionID INTEGER IDENTITY(1,1) CONSTRAINT PK_CircuitHardwareDescriptionID Primary Key, DescriptionID INTEGER NOT NULL, CircuitNumber INTEGER NOT NULL, CircuitColor INTEGER NOT NULL, XPosition INTEGER NOT NULL, YPosition INTEGER NOT NULL)";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create firmware table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Creates Computers with an identity ComputerID starting at 1, which ReadComputerID relies
        /// on when it treats 0 as not found. Location is nullable, and AddComputerID leaves it out
        /// of its INSERT.
        /// </summary>
        public void CreateComputersTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "CREATE TABLE Computers(ComputerID INTEGER IDENTITY(1,1) CONSTRAINT PK_ComputerID Primary Key, ComputerName NVARCHAR(45) NOT NULL, UserName NVARCHAR(45) NOT NULL, TimeZone NVARCHAR(45) NOT NULL, Location NVARCHAR(45))";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create firmware table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Creates D3LEDSN with a BIGINT identity key named like the table, the layout that
        /// D3Tables and the check-out and assignment methods depend on. JobID, AssignedTime and the
        /// assigning fields are nullable, so a checked-out row can exist before it is assigned.
        /// </summary>
        public void CreateD3LEDSNTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "CREATE TABLE D3LEDSN(D3LEDSN BIGINT IDENTITY(1,1)CONSTRAINT PK_D3LEDSN Primary Key, CheckOutTime DATETIME NOT NULL, CheckOutByComputerID INTEGER NOT NULL, JobID INTEGER, AssignedTime DATETIME, AssignedByComputerID INTEGER,AssignedNotes NVARCHAR(255));";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create D3LEDSN table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Creates D3MAC with the same layout as D3LEDSN.
        /// </summary>
        public void CreateD3MACTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "CREATE TABLE D3MAC(D3MAC BIGINT IDENTITY(1,1)CONSTRAINT PK_D3MAC Primary Key, CheckOutTime DATETIME NOT NULL, CheckOutByComputerID INTEGER NOT NULL, JobID INTEGER, AssignedTime DATETIME, AssignedByComputerID INTEGER,AssignedNotes NVARCHAR(255));";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create D3MAC table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Creates D3RubySN with the same layout. This class has no check-out or ReadNext method
        /// for it, and it is reached through D3Tables in ManualCheckOut and ReadIDs.
        /// </summary>
        public void CreateD3RubySNTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "CREATE TABLE D3RubySN(D3RubySN BIGINT IDENTITY(1,1)CONSTRAINT PK_D3D3RubySN Primary Key, CheckOutTime DATETIME NOT NULL, CheckOutByComputerID INTEGER NOT NULL, JobID INTEGER, AssignedTime DATETIME, AssignedByComputerID INTEGER,AssignedNotes NVARCHAR(255));";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create D3RubySN table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Creates D3SmartNodeSN with the same layout as D3LEDSN.
        /// </summary>
        public void CreateD3SmartNodeSNTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "CREATE TABLE D3SmartNodeSN(D3SmartNodeSN BIGINT IDENTITY(1,1)CONSTRAINT PK_D3SmartNodeSN Primary Key, CheckOutTime DATETIME NOT NULL, CheckOutByComputerID INTEGER NOT NULL, JobID INTEGER, AssignedTime DATETIME, AssignedByComputerID INTEGER,AssignedNotes NVARCHAR(255));";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create D3SmartNodeSN table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        public void CreateD3TestFixtureSNTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                // Unlike the other number tables, test fixture rows require a DeviceTypeID.
                statement = "CREATE TABLE D3TestFixtureSN(D3TestFixtureSN BIGINT IDENTITY(1,1)CONSTRAINT PK_D3TestFixtureSN Primary Key, CheckOutTime DATETIME NOT NULL, CheckOutByComputerID INTEGER NOT NULL, JobID INTEGER, DeviceTypeID INTEGER NOT NULL, AssignedTime DATETIME, AssignedByComputerID INTEGER,AssignedNotes NVARCHAR(255));";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create D3TestFixtureSN table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Creates DeviceClassDescriptors, where the descriptor text is limited to 45 characters.
        /// </summary>
        public void CreateDeviceClassDescriptorsTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "CREATE TABLE DeviceClassDescriptors(DeviceClassDescriptorID INTEGER IDENTITY(1,1) CONSTRAINT PK_DeviceClassDescriptorID Primary Key, DeviceClassDescriptor NVARCHAR(45) NOT NULL)";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create DeviceClassDescriptors table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Creates DeviceClassNumbers with an identity key kept separate from the DeviceClassNumber
        /// value itself.
        /// </summary>
        public void CreateDeviceClassNumbersTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "CREATE TABLE DeviceClassNumbers(DeviceClassNumberID INTEGER IDENTITY(1,1) CONSTRAINT PK_DeviceClassNumberID Primary Key, DeviceClassNumber INTEGER NOT NULL, Description NVARCHAR(45) NOT NULL)";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create DeviceClassNumbers table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Creates DeviceTypes. The five optional numeric columns and DeviceImage are nullable,
        /// which lets WriteDeviceType store 0 as NULL.
        /// </summary>
        public void CreateDeviceTypesTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "CREATE TABLE DeviceTypes(DeviceTypeID INTEGER IDENTITY(1,1) CONSTRAINT PK_DeviceTypeID Primary Key, DeviceType NVARCHAR(100) NOT NULL, DeviceName NVARCHAR(100) NOT NULL, CircuitHardwareDescriptionID INTEGER, PhysicalPitch INTEGER, PhysicalPixelsHorizontal INTEGER, PhysicalPixelsVertical INTEGER, LedDriverMapID INTEGER, DeviceImage IMAGE)";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create DeviceTypes table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// AttachedDeviceID and JobID are the only nullable columns, matching the writers that
        /// store an ID of 0 as NULL.
        /// </summary>
        public void CreateFirmwareTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                // FirmwareID has no identity, so every insert must supply it.
                statement = "CREATE TABLE Firmware(FirmwareID INTEGER CONSTRAINT PK_FirmwareID Primary Key, FirmwareReadableName NVARCHAR(45) NOT NULL, " +
                    "FirmwareFileName NVARCHAR(45) NOT NULL, FirmwareVersion NVARCHAR(45) NOT NULL, FirmwareFile IMAGE NOT NULL, FlashFormatCode TINYINT NOT NULL, ReleaseDate DATETIME NOT NULL, " +
                    "DeviceClassNumberID INTEGER NOT NULL, DeviceClassDescriptorID INTEGER NOT NULL, UsedOnDeviceID INTEGER NOT NULL, AttachedDeviceRequired BIT NOT NULL, " +
                    "AttachedDeviceID INTEGER, SeverityLevelID INTEGER NOT NULL, StatusID INTEGER NOT NULL, Information NTEXT NOT NULL, JobSpecific BIT NOT NULL, JobID INTEGER);";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
             }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create firmware table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        public void CreateFlashTypesTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                // ProductID is signed SMALLINT, so unsigned IDs above 0x7FFF are stored as
                // negative values.
                statement = "CREATE TABLE FlashTypes(FlashTypeID INTEGER IDENTITY(1,1) CONSTRAINT PK_FlashTypeID Primary Key, FlashFormatCode TINYINT NOT NULL, ProductID SMALLINT NULL, FlashName NVARCHAR(50) NOT NULL);";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create FlashTypes table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Creates FirmwareSeverityLevels, which Firmware.SeverityLevelID refers to.
        /// </summary>
        public void CreateFirmwareSeverityLevelsTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "CREATE TABLE FirmwareSeverityLevels(FirmwareSeverityLevelID INTEGER IDENTITY(1,1) CONSTRAINT PK_FirmwareSeverityLevelID Primary Key, SeverityName NVARCHAR(45) NOT NULL)";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create FirmwareSeverityLevels table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Creates FirmwareStatuses, which Firmware.StatusID refers to.
        /// </summary>
        public void CreateFirmwareStatusesTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "CREATE TABLE FirmwareStatuses(FirmwareStatusID INTEGER IDENTITY(1,1) CONSTRAINT PK_FirmwareStatusID Primary Key, StatusName NVARCHAR(45) NOT NULL)";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create FirmwareStatuses table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Creates Jobs. JobName has no unique constraint, so uniqueness holds only while rows are
        /// written through WriteJob.
        /// </summary>
        public void CreateJobsTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "CREATE TABLE Jobs(JobID INTEGER IDENTITY(1,1) CONSTRAINT PK_JobID Primary Key, JobName NVARCHAR(45) NOT NULL, ParameterSetID INTEGER NOT NULL, Active BIT NOT NULL, NumExpectedDevices INTEGER NOT NULL)";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create Jobs table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        public void CreateLedDriverMapTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                // MapID groups rows into one map. LedDriverMapID is only the row key.
                statement = "CREATE TABLE LedDriverMap(LedDriverMapID bigint IDENTITY(1,1) CONSTRAINT PK_LedDriverMap Primary Key, MapID int NOT NULL, DeviceTypeID int NOT NULL, ScanOrderIndex int NOT NULL, RowIndex int NOT NULL, ColumnIndex int NOT NULL, CircuitNumber int NOT NULL, Color NVARCHAR(50) NOT NULL, DriverRefDes NVARCHAR(50) NOT NULL, DriverPin NVARCHAR(50) NOT NULL, NetName NVARCHAR(50) NOT NULL)";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create LedDriverMap table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Creates LEDForwardVoltages, whose FLOAT columns receive the voltage and current values
        /// ReportLEDForwardFoltage writes.
        /// </summary>
        public void CreateLEDForwardVoltagesTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "CREATE TABLE LEDForwardVoltages(LEDForwardVoltageID INTEGER IDENTITY(1,1) CONSTRAINT PK_LEDForwardVoltageID Primary Key, SampleTime DATETIME NOT NULL, ComputerID INTEGER NOT NULL, TestFixtureSN BIGINT NOT NULL, JobID INTEGER NOT NULL, Temperature INTEGER NOT NULL, Color NVARCHAR(45) NOT NULL, RowsPerMeasurement INTEGER NOT NULL, CurrentRow INTEGER NOT NULL, ForwardVoltage FLOAT NOT NULL, ForwardCurrent FLOAT NOT NULL, Uploaded BIT NOT NULL);";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create LEDForwardVoltages table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Creates Parameters. Both name and value are limited to 45 characters, so the database
        /// rejects longer text from WriteParameterSet.
        /// </summary>
        public void CreateParametersTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "CREATE TABLE Parameters(ParameterID BIGINT IDENTITY(1,1) CONSTRAINT PK_ParameterID Primary Key, ParameterSetID INTEGER NOT NULL, ParameterName NVARCHAR(45) NOT NULL, ParameterValue NVARCHAR(45) NOT NULL)";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create Parameters table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Creates ParameterSets, whose identity ParameterSetID is the value SCOPE_IDENTITY returns
        /// in WriteParameterSet.
        /// </summary>
        public void CreateParameterSetsTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "CREATE TABLE ParameterSets(ParameterSetID INTEGER IDENTITY(1,1) CONSTRAINT PK_ParameterSetID Primary Key, ParameterSetName NVARCHAR(45) NOT NULL, DeviceTypeID INTEGER NOT NULL)";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create ParameterSets table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Creates TestErrors with a required name and title and an optional debug text and image.
        /// </summary>
        public void CreateTestErrorsTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "CREATE TABLE TestErrors(TestErrorID INTEGER IDENTITY(1,1) CONSTRAINT PK_TestErrorID Primary Key, TestErrorName NVARCHAR(50) NOT NULL, Title NVARCHAR(50) NOT NULL, DebugInfo NTEXT, DebugImage IMAGE);";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create TestErrors table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Creates TestResults. All of its text columns are NOT NULL, and WriteTestResult meets
        /// that by sending null texts as empty strings.
        /// </summary>
        public void CreateTestResultsTable()
        {
            try
            {
                String statement;
                IDbCommand DataBaseCommand;

                statement = "CREATE TABLE TestResults(TestResultID INTEGER IDENTITY(1,1) CONSTRAINT PK_TestResultsID Primary Key, "+
                    "TestTime DATETIME NOT NULL, ComputerID INTEGER NOT NULL, JobID INTEGER NOT NULL, "+ 
                    "TestFixtureSN BIGINT NOT NULL, DeviceUnderTestSN BIGINT NOT NULL, Passed BIT NOT NULL, TestState NVARCHAR(100) NOT NULL, "+
                    "TestErrorName NVARCHAR(50) NOT NULL, TestErrorData NVARCHAR(255) NOT NULL, FlashType SMALLINT NOT NULL, Uploaded BIT NOT NULL);";
                DataBaseCommand = BuildDbCommand(statement);
                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to create TestResults table: {0}", e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Lists every FirmwareID in server order without reading the images.
        /// </summary>
        public List<int> ReadFirmwareIDs()
        {
            String statement;
            IDbCommand DataBaseCommand;
            
            List<int> firmwareIDs = new List<int>();
            try
            {
                statement = "SELECT FirmwareID FROM Firmware";
                DataBaseCommand = BuildDbCommand(statement);
                // A timeout of 0 lets the command run with no time limit.
                DataBaseCommand.CommandTimeout = 0;
                using (IDataReader dataReader = DataBaseCommand.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        firmwareIDs.Add(dataReader.GetInt32(0));
                    }
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to read firmware ID list from the database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            return firmwareIDs;
        }
        /// <summary>
        /// This call deliberately does not return the descriptor, class number, severity or status names.
        /// </summary>
        public List<FirmwareInfo> ReadFirmwareLite()
        {
            // Reads every row straight from the Firmware table with no joins, so only IDs are set
            // and all nested names are empty. FlashFormatCode is not selected and stays 0. Each
            // row still carries its full image.
            String statement;
            IDbCommand DataBaseCommand;

            List<FirmwareInfo> firmware = new List<FirmwareInfo>();
            try
            {
                statement = "SELECT FirmwareID, FirmwareReadableName, FirmwareFileName, FirmwareVersion, " +
                    "FirmwareFile, ReleaseDate, DeviceClassNumberID, " +
                    "DeviceClassDescriptorID, UsedOnDeviceID, AttachedDeviceRequired, " +
                    "AttachedDeviceID, SeverityLevelID, StatusID, Information, " +
                    "JobSpecific, JobID FROM Firmware";
                DataBaseCommand = BuildDbCommand(statement);
                // There is no time limit here because every firmware image is read.
                DataBaseCommand.CommandTimeout = 0;
                FirmwareInfo currentFirmware;
                DeviceTypeInfo currentDevice;
                using (IDataReader dataReader = DataBaseCommand.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        currentFirmware = new FirmwareInfo();
                        currentDevice = new DeviceTypeInfo();

                        currentFirmware.FirmwareID = dataReader.GetInt32(0);
                        currentFirmware.FirmwareReadableName = dataReader.GetString(1);
                        currentFirmware.FileName = dataReader.GetString(2);
                        currentFirmware.FirmwareVersion = dataReader.GetString(3);
                        currentFirmware.FirmwareFile = (byte[])dataReader["FirmwareFile"];
                        currentFirmware.ReleaseDate = dataReader.GetDateTime(5);
                        // The lite read fills in IDs only. The class number and description are
                        // left as 0 and empty.
                        currentFirmware.DeviceClassNumber = new DeviceClassNumberInfo(dataReader.GetInt32(6), 0, String.Empty);
                        currentFirmware.DeviceClassDescriptor = new DeviceClassDescriptorInfo(dataReader.GetInt32(7), String.Empty);
                        currentDevice.DeviceTypeID = dataReader.GetInt32(8);
                        // This is a struct copy, so reassigning currentDevice.DeviceTypeID for the
                        // attached device does not change UsedOnDevice.
                        currentFirmware.UsedOnDevice = currentDevice;
                        currentFirmware.AttachedDeviceRequired = dataReader.GetBoolean(9);
                        if (!dataReader.IsDBNull(10))
                        {
                            currentDevice.DeviceTypeID = dataReader.GetInt32(10);
                            currentFirmware.AttachedDevice = currentDevice;
                        }
                        currentFirmware.SeverityLevel = new SeverityLevelInfo(dataReader.GetInt32(11), String.Empty);
                        currentFirmware.Status = new FirmwareStatusInfo(dataReader.GetInt32(12), String.Empty);
                        currentFirmware.Information = dataReader.GetString(13);
                        currentFirmware.JobSpecific = dataReader.GetBoolean(14);
                        if (!dataReader.IsDBNull(15))
                        {
                            // Only the job ID is available in the lite query. The name is empty
                            // and the other fields are set to -1.
                            currentFirmware.Job = new JobInfo(dataReader.GetInt32(15), String.Empty, -1, false, -1);
                        }

                        firmware.Add(currentFirmware);
                    }
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to read firmware list from the database: {0}", e.Message);
                throw new Exception(currentStatus);
            }
            return firmware;
        }
        /// <summary>
        /// Reads one firmware row by ID with no joins, retrying up to ten times. Unlike the list
        /// overload, it also reads FlashFormatCode.
        /// </summary>
        public FirmwareInfo ReadFirmwareLite(int firmwareID)
        {
            String statement;
            IDbCommand DataBaseCommand;

            FirmwareInfo currentFirmware = new FirmwareInfo();

            int retryCounter = 0;

            // Set before the loop so that each failed attempt appends to this text, which means
            // the message raised on each retry repeats all the earlier ones.
            currentStatus = String.Format("Reading firmware ID {0}.",firmwareID);
            // The read is tried up to 10 times. Every successful pass returns from inside the
            // loop, so the loop only ends on its own after 10 failures.
            for (retryCounter = 0; retryCounter < 10; retryCounter++)
            {
                try
                {
                    statement = String.Format("SELECT FirmwareID, FirmwareReadableName, FirmwareFileName, FirmwareVersion, " +
                        "FirmwareFile, ReleaseDate, DeviceClassNumberID, " +
                        "DeviceClassDescriptorID, UsedOnDeviceID, AttachedDeviceRequired, " +
                        "AttachedDeviceID, SeverityLevelID, StatusID, Information, " +
                        "JobSpecific, JobID, FlashFormatCode FROM Firmware where FirmwareID={0}",firmwareID);
                    // The command is rebuilt on every attempt against whatever dbConnection
                    // currently holds.
                    DataBaseCommand = BuildDbCommand(statement);
                    DataBaseCommand.CommandTimeout = 0;
                    DeviceTypeInfo currentDevice;
                    using (IDataReader dataReader = DataBaseCommand.ExecuteReader())
                    {
                        // When no row matches, nothing is filled in and the caller gets a
                        // FirmwareInfo whose FirmwareID is 0.
                        if (dataReader.Read())
                        {
                            currentFirmware = new FirmwareInfo();
                            currentDevice = new DeviceTypeInfo();

                            currentFirmware.FirmwareID = dataReader.GetInt32(0);
                            currentFirmware.FirmwareReadableName = dataReader.GetString(1);
                            currentFirmware.FileName = dataReader.GetString(2);
                            currentFirmware.FirmwareVersion = dataReader.GetString(3);
                            currentFirmware.FirmwareFile = (byte[])dataReader["FirmwareFile"];
                            currentFirmware.ReleaseDate = dataReader.GetDateTime(5);
                            currentFirmware.DeviceClassNumber = new DeviceClassNumberInfo(dataReader.GetInt32(6), 0, String.Empty);
                            currentFirmware.DeviceClassDescriptor = new DeviceClassDescriptorInfo(dataReader.GetInt32(7), String.Empty);
                            currentDevice.DeviceTypeID = dataReader.GetInt32(8);
                            currentFirmware.UsedOnDevice = currentDevice;
                            currentFirmware.AttachedDeviceRequired = dataReader.GetBoolean(9);
                            if (!dataReader.IsDBNull(10))
                            {
                                currentDevice.DeviceTypeID = dataReader.GetInt32(10);
                                currentFirmware.AttachedDevice = currentDevice;
                            }
                            currentFirmware.SeverityLevel = new SeverityLevelInfo(dataReader.GetInt32(11), String.Empty);
                            currentFirmware.Status = new FirmwareStatusInfo(dataReader.GetInt32(12), String.Empty);
                            currentFirmware.Information = dataReader.GetString(13);
                            currentFirmware.JobSpecific = dataReader.GetBoolean(14);
                            if (!dataReader.IsDBNull(15))
                            {
                                currentFirmware.Job = new JobInfo(dataReader.GetInt32(15), String.Empty, -1, false, -1);
                            }
                            currentFirmware.FlashFormatCode = dataReader.GetByte(16);
                        }
                    }
                    //Return the currently read firmware.
                    return currentFirmware;
                }
                catch (Exception e)
                {
                    // The connection is reopened only when it reports Closed. For any other state
                    // the next attempt runs on the same connection as it is.
                    if (dbConnection.State == ConnectionState.Closed)
                    {
                        // Open is called inside the catch without its own try. If reopening fails,
                        // that exception leaves the method at once and no further attempts run.
                        dbConnection.Open();
                        // currentStatus grows with each failed attempt, so after several retries
                        // it holds the starting message plus one line per retry.
                        currentStatus += String.Format("Attempting to re-open connection, retry number {0} to read firmware id file {1} from the database.  Message: {2}", (retryCounter + 1), firmwareID, e.Message);
                    }
                    else
                    {
                        currentStatus += String.Format("Connection is still open, retry number {0} to read firmware id file {1} from the database.  Message: {2}", (retryCounter + 1), firmwareID, e.Message);
                    }
                    Console.WriteLine(currentStatus);
                    // Subscribers receive each retry message with error set to false.
                    RaiseDatabaseAccessMessageEvent(currentStatus, false);
                }
            }
            // This is reached only after all 10 attempts have thrown, so retryCounter is 10 here.
            if(retryCounter >= 10)
            {
                Console.WriteLine(currentStatus);
                currentStatus += "Exceeded max retries.";
                throw new Exception(currentStatus);
            }
            // Not reached: every attempt either returns inside the loop or throws above once 10
            // have failed.
            return currentFirmware;
        }
        /// <summary>
        /// Replaces only the image bytes of one firmware row and leaves every other column
        /// unchanged. With no matching ID, nothing changes and no error is raised.
        /// </summary>
        public void UpdateFirmwareFile(int firmwareID, byte[] firmwareFile)
        {
            try
            {
                String statement = String.Format("UPDATE Firmware SET FirmwareFile=@FileData WHERE FirmwareID={0}",firmwareID);

                IDbCommand DataBaseCommand = BuildDbCommand(statement);

                IDbDataParameter param = DataBaseCommand.CreateParameter();
                param.ParameterName = "@FileData";
                param.Value = firmwareFile;
                DataBaseCommand.Parameters.Add(param);

                DataBaseCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to update firmware file {0} : {1}", firmwareID, e.Message);
                throw new Exception(currentStatus);
            }
        }
        /// <summary>
        /// Reads the ID, version, image, descriptor text and class number of one firmware.
        /// DeviceClassNumbers is joined with an inner join, so a firmware row whose class number ID
        /// matches no row returns nothing, and the default struct with FirmwareID 0 comes back.
        /// </summary>
        public FirmwareInfo ReadFirmwareFile(int firmwareID)
        {
            String statement;
            IDbCommand DataBaseCommand;

            FirmwareInfo retrievedFirmware = new FirmwareInfo();

            try
            {
                statement = String.Format("SELECT FirmwareID, FirmwareVersion, FirmwareFile, DeviceClassDescriptor, DeviceClassNumber FROM Firmware LEFT JOIN DeviceClassDescriptors ON " +
                "(Firmware.DeviceClassDescriptorID=DeviceClassDescriptors.DeviceClassDescriptorID) " +
                "inner join DeviceClassNumbers on Firmware.DeviceClassNumberID=DeviceClassNumbers.DeviceClassNumberID " +
                  "where FirmwareID={0}", firmwareID);
                DataBaseCommand = BuildDbCommand(statement);

                retrievedFirmware = new FirmwareInfo();
                using (IDataReader dataReader = DataBaseCommand.ExecuteReader())
                {
                    // When no row matches, the default FirmwareInfo with FirmwareID 0 is returned.
                    if (dataReader.Read())
                    {
                        retrievedFirmware.FirmwareID = dataReader.GetInt32(0);
                        retrievedFirmware.FirmwareVersion = dataReader.GetString(1);
                        retrievedFirmware.FirmwareFile = (byte[])dataReader["FirmwareFile"];
                        // Only the descriptor text and the class number are loaded. Their ID
                        // fields are 0.
                        retrievedFirmware.DeviceClassDescriptor = new DeviceClassDescriptorInfo(0, dataReader.GetString(3));
                        retrievedFirmware.DeviceClassNumber = new DeviceClassNumberInfo(0, dataReader.GetInt32(4), String.Empty);
                        
                    }
                }
            }
            catch (Exception e)
            {
                currentStatus = String.Format("Unable to read firmware file {0} from the database: {1}", firmwareID, e.Message);
                throw new Exception(currentStatus);
            }
            return retrievedFirmware;
        }

        /// <summary>
        /// Invokes the event with the status and the flag. Delegate invocation is synchronous, so
        /// each subscriber runs on the calling thread before this method returns.
        /// </summary>
        private void RaiseDatabaseAccessMessageEvent(String status, Boolean error)
        {
            // The event is raised only when there is a subscriber.
            if(DatabaseAccessMessageEvent != null)
            {
                DatabaseAccessMessageEvent(status,error);
            }
        }
    }
}
