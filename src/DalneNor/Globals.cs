using System;

namespace DalneNor
{
    class Globals
    {
        /*** The 112 device properties are divided up into the following arrays ***/
        internal const byte PROPERTY_LENGTH = 10;   // Number of total blocks - each block contains 112 objets
        /// <summary>
        /// BUFFER_LENGTH is the number of bytes written per property. It matches the ten fields,
        /// and the write loop indexes byteArray by it.
        /// </summary>
        internal const byte BUFFER_LENGTH = 10;     // Maximum number of byte writes into memory
        /// <summary>
        /// MAX_PROPERTY sizes every field array. Property indexes must stay below it or the Get
        /// methods throw IndexOutOfRangeException.
        /// </summary>
        internal const byte MAX_PROPERTY = 112;     // Maximum number of xml device properties

        // The array index pointers - the xml property identifiers are compounded in accordance with following
        internal const byte DPTC__ARRAY_INDEX_MSB = 0; // Datapoint Type Major number - if present
        internal const byte DPTC__ARRAY_INDEX_LSB = 1; // Datapoint Type Minor number
        internal const byte DPD__ARRAY_INDEX = 2;    // Direction of the data point If present
        internal const byte PCO_VI__ARRAY_INDEX_MSB = 3;    // Variable index MSB
        internal const byte PCO_VI__ARRAY_INDEX_LSB = 4;    // Variable index LSB
        internal const byte PCO_VT__ARRAY_INDEX = 5; // DataType (REG or ...)
        internal const byte PCO_CR__ARRAY_INDEX = 6; // Conversion Rule
        internal const byte PCO_CS__ARRAY_INDEX = 7;  // Conversion Scale
        internal const byte KNX_DPLAGA__ARRAY_INDEX = 8;  // Knx Datpoint Line and Group Address
        internal const byte KNX_DPZFA__ARRAY_INDEX = 9;   // Knx Datapoint Z Field Address

        /// <summary>
        /// Bits 7, 3 to 6 and 0 to 2 do not overlap, so field 8 packs error, line and group into
        /// one byte.
        /// </summary>
        internal const byte KNX_DPER_POS = 0b10000000;  // Bit 7 = Knx Datapoint Error
        internal const byte KNX_DPLA_POS = 0b1111000;  // Bit 3-6 - Knx Datapoint Line Address
        internal const byte KNX_DPGA_POS = 0b111;  // Bit 0-2 - Knx Datapoint Group Address
        /// <summary>
        /// These maxima match the range checks in GetData: line 0 to 15, group 0 to 7, Z-field 0 to
        /// 255.
        /// </summary>
        internal const byte KNX_DP_LA_MAX = 15;     // Max Line Addresses
        internal const byte KNX_DP_GA_MAX = 7;      // Max Group Addresses
        internal const byte KNX_DP_ZFA_MAX = 255;   // Max ZField Addresses

    }
}
