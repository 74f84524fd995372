using System;
using System.Linq;
using System.Threading;
using Jalvanor.UpdateTools;
using Stubs;
using Xunit;

namespace LNBAntennaUpdater.Tests
{
	/// <summary>
	/// The update behind the package check, through FWupdater(string port) on the device stand-in.
	/// </summary>
	public class UpdateSequenceTests : IDisposable
	{
		private readonly DeviceStandIn device = new DeviceStandIn();
		private readonly FWupdater updater;
		private readonly Applet applet = new Applet();

		public UpdateSequenceTests()
		{
			try
			{
				updater = new FWupdater(device.PortName);
			}
			catch
			{
				device.Dispose();
				throw;
			}
		}

		public void Dispose()
		{
			updater.Disconnect();
			device.Dispose();
		}

		private void UploadApplet()
		{
			// Seed 7 keeps the applet image distinct from the firmware images.
			applet.uploadAppletBinary(updater, new System.IO.MemoryStream(SRecords.Image(0x200, 7)));
		}

		[Fact]
		public void UpdateSequenceProgramsTheFirmware()
		{
			string fwInfo = updater.Read_V();
			Assert.Contains("LNBAntenna", fwInfo);
			// The firmware version is the third comma-separated field of the Read_V reply.
			Assert.Equal(device.FirmwareVersion, fwInfo.Split(',')[2]);

			updater.Send_BOOT();
			// The switch to boot mode lands on the device side later, so the test waits up to
			// three seconds.
			Assert.True(SpinWait.SpinUntil(() => device.BootMode, 3000));
			updater.Connect();
			updater.set_normal_mode();
			Assert.Contains(device.BootLoaderVersion, updater.get_version_jalvanor());

			UploadApplet();
			Assert.Equal((UInt32)device.Flash.Length, applet.flashData.memorySize);
			Assert.Equal(DeviceStandIn.BufferSize, applet.flashData.bufferSize);

			byte[] image = SRecords.Image(0x2800);
			Assert.True(applet.programFile(updater, SRecords.Stream(0x4000, image), 0u));
			Assert.True(applet.verifyFile(updater, SRecords.Stream(0x4000, image), 0u));
			// 0x3F00 plus 0x100 ends exactly at 0x4000, and this image is refused as boot loader
			// area.
			AppletError error = Assert.Throws<AppletError>(() => applet.programFile(updater, SRecords.Stream(0x3F00, SRecords.Image(0x100)), 0u));
			Assert.Equal("File is inside boot loader area", error.Message);
			byte[] above = SRecords.Image(0x100, 2);
			// 0x7000 lies above the first image's end at 0x6800 (0x4000 + 0x2800).
			Assert.True(applet.programFile(updater, SRecords.Stream(0x7000, above), 0u));
			updater.Reset_Device();

			Assert.Equal(image, device.Flash.Skip(0x4000).Take(image.Length));
			Assert.Equal(above, device.Flash.Skip(0x7000).Take(above.Length));
			Assert.True(SpinWait.SpinUntil(() => !device.BootMode, 3000));
		}

		[Fact]
		public void VerifyReportsDifferencesAndRefusesImagesItCannotCompare()
		{
			// Boot mode is set directly, skipping the BOOT command that the other test covers.
			device.BootMode = true;
			UploadApplet();
			byte[] image = SRecords.Image(0x1000);
			applet.programFile(updater, SRecords.Stream(0x4000, image), 0u);
			// One change is at 0x4FFF, the last byte of the 0x1000 image, so the count must cover
			// both ends.
			device.Flash[0x4010] ^= 0xFF;
			device.Flash[0x4FFF] ^= 0x01;
			AppletError error = Assert.Throws<AppletError>(() => applet.verifyFile(updater, SRecords.Stream(0x4000, image), 0u));
			Assert.Equal("Verify detect 2 differences", error.Message);

			// 0x1FC00 plus 0x800 ends at 0x20400, beyond the used flash.
			error = Assert.Throws<AppletError>(() => applet.verifyFile(updater, SRecords.Stream(0x1FC00, SRecords.Image(0x800)), 0u));
			Assert.Equal("File too large for used flash", error.Message);

			// Two records 0x1000 apart leave a gap between two segments.
			string twoSegments = SRecords.Record(3, 4, 0x4000, SRecords.Image(0x20)) + SRecords.Record(3, 4, 0x5000, SRecords.Image(0x20));
			error = Assert.Throws<AppletError>(() => applet.verifyFile(updater, SRecords.Stream(twoSegments), 0u));
			Assert.Equal("Binary data not continious", error.Message);

			// 0x1000 and 0x2800 pass while 0x900 is refused as not a whole number of buffers.
			error = Assert.Throws<AppletError>(() => applet.verifyFile(updater, SRecords.Stream(0x4000, SRecords.Image(0x900)), 0u));
			Assert.Equal("Data not aligned to buffersize", error.Message);
		}

		[Fact]
		public void TlvInterfaceReadsVersionsAndSwitchesToBootMode()
		{
			// The name holds '[', ']' and '|', which the TLV frame stuffs, so the replies must
			// come back unstuffed.
			device.DeviceName = "RF[Probe]|1";
			device.DeviceType = "RFprobe";
			updater.tlvCommandInterface = true;

			Assert.Equal("RF[Probe]|1,RFprobe," + device.FirmwareVersion + ";", updater.Read_V());
			Assert.Equal("RF[Probe]|1,RFprobe," + device.BootLoaderVersion + ";", updater.Read_BL());

			updater.Send_BOOT();
			Assert.True(SpinWait.SpinUntil(() => device.BootMode, 3000));
		}

		[Fact]
		public void UnansweredReadBootLoaderRaisesFwUpdaterError()
		{
			Assert.Throws<FwUpdaterError>(() => updater.Read_BL());
		}
	}
}
