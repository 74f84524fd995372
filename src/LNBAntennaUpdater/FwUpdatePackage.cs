using System;
using System.IO;
using System.Xml;

namespace LNBAntennaUpdater
{
	/// <summary>
	/// Firmware package (.nfw): one XML document holding the package name, device type, minimum
	/// updater version, signed checksum, the applet, the firmware and an optional readme. The parts
	/// are base64 encoded.
	/// </summary>
	public class FwUpdatePackage
	{
		public string DeviceType;
		public Version FWUpdaterVersion;
		public string FWUpdaterFilename1;
		public MemoryStream msFWUpdater1;
		public string FirmwareFilename;
		public MemoryStream msFirmware;
		public MemoryStream msReadme;	// RTF, null when the package has none
		public bool Valid;

		/// <summary>
		/// reads the package from a file and checks its signed checksum
		/// </summary>
		/// <param name="fileName">package file name</param>
		public FwUpdatePackage(string fileName)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(fileName);
			XmlElement root = doc.DocumentElement;

			DeviceType = root["DeviceType"].InnerText;
			FWUpdaterVersion = new Version(root["FWUpdaterVersion"].InnerText);
			FWUpdaterFilename1 = root["FWUpdater1"].GetAttribute("FileName");
			msFWUpdater1 = ReadPart(root["FWUpdater1"]);
			FirmwareFilename = root["Firmware"].GetAttribute("FileName");
			msFirmware = ReadPart(root["Firmware"]);
			msReadme = ReadPart(root["Readme"]);

			try
			{
				Valid = CUpdatePacketChecksum.VerifySignedChecksum(root["PackageName"].InnerText, msFWUpdater1, null, msFirmware, msReadme, root["SignedChecksum"].InnerText);
			}
			catch (Exception)		// a key or signature the crypto provider refuses
			{
				Valid = false;
			}
		}

		/// <summary>
		/// decodes one base64 part into a stream over exactly its bytes
		/// </summary>
		/// <param name="part">XML element of the part (null means the part is missing)</param>
		/// <returns>read-only stream, or null</returns>
		private static MemoryStream ReadPart(XmlElement part)
		{
			if (part == null)
			{
				return null;
			}
			byte[] bytes = Convert.FromBase64String(part.InnerText);
			return new MemoryStream(bytes, false);
		}
	}
}
