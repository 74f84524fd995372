using System;
using System.Text;
using NBHFControl;
using Xunit;

namespace LNBAntennaUpdater.Tests
{
	public class TlvTests
	{
		[Fact]
		public void FrameCarriesLengthCrcAndStuffingAndParsesBack()
		{
			hf_probe probe = new hf_probe(null);
			byte[] frame = probe.make_frame(TlvDef.TlvId.GetDeviceName, Encoding.ASCII.GetBytes("a[b]|")).to_binary_frame();
			// length 0x1D; "[", "]" and "|" stuffed; CRC 0x1734 low byte first
			Assert.Equal("5B-01-00-04-00-01-00-00-00-02-00-02-00-00-00-03-00-02-00-1D-00-65-00-05-00-61-7C-7B-62-7C-7D-7C-5C-34-17-5D",
				BitConverter.ToString(frame));

			// The CRC is stripped before parsing. The name must come back unstuffed, and the
			// length element must match the frame.
			tlv_datagram parsed = new tlv_datagram(probe.RemoveCrcFromDatagram(frame));
			Assert.Equal("a[b]|", parsed.get_element(TlvDef.TlvId.GetDeviceName).get_data_as_string());
			Assert.Equal(0x1D, parsed.get_element(TlvDef.TlvId.SetFrameLength).get_data_as_short());
		}
	}
}
