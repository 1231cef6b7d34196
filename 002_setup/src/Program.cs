/*
 * Acts as a bootstrapper: it stops the Windows Program Compatibility Assistant service, works out
 * what kind of run is wanted, starts a second process, and then restarts the service if it was
 * stopped. With /hpit on the command line it calls PowerDataInstaller.HPITInstall in-process.
 * Otherwise it compares the running product version with one read from the registry, filters the
 * command line, and starts either HPPowerDataInstall.exe next to this executable or msiexec.exe in
 * repair mode. Every step is logged through one shared PowerLogger. Main can call itself once more
 * for quiet runs from a path containing both SSM and EXTRACT.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;

using Microsoft.Win32;

using IXVEVO.PowerData;

namespace setup
{
	/// <summary>
	/// All state is static and shared by every call, including a recursive call of Main.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// Created eagerly here; CreateLogger builds a new one if this is ever null.
		/// </summary>
		private static PowerLogger m_logger = new PowerLogger();

		/// <summary>
		/// Counts entries into Main, so the recursive rerun at the end of Main happens at most
		/// once.
		/// </summary>
		private static Int32 __MainRuns = 0;

		/// <summary>
		/// Filled from PowerDataInstaller on the first Main call; later calls keep the value
		/// already set.
		/// </summary>
		private static String __sInstallDirectory = "";

		/// <summary>
		/// Stops the service when bStop is true and starts it otherwise. Every failure is logged as
		/// information and reported as false, never thrown.
		/// </summary>
		private static Boolean ControlService(Boolean bStop)
		{
			Boolean                     bRetval = false;

			LogTraceInMessage("setup.exe", "ControlService", "Entered");

			ServiceController pcaSvc = null;

			try
			{
				pcaSvc = new ServiceController("Program Compatibility Assistant Service");
			}
			catch (System.InvalidOperationException e)
			{
				LogInformationMessage("setup.exe", "ControlService", "Service, Program Compatibility Assistant Service does not exist on the system. Could not connect to the service, InvalidOperationException: " + CynotroException.GetMessages(e));
				pcaSvc = null;
			}

			catch(System.Exception e)
			{
				LogInformationMessage("setup.exe", "ControlService", "Unknown exception trying to connect to the Program Compatibility Assistant Service service: " + CynotroException.GetMessages(e));
				pcaSvc = null;
			}

			// pcaSvc stays null if construction threw, and then no start or stop is tried and
			// false is returned.
			if(null != pcaSvc)
			{
				try
				{
					if(bStop)
					{
						pcaSvc.Stop();
					}
					else
					{
						pcaSvc.Start();
					}

					// True means only that Stop or Start returned without throwing; the code does
					// not wait for the service to reach the new state.
					bRetval = true;
				}
				catch (System.InvalidOperationException e)
				{
					LogInformationMessage("setup.exe", "ControlService", "Service, Program Compatibility Assistant Service does not exist on the system. Could not stop the service, InvalidOperationException: " + CynotroException.GetMessages(e));
					pcaSvc = null;
				}

				catch(System.Exception e)
				{
					LogInformationMessage("setup.exe", "ControlService", "Unknown exception trying to stop the Program Compatibility Assistant Service service: " + CynotroException.GetMessages(e));
					pcaSvc = null;
				}
			}

			LogTraceOutMessage("setup.exe", "ControlService", "Exited");

			return bRetval;
		}

		/// <summary>
		/// Called before each log write so that a null m_logger is rebuilt rather than
		/// dereferenced.
		/// </summary>
		private static void CreateLogger()
		{
			if(null == m_logger)
			{
				m_logger = new PowerLogger();
			}
		}

		private static void LogTraceInMessage(String sIdentity, String sSubIdentity, String sMessage)
		{
			LogMessage(enLogLevel.TraceIn, sIdentity, sSubIdentity, sMessage);
		}
		
		private static void LogTraceOutMessage(String sIdentity, String sSubIdentity, String sMessage)
		{
			LogMessage(enLogLevel.TraceOut, sIdentity, sSubIdentity, sMessage);
		}
		
		private static void LogInformationMessage(String sIdentity, String sSubIdentity, String sMessage)
		{
			LogMessage(enLogLevel.Information, sIdentity, sSubIdentity, sMessage);
		}
		
		private static void LogWarningMessage(String sIdentity, String sSubIdentity, String sMessage)
		{
			LogMessage(enLogLevel.Warning, sIdentity, sSubIdentity, sMessage);
		}
		
		private static void LogErrorMessage(String sIdentity, String sSubIdentity, String sMessage)
		{
			LogMessage(enLogLevel.Error, sIdentity, sSubIdentity, sMessage);
		}
		
		private static void LogCriticalMessage(String sIdentity, String sSubIdentity, String sMessage)
		{
			LogMessage(enLogLevel.Critical, sIdentity, sSubIdentity, sMessage);
		}

		/// <summary>
		/// Routes a message to the logger method for its level; any level without a case falls to
		/// default and is dropped.
		/// </summary>
		private static void LogMessage(enLogLevel eLogLevel, String sIdentity, String sSubIdentity, String sMessage)
		{
			// A null identity, sub-identity or message discards the whole message without logging.
			if((null != sMessage) && (null != sIdentity) && (null != sSubIdentity))
			{
				CreateLogger();

				if(null != m_logger)
				{
					switch(eLogLevel)
					{
						default:
						break;

						case enLogLevel.TraceIn:
						{
							m_logger.FormatTraceInMessage(sIdentity, sSubIdentity, sMessage);
						}
						break;

						case enLogLevel.TraceOut:
						{
							m_logger.FormatTraceOutMessage(sIdentity, sSubIdentity, sMessage);
						}
						break;

						case enLogLevel.Information:
						{
							m_logger.FormatInformationMessage(sIdentity, sSubIdentity, sMessage);
						}
						break;

						case enLogLevel.Warning:
						{
							m_logger.FormatWarningMessage(sIdentity, sSubIdentity, sMessage);
						}
						break;

						case enLogLevel.Error:
						{
							m_logger.FormatErrorMessage(sIdentity, sSubIdentity, sMessage);
						}
						break;

						case enLogLevel.Critical:
						{
							m_logger.FormatCriticalMessage(sIdentity, sSubIdentity, sMessage);
						}
						break;
					}
				}
			}
		}

		/// <summary>
		/// Returns 0 on success and 1 if any registry read threw. InstalledVersion stays null when
		/// no usable Version value was found. bPerformRepair is false on every path here; Main
		/// decides the repair itself.
		/// </summary>
		private static Int32 CheckInstalledVersion(Boolean bIsWow64, out Version InstalledVersion, out Boolean bPerformRepair)
		{
			InstalledVersion = null;
			RegistryKey		rkLookin = null;

			bPerformRepair = false;

			Int32           nRetval = 0;

			String[] sRegistryKeys = null;

			// When bIsWow64 is true only the first key path is read; otherwise both paths are
			// tried in order.
			if(true == bIsWow64)
			{
				sRegistryKeys = new String[1];
				sRegistryKeys[0] = @"Software\MellaDor\HP Power Data";
			}
			else
			{
				sRegistryKeys = new String[2];
				sRegistryKeys[0] = @"Software\MellaDor\HP Power Data";
				sRegistryKeys[1] = @"Software\Wow6432Node\MellaDor\HP Power Data";
			}

			foreach(String sRegistryKey in sRegistryKeys)
			{
				try
				{
					// Once a version has been parsed, later key paths are skipped, so the first
					// valid value wins.
					if(null == InstalledVersion)
					{
						rkLookin = Registry.LocalMachine.OpenSubKey(sRegistryKey);

						if(null == rkLookin)
						{
							bPerformRepair = false;
							LogInformationMessage("setup.exe", "Main", "Failed to open registry key, " + sRegistryKey);
						}
						else
						{
							Object obValue = rkLookin.GetValue("Version");
							rkLookin.Close();

							if(null == obValue)
							{
								bPerformRepair = false;
								LogInformationMessage("setup.exe", "Main", "Failed to retrieve Version value at registry key, " + sRegistryKey);
							}
							else
							{
								String sValue = obValue.ToString();

								if(String.IsNullOrEmpty(sValue))
								{
									bPerformRepair = false;
									LogInformationMessage("setup.exe", "Main", "Null or empty Version value at registry key, " + sRegistryKey);
								}
								else
								{
									// new Version throws on text it cannot parse, such as a value
									// with a single part or non-numeric parts. The catch below
									// then clears InstalledVersion and sets the result to 1.
									InstalledVersion = new Version(sValue);

									LogInformationMessage("setup.exe", "Main", "Valid Version value at registry key, " + sRegistryKey + ": " + sValue);
								}
							}
						}
					}
				}
				catch(System.Exception e)
				{
					bPerformRepair = false;
					InstalledVersion = null;
					LogErrorMessage("setup.exe", "Main", "Exception retrieving version information from the registry: " + CynotroException.GetMessages(e));
					// The loop goes on after an exception, so a later key can still supply a
					// version.
					nRetval = 1;
				}
			}

			return nRetval;
		}

		/// <summary>
		/// The switch must match exactly, ignoring case: "/HPIT" and "-hpit" match, "/hpit:x" does
		/// not. Index 0, the executable path, is scanned as well.
		/// </summary>
		private static Boolean IsHPITInstall(String[] sCmdLineArgs)
		{
			Boolean                 bRetval = false;

			if((null != sCmdLineArgs) && (0 < sCmdLineArgs.Length))
			{
				foreach(String sArg in sCmdLineArgs)
				{
					if((String.Compare(sArg, "/hpit", true) == 0) || (String.Compare(sArg, "-hpit", true) == 0))
					{
						bRetval = true;

						break;
					}
				}
			}

			return bRetval;
		}

		/// <summary>
		/// Builds the folder path under APPDATA one segment at a time, creating each level that is
		/// missing. Returns "" if APPDATA is unset or any level cannot be created.
		/// </summary>
		private static String GetAppdataPowerDataDirectory()
		{
			LogTraceInMessage("setup.exe", "GetAppdataPowerDataDirectory", "Entered");

			String sAppdata = System.Environment.GetEnvironmentVariable("APPDATA");

			if(String.IsNullOrEmpty(sAppdata))
			{
				sAppdata = "";
			}

			if("" != sAppdata)
			{
				DirectoryInfo     di = null;

				// The leading empty segment makes the first pass check and create APPDATA itself
				// before anything is appended.
				String[] sdirs = {"", @"\MellaDor", @"\HP Power Data", @"\HPPOWERDATAINSTALL"};

				foreach(String sdir in sdirs)
				{
					sAppdata += sdir;

					LogInformationMessage("setup.exe", "GetAppdataPowerDataDirectory", "Current Appdata: " + sAppdata);

					di = new DirectoryInfo(sAppdata);

					try
					{
						if(!di.Exists)
						{
							di.Create();
						}
					}
					catch(System.Exception e)
					{
						LogErrorMessage("setup.exe", "GetAppdataPowerDataDirectory", "Exception creating directory, " + sAppdata + ". Exception: " + CynotroException.GetMessages(e));

						// Clearing the path ends the loop below, and callers read "" as failure.
						sAppdata = "";
					}

					if("" == sAppdata)
					{
						break;
					}
				}
			}

			LogTraceOutMessage("setup.exe", "GetAppdataPowerDataDirectory", "Exited, Appdata: " + sAppdata);

			return sAppdata;
		}

		private static Boolean DisplayCommandLine(ref String[] sCmdLineArgs)
		{
			return false;
		}

		/// <summary>
		/// Matching is by prefix and ignores case, so "/qn+" or "/QB!" count as quiet, and
		/// "passive" counts anywhere in the argument. For example, "/passive" is true and "/q" is
		/// false.
		/// </summary>
		private static Boolean IsQuietModeArg(String sArg)
		{
			if(null != sArg)
			{
				LogInformationMessage("setup.exe", "IsQuietModeArg", "sArg: " + sArg);
			}
			else
			{
				LogInformationMessage("setup.exe", "IsQuietModeArg", "sArg: null");
			}

			Boolean bRetval =
				sArg.ToLower().StartsWith("/quiet")    ||
				sArg.ToLower().StartsWith("-quiet")    ||
				sArg.ToLower().StartsWith("/qn")       ||
				sArg.ToLower().StartsWith("-qn")       ||
				sArg.ToLower().StartsWith("/qb")       ||
				sArg.ToLower().StartsWith("-qb")       ||
				sArg.ToLower().StartsWith("/qr")       ||
				sArg.ToLower().StartsWith("-qr")       ||
				sArg.ToLower().Contains("passive");

			return bRetval;
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static Int32 Main()
		{
			LogTraceInMessage("setup.exe", "Main", "Entered");

			// Incremented before anything else, so the first run sees 1 and a recursive run sees
			// 2.
			__MainRuns++;

			// The service is stopped before any install work. It is restarted only if this stop
			// succeeded.
			Boolean          bServiceStopped = ControlService(true);

			Boolean          bRebootSilentMode = false;

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			IntPtr p = IntPtr.Zero;

			// An IntPtr is 8 bytes only in a 64-bit process, so is64 reflects the process, not the
			// operating system.
			Int32 iSize64 = Marshal.SizeOf(p);

			Boolean is64 = (8 == iSize64);

			// Element 0 is the executable path, so arguments passed on to the child process are
			// taken from index 1 onward.
			String[] sCmdLineArgs = Environment.GetCommandLineArgs();

			Int32 iErr = 0;

			if(String.IsNullOrEmpty(__sInstallDirectory))
			{
				__sInstallDirectory = IXVEVO.PowerData.PowerDataInstaller.HPPowerDataInstallationDirectory;
				LogInformationMessage("setup.exe", "Main", "__sInstallDirectory: " + __sInstallDirectory);
			}

			Process HPPowerDataTarget = null;

			Assembly asm = Assembly.GetExecutingAssembly();

			FileInfo     fi = null;
			DirectoryInfo di = null;

			if(null != asm)
			{
				// Look in the executing assembly directory
				fi = new FileInfo(asm.Location );
					
				if(null != fi)
				{
					di = fi.Directory;

					if(null == di)
					{
						LogWarningMessage("setup.exe", "Main", "00000: Null value returned for the currently executing assembly's current directory info data. Nothing to do.");
					}
				}
				else
				{
					LogWarningMessage("setup.exe", "Main", "00000: Null value returned for the currently executing assembly's file info data. Nothing to do.");
				}
			}
			else
			{
				LogWarningMessage("setup.exe", "Main", "00000: Null value returned for the currently executing assembly. Nothing to do.");
			}

			// In the /hpit branch no child process is started, and the result of HPITInstall sets
			// the exit code.
			if(true == IsHPITInstall(sCmdLineArgs))
			{
				Boolean bSuccess = false;

				PowerDataInstaller pdi = new PowerDataInstaller(true);

				if(null != pdi)
				{
					try
					{
						bSuccess = pdi.HPITInstall();
					}
					catch(System.Exception e)
					{
						LogInformationMessage("setup.exe", "Main", "Exception running HP IT install: " + e.Message);
						bSuccess = false;
					}
				}

				if(true == bSuccess)
				{
					iErr = 0;
				}
				else
				{
					iErr = 1;
				}

				// Restores the service only if this run stopped it.
				if(true == bServiceStopped)
				{
					ControlService(false);
				}
			}
			else
			{
				Version          RunningVersion = new Version( System.Windows.Forms.Application.ProductVersion ); 
				Version          InstalledVersion = null;

				Boolean          bPerformRepair = false;

				// A registry read error is recorded in iErr here, but the result is still forced
				// to 0 at the end of Main for every non-/hpit run.
				iErr = CheckInstalledVersion(is64, out InstalledVersion, out bPerformRepair);

				if(null == InstalledVersion)
				{
					bPerformRepair = false;
					LogInformationMessage("setup.exe", "Main", "Null installed version. Will not attempt to determine install or repair.");
				}
				else if((InstalledVersion.Major == RunningVersion.Major) && (InstalledVersion.Minor == RunningVersion.Minor) && (InstalledVersion.Build == RunningVersion.Build))
				{
					bPerformRepair = true;
					LogInformationMessage("setup.exe", "Main", "Major, minor and revision values are identical to installed version. WILL perform repair. InstalledVersion.Major: " + InstalledVersion.Major.ToString() + ", InstalledVersion.Minor: " + InstalledVersion.Minor.ToString() + ", InstalledVersion.Revision: " + InstalledVersion.Build.ToString());
				}
				else
				{
					bPerformRepair = false;
					LogInformationMessage("setup.exe", "Main", "Major, minor and revision values are NOT identical to installed version. WILL NOT perform repair. InstalledVersion.Major: " + InstalledVersion.Major.ToString() + ", InstalledVersion.Minor: " + InstalledVersion.Minor.ToString() + ", InstalledVersion.Revision: " + InstalledVersion.Revision.ToString());
					LogInformationMessage("setup.exe", "Main", "Major, minor and revision values are NOT identical to installed version. WILL NOT perform repair. RunningVersion.Major: " + RunningVersion.Major.ToString() + ", RunningVersion.Minor: " + RunningVersion.Minor.ToString() + ", RunningVersion.Revision: " + RunningVersion.Build.ToString());
				}

				Boolean bUninstall     = false;
				Boolean bQuietOrSilentMode   = false;
				Boolean bRepairAlready = false;

				DisplayCommandLine(ref sCmdLineArgs);

				// Quiet switches are always detected. The uninstall and /f switches are noted only
				// when a repair was chosen above.
				for(Int32 i = 0; i < sCmdLineArgs.Length; i++)
				{
					if(true == IsQuietModeArg(sCmdLineArgs[i]))
					{
						bQuietOrSilentMode = true;
					}

					if(true == bPerformRepair)
					{
						if(((String.Compare(sCmdLineArgs[i], "/uninstall", true) == 0) ||
							(String.Compare(sCmdLineArgs[i], "-uninstall", true) == 0) ||
							(String.Compare(sCmdLineArgs[i], "-x", true) == 0)   ||
							(String.Compare(sCmdLineArgs[i], "/x", true) == 0)))
						{
							bUninstall = true;
						}

						else if(sCmdLineArgs[i].ToLower().StartsWith("/f") ||
							sCmdLineArgs[i].ToLower().StartsWith("-f"))
						{
							// Any argument starting with /f or -f means the caller already asked
							// for a repair, which stops the direct msiexec repair path below.
							bRepairAlready = true;
						}
					}
				}

				LogInformationMessage("setup.exe", "Main", "bPerformRepair: " + bPerformRepair.ToString());
				LogInformationMessage("setup.exe", "Main", "bRepairAlready: " + bRepairAlready.ToString());
				LogInformationMessage("setup.exe", "Main", "bUninstall: " + bUninstall.ToString());
				LogInformationMessage("setup.exe", "Main", "bQuietOrSilentMode: " + bQuietOrSilentMode.ToString());

				if(null != asm)
				{
					if(null != fi)
					{
						if (null != di)
						{
							String sPath = di.FullName;

							if(false == String.IsNullOrEmpty(sPath))
							{
								// Ensures exactly one separator before the installer file name is
								// appended.
								if('\\' != sPath[(sPath.Length-1)])
								{
									sPath += @"\";
								}

								sPath += @"HPPowerDataInstall.exe";
								HPPowerDataTarget = new Process();

								if(null != HPPowerDataTarget)
								{
									HPPowerDataTarget.StartInfo.FileName = sPath;

									String sArguments = String.Empty;

									// Rebuilds the child command line from the original arguments,
									// leaving out those that are blanked or skipped below.
									if(1 < sCmdLineArgs.Length)
									{
										for(Int32 i = 1; i < sCmdLineArgs.Length; i++)
										{
											if(false == bUninstall)
											{
												if(true == bQuietOrSilentMode)
												{
													if(true == bPerformRepair)
													{
														// In a quiet repair that is not an uninstall, /i or
														// /package and the value after it are both dropped.
														// The value is blanked in the array and the switch
														// is skipped by continue.
														if((String.Compare(sCmdLineArgs[i], "/i", true) == 0)    ||
															(String.Compare(sCmdLineArgs[i], "-i", true) == 0)   ||
															(String.Compare(sCmdLineArgs[i], "/package", true) == 0)    ||
															(String.Compare(sCmdLineArgs[i], "-package", true) == 0))
														{
															try
															{
																// When the switch is the last argument, i+1 is out
																// of range. The exception is logged, and only the
																// switch itself is dropped.
																sCmdLineArgs[i+1] = String.Empty;
															}
															catch(System.Exception e)
															{
																LogWarningMessage("setup.exe", "Main", "Failed to Get rid of the package name or GUID that follows the current command line arguments. The command line is invalid. Exception: " + CynotroException.GetMessages(e));
															}

															continue;
														}
													}
												}
											}

											if(false == String.IsNullOrEmpty(sCmdLineArgs[i]))
											{
												// A space is added before every argument after index
												// 1, so arguments are space-separated.
												if(1 < i)
												{
													sArguments += " ";
												}

												sArguments += sCmdLineArgs[i];
											}
										}
									}
									else
									{
										LogInformationMessage("setup.exe", "Main", "Only one or zero command line arguments provided. None will be passed on.");
									}

									LogInformationMessage("setup.exe", "Main", "Arguments: " + sArguments);

									String sAppdata = GetAppdataPowerDataDirectory();

									Boolean bMove = false;

									// The direct msiexec repair runs only for a quiet repair that
									// is not an uninstall, has no /f from the caller, and has a
									// known installed version.
									if((true == bPerformRepair) && (false == bUninstall))
									{
										if((true == bQuietOrSilentMode) && (false == bRepairAlready) && (null != InstalledVersion))
										{
											LogInformationMessage("setup.exe", "Main", "bPerformRepair AND !bUninstall AND bQuietOrSilentMode AND !bRepairAlready AND (null != InstalledVersion) == Will execute MSIEXEC directly.");

											if("" != sAppdata)
											{
												bMove = true;

												try
												{
													// The folder is deleted and recreated so it holds
													// only the files copied next. Any failure falls back
													// to using the executable's own directory.
													if(true == Directory.Exists(sAppdata))
													{
														Directory.Delete(sAppdata, true);
													}

													Directory.CreateDirectory(sAppdata);

													LogInformationMessage("setup.exe", "Main", "Successfully recreated directory, " + sAppdata + ", after prior deletion.");
												}
												catch(System.Exception e)
												{
													LogWarningMessage("setup.exe", "Main", "Exception managing directories: " + CynotroException.GetMessages(e));
													bMove = false;
												}
											}

											if(true == bMove)
											{
												DirectoryInfo workingdi = new DirectoryInfo(di.FullName);

												if(null != workingdi)
												{
													try
													{
														String sAppdataPath = String.Empty;

														// Copies only the top-level files of the
														// executable's directory, overwriting existing ones.
														// A failed copy part-way also makes it fall back to
														// the executable's directory.
														FileInfo[] fifiles = workingdi.GetFiles();
														if(null != fifiles)
														{
															foreach(FileInfo fiFile in fifiles)
															{
																sAppdataPath = sAppdata + "\\" + fiFile.Name;

																fiFile.CopyTo(sAppdataPath, true);

																LogInformationMessage("setup.exe", "Main", "Copied file, " + fiFile.FullName + " to " + sAppdataPath);
															}
														}
													}
													catch(System.Exception e)
													{
														LogWarningMessage("setup.exe", "Main", "Exception copying files: " + CynotroException.GetMessages(e));
														bMove = false;
													}
												}
												else
												{
													LogWarningMessage("setup.exe", "Main", "Could not get a DirectoryInfo instance from directory, " + di.FullName);
												}
											}

											if(true == bMove)
											{
												// Appends the msiexec repair switch and opens a
												// quoted source path, which is closed after the
												// package name. For example, it becomes /quiet
												// /fpecmsv "C:\dir\<package>.msi".
												sArguments = sArguments + " " + @"/fpecmsv " + "\"" + sAppdata;
											}
											else
											{
												sArguments = sArguments + " " + @"/fpecmsv " + "\"" + di.FullName;
											}

											if('\\' != sArguments[(sArguments.Length-1)])
											{
												sArguments += @"\";
											}

											LogInformationMessage("setup.exe", "Main", "Repair arguments appended: " + sArguments);

											// The package file is chosen by process bitness, not
											// by the installed product.
											if(true == is64)
											{
												sArguments += "HPPowerDataUpdate.x64.msi";
											}
											else
											{
												sArguments += "HPPowerDataUpdate.msi";
											}

											sArguments += "\"";

											LogInformationMessage("setup.exe", "Main", "MSI package filename appended appended: " + sArguments);

											// Replaces HPPowerDataInstall.exe as the program to
											// start, which stops the rerun check below.
											HPPowerDataTarget.StartInfo.FileName = "msiexec.exe";
										}
									}

									// The rerun check applies only when the child process is still
									// the setup executable, not msiexec.
									if(0 == String.Compare(HPPowerDataTarget.StartInfo.FileName, sPath, true))
									{
										LogInformationMessage("setup.exe", "Main", "StartInfo is using the setup EXE");

										if(false == bUninstall)
										{
											if(true == bQuietOrSilentMode)
											{
												LogInformationMessage("setup.exe", "Main", "Installation is NOT an uninstall and IS Quiet mode");

												try
												{
													// Case is ignored because the path is upper-cased.
													// Both substrings must appear somewhere in the
													// directory path.
													if((0 <= di.FullName.ToUpper().IndexOf("SSM")) && (0 <= di.FullName.ToUpper().IndexOf("EXTRACT")))
													{
														bRebootSilentMode = true;
													}
												}
												catch(System.Exception e)
												{
													LogWarningMessage("setup.exe", "Main", "Exception checking for SSM directory in the current path: " + CynotroException.GetMessages(e));
													bRebootSilentMode = false;
												}
											}
										}
									}

									LogInformationMessage("setup.exe", "Main", "HPPowerDataInstall.StartInfo.FileName: " + HPPowerDataTarget.StartInfo.FileName);

									HPPowerDataTarget.StartInfo.Arguments = sArguments;

									try
									{
										LogInformationMessage("setup.exe", "Main", "EXE: " + HPPowerDataTarget.StartInfo.FileName + "\nArguments: " + HPPowerDataTarget.StartInfo.Arguments + "\nbUninstall: " + bUninstall.ToString() + "\nbQuietOrSilentMode: " + bQuietOrSilentMode.ToString() + "\nbRepairAlready: " + bRepairAlready.ToString() + "\nbPerformRepair: " + bPerformRepair.ToString() + "\niSize64: " + iSize64.ToString());

										Boolean bProcessStarted = HPPowerDataTarget.Start( );

										LogInformationMessage("setup.exe", "Main", "bProcessStarted: " + bProcessStarted.ToString() );

										// Blocks until the child exits, so the service restart and
										// any rerun happen only after the child has finished.
										HPPowerDataTarget.WaitForExit();

										LogInformationMessage("setup.exe", "Main", "Target process exited.");

										// After a zero exit code, the in-process install used by
										// /hpit also runs; its result is not checked.
										if(0 == HPPowerDataTarget.ExitCode)
										{
											PowerDataInstaller pdi = new PowerDataInstaller(true);
											if(null != pdi)
											{
												LogInformationMessage("setup.exe", "Main", "Running HP-IT install to ensure DAT file copies reflect upgraded logic.");
												pdi.HPITInstall();
											}
										}
										else
										{
											// A non-zero child exit code is only logged and does
											// not change iErr.
											LogErrorMessage("setup.exe", "Main", "HPPowerDataInstall.ExitCode is non-zero: " + HPPowerDataTarget.ExitCode.ToString());
										}
									}
									catch(System.Exception e)
									{
										LogErrorMessage("setup.exe", "Main", "Exception running target process: " + CynotroException.GetMessages(e));
										iErr = 1;
									}
								}
								else
								{
									LogErrorMessage("setup.exe", "Main", "Null value returned the working process object. Nothing to do.");
									iErr = 1;
								}
							}
							else
							{
								LogErrorMessage("setup.exe", "Main", "Got a valid value for the current directory, but it is either null or empty. Nothing to do.");
								iErr = 1;
							}
						}
						else
						{
							LogErrorMessage("setup.exe", "Main", "Null value returned for the currently executing assembly's current directory info data. Nothing to do.");
							iErr = 1;
						}
					}
					else
					{
						LogErrorMessage("setup.exe", "Main", "Null value returned for the currently executing assembly's file info data. Nothing to do.");
						iErr = 1;
					}
				}
				else
				{
					LogErrorMessage("setup.exe", "Main", "Null value returned for the currently executing assembly. Nothing to do.");
					iErr = 1;
				}

				// The service is restarted before any rerun, and the rerun then stops it again.
				if(true == bServiceStopped)
				{
					ControlService(false);
				}

				// Reruns the whole flow once, including starting the child process again, and
				// takes the rerun's result. __MainRuns already being 2 prevents a third run.
				if((true == bRebootSilentMode) && (2 > __MainRuns))
				{
					iErr = Main();
				}
			}

			// Every run without /hpit reports 0, whatever happened above; only the /hpit branch
			// can return 1.
			if(false == IsHPITInstall(sCmdLineArgs))
			{
				iErr = 0;
			}

			LogTraceOutMessage("setup.exe", "Main", "Exited: Result: " + iErr.ToString());

			return iErr;
		}
	}
}
