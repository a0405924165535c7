/*
 * Checks CommonHelper's thumbprint conversions: bytes come out as lowercase hex, hex in either
 * case parses back, and an odd number of digits throws.
 */
using System;
using Xunit;

namespace ProxyHelperManaged.Tests
{
	public class BuildTests
	{
		[Fact]
		public void ThumbprintConversions()
		{
			CommonHelper helper = new CommonHelper(new TestMsi());
			Assert.Equal("0fa0", helper.ByteArrayToThumbPrintString(new byte[] { 0x0F, 0xA0 }));
			Assert.Equal(new byte[] { 0xA1, 0xB2 }, helper.ThumbprintStringToByteArray("A1b2"));
			Assert.ThrowsAny<Exception>(() => helper.ThumbprintStringToByteArray("A1b"));
		}
	}
}
