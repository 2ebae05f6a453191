using System.Collections;
using System.Configuration.Install;

namespace InterceptorInstallActions
{
	/// <summary>
	/// Does the installer host's part: puts each /Name=value argument into Context.Parameters
	/// and calls Install, or Uninstall when given /u.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			InstallerActions actions = new InstallerActions();
			actions.Context = new InstallContext();
			bool uninstall = false;
			foreach (string arg in args)
			{
				int equals = arg.IndexOf('=');
				if (arg == "/u")
					uninstall = true;
				else
					actions.Context.Parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
			}
			if (uninstall)
				actions.Uninstall(null);
			else
				actions.Install(new Hashtable());
		}
	}
}
