using System;
using System.Linq;

namespace DalneNor
{
    /// <summary>
    /// Holds the ten bytes for each XML property, one array per byte field, indexed by property
    /// line. Each Get method fills one or two fields for a line, and an empty string stores an
    /// invalid marker (mostly 0xFF) instead of failing.
    /// </summary>
    class GetData
    {
        // Start with 10 arrays - one for each property - each with 112 elements
        // length of each array set by Globals.MAX_PROPERTY
        internal byte[][] byteArray = new byte[Globals.PROPERTY_LENGTH][];

        /* The 112 Kbus Property fields are grouped in 10 byte wide sections
         * Array element & property assigment for a line is as follows -
         * byteArray[0][n]  Datapoint Type Code bits 0-7
         * byteArray[1][n]  Datapoint Type Code bits 8-15
         * byteArray[2][n]  Datapoint Direction 0,1 or 2
         * byteArray[3][n]  PCO variable address bits 8-15
         * byteArray[4][n]  PCO variable address bits 0-7
         * byteArray[5][n]  PCO variable address type 0 or 2
         * byteArray[6][n]  PCO conversion rule 0-3
         * byteArray[7][n]  PCO conversion scale 0-255
         * byteArray[8][n]  Knx Datapoint Error bit 7, Knx Datapoint Line Address bits 3-6, Knx Datapoint Group Address bits 0-2
         * byteArray[9][n]  Knx Datapoint ZField address bits 0-7
         * 
         * In general there is no need to break the 16-bit integers and characters into bytes
         * but this constrains the data to within standard 8-bit widths
         */
        public GetData()
        {
            // Arrays cannot be parameterised in a class so the arrays need instantiating here rather than in the class variable definitions
            InitializeArray();
        }

        private void InitializeArray()
        {
            // Set the length of the array
            for (int i = 0; i < byteArray.Length; i++)
            {
                // Each field array has MAX_PROPERTY (112) slots, so valid line values run from 0
                // to 111.
                byteArray[i] = new byte[Globals.MAX_PROPERTY];
            }
        }

        internal void GetDataPointTypeCode(string dptc, int line)
        {
            // A null string would throw here before any check. Only the empty string is treated as
            // absent.
            if (dptc.Equals("")) // No Datapoint Typecode - set to an invalid value
            {
                byteArray[Globals.DPTC__ARRAY_INDEX_MSB][line] = 0xFF;
                byteArray[Globals.DPTC__ARRAY_INDEX_LSB][line] = 0xFF;
                return;
            }

            // A value with no "." makes IndexOf return -1, and the Substring call then throws. The
            // exception is caught by the caller's catch in GetXmlData.
            int indexDP = dptc.IndexOf(".");

            // Split up the xml value using the "." separator
            string strMain = dptc.Substring(0, indexDP);
            string strSub = dptc.Substring(indexDP + 1);

            // Parse throws on non-digits. A result above 255 is kept only in its low byte by the
            // cast, so a main value of 257 is stored as 1.
            UInt32 dataPointTypeMain = UInt32.Parse(strMain);
            UInt32 dataPointTypeSub = UInt32.Parse(strSub);

            // Each array has a 2nd dimension which is the line number counting from zero
            byteArray[Globals.DPTC__ARRAY_INDEX_MSB][line] = (byte)dataPointTypeMain;
            byteArray[Globals.DPTC__ARRAY_INDEX_LSB][line] = (byte)dataPointTypeSub;
        }

        internal void GetDataPointDirection(string dpd, int line)
        {
            // Direction codes are 0 for IN, 1 for OUT and 2 for IN/OUT. Matching is exact and case
            // sensitive, so "in" is stored as 0xFF.
            if (dpd.Equals("")) // No Datapoint Direction - set to an invalid value
            {
                byteArray[Globals.DPD__ARRAY_INDEX][line] = 0xFF;
                return;
            }

            // Use a default there is a parse error
            if (dpd == "IN")
                byteArray[Globals.DPD__ARRAY_INDEX][line] = 0;
            else if (dpd == "OUT")
                byteArray[Globals.DPD__ARRAY_INDEX][line] = 1;
            else if (dpd == "IN/OUT")
                byteArray[Globals.DPD__ARRAY_INDEX][line] = 2;
            else
                byteArray[Globals.DPD__ARRAY_INDEX][line] = 0xFF;
        }

        internal void GetPCOVariableIndex(string pvi, int line)
        {
            if (pvi.Equals("")) // No Variable Index - set to an invalid value
            {
                byteArray[Globals.PCO_VI__ARRAY_INDEX_MSB][line] = 0xFF;
                byteArray[Globals.PCO_VI__ARRAY_INDEX_LSB][line] = 0xFF;
                return;
            }

            // The value is stored as two bytes, high first. For example, 1000 gives 3 in field 3
            // and 232 in field 4. Values of 65536 and above lose their upper bits in the byte
            // cast.
            UInt32 pco_VariableIndex = UInt32.Parse(pvi);

            // Split this up into two 8-bit numbers - msb and lsb

            if (pco_VariableIndex < 0x100)
            {
                byteArray[Globals.PCO_VI__ARRAY_INDEX_MSB][line] = 0;
                byteArray[Globals.PCO_VI__ARRAY_INDEX_LSB][line] = (byte)pco_VariableIndex;
            }
            else
            {
                // This is integer division, so msb is the high byte and the subtraction leaves the
                // low byte (value % 256).
                UInt32 msb = pco_VariableIndex / 256;
                byteArray[Globals.PCO_VI__ARRAY_INDEX_MSB][line] = (byte)msb;
                byteArray[Globals.PCO_VI__ARRAY_INDEX_LSB][line] = (byte)(pco_VariableIndex - (msb * 256));
            }
        }

        /// <summary>
        /// Variable type codes are 0 for REG and 2 for COIL. Anything else is stored as 0xFF.
        /// </summary>
        internal void GetPCOVariableType(string pdt, int line)
        {
            if (pdt.Equals("")) // No Variable type - set to an invalid value
            {
                byteArray[Globals.PCO_VT__ARRAY_INDEX][line] = 0xFF;
                return;
            }

            // Use a default there is a parse error
            if (pdt == "REG")
                byteArray[Globals.PCO_VT__ARRAY_INDEX][line] = 0;
            else if (pdt == "COIL")
                byteArray[Globals.PCO_VT__ARRAY_INDEX][line] = 2;
            else
                byteArray[Globals.PCO_VT__ARRAY_INDEX][line] = 0xFF;
        }

        internal void GetPCOConversionRule(string pcr, int line)
        {

            if (pcr.Equals(""))
            {
                byteArray[Globals.PCO_CR__ARRAY_INDEX][line] = 0xFF;
                return;
            }

            // Conversion rule codes follow the operator: * is 0, / is 1, + is 2, - is 3.
            if (pcr == "*")
                byteArray[Globals.PCO_CR__ARRAY_INDEX][line] = 0;
            else if (pcr == "/")
                byteArray[Globals.PCO_CR__ARRAY_INDEX][line] = 1;
            else if (pcr == "+")
                byteArray[Globals.PCO_CR__ARRAY_INDEX][line] = 2;
            else if (pcr == "-")
                byteArray[Globals.PCO_CR__ARRAY_INDEX][line] = 3;
            else
                byteArray[Globals.PCO_CR__ARRAY_INDEX][line] = 0xFF;
        }

        internal void GetPCOConversionScale(string pcs, int line)
        {

            if (pcs.Equals(""))
            {
                byteArray[Globals.PCO_CS__ARRAY_INDEX][line] = 0xFF;
                return;
            }

            // byte.Parse throws OverflowException above 255, which the caller reports as a parse
            // failure.
            byte pco_ConversionScale = byte.Parse(pcs);

            byteArray[Globals.PCO_CS__ARRAY_INDEX][line] = pco_ConversionScale;
        }

        /// <summary>
        /// This writes field 8 with "=" rather than "|=", so it resets the whole byte, including
        /// any error bit. It must therefore run before the group address and Z-field calls for the
        /// same line.
        /// </summary>
        internal void GetKnxDataPointLineAddress(string kdpla, int line)
        {

            if (kdpla.Equals(""))
            {
                // The invalid line value sets all four line bits (3 to 6), which is 15 shifted
                // left by 3.
                byteArray[Globals.KNX_DPLAGA__ARRAY_INDEX][line] = Globals.KNX_DPLA_POS;
                SetKdpError(line);
                return;
            }

            byte knxDatapointLineAddress = byte.Parse(kdpla);

            // Line 15 is accepted and encodes the same as the invalid marker. Only the error bit
            // tells the two apart.
            if (knxDatapointLineAddress <= Globals.KNX_DP_LA_MAX)
                byteArray[Globals.KNX_DPLAGA__ARRAY_INDEX][line] = (byte)(knxDatapointLineAddress << 3);
            else
            {
                byteArray[Globals.KNX_DPLAGA__ARRAY_INDEX][line] = Globals.KNX_DPLA_POS; // Set an default invalid address value
                SetKdpError(line);
            }
        }

        /// <summary>
        /// This ORs into the low three bits of field 8, keeping the line address and error bit
        /// already set for this line.
        /// </summary>
        internal void GetKnxDatapointGroupAddress(string kdpga, int line)
        {
            if (kdpga.Equals(""))
            {
                byteArray[Globals.KNX_DPLAGA__ARRAY_INDEX][line] |= Globals.KNX_DPGA_POS;
                SetKdpError(line);
                return;
            }

            byte knxDatapointGroupAddress = byte.Parse(kdpga);

            // A group of 5 with line 2 gives (2 << 3) | 5 = 21, which is 0x15.
            if (knxDatapointGroupAddress <= Globals.KNX_DP_GA_MAX)
                byteArray[Globals.KNX_DPLAGA__ARRAY_INDEX][line] |= knxDatapointGroupAddress;
            else
            {
                byteArray[Globals.KNX_DPLAGA__ARRAY_INDEX][line] |= Globals.KNX_DPGA_POS; // Set an default invalid address value
                SetKdpError(line);
            }
        }

        internal void GetKnxDatapointZFieldAddress(string kdpzfa, int line)
        {
            if (kdpzfa.Equals(""))
            {
                byteArray[Globals.KNX_DPZFA__ARRAY_INDEX][line] = 0xFF;
                SetKdpError(line);
                return;
            }

            // ushort.Parse accepts values up to 65535, so the range check below can catch 256 to
            // 65535 and flag them instead of throwing.
            ushort knxDatapointZFieldAddress = ushort.Parse(kdpzfa);

            if (knxDatapointZFieldAddress <= Globals.KNX_DP_ZFA_MAX)
                byteArray[Globals.KNX_DPZFA__ARRAY_INDEX][line] = (byte)knxDatapointZFieldAddress;
            else
            {
                byteArray[Globals.KNX_DPZFA__ARRAY_INDEX][line] = 0xFF; // Reset this to an invalid address
                SetKdpError(line);
            }
        }

        /// <summary>
        /// Sets bit 7 of field 8 without touching the address bits. Any later line-address write
        /// for the same line clears it.
        /// </summary>
        internal void SetKdpError(int line)
        {
            byteArray[Globals.KNX_DPLAGA__ARRAY_INDEX][line] |= Globals.KNX_DPER_POS;
        }

        private void ResetKdpError(int line)
        {
            byteArray[Globals.KNX_DPLAGA__ARRAY_INDEX][line] = 0;
            byteArray[Globals.KNX_DPZFA__ARRAY_INDEX][line] = 0;
        }
    }
}
