/*
 * Checks three helpers directly: frame building and hex parsing in Util, and
 * ReadMap.GetFileContent on GB2312 text, on a missing file and on a file larger than one view.
 */
using System.IO;
using System.Text;
using Xunit;

namespace SWAMIHelper2.Tests
{
    public class UtilTests
    {
        [Fact]
        public void FramesHoldLengthFunctionDataCheckAndEnd()
        {
            // Form1's literal connect and boot-loader packets.
            Assert.Equal(new byte[] { 0xaa, 0x73, 0x04, 0x30, 0x00, 0x04, 0x55 }, Util.getCommandStr(4, 0x30, (byte)0));
            // Length 4 leaves room for one data byte, so the frame is 7 bytes and the check byte
            // repeats the 04.
            Assert.Equal(new byte[] { 0xaa, 0x73, 0x04, 0x50, 0x00, 0x04, 0x55 }, Util.getCommandStr(4, 0x50, (byte)0));
            // Data is cut to the frame's room, or zero-filled.
            Assert.Equal(new byte[] { 0xaa, 0x73, 0x05, 0x33, 0x41, 0x42, 0x05, 0x55 }, Util.getCommandStr(5, 0x33, "ABCD"));
            // Length 5 leaves two data bytes: ABCD above keeps 41 42, and A here is followed by
            // one 00.
            Assert.Equal(new byte[] { 0xaa, 0x73, 0x05, 0x33, 0x41, 0x00, 0x05, 0x55 }, Util.getCommandStr(5, 0x33, "A"));
        }

        [Fact]
        public void HexTextBecomesBytesAndOtherTextDoesNotThrow()
        {
            Assert.Equal(new byte[] { 0xaa, 0x73, 0x04, 0xFE }, Util.hexStringToByte("aa7304FE"));
            // Thirteen chars give six pairs, and the last char is dropped. Pairs such as $G are
            // not hex and become 0.
            byte[] gps = Util.hexStringToByte("$GPGGA,123519");
            Assert.Equal(6, gps.Length);
            Assert.NotEqual(0xaa, gps[0]);
        }

        [Fact]
        public void ReadMapReadsGb2312Text()
        {
            string folder = Path.Combine(Path.GetTempPath(), "swami-readmap");
            Directory.CreateDirectory(folder);
            // The CRLF line breaks and the Chinese name must come back unchanged from the GB2312
            // bytes.
            string text = "1001,球场,4,1.5\r\n1001,球场,3,2.5\r\n";
            File.WriteAllBytes(Path.Combine(folder, "gb.txt"), Encoding.GetEncoding("gb2312").GetBytes(text));
            // Form1 joins its paths with backslashes.
            Assert.Equal(text, ReadMap.GetFileContent(folder + "\\gb.txt").ToString());
            // A missing file gives an empty result rather than an exception.
            Assert.Equal("", ReadMap.GetFileContent(folder + "\\missing.txt").ToString());
            // A file over one view (1000 units of 64 KB) and not a whole number of views is read whole.
            using (FileStream file = new FileStream(Path.Combine(folder, "big.txt"), FileMode.Create))
            {
                file.SetLength(65536000);
                file.Seek(0, SeekOrigin.End);
                file.Write(Encoding.ASCII.GetBytes("tail"), 0, 4);
            }
            StringBuilder big = ReadMap.GetFileContent(folder + "\\big.txt");
            // SetLength fills the file with zero bytes, each read back as one char, so 65536000
            // zeros plus tail gives 65536004.
            Assert.Equal(65536004, big.Length);
            Assert.Equal("tail", big.ToString(65536000, 4));
            File.Delete(Path.Combine(folder, "big.txt"));
        }
    }
}
