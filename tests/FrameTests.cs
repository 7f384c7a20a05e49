using Xunit;

namespace SWAMIHelper2.Tests
{
    public class FrameTests
    {
        [Fact]
        public void Frame()
        {
            Assert.Equal(new byte[] { 0xaa, 0x73, 0x04, 0x30, 0x00, 0x04, 0x55 }, Util.getCommandStr(4, 0x30, (byte)0));
        }
    }
}
