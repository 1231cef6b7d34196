/*
 * Stand-in for Windows Installer, which these machines lack. It is built twice: as msiexec.exe
 * (Windows Installer itself) and as HPPowerDataInstall.exe (the product's Windows
 * Installer package); both are placed beside setup.exe. Either one runs the installer actions of the
 * IXVEVO.dll that lies beside the package (its [RunInstaller(true)] types), as Windows Installer's
 * custom actions do:
 *   install (no /x, no /f...)       -> places the package's files, the *.xml and *.xml.hpsign beside it,
 *                                      in %ProgramFiles%\MellaDor\IXVEVO Power Data (as the package
 *                                      does before its custom actions run), then Install and Commit
 *                                      (Rollback when Install fails)
 *   /x or /uninstall                -> Uninstall
 *   /f... (repair)                  -> Install with /isrepair=yes, and Commit
 * The package is an argument ending in .msi, else the stand-in itself. The exit code is 0,
 * or 1603 (Windows Installer's fatal error) when an action fails.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace WindowsInstaller
{
	static class Program
	{
		static Int32 Main(String[] sArgs)
		{
			String sPackage = Assembly.GetExecutingAssembly().Location;
			Boolean bUninstall = false;
			Boolean bRepair = false;

			foreach(String sArg in sArgs)
			{
				String sLower = sArg.ToLower();

				if(sLower.EndsWith(".msi"))
				{
					sPackage = Path.GetFullPath(sArg.Replace('\\', Path.DirectorySeparatorChar));
				}
				else if((sLower == "/x") || (sLower == "-x") || (sLower == "/uninstall") || (sLower == "-uninstall"))
				{
					bUninstall = true;
				}
				else if(sLower.StartsWith("/f") || sLower.StartsWith("-f"))
				{
					bRepair = true;
				}
			}

			String sPackageDir = Path.GetDirectoryName(sPackage);
			String sAssembly = Path.Combine(sPackageDir, "IXVEVO.dll");

			if((false == bUninstall) && (false == bRepair))
			{
				String sTarget = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "MellaDor", "IXVEVO Power Data");
				Directory.CreateDirectory(sTarget);

				foreach(String sPattern in new String[] { "*.xml", "*.xml.hpsign" })
				{
					foreach(String sFile in Directory.GetFiles(sPackageDir, sPattern))
					{
						File.Copy(sFile, Path.Combine(sTarget, Path.GetFileName(sFile)), true);
					}
				}
			}

			// The custom action data, as Windows' InstallContext parses it (Mono's keeps the "/" in the names).
			InstallContext context = new InstallContext(null, new String[0]);
			context.Parameters["assemblypath"] = sAssembly;

			if(bRepair)
			{
				context.Parameters["isrepair"] = "yes";
			}

			// Mono's AssemblyInstaller finds no installers, so the [RunInstaller(true)] types are run here.
			foreach(Type type in Assembly.LoadFrom(sAssembly).GetTypes())
			{
				RunInstallerAttribute runInstaller = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));

				if((null == runInstaller) || (false == runInstaller.RunInstaller))
				{
					continue;
				}

				Installer installer = (Installer)Activator.CreateInstance(type);
				installer.Context = context;
				IDictionary state = new Hashtable();

				try
				{
					if(bUninstall)
					{
						installer.Uninstall(state);
					}
					else
					{
						installer.Install(state);
						installer.Commit(state);
					}
				}
				catch(Exception e)
				{
					Console.Error.WriteLine(e.Message);

					if(false == bUninstall)
					{
						installer.Rollback(state);
					}

					return 1603;
				}
			}

			return 0;
		}
	}
}
