/*
 * Drives InstallerActions.Install the way the installer host would, with temporary MsiFolder and
 * target folders, an IO Libraries version set in the registry and a WinForms timer that answers
 * any dialog, then checks the log file the install writes into the target folder. FullRun is an
 * xunit class fixture that performs one shared install, and most facts only read its results. The
 * theory and the missing-folder fact each run their own install into a fresh target. Each Install
 * call rewrites the same registry key and watches Application.OpenForms, so parallel test runs are
 * turned off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using InterceptorInstallActions;
using Microsoft.Win32;
using Xunit;

// The tests share the registry and Application.OpenForms.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InterceptorInstallActions.Tests
{
	public class InstallerActionsTests : IClassFixture<InstallerActionsTests.FullRun>
	{
		/// <summary>
		/// One install from a full MsiFolder (no IOAdaptors, no Startup) with IO Libraries 15 installed,
		/// onto a target that already holds a read-only file which Config replaces.
		/// </summary>
		public class FullRun
		{
			/// <summary>
			/// Target ends with a separator because the tests append file names to it directly, as
			/// in Target + "settings.xml".
			/// </summary>
			public string Msi = NewFolder(), Target = NewFolder() + Path.DirectorySeparatorChar, Log;
			public List<string> Dialogs = new List<string>();

			public FullRun()
			{
				foreach (string file in new[] { "Modules/a.dll", "Modules/b.dll", "Config/app.config", "Config/settings.xml", "Registry/one.reg", "Registry/two.reg" })
				{
					Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Msi, file)));
					File.WriteAllText(Path.Combine(Msi, file), "new " + file);
				}
				File.WriteAllText(Target + "settings.xml", "old");
				// Making the old file read-only means the Config copy only succeeds if it clears
				// the attribute; CopiesCustomizationsReplacingReadOnlyFiles checks the new text
				// arrived.
				File.SetAttributes(Target + "settings.xml", FileAttributes.ReadOnly);
				Log = Install(Msi, Target, "15.0.1", Dialogs);
			}
		}

		private readonly FullRun run;

		public InstallerActionsTests(FullRun run)
		{
			this.run = run;
		}

		private static string NewFolder()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		}

		/// <summary>
		/// The IO Libraries key that Install reads, taken from its own code.
		/// </summary>
		private static string IoLibrariesKey()
		{
			// Finds the key by scanning Install's IL rather than repeating the string, so the
			// tests follow the key Install really reads.
			MethodInfo install = typeof(InstallerActions).GetMethod("Install");
			byte[] il = install.GetMethodBody().GetILAsByteArray();
			for (int i = 0; i + 4 < il.Length; i++)
			{
				// An ldstr opcode (0x72) is followed by a four-byte metadata token, and a top byte
				// of 0x70 marks it as a user-string token that ResolveString accepts.
				if (il[i] == 0x72 && il[i + 4] == 0x70) // ldstr
				{
					string s = install.Module.ResolveString(BitConverter.ToInt32(il, i + 1));
					if (s.StartsWith("Software\\")) return s;
				}
			}
			throw new InvalidOperationException("Install reads no registry key");
		}

		/// <summary>
		/// Does the host's part and returns the log; each dialog that opens is noted in dialogs and its OK button pressed.
		/// </summary>
		private static string Install(string msiFolder, string target, string ioLibrariesVersion, List<string> dialogs)
		{
			string key = IoLibrariesKey();
			// Passing false means a missing key is not an error; with a null version the key stays
			// absent, which is the "not installed" case.
			Registry.LocalMachine.DeleteSubKeyTree(key, false);
			if (ioLibrariesVersion != null) Registry.LocalMachine.CreateSubKey(key).SetValue("CurrentVersion", ioLibrariesVersion);

			InstallerActions actions = new InstallerActions();
			actions.Context = new InstallContext();
			actions.Context.Parameters["TargetFolder"] = target;
			actions.Context.Parameters["MsiFolder"] = msiFolder;
			actions.Context.Parameters["AppVer"] = "2.5.1";
			actions.Context.Parameters["ProductCode"] = "{3F2504E0-4F89-11D3-9A0C-0305E82C3301}";

			// Remembers the last form clicked, so a form still open on a later tick is known to
			// have ignored its OK button.
			Form pressed = null;
			using (Timer timer = new Timer { Interval = 200 })
			{
				// A Windows Forms timer ticks on the UI thread's message loop, which keeps running
				// while a modal dialog is shown inside Install, so each tick can reach that
				// dialog.
				timer.Tick += delegate
				{
					foreach (Form form in Application.OpenForms)
					{
						if (form == pressed)
						{
							// Notes the failure and closes the form so the install cannot hang on
							// a dialog that ignores OK.
							dialogs.Add("OK did not close " + form.Text);
							form.Close();
							return;
						}
						pressed = form;
						// Records the title, then every control's text joined by "|", so a dialog
						// whose last control is the OK button ends in "|OK".
						dialogs.Add(form.Text + "|" + string.Join("|", form.Controls.Cast<Control>().Select(c => c.Text)));
						form.Controls.OfType<Button>().First().PerformClick();
						return;
					}
				};
				timer.Start();
				actions.Install(new Hashtable());
			}
			return File.ReadAllText(target + "installcustomactions.log");
		}

		[Fact]
		public void LogsEachInputParameterThenVersionAndProductId()
		{
			// Parameter names appear lowercased because InstallContext.Parameters is a
			// StringDictionary, which stores its keys in lowercase.
			Assert.Contains("targetfolder = " + run.Target + "\n", run.Log);
			Assert.Contains("msifolder = " + run.Msi + "\n", run.Log);
			Assert.Contains("appver = 2.5.1\n", run.Log);
			Assert.Contains("productcode = {3F2504E0-4F89-11D3-9A0C-0305E82C3301}\n", run.Log);
			Assert.Contains("Version: 2.5.1\nProductId: {3F2504E0-4F89-11D3-9A0C-0305E82C3301}\nExecutable Path: ", run.Log);
		}

		[Fact]
		public void AddsAFirewallExceptionForTheProgramInTargetFolder()
		{
			Assert.Contains("netsh.exe firewall add allowedprogram program = \"" + run.Target, run.Log);
			Assert.Contains("Exit code: 0\nExit success: True\n", run.Log);
		}

		[Fact]
		public void LogsTheIoLibrariesVersionWithoutADialog()
		{
			Assert.Contains("IO Libs Version: 15.0.1\n\n--- Customizing Installation ---", run.Log);
			Assert.Empty(run.Dialogs);
		}

		[Theory]
		[InlineData(null, "software is not installed.")]
		[InlineData("14.2", "Installed version is 14.2.")]
		public void MissingOrOldIoLibrariesShowTheDialogAndTheInstallGoesOn(string version, string reason)
		{
			// A fresh target keeps this run from touching the files FullRun's tests read.
			string target = NewFolder() + Path.DirectorySeparatorChar;
			List<string> dialogs = new List<string>();
			string log = Install(run.Msi, target, version, dialogs);

			Assert.Contains(reason + "\n\n--- Customizing Installation ---", log);
			string dialog = Assert.Single(dialogs);
			Assert.StartsWith("IO Libraries Install Required|", dialog);
			Assert.Contains(reason, dialog);
			Assert.Contains("|http://iosuite.example/find/iosuitedownload|", dialog);
			Assert.Contains("--- Custom Actions Complete ---", log);
		}

		[Fact]
		public void CopiesCustomizationsReplacingReadOnlyFiles()
		{
			Assert.Equal("new Modules/b.dll", File.ReadAllText(run.Target + "Modules/b.dll"));
			Assert.Equal("new Config/app.config", File.ReadAllText(run.Target + "app.config"));
			Assert.Equal("new Config/settings.xml", File.ReadAllText(run.Target + "settings.xml"));
			// The fixture's MsiFolder holds no IOAdaptors folder, so this skip message is expected
			// rather than a copy.
			Assert.Contains("Skipping folder copy.  Source folder does not exist: " + Path.Combine(run.Msi, "IOAdaptors"), run.Log);
			Assert.DoesNotContain("!!!", run.Log);
		}

		[Fact]
		public void ImportsEachRegistryFile()
		{
			Assert.Contains("Installing reg file: " + Path.Combine(run.Msi, "Registry", "one.reg"), run.Log);
			Assert.Contains("Installing reg file: " + Path.Combine(run.Msi, "Registry", "two.reg"), run.Log);
		}

		[Fact]
		public void CreatesNoShortcutWithoutCmdLineArgs()
		{
			Assert.Contains("No shortcut created.  Arg file did not exist: ", run.Log);
		}

		[Fact]
		public void MissingMsiFolderWarnsThenCopiesFromTheTempFolder()
		{
			string target = NewFolder() + Path.DirectorySeparatorChar;
			// The MsiFolder path is inside the new target but never created, so the install must
			// warn and fall back.
			string msi = Path.Combine(target, "not-there");
			List<string> dialogs = new List<string>();
			string log = Install(msi, target, "15.0", dialogs);

			Assert.Contains("!!!! Installer Customization Error !!!!!", log);
			Assert.EndsWith("|OK", Assert.Single(dialogs));
			Assert.Contains(" COPY: C:\\temp\\", log);
			// Confirms nothing was copied from the missing folder itself.
			Assert.DoesNotContain(msi + "/Modules", log);
		}
	}
}
