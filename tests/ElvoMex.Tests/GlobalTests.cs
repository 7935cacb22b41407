/*
 * Checks Global's text helpers against fixed outputs: MD5 as uppercase hex, hex of bytes, and
 * Base64 of text.
 */
using ElvoMex;
using Xunit;

namespace ElvoMex.Tests
{
    public class GlobalTests
    {
        [Fact]
        public void Md5IsUpperCaseHexAndBase64IsUtf8()
        {
            Assert.Equal("5D41402ABC4B2A76B9719D911017C592", Global.getMD5_WithHexOut("hello"));
            // 0x00 must give "00", so every byte keeps two digits.
            Assert.Equal("00FF0A", Global.BytesToHex(new byte[] { 0x00, 0xff, 0x0a }));
            Assert.Equal("aGVsbG8=", Global.toBase64("hello"));
            Assert.Equal("w6k=", Global.toBase64("\u00e9"));
        }
    }
}
