using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LNBAntennaUpdater.Tests
{
	/// <summary>
	/// Drives the wizard as a user does, in a working directory of its own.
	/// </summary>
	public class WizardTests : IDisposable
	{
		private readonly string oldDirectory = Directory.GetCurrentDirectory();
		/// <summary>
		/// A random name under temp gives each test an empty directory of its own.
		/// </summary>
		private readonly string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private Form1 form;

		public WizardTests()
		{
			Directory.CreateDirectory(directory);
			// The current directory is process-wide, which is why the assembly disables parallel
			// tests.
			Directory.SetCurrentDirectory(directory);
		}

		public void Dispose()
		{
			// form stays null when a test never opened the wizard.
			if (form != null)
			{
				form.Dispose();
			}
			// Restore first: the current directory cannot be deleted on Windows.
			Directory.SetCurrentDirectory(oldDirectory);
			Directory.Delete(directory, true);
		}

		private Form1 Open()
		{
			form = new Form1();
			form.Show();
			return form;
		}

		private T Get<T>(string name) where T : Control
		{
			// Find searches nested controls. Indexing [0] throws if no control has that name.
			return (T)form.Controls.Find(name, true)[0];
		}

		/// <summary>
		/// Opens the wizard with one package in the working directory and moves past file selection.
		/// </summary>
		private void OpenPastFileSelection(string readme)
		{
			PackageFile.Write(Path.Combine(directory, "LNBAntenna.nfw"), readme);
			Open();
			Next();
			// First past Attention to File Selection, then past File Selection itself.
			Next();
		}

		private string Headline { get { return Get<Label>("labelHeadline").Text; } }

		private void Next()
		{
			// Checking Enabled makes a disabled button fail the test instead of leaving the page
			// unchanged.
			Assert.True(Get<Button>("buttonNext").Enabled);
			Get<Button>("buttonNext").PerformClick();
		}

		[Fact]
		public void OpensOnAttentionAndMovesBetweenPages()
		{
			Open();
			Assert.Equal("Attention!", Headline);
			Assert.False(Get<Button>("buttonBack").Enabled);

			Next();
			Assert.Equal("File Selection", Headline);
			Assert.True(Get<Button>("buttonBack").Enabled);

			Get<Button>("buttonBack").PerformClick();
			Assert.Equal("Attention!", Headline);
			Assert.False(Get<Button>("buttonBack").Enabled);
		}

		[Fact]
		public void FileSelectionTakesTheOnlyPackageInTheWorkingDirectory()
		{
			Open();
			Next();
			// With no .nfw file present, the name stays empty and Next is disabled.
			Assert.Equal(string.Empty, Get<TextBox>("textBoxFileName").Text);
			Assert.False(Get<Button>("buttonNext").Enabled);
			// Disposed so that the next Open builds a fresh form, which looks for the package
			// again.
			form.Dispose();

			string file = PackageFile.Write(Path.Combine(directory, "LNBAntenna.nfw"));
			Open();
			Next();
			Assert.Equal(file, Get<TextBox>("textBoxFileName").Text);
			Assert.True(Get<Button>("buttonNext").Enabled);
		}

		[Fact]
		public void ReadmeMustBeConfirmedAndIsSkippedWithoutOne()
		{
			OpenPastFileSelection(@"{\rtf1\ansi Back up your settings first.\par}");
			Assert.Equal("Readme", Headline);
			Assert.Contains("Back up your settings first.", Get<RichTextBox>("textBox2").Text);
			Assert.False(Get<Button>("buttonNext").Enabled);
			Get<CheckBox>("checkBoxReadInfo").Checked = true;
			Assert.True(Get<Button>("buttonNext").Enabled);
			form.Dispose();

			// Without a readme, the wizard goes straight from file selection to the Update page.
			OpenPastFileSelection(null);
			Assert.Equal((int)Form1.UpdateStates.Update, form.labelIdx);
			Assert.True(Get<ProgressBar>("progressBarUpdate").Visible);
		}

		[Fact]
		public void UpdateRefusesAPackageWhoseSignatureFails()
		{
			OpenPastFileSelection(@"{\rtf1\ansi Read me.\par}");
			Get<CheckBox>("checkBoxReadInfo").Checked = true;
			Next();
			Label result = Get<Label>("labelUpdateResult");
			Assert.True(result.Visible);
			// The test package's signature never verifies, so the update must stop with this
			// message.
			Assert.Equal("Error: Manipulated firmware package detected!", result.Text);
		}

		[Fact]
		public void PackageReadsEachFieldAndTheExactBytesOfEachPart()
		{
			string file = PackageFile.Write(Path.Combine(directory, "p.nfw"), @"{\rtf1 x}");
			FwUpdatePackage package = new FwUpdatePackage(file);
			Assert.Equal("LNBAntenna", package.DeviceType);
			Assert.Equal(new Version(1, 6, 2), package.FWUpdaterVersion);
			Assert.Equal("applet.bin", package.FWUpdaterFilename1);
			Assert.Equal("LNBAntenna.s19", package.FirmwareFilename);
			Assert.Equal(PackageFile.Applet, package.msFWUpdater1.ToArray());
			Assert.Equal(PackageFile.Firmware, package.msFirmware.ToArray());
			Assert.Equal(@"{\rtf1 x}", System.Text.Encoding.ASCII.GetString(package.msReadme.ToArray()));
			// Valid is false because the signature check fails.
			Assert.False(package.Valid);

			// Writing again to the same path replaces the package with one that has no readme.
			Assert.Null(new FwUpdatePackage(PackageFile.Write(file)).msReadme);
		}
	}
}
