/*
 * Runs custom setup steps when a package is installed and writes the outcome of each one to a log
 * file in the target folder. Install reads the TargetFolder and MsiFolder parameters and adds a
 * firewall exception through netsh. It then checks the IO libraries version in the registry and
 * shows InstallDialog if that version is missing or too old. Next it copies customization folders
 * from beside the package into the application folder, imports .reg files through InstallRegkeys,
 * and creates an all-users startup shortcut. Each step catches and logs its own exceptions so
 * later steps still run, and base.Install is called only once the log has been closed.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
namespace InterceptorInstallActions
{
	/// <summary>
	/// RunInstaller(true) lets installer tooling find this class and call Install and Uninstall as
	/// custom actions.
	/// </summary>
	[RunInstaller(true)]
	public class InstallerActions : Installer
	{
		/// <summary>
		/// Designer container created by InitializeComponent and released in Dispose.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// The component container is released only on explicit disposal, not from a finalizer;
		/// base.Dispose runs in both cases.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion

		public InstallerActions()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Adds this installer to the given container before building its own component container;
		/// the container argument must not be null.
		/// </summary>
		public InstallerActions(System.ComponentModel.IContainer container)
		{
			///
			/// Required for Windows.Forms Class Composition Designer support
			///
			container.Add(this);
			InitializeComponent();
		}

		public override void Install(IDictionary stateSaver)
		{
            // appDir must end with a path separator, because names such as
            // "installcustomactions.log" and "Translator.exe" are appended to it directly rather
            // than combined.
            string appDir = this.Context.Parameters["TargetFolder"];
            string msiFolder = this.Context.Parameters["MsiFolder"];
            // A path with a leading backslash gets one more, so "\host\share" becomes
            // "\\host\share". A missing MsiFolder parameter throws here, before the log file
            // exists.
            if (msiFolder.StartsWith("\\")) msiFolder = "\\" + msiFolder;

			// File.CreateText replaces any log left by an earlier install, so the file only ever
			// holds the latest run.
			using(StreamWriter customActionLogFile = File.CreateText(appDir + "installcustomactions.log"))
			{
				try
				{
                    // Dump all of the input parameters to the Custom Action log
                    customActionLogFile.WriteLine("\n--- Custom Action Input Parameters ---");
                    // Records every parameter passed to the custom action, giving a baseline for
                    // diagnosing the later steps.
                    foreach (string paramName in this.Context.Parameters.Keys)
                    {
                        customActionLogFile.WriteLine(paramName + " = " +this.Context.Parameters[paramName]); 
                    }

                    // Use NETSH exec to add firewall rule for allowed app
                    customActionLogFile.WriteLine("\n--- Creating Windows Firewall Exception for TranslatorFramework.exe ---");

                    // The program path is wrapped in quotes so spaces in appDir do not split the
                    // netsh argument; profile = CURRENT applies the rule only to the active
                    // firewall profile.
                    string args = @"firewall add allowedprogram program = """ 
                                        + appDir + @"Translator.exe"" name = ""Agilent Translator Framework"" mode = ENABLE profile = CURRENT";
                    customActionLogFile.WriteLine("AppDir: " + appDir);
                    customActionLogFile.WriteLine("netsh.exe " + args);

                    using (Process netshProcess = Process.Start("netsh.exe", args))
                    {
                        // Waits at most 10000 ms. ExitCode is read only when the process has
                        // exited, because reading it from a running process throws. "Exit success:
                        // False" means netsh was still running when the wait ended.
                        bool exited = netshProcess.WaitForExit(10000);
                        if (exited) customActionLogFile.WriteLine("Exit code: " + netshProcess.ExitCode);
                        customActionLogFile.WriteLine("Exit success: " + exited);
                    }
                }
                catch (Exception e)
                {
                    customActionLogFile.WriteLine("!!! Error attempting to create firewall exception: " + e.Message);
                }

                try
                {
                    customActionLogFile.WriteLine("\n--- Checking Agilent IO Libraries Version ---");
                    // OpenSubKey returns null when the key is absent, which the first branch below
                    // handles.
                    RegistryKey k = Registry.LocalMachine.OpenSubKey("Software\\Agilent\\IO Libraries Suite\\CurrentVersion");
                    string errors = "";
                    // A missing key and a key without a CurrentVersion value both produce the same
                    // not-installed message.
                    if (k == null)
                    {
                        errors = "Agilent IO Libraries software is not installed.";
                    }
                    else if (k.GetValue("CurrentVersion") == null)
                    {
                        errors = "Agilent IO Libraries software is not installed.";
                    }
                    else
                    {
                        string version = k.GetValue("CurrentVersion").ToString();
                        customActionLogFile.WriteLine("   IO Libs Version: " + version);

                        string[] versionParts = version.Split('.');
                        if (versionParts.Length > 0)
                        {
                            int major = -1;
                            // The major version is the text before the first dot; "14.2.1234"
                            // gives 14 and triggers the error. Unparsable text makes TryParse set
                            // major to 0, so it is also treated as too old.
                            Int32.TryParse(versionParts[0], out major);
                            if (major < 15)
                            {
                                errors = "A newer version of Agilent IO Libraries is required.  Installed version is " + version + ".";
                            }
                        }
                    }
                    // The key is closed on every path that opened it, before any dialog is shown.
                    if (k != null) k.Close();

                    // The dialog appears only when a problem was found; ShowDialog blocks the
                    // install until the user closes it.
                    if (!String.IsNullOrEmpty(errors))
                    {
                        customActionLogFile.WriteLine(errors);

                        InstallDialog iom = new InstallDialog();
                        iom.SetText(
                            "IO Libraries Install Required",
                            "Install Agilent IO Libraries prior to using the Translator Framework." + Environment.NewLine
                            + errors + Environment.NewLine + Environment.NewLine
                            + "http://iosuite.example/find/iosuitedownload",

                            "http://iosuite.example/find/iosuitedownload");
                        iom.ShowDialog();
                        // A form shown with ShowDialog is not disposed when it closes, so it is
                        // disposed explicitly here.
                        iom.Dispose();

                    }
                }
                catch (Exception e)
                {
                    customActionLogFile.WriteLine("!!! Error attempting to check IO Libraries version: " + e.Message);
                }
         
				
                customActionLogFile.WriteLine("\n--- Customizing Installation ---");

                // The folder may not exist because the package is on a network share this account
                // cannot reach, or for any other reason. In either case the fixed local folder
                // below is used instead.
                if (!Directory.Exists(msiFolder))
                {
                    string message = "!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!" + Environment.NewLine
                         + "!!!! Installer Customization Error !!!!!" + Environment.NewLine
                         + "!!!!   -Customizations can only be applied when the installer is run from a local drive" + Environment.NewLine
                         + "!!!!   -msi location is currently being executed from: " + msiFolder + Environment.NewLine
                         + "!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!";

                    customActionLogFile.WriteLine(message);

                    message = "Since this install package is being run from a network path, it cannot access any of the customization folders contained in "
                                + msiFolder + "(Modules, Registry, Startup, IOAdaptors, or Config) because this part of the installer runs under the system account instead of the interactive account and the login credentials do not exist."
                                + "\r\n\r\nTo correct this problem, copy the customization folders from " + msiFolder
                                    + " to C:\\temp\\TranslatorInstall and press OK to proceed.";
                    // Blocks until dismissed. The fallback folder is used whether or not it now
                    // exists; if it is absent, each copy step logs that its source is missing and
                    // skips it.
                    MessageBox.Show(message, "Translator Framework Customizations");
                    msiFolder = "C:\\temp\\TranslatorInstall";
                }

                // Each step has its own catch. This outer catch takes anything thrown between
                // them, such as Path.Combine rejecting a malformed msiFolder.
                try
                {
                    // Copy any customization folders to the 3 main places that we want to support:
                    // System Modules, RegKeys, and StartUpModules
                    try
                    {
                        // Top-level files in Modules go to appDir\Modules; the target folder is
                        // created even when there is nothing to copy.
                        CopyFolderContents(Path.Combine(msiFolder, "Modules"), Path.Combine(appDir, "Modules"), customActionLogFile);
                    }
                    catch (Exception e)
                    {
                        customActionLogFile.WriteLine("!!! Error attempting to copy custom modules: " + e.Message);
                    }

                    // Explicit copy of IOAdaptors separate from Modules copy since this folder
                    // may or may not exist
                    try
                    {
                        CopyFolderContents(Path.Combine(msiFolder, "IOAdaptors"), Path.Combine(appDir, "IOAdaptors"), customActionLogFile);
                    }
                    catch (Exception e)
                    {
                        customActionLogFile.WriteLine("!!! Error attempting to copy custom IOAdaptor: " + e.Message);
                    }

                    try
                    {
                        // Config files go straight into appDir, not a subfolder, so they replace
                        // installed files of the same name.
                        CopyFolderContents(Path.Combine(msiFolder, "Config"), appDir, customActionLogFile);
                    }
                    catch (Exception e)
                    {
                        customActionLogFile.WriteLine("!!! Error attempting to copy custom config files: " + e.Message);
                    }

                    try
                    {
                        // InstallRegkeys stops at its first failing file and rethrows; that
                        // failure is logged here and the shortcut step still runs.
                        InstallRegkeys(Path.Combine(msiFolder, "Registry"), customActionLogFile);
                    }
                    catch (Exception e)
                    {
                        customActionLogFile.WriteLine("!!! Error attempting to install custom regkeys: " + e.Message);
                    }

                    try
                    {
                        // Create startup shortcut for all users
                        string cmdLineArgFile = Path.Combine(msiFolder, @"Startup\CmdLineArgs.txt");
                        // The shortcut is created only when this file exists; its whole content
                        // becomes the shortcut's command-line arguments.
                        if (File.Exists(cmdLineArgFile))
                        {
                            using (ShellLink shellLink = new ShellLink())
                            {
                                string args = "";
                                try
                                {
                                    // If reading fails, args stays empty and the shortcut is still
                                    // created, just without arguments.
                                    args = File.ReadAllText(cmdLineArgFile);
                                }
                                catch (Exception e)
                                {
                                    customActionLogFile.WriteLine("Error reading command line arguments from file (" + cmdLineArgFile + "): " + e.Message);
                                }

                                shellLink.Target = Path.Combine(appDir, "Translator.exe");
                                shellLink.Arguments = args;
                                shellLink.Description = "Start the Agilent Translator Framework";
                                shellLink.WorkingDirectory = appDir;
                                shellLink.DisplayMode = ShellLink.LinkDisplayMode.edmNormal;

                                // The current user's startup folder is only logged for diagnosis;
                                // the shortcut goes to the all-users folder below.
                                DirectoryInfo currUser = new DirectoryInfo(System.Environment.GetFolderPath(Environment.SpecialFolder.Startup));
                                customActionLogFile.WriteLine("Startup folder for Current User: " + currUser.FullName);

                                // the AllUsers startup folder, whatever the profile layout or the account we run under.
                                // expect to be seeing something like C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Startup

                                string AllUsersStartup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
                                customActionLogFile.WriteLine("Startup folder for All Users: " + AllUsersStartup);

                                string shortcutPath = Path.Combine(AllUsersStartup, "Agilent Translator Framework.lnk");
                                customActionLogFile.WriteLine("Startup shortcut link path: " + shortcutPath);

                                shellLink.Save(shortcutPath);
                                customActionLogFile.WriteLine(" Created shortcut: " + shellLink.Target + " " + shellLink.Arguments);
                            }
                        }
                        else
                        {
                            customActionLogFile.WriteLine(" No shortcut created.  Arg file did not exist: " + cmdLineArgFile);
                        }
                    }
                    catch (Exception e)
                    {
                        customActionLogFile.WriteLine("!!! Error attempting to create startup shortcut: " + e.Message);
                    }
                }
                catch (Exception e)
                {
                    customActionLogFile.WriteLine("!!! Error during customization: " + e.Message);
                }

				try
				{
					customActionLogFile.WriteLine("--- Custom Actions Complete ---");
					customActionLogFile.WriteLine("");
					// Parameters that are missing come back null and print as empty text after the
					// labels.
					string appVer = this.Context.Parameters["AppVer"];
					string appId = this.Context.Parameters["ProductCode"];

					customActionLogFile.WriteLine("Version: "+appVer );
					customActionLogFile.WriteLine("ProductId: "+appId);

					// These values record which process and account ran the custom action, which
					// matters when running under the system account.
					customActionLogFile.WriteLine("Executable Path: " + Application.ExecutablePath);
					customActionLogFile.WriteLine("Current Dir: " + Environment.CurrentDirectory);
					customActionLogFile.WriteLine("Command Line: " + Environment.CommandLine);
					customActionLogFile.WriteLine("Username: " + Environment.UserName);
					customActionLogFile.WriteLine("User Interactive: " + Environment.UserInteractive);
					customActionLogFile.WriteLine("UserDomainName: " + Environment.UserDomainName);
				}
				catch (Exception e)
				{
					customActionLogFile.WriteLine("!!! Error reporting details: " + e.Message);
				}
			} 
			// Runs after the using block has closed the log, so the base installer starts only
			// once every custom step has finished.
			base.Install(stateSaver);
		}

		/// <summary>
		/// Imports each file in regFolder with reg.exe, in the order Directory.GetFiles returns
		/// them, and does nothing if the folder is missing. Subfolders are not searched.
		/// </summary>
		private void InstallRegkeys(string regFolder, StreamWriter customActionLogFile)
		{
			if (Directory.Exists(regFolder))
			{
				string[] regfiles = Directory.GetFiles(regFolder);
				foreach (string regfile in regfiles)
				{
					try
					{
						customActionLogFile.WriteLine("   Installing reg file: " + regfile);
						// WaitForExit has no timeout here, so a reg.exe that hangs blocks the
						// install. A non-zero exit code is logged but not treated as a failure.
						using (Process regProcess = Process.Start("reg.exe", "IMPORT \"" + regfile + "\""))
						{
							regProcess.WaitForExit();
							customActionLogFile.WriteLine("   Exit code: " + regProcess.ExitCode);
						}
					}
					catch (Exception e)
					{
						customActionLogFile.WriteLine(e.Message + ": " + regfile);
						// Only an exception from starting or waiting on reg.exe gets here.
						// Wrapping and rethrowing it ends the loop, so the remaining files are not
						// imported.
						throw new ApplicationException("!!! Failed to install registry key file: " + regfile, e);
					}
				}
			}
		}

		/// <summary>
		/// Copies only the top-level files of srcFolder into targetFolder, replacing same-named
		/// files; subfolders are not copied. The target folder is created before the source is
		/// checked, so it exists even when the source is missing.
		/// </summary>
		private static void CopyFolderContents(string srcFolder, string targetFolder, StreamWriter customActionLogFile)
		{			
            customActionLogFile.WriteLine(" COPY: " + srcFolder + " ==> " + targetFolder);

            // Create target folder if it does not exist
			if (!Directory.Exists(targetFolder))
			{
                customActionLogFile.WriteLine("   Creating Folder: " + targetFolder);
				Directory.CreateDirectory(targetFolder);
			}

            if (Directory.Exists(srcFolder))
            {
                string[] files = Directory.GetFiles(srcFolder);
                foreach (string file in files)
                {
                    string fileName = Path.GetFileName(file);

                    customActionLogFile.WriteLine("   Copying file: " + file);
                    string targetFile = Path.Combine(targetFolder, fileName);
                    try
                    {
                        // Attributes are reset first so a read-only target can be deleted. The
                        // delete is needed because File.Copy below is called without overwrite and
                        // throws if the target still exists.
                        if (File.Exists(targetFile))
                        {
                            try
                            {
                                File.SetAttributes(targetFile, FileAttributes.Normal);
                            }
                            catch (Exception e)
                            {
                                customActionLogFile.WriteLine("Failed to set attributes to normal on " + targetFile + ". Error: " + e.Message);
                            }
                            try
                            {
                                File.Delete(targetFile);
                            }
                            catch (Exception e)
                            {
                                customActionLogFile.WriteLine("Failed to delete existing file prior to overwrite on " + targetFile + ". Error: " + e.Message);
                            }
                        }

                        // If the delete failed, this throws. The error is logged for this file and
                        // the loop moves on to the next one.
                        File.Copy(file, targetFile);
                    }
                    catch (Exception e)
                    {
                        customActionLogFile.WriteLine("!!! Failed to copy file: " + e.Message + ": " + file);
                    }
                }
            }
            else
            {
                customActionLogFile.WriteLine("   Skipping folder copy.  Source folder does not exist: " + srcFolder);
            }
        }

        /// <summary>
        /// Adds no steps of its own; the files, registry values and shortcut created by Install are
        /// left to the base installer.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
        }

        /// <summary>
        /// Builds one message listing every context parameter as key and value, under a "From"
        /// heading naming the caller, and shows it in a message box. With no parameters only the
        /// heading appears.
        /// </summary>
        private void ShowContext(string where)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("From " + where + "\n");
            if (this.Context.Parameters.Count > 0)
            {
                foreach (string key in this.Context.Parameters.Keys)
                { 
                    sb.AppendFormat("String={0} Value= {1}\n" , key, this.Context.Parameters[key]);
                }

            }
            MessageBox.Show(sb.ToString());
        }

	}

    /// <summary>
    /// Generic dialog to display some message to the user.  Plain text only but support single link.
    /// </summary>
    public class InstallDialog : Form
    {
        private System.ComponentModel.IContainer components;
        private TextBox txtMessage;
        private Button btnOk;
        /// <summary>
        /// The link text is both what is shown and the target launched when it is clicked.
        /// </summary>
        private LinkLabel lnkUrl;

        /// <summary>
        /// Disposes of the components.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// </summary>
        private void InitializeComponent()
        {
            this.txtMessage = new System.Windows.Forms.TextBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.lnkUrl = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // txtMessage
            // 
            this.txtMessage.Location = new System.Drawing.Point(14, 10);
            this.txtMessage.Multiline = true;
            this.txtMessage.Name = "txtMessage";
            this.txtMessage.ReadOnly = true;
            this.txtMessage.Size = new System.Drawing.Size(500, 268);
            this.txtMessage.TabIndex = 0;
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(417, 284);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(97, 36);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "&OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // lnkUrl
            // 
            this.lnkUrl.AutoSize = true;
            this.lnkUrl.Location = new System.Drawing.Point(12, 296);
            this.lnkUrl.Name = "lnkUrl";
            this.lnkUrl.Size = new System.Drawing.Size(83, 13);
            this.lnkUrl.TabIndex = 2;
            this.lnkUrl.TabStop = true;
            this.lnkUrl.Text = "[Link goes here]";
            this.lnkUrl.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkUrl_LinkClicked);
            // 
            // InstallDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(526, 331);
            this.ControlBox = false;
            this.Controls.Add(this.lnkUrl);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.txtMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "InstallDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "InstallDialog";
            this.Load += new System.EventHandler(this.InstallDialog_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Default initialization
        /// </summary>
        public InstallDialog()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Called to set message and title of form just before it is opened modally.
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="url"></param>
        public void SetText(string title, string message, string url)
        {
            // Called before ShowDialog: title becomes the window caption, message fills the
            // read-only text box, and url replaces the link's placeholder text.
            this.Text = title;
            this.txtMessage.Text = message;
            this.lnkUrl.Text = url;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // Closing ends the modal ShowDialog call; the form has ControlBox set to false, so it
            // has no caption close button.
            this.Close();
        }

        private void InstallDialog_Load(object sender, EventArgs e)
        {
            // Raises the dialog above other windows and gives it focus as it opens.
            BringToFront();
            Focus();
        }

        #region Launch Help/URL Button

        private void lnkUrl_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Process.Start with a URL string hands it to the shell, which opens it in the default
            // handler for that scheme.
            System.Diagnostics.Process.Start(lnkUrl.Text);
        }

        #endregion
    }
}
