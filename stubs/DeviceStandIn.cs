// Stand-in for the Jalvanor device, for the tests only: the host these machines lack. It serves
// one end of a pseudo-terminal pair made by socat, and FWupdater(string port) opens the other end
// (PortName). What it answers is worked out from FWupdater, Applet, hf_probe and Form1.UpdateFW:
// the application's text and TLV commands, the boot monitor's commands, and the applet's mailbox,
// which it runs on a plain flash array instead of running the applet's code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Stubs
{
	public sealed class DeviceStandIn : IDisposable
	{
		public const UInt32 RamStart = 0x20000000;
		public const UInt32 BufferAddress = 0x20004000;
		public const UInt32 BufferSize = 0x1000;
		public const UInt32 PageSize = 0x100;

		/// <summary>flash from address 0; unwritten bytes read 0xFF</summary>
		public readonly byte[] Flash = Enumerable.Repeat((byte)0xFF, 0x20000).ToArray();
		private readonly byte[] ram = new byte[0x8000];

		public volatile bool BootMode;
		public string DeviceName = "LNBAntenna";
		public string DeviceType = "LNBAntenna";
		public string FirmwareVersion = "V1.12.2008-09-04";
		public string BootLoaderVersion = "V1.7.3";

		/// <summary>the end of the pair that the updater opens</summary>
		public readonly string PortName;

		private readonly string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly Process socat;
		private readonly FileStream input;
		private readonly FileStream output;
		private readonly FileStream hostEnd;

		public DeviceStandIn()
		{
			Directory.CreateDirectory(directory);
			string deviceEnd = Path.Combine(directory, "device");
			PortName = Path.Combine(directory, "host");
			// its own standard streams, so that it never holds the test run's output open
			socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + deviceEnd + " pty,raw,echo=0,link=" + PortName)
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			});
			for (int i = 0; i < 500 && !(File.Exists(deviceEnd) && File.Exists(PortName)); i++)
			{
				Thread.Sleep(10);
			}
			// one stream for each direction: one stream for both writes read bytes back under Mono
			input = new FileStream(deviceEnd, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
			output = new FileStream(deviceEnd, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
			// keeps socat running while the updater closes and opens its end
			hostEnd = new FileStream(PortName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			socat.Kill();
			socat.WaitForExit();
			input.Dispose();
			output.Dispose();
			hostEnd.Dispose();
			Directory.Delete(directory, true);
		}

		private void Serve()
		{
			StringBuilder command = new StringBuilder();
			try
			{
				for (int b = input.ReadByte(); b >= 0; b = input.ReadByte())
				{
					if (b == '[')
					{
						Frame();
					}
					else if (b == ';')
					{
						Text(command.ToString());
						command.Clear();
					}
					else if (b == '#' && BootMode)
					{
						Monitor(command.ToString());
						command.Clear();
					}
					else
					{
						command.Append((char)b);
					}
				}
			}
			catch (IOException)		// socat has ended
			{
			}
		}

		private void Send(byte[] bytes)
		{
			output.Write(bytes, 0, bytes.Length);
			output.Flush();
		}

		private void SendLine(string line)
		{
			Send(Encoding.ASCII.GetBytes(line + "\r\n"));
		}

		/// <summary>text commands ending with ';'</summary>
		private void Text(string command)
		{
			if (command == "V?" && !BootMode)
			{
				SendLine("FW COMP_01," + DeviceName + "," + FirmwareVersion + ",PNr,056158715,SNr,000056,Flash,02,");
			}
			else if (command == "BL?" && BootMode)
			{
				SendLine("BL,COMP_01," + BootLoaderVersion + "," + DeviceName + ",PNr,012345678,SNr,000001");
			}
			else if (command == "" && !BootMode)
			{
				SendLine("?");
				SendLine(">");
			}
			else if (command == "BOOT" && !BootMode)
			{
				BootMode = true;
			}
		}

		/// <summary>boot monitor commands: letter, hex arguments separated by ',', then '#'</summary>
		private void Monitor(string command)
		{
			UInt32[] args = command.Substring(1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(a => Convert.ToUInt32(a, 16)).ToArray();
			switch (command[0])
			{
				case 'N':
					break;
				case 'V':
					SendLine("Boot monitor " + BootLoaderVersion);
					break;
				case 'v':
					SendLine("Jalvanor " + BootLoaderVersion + " " + DeviceName);
					break;
				case 'W':
					Write(args[0], BitConverter.GetBytes(args[1]));
					break;
				case 'w':
					Send(Read(args[0], 4));
					break;
				case 'H':
					Write(args[0], BitConverter.GetBytes((UInt16)args[1]));
					break;
				case 'h':
					Send(Read(args[0], 2));
					break;
				case 'O':
					Write(args[0], new[] { (byte)args[1] });
					break;
				case 'o':
					Send(Read(args[0], 1));
					break;
				case 'S':
					byte[] data = new byte[args[1]];
					for (int i = 0; i < data.Length; i++)
					{
						data[i] = (byte)input.ReadByte();
					}
					Write(args[0], data);
					break;
				case 'R':
					Send(Read(args[0], args[1]));
					break;
				case 'G':
					RunMailbox(args[0] + 0x40);
					break;
				case 'Q':
					BootMode = false;
					break;
			}
		}

		private byte[] Memory(UInt32 address, out int offset)
		{
			if (address >= RamStart && address - RamStart < ram.Length)
			{
				offset = (int)(address - RamStart);
				return ram;
			}
			offset = (int)address;
			return Flash;
		}

		private byte[] Read(UInt32 address, UInt32 length)
		{
			int offset;
			byte[] memory = Memory(address, out offset);
			byte[] data = new byte[length];
			Array.Copy(memory, offset, data, 0, length);
			return data;
		}

		private void Write(UInt32 address, byte[] data)
		{
			int offset;
			Array.Copy(data, 0, Memory(address, out offset), offset, data.Length);
		}

		private UInt32 Word(UInt32 address)
		{
			return BitConverter.ToUInt32(Read(address, 4), 0);
		}

		/// <summary>
		/// The applet's mailbox: command, status, then arguments and results. A command is
		/// acknowledged by replacing it with its complement.
		/// </summary>
		private void RunMailbox(UInt32 mailbox)
		{
			UInt32 command = Word(mailbox);
			UInt32 buffer = Word(mailbox + 0x08);
			UInt32 length = Word(mailbox + 0x0C);
			UInt32 address = Word(mailbox + 0x10);
			UInt32 status = 0;
			bool inFlash = (UInt64)address + length <= (UInt64)Flash.Length && length <= BufferSize;
			switch (command)
			{
				case 0x00:	// INIT
					Write(mailbox + 0x08, BitConverter.GetBytes((UInt32)Flash.Length));
					Write(mailbox + 0x0C, BitConverter.GetBytes(BufferAddress));
					Write(mailbox + 0x10, BitConverter.GetBytes(BufferSize));
					Write(mailbox + 0x14, BitConverter.GetBytes((UInt16)0x4000));		// lock region size
					Write(mailbox + 0x16, BitConverter.GetBytes((UInt16)(Flash.Length / 0x4000)));
					Write(mailbox + 0x18, BitConverter.GetBytes(PageSize));
					Write(mailbox + 0x1C, BitConverter.GetBytes((UInt32)Flash.Length / PageSize));
					Write(mailbox + 0x20, BitConverter.GetBytes(0x4000 / PageSize));	// application start page
					break;
				case 0x02:	// WRITE: RAM buffer to flash
				case 0x03:	// READ: flash to RAM buffer
					if (!inFlash)
					{
						status = 1;
						break;
					}
					if (command == 0x02)
					{
						Write(address, Read(buffer, length));
					}
					else
					{
						Write(buffer, Read(address, length));
					}
					Write(mailbox + 0x08, BitConverter.GetBytes(length));
					break;
				default:
					status = 2;
					break;
			}
			Write(mailbox, BitConverter.GetBytes(~command));
			Write(mailbox + 0x04, BitConverter.GetBytes(status));
		}

		/// <summary>
		/// A TLV frame after its '[': stuffed elements, CRC low byte first, ']'. A frame whose
		/// CRC is wrong gets no answer.
		/// </summary>
		private void Frame()
		{
			List<byte> frame = new List<byte>();
			for (int b = input.ReadByte(); b != ']'; b = input.ReadByte())
			{
				frame.Add(b == '|' ? (byte)(input.ReadByte() ^ 0x20) : (byte)b);
			}
			int crcAt = frame.Count - 2;
			if (crcAt < 0 || Crc(frame.Take(crcAt)) != (frame[crcAt] | frame[crcAt + 1] << 8))
			{
				return;
			}
			for (int i = 0; i + 4 <= crcAt; )
			{
				int type = frame[i] | frame[i + 1] << 8;
				int length = frame[i + 2] | frame[i + 3] << 8;
				byte[] data = frame.Skip(i + 4).Take(length).ToArray();
				i += 4 + length;

				bool fw = data.Length > 0 && data[0] == 0x01;
				switch (type)
				{
					case 0x65:	// GetDeviceName
						Reply(type, DeviceName);
						break;
					case 0x64:	// GetDeviceType
						Reply(type, DeviceType);
						break;
					case 0x67:	// GetFirmwareVersion
						Reply(type, fw ? FirmwareVersion : BootLoaderVersion);
						break;
					case 0xC8:	// SetBootMode
						BootMode = true;
						break;
				}
			}
		}

		private void Reply(int type, string text)
		{
			byte[] data = Encoding.UTF8.GetBytes(text);
			List<byte> elements = new List<byte> { 0x01, 0x00, 0x04, 0x00, 0x02, 0x00, 0x00, 0x00 };	// frame type: reply
			elements.AddRange(new byte[] { 0x02, 0x00, 0x02, 0x00, 0x00, 0x00 });	// frame counter
			int length = 8 + 6 + 6 + 4 + data.Length;
			elements.AddRange(new byte[] { 0x03, 0x00, 0x02, 0x00, (byte)length, (byte)(length >> 8) });
			elements.AddRange(new byte[] { (byte)type, (byte)(type >> 8), (byte)data.Length, (byte)(data.Length >> 8) });
			elements.AddRange(data);
			int crc = Crc(elements);
			elements.Add((byte)crc);
			elements.Add((byte)(crc >> 8));

			List<byte> frame = new List<byte> { (byte)'[' };
			foreach (byte b in elements)
			{
				if (b == '[' || b == ']' || b == '|')
				{
					frame.Add((byte)'|');
					frame.Add((byte)(b ^ 0x20));
				}
				else
				{
					frame.Add(b);
				}
			}
			frame.Add((byte)']');
			Send(frame.ToArray());
		}

		/// <summary>CRC-16, polynomial 0x1021, MSB first, from 0xFFFF</summary>
		private static int Crc(IEnumerable<byte> bytes)
		{
			int crc = 0xFFFF;
			foreach (byte b in bytes)
			{
				crc ^= b << 8;
				for (int bit = 0; bit < 8; bit++)
				{
					crc = ((crc & 0x8000) != 0) ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
				}
			}
			return crc;
		}
	}
}
