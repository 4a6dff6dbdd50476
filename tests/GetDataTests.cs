/*
 * Unit tests for GetData, which turns one property line's nine text fields into a ten-byte record
 * stored column-wise, with byteArray[j][line] holding byte j of that line. Each test builds its
 * own GetData and feeds it text through the Get methods. It then checks the resulting bytes for
 * valid lines, empty fields, unrecognised words, out-of-range KNX addresses and malformed numbers.
 */
using System;
using System.Linq;
using DalneNor;
using Xunit;

namespace DalneNor.Tests
{
    public class GetDataTests
    {
        // Feeds one property line as GetXmlData does: its nine Get calls, in its order.
        private static void Encode(GetData gd, int line, string dptc, string dpd, string pvi, string pdt,
            string pcr, string pcs, string kdpla, string kdpga, string kdpzfa)
        {
            gd.GetDataPointTypeCode(dptc, line);
            gd.GetDataPointDirection(dpd, line);
            gd.GetPCOVariableIndex(pvi, line);
            gd.GetPCOVariableType(pdt, line);
            gd.GetPCOConversionRule(pcr, line);
            gd.GetPCOConversionScale(pcs, line);
            gd.GetKnxDataPointLineAddress(kdpla, line);
            gd.GetKnxDatapointGroupAddress(kdpga, line);
            gd.GetKnxDatapointZFieldAddress(kdpzfa, line);
        }

        // The ten bytes that SendData copies for a line.
        private static byte[] Record(GetData gd, int line)
        {
            // Reading byte j across the arrays gives the record in column order, from 0 up to
            // Globals.BUFFER_LENGTH minus one.
            return Enumerable.Range(0, Globals.BUFFER_LENGTH).Select(j => gd.byteArray[j][line]).ToArray();
        }

        [Fact]
        public void DownloadEncodesEachLineIntoTenBytes()
        {
            GetData gd = new GetData();
            Encode(gd, 0, "9.001", "IN/OUT", "1000", "COIL", "/", "10", "2", "5", "7");
            Encode(gd, 1, "1.017", "OUT", "200", "REG", "-", "0", "15", "0", "255");

            Assert.Equal(new byte[] { 9, 1, 2, 3, 232, 2, 1, 10, 0x15, 7 }, Record(gd, 0));
            // Line address 15 fills the whole 0x78 field with group 0, and index 200 fits in the
            // low byte, so the high byte is 0.
            Assert.Equal(new byte[] { 1, 17, 1, 0, 200, 0, 3, 0, 0x78, 255 }, Record(gd, 1));
        }

        [Fact]
        public void EmptyStringsGiveInvalidMarkers()
        {
            GetData gd = new GetData();
            Encode(gd, 0, "", "", "", "", "", "", "", "", "");
            Assert.Equal(Enumerable.Repeat((byte)0xFF, 10), Record(gd, 0));

            // Each KNX address field sets the error bit on its own.
            Encode(gd, 1, "9.001", "IN", "1", "REG", "*", "1", "", "5", "7");
            // The empty field is filled with ones, while the fields that were given valid text
            // keep their encoded bits.
            Assert.Equal(0x80 | 0x78 | 0x05, gd.byteArray[8][1]);
            Encode(gd, 2, "9.001", "IN", "1", "REG", "*", "1", "2", "", "7");
            Assert.Equal(0x80 | 0x10 | 0x07, gd.byteArray[8][2]);
            Encode(gd, 3, "9.001", "IN", "1", "REG", "*", "1", "2", "5", "");
            Assert.Equal(0x80 | 0x15, gd.byteArray[8][3]);
            Assert.Equal(0xFF, gd.byteArray[9][3]);
        }

        [Fact]
        public void UnknownWordsGiveFF()
        {
            GetData gd = new GetData();
            // The lower-case words and "x" are not recognised, so the direction, variable-type and
            // conversion-rule bytes are expected to be 0xFF.
            Encode(gd, 0, "9.001", "in", "1", "reg", "x", "1", "2", "5", "7");
            Assert.Equal(0xFF, gd.byteArray[2][0]);
            Assert.Equal(0xFF, gd.byteArray[5][0]);
            Assert.Equal(0xFF, gd.byteArray[6][0]);
        }

        [Fact]
        public void OutOfRangeAddressesSetTheErrorBitUntilTheLineIsWrittenAgain()
        {
            GetData gd = new GetData();
            gd.GetKnxDataPointLineAddress("16", 0);
            // "16" does not fit the four-bit line field, so the field is all ones. The group bits
            // stay 0 because no group has been written yet.
            Assert.Equal(0x80 | 0x78, gd.byteArray[8][0]);

            gd.GetKnxDataPointLineAddress("2", 0);
            // Writing a valid line address rebuilds byte 8 without the error bit.
            Assert.Equal(0x10, gd.byteArray[8][0]);
            gd.GetKnxDatapointGroupAddress("8", 0);
            Assert.Equal(0x80 | 0x10 | 0x07, gd.byteArray[8][0]);

            gd.GetKnxDataPointLineAddress("2", 0);
            gd.GetKnxDatapointGroupAddress("5", 0);
            gd.GetKnxDatapointZFieldAddress("256", 0);
            Assert.Equal(0x80 | 0x15, gd.byteArray[8][0]);
            Assert.Equal(0xFF, gd.byteArray[9][0]);
        }

        [Fact]
        public void MalformedNumbersThrow()
        {
            GetData gd = new GetData();
            // "9" has no part after a dot, "9.a" and "1k" are not numbers, and "256" does not fit
            // in a byte.
            Assert.Throws<ArgumentOutOfRangeException>(() => gd.GetDataPointTypeCode("9", 0));
            Assert.Throws<FormatException>(() => gd.GetDataPointTypeCode("9.a", 0));
            Assert.Throws<FormatException>(() => gd.GetPCOVariableIndex("1k", 0));
            Assert.Throws<OverflowException>(() => gd.GetPCOConversionScale("256", 0));
        }
    }
}
