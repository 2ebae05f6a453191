// Stand-in for the Windows shell's shortcut object wrapper, which no registry serves.
// It keeps the members that InstallerActions calls and writes the shortcut itself,
// in the Shell Link binary file format (MS-SHLLINK).
using System;
using System.IO;
using System.Text;

namespace InterceptorInstallActions
{
	public class ShellLink : IDisposable
	{
		public enum LinkDisplayMode : uint
		{
			edmNormal = 1
		}

		public string Target { get; set; } = "";
		public string Arguments { get; set; } = "";
		public string Description { get; set; } = "";
		public string WorkingDirectory { get; set; } = "";
		public LinkDisplayMode DisplayMode { get; set; } = LinkDisplayMode.edmNormal;

		public void Dispose()
		{
		}

		public void Save(string linkFile)
		{
			const uint HasLinkInfo = 0x02, HasName = 0x04, HasWorkingDir = 0x10, HasArguments = 0x20, IsUnicode = 0x80;
			using (BinaryWriter w = new BinaryWriter(File.Create(linkFile)))
			{
				// ShellLinkHeader
				w.Write(0x4C);
				w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
				w.Write(HasLinkInfo | HasName | HasWorkingDir | HasArguments | IsUnicode);
				w.Write(new byte[4 + 3 * 8 + 4 + 4]); // attributes, times, size, icon index
				w.Write((uint)DisplayMode);
				w.Write(new byte[2 + 2 + 4 + 4]); // hot key, reserved

				// LinkInfo: a VolumeID with an empty label, then the local base path and an empty suffix
				byte[] basePath = Encoding.Default.GetBytes(Target + "\0");
				const int headerSize = 0x1C, volumeIdSize = 0x11;
				w.Write(headerSize + volumeIdSize + basePath.Length + 1);
				w.Write(headerSize);
				w.Write(1); // VolumeIDAndLocalBasePath
				w.Write(headerSize);
				w.Write(headerSize + volumeIdSize);
				w.Write(0);
				w.Write(headerSize + volumeIdSize + basePath.Length);
				w.Write(volumeIdSize);
				w.Write(3); // DRIVE_FIXED
				w.Write(0);
				w.Write(0x10);
				w.Write((byte)0);
				w.Write(basePath);
				w.Write((byte)0);

				// StringData, in the order the format sets
				foreach (string s in new string[] { Description, WorkingDirectory, Arguments })
				{
					w.Write((ushort)s.Length);
					w.Write(Encoding.Unicode.GetBytes(s));
				}
				w.Write(0); // TerminalBlock
			}
		}
	}
}
