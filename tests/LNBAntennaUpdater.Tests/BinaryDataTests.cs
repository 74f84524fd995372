using System;
using System.IO;
using Jalvanor.BinaryTool;
using Xunit;

namespace LNBAntennaUpdater.Tests
{
	public class BinaryDataTests
	{
		[Fact]
		public void SRecordsAreReadAndBadOnesRefused()
		{
			byte[] image = SRecords.Image(100);
			string text = SRecords.Text(0x4000, image);
			MemoryStream written = new MemoryStream(2 * text.Length);
			written.Write(System.Text.Encoding.ASCII.GetBytes(text), 0, text.Length);
			BinaryData data = new BinaryData(written);
			Assert.Equal("HDR", data.header);
			Assert.Equal(1, data.numberOfSegments);
			Assert.Equal(0x4000u, data.minimumAddress);
			Assert.Equal(image, data.lSegments[0].data);
			Assert.Equal(0x4000u, data.executionStartAddress);

			string[] lines = text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			// Swaps the last two hex digits, the checksum, for a different value. Only the
			// checksum is wrong.
			string badChecksum = lines[1].Substring(0, lines[1].Length - 2) + (lines[1].EndsWith("00") ? "01" : "00");
			Exception error = Assert.Throws<Exception>(() => new BinaryData(SRecords.Stream(lines[0] + "\n" + badChecksum + "\n")));
			Assert.StartsWith("Expected crc", error.Message);

			// The count record claims two data lines, but only one precedes it.
			string wrongCount = lines[0] + "\n" + lines[1] + "\n" + SRecords.Record(5, 2, 2, new byte[0]);
			error = Assert.Throws<Exception>(() => new BinaryData(SRecords.Stream(wrongCount)));
			Assert.Equal("Invalid count of data lines detected", error.Message);
		}

		[Fact]
		public void AdjacentDataMergesOnBothSidesAndOverlapIsRefused()
		{
			BinaryData data = new BinaryData();
			data.AddSegment(0x100, new byte[] { 1, 2, 3, 4 });
			data.AddSegment(0x104, new byte[] { 5, 6 });
			// 0xFD plus three bytes ends at 0x100, so this joins the merged block from below.
			// 0x104 joined it from above.
			data.AddSegment(0xFD, new byte[] { 7, 8, 9 });
			Assert.Equal(1, data.numberOfSegments);
			Assert.Equal(0xFDu, data.lSegments[0].address);
			Assert.Equal(new byte[] { 7, 8, 9, 1, 2, 3, 4, 5, 6 }, data.lSegments[0].data);
			Assert.Equal("@00FD\n07 08 09 01 02 03 04 05 06 \n", data.as_ti_txt());

			// The merged range is 0xFD..0x105, so 0x105 is its last byte. 0xF0 plus 0x20 covers
			// the whole block.
			Exception error = Assert.Throws<Exception>(() => data.AddSegment(0x105, new byte[] { 0 }));
			Assert.Equal("Overlapping memory areas", error.Message);
			error = Assert.Throws<Exception>(() => data.AddSegment(0xF0, new byte[0x20]));
			Assert.Equal("Overlapping memory areas", error.Message);
		}

		[Fact]
		public void RawBinaryIsOneSegmentAtZero()
		{
			// The bytes include 'S' and a line feed, yet they must still load as one raw segment
			// at address zero.
			byte[] raw = { 0x00, 0x53, 0x0A, 0xFF, 0x31 };
			MemoryStream written = new MemoryStream();
			written.Write(raw, 0, raw.Length);
			BinaryData data = new BinaryData(written);
			Assert.Equal(1, data.numberOfSegments);
			Assert.Equal(0u, data.lSegments[0].address);
			Assert.Equal(raw, data.lSegments[0].data);
		}
	}
}
