/*
 * Byte values used in the packets exchanged with the modules: opcodes, the tag numbers of tag,
 * length, value records, file numbers and field codes. Each value is cast to byte when a packet is
 * built, so it must fit in 0 to 255.
 */
namespace Synevel
{
    /// <summary>
    /// Protocol constants shared with the LED modules. A response opcode is its request | 0x80.
    /// </summary>
    public static class MTDefines
    {
        public enum OPCODE
        {
            CONTROL = 0x01,
            IDENTIFICATION = 0x80,
            ID_STATUS = 0x81,
            FILE_READ_RESPONSE = 0x82,
            FILE_WRITE_RESPONSE = 0x83,
            DROP2PRIMARY_RESPONSE = 0x8E,
            REBOOT_RESPONSE = 0x8F,
            JTAG_RESPONSE = 0x91,
            SYNCHRONOUS_SERIAL_RESPONSE = 0x92,
            GET_DATA_RESPONSE = 0x93,
            VIDEO_DATA_ACK = 0xC1,
            TEST_PATTERN_ACK = 0xC4,
        }

        /// <summary>
        /// Each record is a tag byte, a length byte, then that many value bytes. END_TAG closes a
        /// status packet, and in control packets a 0 tag byte ends the list.
        /// </summary>
        public enum TAGS
        {
            PAD_TAG = 0,
            VERSION = 1,
            DEVICE_CLASS = 2,
            TEMPERATURE = 3,
            VOLTAGE = 4,
            FAN = 5,
            DET_MAC = 6,
            VIDEO_FMT = 7,
            SIGN_ENABLES = 8,
            BRIGHTNESS = 9,
            MODULE_MISC = 10,
            HOURS = 11,
            CHECKSUM = 12,
            ETHER_STAT = 13,
            FILE_HEADER = 14,
            LED_STATUS = 15,
            AVG_RGB = 16,
            ERROR = 17,
            PROC_DESC = 18,
            CKT_PROC_DESC = 19,
            CKT_HW_DESC = 20,
            DC_BRIGHTNESS = 21,
            PHYS_PIXELS = 22,
            TIMESTAMP = 23,
            MAC_SN = 37,
            DEVICE_TYPE = 38,
            END_TAG = 255,
        }

        /// <summary>
        /// Sent as the file byte of file read and write requests.
        /// </summary>
        public enum FILE
        {
            PRIMARY_FIRMWARE_DEFAULT = 0,
            PRIMARY_FIRMWARE_DOUBLE = 1,
            SECONDARY_FIRMWARE = 2,
            MODULE_ID = 3,
            MODULE_ID2 = 4,
            CALIBRATION_DATA = 5,
            CORRECTION_DATA = 6,
            USAGE_METERS = 7,
            LED_BOARD_INFO = 8,
            ATTACHED_BOARD_INFO = 9,
            DUT_ID = 10,
            GAMMA_TABLES = 11,
            CPAC_CONFIG = 12,
        }

        public enum FILE_ERROR
        {
            NO_ERROR = 0,
        }

        public enum DEVICE_CLASS
        {
            UNDEFINED = 0,
            MODULE_BOOT_MODE = 1,
        }

        /// <summary>
        /// A reboot moves through these in order: inactive, sent, then acknowledged.
        /// </summary>
        public enum REBOOT_STATE
        {
            REBOOT_INACTIVE = 0,
            REBOOT_SENT = 1,
            REBOOT_ACK_RECEIVED = 2,
        }

        public enum CHECKSUM_TYPES
        {
            NOT_SPECIFIED = 0,
            SHARED_GAMMA = 1,
            RED_GAMMA = 2,
            GREEN_GAMMA = 3,
            BLUE_GAMMA = 4,
        }

        public enum SPANNING_TREE_STATUS
        {
            BLOCKED = 1,
        }

        /// <summary>
        /// Sent as a byte of the VIDEO_FMT record.
        /// </summary>
        public enum PIXEL_MODE
        {
            RGB = 0x00,
            MONOCHROME = 0x04,
            RG = 0x08,
            BGR = 0x0C,
            RAW_BYPASS = 0x18,
            RAW = 0x1C,
        }

        /// <summary>
        /// Codes, not bit counts: BIT16 is 3.
        /// </summary>
        public enum BITS_PER_COLOR
        {
            BIT8 = 0,
            BIT10 = 1,
            BIT12 = 2,
            BIT16 = 3,
        }

        public enum DC_BRIGHTNESS_DC_TYPE : byte
        {
        }
    }
}
