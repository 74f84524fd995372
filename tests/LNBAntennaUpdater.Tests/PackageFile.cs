using System;
using System.IO;
using System.Xml.Linq;

namespace LNBAntennaUpdater.Tests
{
	/// <summary>
	/// Writes a .nfw package as the README describes it; the signature is not one the keys accept.
	/// </summary>
	static class PackageFile
	{
		public static readonly byte[] Applet = { 0x00, 0x20, 0x00, 0x20, 0x5B, 0x0A, 0xFF };
		public static readonly byte[] Firmware = { 0x01, 0x02, 0x0D, 0x0A, 0x00, 0x7C };

		public static string Write(string path, string readme = null)
		{
			// FWUpdaterVersion must parse as a Version. The package test expects 1.6.2 back from
			// it.
			XElement root = new XElement("FwUpdatePackage",
				new XElement("PackageName", "LNBAntenna V1.12"),
				new XElement("DeviceType", "LNBAntenna"),
				new XElement("FWUpdaterVersion", "1.6.2"),
				new XElement("SignedChecksum", Convert.ToBase64String(new byte[40])),
				new XElement("FWUpdater1", new XAttribute("FileName", "applet.bin"), Convert.ToBase64String(Applet)),
				new XElement("Firmware", new XAttribute("FileName", "LNBAntenna.s19"), Convert.ToBase64String(Firmware)));
			// Without a readme the element is left out, and the wizard then skips its Readme page.
			if (readme != null)
			{
				// The readme is base64-encoded like the other parts. The tests pass RTF text here.
				root.Add(new XElement("Readme", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(readme))));
			}
			// Save overwrites an existing file, so writing to the same path replaces the package.
			root.Save(path);
			return path;
		}
	}
}
