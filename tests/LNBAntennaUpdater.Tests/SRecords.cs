using System;
using System.IO;
using System.Linq;
using System.Text;

namespace LNBAntennaUpdater.Tests
{
	/// <summary>
	/// Writes S-record images: a header, S3 data records of 32 bytes, a count and a start record.
	/// </summary>
	static class SRecords
	{
		public static string Record(int type, int addressLength, UInt32 address, byte[] data)
		{
			// The count byte covers the address, data and checksum bytes. On a little-endian host,
			// Take then Reverse gives the low address bytes big-endian: 0x4000 with length 4 gives
			// 00 00 40 00.
			byte[] bytes = new[] { (byte)(addressLength + data.Length + 1) }
				.Concat(BitConverter.GetBytes(address).Take(addressLength).Reverse()).Concat(data).ToArray();
			// The checksum is the ones' complement of the low byte of the byte sum.
			byte checksum = (byte)~bytes.Sum(b => b);
			return "S" + type + BitConverter.ToString(bytes).Replace("-", "") + checksum.ToString("X2") + "\r\n";
		}

		public static string Text(UInt32 address, byte[] image)
		{
			StringBuilder text = new StringBuilder(Record(0, 2, 0, Encoding.ASCII.GetBytes("HDR")));
			int count = 0;
			// If the length is not a multiple of 32, the last record is shorter. count becomes the
			// S5 record's data-line count.
			for (int i = 0; i < image.Length; i += 32, count++)
			{
				text.Append(Record(3, 4, address + (UInt32)i, image.Skip(i).Take(32).ToArray()));
			}
			text.Append(Record(5, 2, (UInt32)count, new byte[0]));
			// The S7 start address is the load address.
			text.Append(Record(7, 4, address, new byte[0]));
			return text.ToString();
		}

		public static MemoryStream Stream(string text)
		{
			return new MemoryStream(Encoding.ASCII.GetBytes(text));
		}

		public static MemoryStream Stream(UInt32 address, byte[] image)
		{
			return Stream(Text(address, image));
		}

		public static byte[] Image(int length, int seed = 1)
		{
			byte[] image = new byte[length];
			// A fixed seed makes images repeatable. Equal seeds give equal contents, and a
			// different seed gives different bytes.
			new Random(seed).NextBytes(image);
			return image;
		}
	}
}
