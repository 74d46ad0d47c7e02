/*
 * Holds one named test setting as a string value, together with a Type and an optional array of
 * option objects, through plain get/set properties that do no validation or conversion.
 */
using System;

namespace Synevel
{
    public class TestParameter
    {
        /// <summary>
        /// Members take implicit int values in declaration order, so inserting or reordering a
        /// member changes the number of every later one.
        /// </summary>
        public enum PARAMETERS 
        {
            DEVICE_ID, RED_LED_VOLTAGE, GREEN_LED_VOLTAGE, BLUE_LED_VOLTAGE,
            DC_BRIGHTNESS_DRIVER_CHIP_TYPE, DC_BRIGHTNESS_RED_CURRENT, 
            DC_BRIGHTNESS_GREEN_CURRENT, DC_BRIGHTNESS_BLUE_CURRENT, DEVICE_TYPE,
            CIRCUIT_HARDWARE_DESCRIPTION, SKIP_TEST_LED_FORWARD_VOLTAGES, EEPROM_SIZE,
            TESTER_FIRMWARE_ID, PAC_FIRMWARE_ID, DUT_FIRMWARE_ID, LABEL_PREFIX, MCCONE_LED_BOARD_ID,
            PHASE_1_FIRMWARE_ID, PHASE_2_FIRMWARE_ID, REBOOT_FIRMWARE_ID, REVISION, TEST_EXTRA_POSITION_DETECT,
            FFC_0_FIRMWARE_ID, FFC_1_FIRMWARE_ID
        };

        private PARAMETERS name;
        private string value;
        private Type type;
        private Object[] options;

        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }

        public PARAMETERS Name
        {
            get { return name; }
            set { name = value; }
        }

        public Type Type
        {
            get { return type; }
            set { type = value; }
        }

        public Object[] Options
        {
            get { return options; }
            set { options = value; }
        }
    }
}
