using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace LNBAntennaUpdater
{
	/// <summary>
	/// GUI form for the updater
	/// </summary>
	public partial class Form1 : Form
	{
		private FwUpdatePackage fwUpdatePkg;
		private Jalvanor.UpdateTools.FWupdater fwUpdater;	// FWupdater COM objekt
		private Jalvanor.UpdateTools.Applet applet;	// Applet COM object
		public int labelIdx;	// aktuell selektierter Text
		private struct NavigationText // Hilfsstruktur für die Navigationstexte
		{
			public string Headline;
			public string Info;
			public string text;
		};

		/// <summary>
		/// One entry per UpdateStates value, indexed by labelIdx.
		/// </summary>
		private NavigationText[] data = new NavigationText[4];

		/// <summary>
		/// UpdateStates enumeration defines the states of the state of the update process in the GUI
		/// </summary>
		public enum UpdateStates : int
		{
			//Info zum Update
			Init = 0,

			//Dateiauswahl
			SelectFile = 1,

			//Readme?
			ReadMe = 2,

			//Updatvorgang??
			Update = 3,
		}

		/// <summary>
		/// initializes new instance of this class
		/// </summary>
		public Form1()
		{
			InitializeComponent();
			// Protect the selected Text in the RichEdit box
			textBox2.SelectionProtected = true;

			// Variable mit almen Textinfo's versehen
			data[0].Headline = "Attention!";
			data[0].Info = "Please read the following information carefully.";
			data[0].text = "\r\nYou are going to update the firmware of your Jalvanor device." +
						   "\r\nSupports RadMan 2L, RadMan 2XT & NBP RFprobe & LNBAntenna only" +
						   "\r\n\r\nPress <Cancel> to abort the update." +
						   "\r\n\r\nPress <Next> to continue with the update.";

			data[1].Headline = "File Selection";			// FileSelect Dialog
			data[1].Info = "Please select the new firmware file.";
			data[1].text = String.Empty;

			data[2].Headline = "Readme";					// Readme anzeigen?
			data[2].Info = "Important Information!";
			data[2].text = String.Empty;

			data[3].Headline = "Firmware update";			// Update anzeigen?
			data[3].Info = "The update takes only a few seconds.";
			data[3].text = String.Empty;
			updateLabels();

		}

		/// <summary>
		/// updates labels in the GUI
		/// </summary>
		public void updateLabels()
		{

			if (labelIdx < data.Length)
			{
				labelHeadline.Text = data[labelIdx].Headline;
				labelInfo.Text = data[labelIdx].Info;
				textBox2.Clear();
				if (data[labelIdx].text != String.Empty)
				{
					textBox2.Text = data[labelIdx].text;
				}
			}
			if (labelIdx == 0)
			{
				buttonBack.Enabled = false;
			}
			else
			{
				buttonBack.Enabled = true;
			}

			// Next is disabled on the last page; the SelectFile and ReadMe blocks below may
			// override this.
			if (labelIdx >= (data.Length-1))
			{
				buttonNext.Enabled = false;
			}
			else
			{
				buttonNext.Enabled = true;
			}
			if (labelIdx == (int)UpdateStates.SelectFile)
			{
				try
				{
					// A file is filled in only while the box is empty and exactly one *.nfw file
					// is in the working directory; any error while searching is ignored.
					if (textBoxFileName.Text == String.Empty)
					{
						string[] packageFiles = Directory.GetFiles(Directory.GetCurrentDirectory(), "*.nfw");
						if (packageFiles.Length == 1)
						{
							textBoxFileName.Text = packageFiles[0];
						}
						// Puts the caret after the text so the end of a long path stays in view.
						textBoxFileName.SelectionStart = (textBoxFileName.Text.Length + 1);
					}
				}
				catch
				{
				}
				textBox2.Visible = false;
				labelFileName.Visible = true;
				textBoxFileName.Visible = true;
				buttonBrowse.Visible = true ;
				// Next is enabled on this page only when the named file exists.
				if (File.Exists(textBoxFileName.Text))
				{
					buttonNext.Enabled = true;
				}
				else
				{
					buttonNext.Enabled = false;
				}


			}
			else
			{
				textBox2.Visible = true;
				labelFileName.Visible = false;
				textBoxFileName.Visible = false;
				buttonBrowse.Visible = false;
			}
			if (labelIdx == (int)UpdateStates.ReadMe)
			{
				// The package is rebuilt every time the ReadMe step is entered, so a file chosen
				// after going back is picked up.
				fwUpdatePkg = new FwUpdatePackage(textBoxFileName.Text);
			}
			// The ReadMe test comes first so fwUpdatePkg is only read on the step that has just
			// created it; on the Init page it is still null.
			if ((labelIdx == (int)UpdateStates.ReadMe) && (fwUpdatePkg.msReadme == null))
			{
				// With no readme the index jumps straight to Update, so the update block below
				// runs in this same call and the ReadMe page is never shown.
				labelIdx = (int)UpdateStates.Update;		// skip readme
			}

			if (labelIdx == (int)UpdateStates.ReadMe)
			{
				// The readme bytes are decoded as ASCII and loaded as RTF, so the readme in the
				// package is expected to be RTF text.
				textBox2.Rtf = System.Text.Encoding.ASCII.GetString(fwUpdatePkg.msReadme.ToArray());

				checkBoxReadInfo.Visible = true;
				if (checkBoxReadInfo.Checked)
				{
					buttonNext.Enabled = true;
				}
				else
				{
					buttonNext.Enabled = false;
				}

			}
			else
			{
				checkBoxReadInfo.Visible = false;
			}
			if (labelIdx == (int)UpdateStates.Update)
			{
				textBox2.Visible = false;
				progressBarUpdate.Value = 0;
				progressBarUpdate.Visible = true;
				labelUpdate.Visible = true;
				buttonBack.Enabled = false;
				buttonCancel.Enabled = false;
				labelUpdateResult.Visible = false;
				// Back from the Update page lands on ReadMe, which rebuilds the package and, with
				// no readme, falls through to Update again; that is why the button becomes
				// "Repeat".
				buttonBack.Text = "< Repeat";
				buttonCancel.Text = "Exit";

				// hier das Update machen !!!
				UpdateFW();
				buttonBack.Enabled = true;
				buttonCancel.Enabled = true;

			}
			else
			{
				buttonBack.Text = "< Back";
				buttonCancel.Text = "Cancel";
				progressBarUpdate.Visible = false;
				labelUpdate.Visible = false;
				labelUpdateResult.Visible = false;
			}
		}

		/// <summary>
		/// updates firmware on the device
		/// </summary>
		private void UpdateFW()
		{
			try
			{
				AppendText(textBox2, Color.Black, "Updating firmware" + Environment.NewLine + Environment.NewLine);

	
				// The package is checked for validity and a supported device type before any
				// device is contacted.
				if (!fwUpdatePkg.Valid)
				{
					throw new Exception("Manipulated firmware package detected!");
				}
				if ((fwUpdatePkg.DeviceType != "RFprobe") && 
					(fwUpdatePkg.DeviceType != "RadMan_2") &&
					(fwUpdatePkg.DeviceType != "LNBAntenna"))
				{
					throw new Exception("Firmware package is not supported!");
				}

				// FW Updater Instanz holen
				fwUpdater = new Jalvanor.UpdateTools.FWupdater();
				applet = new Jalvanor.UpdateTools.Applet();

				// RadMan_2 packages keep this default name; only RFprobe also switches on the TLV
				// command interface.
				string expectedFWName = "RadMan 2";
				if (fwUpdatePkg.DeviceType == "RFprobe")
				{	
					fwUpdater.tlvCommandInterface = true;
					expectedFWName = "RF-Probe";
				}
				if (fwUpdatePkg.DeviceType == "LNBAntenna")
				{
					expectedFWName = "LNBAntenna";
				}

				progressBarUpdate.Value = 10;
				// BL Version ermitteln und testen, ob sie zum FW Update geeignet ist
				string blVersion = String.Empty;
				try
				{
					fwUpdater.ClearDeviceRXbuffer();
					// If this read fails with FwUpdaterError, the minimum bootloader check is
					// skipped entirely.
					blVersion = fwUpdater.Read_BL();

					//						BL,COMP_01,V1.6.2008-09-26,LNBAntenna,PNr,012345678,SNr,000001
					char[] delimiterChars = { ',', ';' };
					string[] blInfo = blVersion.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
					// The version is the third field; a reply with fewer fields throws
					// IndexOutOfRangeException, which is not FwUpdaterError and so aborts the
					// update.
					string version = blInfo[2];

					// For the sample line, version is "V1.6.2008-09-26"; cutting at '-' and
					// blanking the V gives " 1.6.2008", and the appended ".0" makes it 1.6.2008.0.
					System.Version deviceBlVersion = new Version(version.Split('-')[0].Replace('V', ' ') + ".0");	//Monat und Tag des Datums abschneiden; die device bl version hat keine dotted-revison --> deshalb + ".0"
					if (deviceBlVersion.CompareTo(fwUpdatePkg.FWUpdaterVersion) < 0)
					{
						throw new Exception("Invalid BL Version " + version + " should minimun: V" + fwUpdatePkg.FWUpdaterVersion.ToString(3) + " )");
					}
				}
				catch (Jalvanor.UpdateTools.FwUpdaterError)						// dann ist bestimmt gerade die App gestartet! -->
				{
					// keine Aktion
				}

				string fwInfo = String.Empty;
				try
				{
					fwInfo = fwUpdater.Read_V();
				}
				catch (Jalvanor.UpdateTools.FwUpdaterError)						// dann ist das Gerät im BL Mode!
				{
				}

				progressBarUpdate.Value = 20;

				// If Read_V failed, fwInfo stays empty, nothing matches, and the device is taken
				// to be in the bootloader already, so no boot switch is sent.
				if (fwInfo.ToUpper().Contains(expectedFWName.ToUpper()))					//					FW COMP_01,RadMan 2,V1.12.2008-09-04,PNr,056158715,SNr,000056,Flash,02,
				{
					// ein bedienbares Feld gefunden ==> in den Bootmode schalten!
					char[] delimiterChars = { ',', ';' };
					// For the sample line, index 2 is "V1.12.2008-09-04", the firmware version
					// shown in the log.
					string[] fwInfoParts = fwInfo.Split(delimiterChars);
					AppendText(textBox2, Color.Black, "FW " + fwInfoParts[2] + " detected --> Starting updating sequence!" + Environment.NewLine);

					fwUpdater.Send_BOOT();

					System.Threading.Thread.Sleep(3000);

					// Connect and set_normal_mode must follow Send_BOOT and the 3 s pause, since
					// the connection is made again after the boot command.
					fwUpdater.Connect();
					fwUpdater.set_normal_mode();		// immer in den normalen Mode schalten!
				}
				progressBarUpdate.Value = 30;

				fwInfo = fwUpdater.get_version_jalvanor();

				AppendText(textBox2, Color.Black, "BL " + fwInfo + " detected!" + Environment.NewLine + Environment.NewLine); 

				// FWUpdater Boot Image Upload /////
				AppendText(textBox2, Color.Black, "Upload Applet: " + fwUpdatePkg.FWUpdaterFilename1 + Environment.NewLine);
				// Forces a repaint of the log, because the blocked message loop would otherwise
				// not show progress until the update ends.
				textBox2.Update();
				applet.uploadAppletBinary(fwUpdater, fwUpdatePkg.msFWUpdater1);

				AppendText(textBox2, Color.Green, "  Upload Successful!" + Environment.NewLine + Environment.NewLine);
				textBox2.Update();
				progressBarUpdate.Value = 50;

				// Firmware programmierung //////////////
				AppendText(textBox2, Color.Black, "Programming File: " + fwUpdatePkg.FirmwareFilename + Environment.NewLine);
				textBox2.Update();
				// Programming and verification both use offset 0, and they must match for the
				// verify to check the written image.
				applet.programFile(fwUpdater, fwUpdatePkg.msFirmware, 0u);

				AppendText(textBox2, Color.Green, "  Programming Successful!" + Environment.NewLine + Environment.NewLine);
				textBox2.Update();
				System.Threading.Thread.Sleep(500);
				progressBarUpdate.Value = 70;
				
				// Flash Checksum überprüfen ///////////
				AppendText(textBox2, Color.Black, "Verify File: " + fwUpdatePkg.FirmwareFilename + Environment.NewLine);
				textBox2.Update();
				applet.verifyFile(fwUpdater, fwUpdatePkg.msFirmware, 0u);

				AppendText(textBox2, Color.Green, "  Verify Successful!" + Environment.NewLine + Environment.NewLine);
				textBox2.Update();

				/******* Reset Device **********/
				AppendText(textBox2, Color.Black, "Restart Device!" + Environment.NewLine);
				textBox2.Update();
				progressBarUpdate.Value = 90;

				fwUpdater.Reset_Device();
				progressBarUpdate.Value = 100;
				AppendText(textBox2, Color.Green, "  Successful!" + Environment.NewLine + Environment.NewLine);

				labelUpdateResult.Text = "Update was successful!";
				labelUpdateResult.Visible = true;
				labelUpdateResult.ForeColor = Color.Black;
			}
			catch (Exception ex)
			{
				if (fwUpdater != null)
				{
					fwUpdater.Disconnect();				// nur bei Verbindung machen!
				}
				labelUpdateResult.ForeColor = Color.Red;
				labelUpdateResult.Text = "Error: " + ex.Message;
				labelUpdateResult.Visible = true;
				AppendText(textBox2, Color.Red, "  ERROR: " + ex.Message + Environment.NewLine);
			}
			// Reached on success as well, so the device is disconnected however the update ends.
			if (fwUpdater != null)
			{
				fwUpdater.Disconnect();				// nur bei Verbindung machen!
			}
		}

		/// <summary>
		/// AppendText() method for the RichTextBox object prints messages at the end of the updating process  
		/// </summary>
		/// <param name="box">RichTextBox object</param>
		/// <param name="color">color in which the text is printed</param>
		/// <param name="text">text message</param>
		private void AppendText(RichTextBox box, Color color, string text)
		{
			int start = box.TextLength;
			box.AppendText(text);
			int end = box.TextLength;

			// Textbox may transform chars, so (end-start) != text.Length
			box.Select(start, end - start);
			box.SelectionColor = color;

			// could set box.SelectionBackColor, box.SelectionFont too.
			box.SelectionLength = 0; // clear
		}

		/// <summary>
		/// handler for the cancel button click event
		/// </summary>
		/// <param name="sender">sender</param>
		/// <param name="e">EventArgs</param>
		private void Cancel_Click(object sender, EventArgs e)
		{
			Application.Exit();
		}

		/// <summary>
		/// handler for the next button click event. Switches to the next window
		/// </summary>
		/// <param name="sender">sender</param>
		/// <param name="e">EventArgs</param>
		private void Next_Click(object sender, EventArgs e)
		{
			// Clamped so labelIdx never passes the last page.
			if (labelIdx < (data.Length - 1))
			{
				labelIdx++;
			}
			updateLabels();
		}

		/// <summary>
		/// handler for the previous (back) button click event. Switches to the previous (back) window
		/// </summary>
		/// <param name="sender">sender</param>
		/// <param name="e">EventArgs</param>
		private void back_Click(object sender, EventArgs e)
		{
			// Clamped so labelIdx never goes below the first page.
			if (labelIdx > 0)
			{
				labelIdx--;
			}
			updateLabels();
		}

		/// <summary>
		/// handler for the file browser button click event
		/// </summary>
		/// <param name="sender">sender</param>
		/// <param name="e">EventArgs</param>
		private void buttonBrowse_Click(object sender, EventArgs e)
		{
			using (OpenFileDialog openFileDialog = new OpenFileDialog())
			{
				openFileDialog.InitialDirectory = Directory.GetCurrentDirectory();
				openFileDialog.FileName = textBoxFileName.Text;
				openFileDialog.Filter = "Jalvanor FW files (*.nfw)|*.nfw";
				openFileDialog.RestoreDirectory = true;

				if (openFileDialog.ShowDialog() == DialogResult.OK)
				{
					// handle file opening
					textBoxFileName.Text = openFileDialog.FileName;
					textBoxFileName.SelectionStart = (textBoxFileName.Text.Length + 1);
					data[(int)UpdateStates.ReadMe].text = "No Readme file found";
					updateLabels();
				}
			}
		}

		/// <summary>
		/// handler for the checkbox-changed event
		/// </summary>
		/// <param name="sender">sender</param>
		/// <param name="e">EventArgs</param>
		private void checkBoxReadInfo_CheckedChanged(object sender, EventArgs e)
		{
			updateLabels();
		}

		/// <summary>
		/// handler for the textbox selection changed event
		/// </summary>
		/// <param name="sender">sender</param>
		/// <param name="e">EventArgs</param>
		private void textBox2_SelectionChanged(object sender, EventArgs e)
		{
			// prevent tinkering in edit box
			textBox2.SelectionLength = 0;
			// Keeps the caret at the end so new log text appended by AppendText lands after the
			// existing text.
			if (textBox2.SelectionStart != textBox2.TextLength)
			{
				textBox2.SelectionStart = textBox2.TextLength;
			}
		}
	}

	/// <summary>
	/// implements firmware package checksum
	/// </summary>
	public static class CUpdatePacketChecksum
	{
		/// <summary>
		/// default key P	size 1024 Bits (placeholder, insert the real 128-byte value)
		/// </summary>
		public static byte[] Key_P = new byte[128];

		/// <summary>
		/// Key Q (placeholder, insert the real 20-byte value)
		/// </summary>
		public static byte[] Key_Q = new byte[20];


		/// <summary>
		/// Key G (placeholder, insert the real 128-byte value)
		/// </summary>
		public static byte[] Key_G = new byte[128];


		/// <summary>
		/// Key Y (placeholder, insert the real 128-byte value)
		/// </summary>
		public static byte[] Key_Y = new byte[128];

		/// <summary>
		/// Calculates hash sum from input streams
		/// </summary>
		/// <param name="PacketName">package name</param>
		/// <param name="FWUpdater1">FWUpdater1 memory stream (null means the not applicable)</param>
		/// <param name="FWUpdater2">FWUpdater2 memory stream (null means the not applicable)</param>
		/// <param name="Firmware">firmware memory stream (null means the not applicable)</param>
		/// <param name="Readme">readme memory stream (null means the not applicable)</param>
		/// <returns>hash sum</returns>
		public static byte[] CalcChecksum(string PacketName, Stream FWUpdater1, Stream FWUpdater2, Stream Firmware, Stream Readme)
		{
			// Initial capacity is 2 MiB (2 * 1024 * 1024 = 2097152); the stream grows if the parts
			// are larger.
			MemoryStream buf = new MemoryStream(2097152);

			BinaryWriter bw = new BinaryWriter(buf, Encoding.Unicode);

			// All streams are rewound before reading so the hash always covers each stream from
			// its start.
			if (FWUpdater1 != null)
				FWUpdater1.Seek(0, SeekOrigin.Begin);
			if (FWUpdater2 != null)
				FWUpdater2.Seek(0, SeekOrigin.Begin);
			if (Firmware != null)
				Firmware.Seek(0, SeekOrigin.Begin);
			if (Readme != null)
				Readme.Seek(0, SeekOrigin.Begin);

			int bytes;
			// The parts are concatenated in a fixed order, FWUpdater1, FWUpdater2, Firmware,
			// Readme; changing the order changes the digest.
			if (FWUpdater1 != null)
			{
				bytes = FWUpdater1.ReadByte();
				while (bytes > 0)
				{
					buf.WriteByte((byte)bytes);
					bytes = FWUpdater1.ReadByte();
				}
			}
			else
			{
				// An absent stream adds a fixed five-byte marker instead, so a missing part still
				// changes the digest.
				buf.Write(new byte[] { 0x05, 0x06, 0x01, 0x02, 0x02 }, 0, 5);
			}
			if (FWUpdater2 != null)
			{
				bytes = FWUpdater2.ReadByte();
				while (bytes > 0)
				{
					buf.WriteByte((byte)bytes);
					bytes = FWUpdater2.ReadByte();
				}
			}
			else
			{
				buf.Write(new byte[] { 0x03, 0x03, 0x01, 0x02, 0x02 }, 0, 5);
			}

			if (Firmware != null)
			{
				bytes = Firmware.ReadByte();
				while (bytes > 0)
				{
					buf.WriteByte((byte)bytes);
					bytes = Firmware.ReadByte();
				}
			}
			else
			{
				buf.Write(new byte[] { 0x00, 0x00, 0x08, 0x08, 0x00 }, 0, 5);
			}
			if (Readme != null)
			{
				bytes = Readme.ReadByte();
				while (bytes > 0)
				{
					buf.WriteByte((byte)bytes);
					bytes = Readme.ReadByte();
				}
			}
			else
			{
				buf.Write(new byte[] { 0x09, 0x09, 0x02, 0x09, 0x09 }, 0, 5);
			}

			// Streams are rewound again so callers can read them from the start after hashing.
			if (FWUpdater1 != null)
				FWUpdater1.Seek(0, SeekOrigin.Begin);
			if (FWUpdater2 != null)
				FWUpdater2.Seek(0, SeekOrigin.Begin);
			if (Firmware != null)
				Firmware.Seek(0, SeekOrigin.Begin);
			if (Readme != null)
				Readme.Seek(0, SeekOrigin.Begin);

			SHA1Managed sha = new SHA1Managed();

			// Writing left buf at its end, and ComputeHash reads from the current position, so it
			// must be rewound first.
			buf.Seek(0, SeekOrigin.Begin);
			byte[] hash = sha.ComputeHash(buf);

			sha.Clear();

			return hash;
		}
		/// <summary>
		/// Verifies signed checksum
		/// </summary>
		/// <param name="PacketName">package name</param>
		/// <param name="FWUpdater1">FWUpdater1 memory stream (null means the not applicable)</param>
		/// <param name="FWUpdater2">FWUpdater2 memory stream (null means the not applicable)</param>
		/// <param name="Firmware">firmware memory stream (null means the not applicable)</param>
		/// <param name="Readme">readme memory stream (null means the not applicable)</param>
		/// <param name="SignedChecksum">signed checksum</param>
		/// <returns></returns>
		public static bool VerifySignedChecksum(string PacketName, Stream FWUpdater1, Stream FWUpdater2, Stream Firmware, Stream Readme, string SignedChecksum)
		{
			byte[] Checksum = CalcChecksum(PacketName, FWUpdater1, FWUpdater2, Firmware, Readme);

			DSACryptoServiceProvider dsa = new DSACryptoServiceProvider(1024);
			DSAParameters keyInfo = new DSAParameters();
			keyInfo.P = Key_P;
			keyInfo.Q = Key_Q;
			keyInfo.G = Key_G;
			keyInfo.Y = Key_Y;
			dsa.ImportParameters(keyInfo);

			// The checksum is a SHA-1 digest, so the signature is checked against the SHA-1 OID.
			string oid = CryptoConfig.MapNameToOID("SHA1");

			// A SignedChecksum that is not valid Base64 makes Convert.FromBase64String throw
			// FormatException rather than return false.
			bool myResults = dsa.VerifyHash(Checksum, oid, Convert.FromBase64String(SignedChecksum));

			dsa.Clear();

			return myResults;
		}
	}
}
