/*
 * Runs as an installer custom action that picks a hardware-specific DAT file and copies it into
 * place. HpPowerDataExists loads and schema-validates an evidence XML listing target platforms.
 * GetDatFileBasedOnEvidence walks those platforms and uses EvidenceMatches to compare each
 * SystemID with the SMBIOS baseboard product and each optional CPUID with the SMBIOS processor
 * type, which yields the name of the file to copy. Install checks that such a file exists. Commit,
 * or the direct HPITInstall path, backs up the current DAT and copies the chosen file over it,
 * while Rollback and Uninstall restore that backup and delete the files. After a copy or removal
 * the service is restarted on a worker thread unless Windows setup is still in progress. Each
 * entry point sets the instance fields m_sLocalDir and m_bRepair before the shared lookup runs, so
 * CheckDatFile depends on them being set first.
 */
using System;
using System.Xml;
using System.Text;
using System.IO;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

using IXVEVO.SigCheck;
using IXVEVO.PowerData.Xml;
using Microsoft.Win32;

namespace IXVEVO.PowerData {
    /// <summary>
    /// The RunInstaller attribute lets installer tooling find this Installer subclass and call its
    /// Install, Commit, Rollback and Uninstall overrides; the default constructor is the one that
    /// tooling uses.
    /// </summary>
    [RunInstaller(true)]
    public class PowerDataInstaller : Installer {
        /// <summary>
        /// Returns 0 and does nothing else; the work runs through the installer overrides or
        /// through the public HPITInstall and ManualInstall methods.
        /// </summary>
        public static int Main(string[] args) {
            return 0;
        }

        /// <summary>
        /// IsOobe reads this key and value, then compares the text case-insensitively against the
        /// image-state constants below.
        /// </summary>
        private static string OOBE_REGISTRY_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State";
        private static string OOBE_REGISTRY_NAME = "ImageState";
        /// <summary>
        /// Each *_LOWER property lowercases its constant on every call. IsOobe also lowercases the
        /// registry text, so differences in case never affect the result.
        /// </summary>
        private static string OOBE_COMPLETE_LOWER { get { return OOBE_COMPLETE.ToLower(); } }
        private static string OOBE_COMPLETE = "IMAGE_STATE_COMPLETE";
        private static string OOBE_IN_PROGRESS_LOWER { get { return OOBE_IN_PROGRESS.ToLower(); } }
        private static string OOBE_IN_PROGRESS = "IMAGE_STATE_UNDEPLOYABLE";
        private static string GEN_RESEAL_TO_OOBE_LOWER { get { return GEN_RESEAL_TO_OOBE.ToLower(); } }
        private static string GEN_RESEAL_TO_OOBE = @"IMAGE_STATE_GENERALIZE_RESEAL_TO_OOBE";
        private static string GEN_RESEAL_TO_AUDIT_LOWER { get { return GEN_RESEAL_TO_AUDIT.ToLower(); } }
        private static string GEN_RESEAL_TO_AUDIT = @"IMAGE_STATE_GENERALIZE_RESEAL_TO_AUDIT";
        private static string SPEC_RESEAL_TO_OOBE_LOWER { get { return SPEC_RESEAL_TO_OOBE.ToLower(); } }
        private static string SPEC_RESEAL_TO_OOBE = @"IMAGE_STATE_SPECIALIZE_RESEAL_TO_OOBE";
        private static string SPEC_RESEAL_TO_AUDIT_LOWER { get { return SPEC_RESEAL_TO_AUDIT.ToLower(); } }
        private static string SPEC_RESEAL_TO_AUDIT = @"IMAGE_STATE_SPECIALIZE_RESEAL_TO_AUDIT";

        /// <summary>
        /// Returns true only for the undeployable state or one of the four reseal states. The
        /// complete state, any other text, a missing key or value, or any exception while reading
        /// gives false. Failures are logged as warnings and never thrown, so TryRestartService can
        /// rely on a plain bool.
        /// </summary>
        private bool IsOobe() {
            bool bResult = false;

            RegistryKey rkOobeKey = null;
            try {
                rkOobeKey = Registry.LocalMachine.OpenSubKey(OOBE_REGISTRY_KEY);

            } catch(Exception ex) {
                // A failure to open the key is treated the same as a missing key: the result falls
                // back to false.
                LogWarningMessage(PowerType, "IsOobe", "Exception opening OOBE registry key: " + CynotroException.GetMessages(ex));
                rkOobeKey = null;
            }

            if(null == rkOobeKey) {
                bResult = false;
            } else {
                object objVal = null;
                try {
                    // GetValue returns null for a value name that is absent, and that case leads
                    // to false below.
                    objVal = rkOobeKey.GetValue(OOBE_REGISTRY_NAME);
                } catch(Exception ex) {
                    LogWarningMessage(PowerType, "IsOobe", "Exception retrieving OOBE registry value: " + CynotroException.GetMessages(ex));
                    objVal = null;
                }

                if(null == objVal) {
                    bResult = false;
                } else {
                    string sObjVal = null;
                    try {
                        sObjVal = objVal.ToString();
                    } catch(Exception ex) {
                        LogWarningMessage(PowerType, "IsOobe", "Exception converting OOBE registry value object to a string: " + CynotroException.GetMessages(ex));
                        sObjVal = null;
                    }

                    if(null == sObjVal) {
                        bResult = false;
                    } else {
                        // Example: a registry value of "Image_State_Complete" lowers to the same
                        // text as OOBE_COMPLETE_LOWER and gives false, while any reseal state
                        // gives true.
                        sObjVal = sObjVal.ToLower();
                        if(OOBE_COMPLETE_LOWER == sObjVal) {
                            bResult = false;
                        } else if(OOBE_IN_PROGRESS_LOWER == sObjVal) {
                            bResult = true;

                        } else if(GEN_RESEAL_TO_OOBE_LOWER == sObjVal) {
                            bResult = true;

                        } else if(GEN_RESEAL_TO_AUDIT_LOWER == sObjVal) {
                            bResult = true;

                        } else if(SPEC_RESEAL_TO_OOBE_LOWER == sObjVal) {
                            bResult = true;

                        } else if(SPEC_RESEAL_TO_AUDIT_LOWER == sObjVal) {
                            bResult = true;

                        } else {
                            bResult = false;
                        }

                        // Only values that could be read and converted to a string reach this log
                        // line, so the log shows the raw state that led to the decision.
                        LogInformationMessage(PowerType, "IsOobe", "OOBE result: " + sObjVal + ", bResult: " + bResult.ToString());
                    }
                }

                // The key is closed only when it was opened, and any exception from Close is
                // swallowed so it cannot change the result.
                try {
                    rkOobeKey.Close();
                } catch { }
            }

            return bResult;
        }
        #region ================internal use only debugging method===========================


        /// <summary>
        /// Builds a text report of SMBIOS processor fields followed by the registry values of each
        /// CPU. When bString is true the report is returned as a string. Otherwise it is written to
        /// CPUInfo.txt and an empty string is returned. GetDatFileBasedOnEvidence logs the string
        /// form during CPUID checks.
        /// </summary>
        public static string DumpCPUInfo(bool bString) {
            string sResult = string.Empty;

            hpSMBIOS smbios = null;
            try {
                // If the SMBIOS helper cannot be created, smbios stays null. The check below then
                // skips the whole report, so the caller gets an empty string, or an empty file
                // when bString is false.
                smbios = new hpSMBIOS();
            } catch(Exception) {
                smbios = null;
            }
            Stream stream = null;
            if(bString) {
                stream = new MemoryStream();
            } else {
                // A relative path, so the file is created in the process's current working
                // directory. FileMode.Create overwrites any earlier dump.
                stream = new FileStream("CPUInfo.txt", FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            }
            if(null != stream) {
                StreamWriter sw = new StreamWriter(stream);
                if((null != sw) && (null != smbios)) {
                    hpSMBIOS.PROCESSORINFO_TYPE_4 t4 = new hpSMBIOS.PROCESSORINFO_TYPE_4();
                    // GetProcessorInfo fills the struct passed by ref. Every numeric field is then
                    // written in hexadecimal with no leading zeros, so a value of 255 prints as
                    // 0xFF.
                    smbios.GetProcessorInfo(ref t4);
                    sw.WriteLine("Processor is " + t4.ProcessorType);
                    sw.WriteLine();
                    sw.WriteLine("Processor identifier: " + t4.sIdentifier);
                    sw.WriteLine("Processor family: 0x" + t4.byProcessorFamily.ToString("X"));
                    sw.WriteLine("Processor type: 0x" + t4.byProcessorType.ToString("X"));
                    sw.WriteLine("Processor upgrade: 0x" + t4.byProcessorUpgrade.ToString("X"));
                    sw.WriteLine("Processor status: 0x" + t4.byStatus.ToString("X"));
                    sw.WriteLine("Processor voltage: 0x" + t4.byVoltage.ToString("X"));
                    sw.WriteLine("Processor manufacturer: " + t4.sProcessorManuf);
                    sw.WriteLine("Processor version: " + t4.sProcessorVersion);
                    sw.WriteLine("Processor socket designation: " + t4.sSocketDesignation);
                    sw.WriteLine("Processor ID #1: 0x" + t4.uiProcessorID1.ToString("X"));
                    sw.WriteLine("Processor ID #2: 0x" + t4.uiProcessorID2.ToString("X"));
                    sw.WriteLine("Processor current speed: 0x" + t4.usCurrentSpeed.ToString("X"));
                    sw.WriteLine("Processor external clock MHz: 0x" + t4.usExternalClockMHz.ToString("X"));
                    sw.WriteLine("Processor L1 Cache Handle: 0x" + t4.usL1CacheHandle.ToString("X"));
                    sw.WriteLine("Processor L2 Cache Handle: 0x" + t4.usL2CacheHandle.ToString("X"));
                    sw.WriteLine("Processor L3 Cache Handle: 0x" + t4.usL3CacheHandle.ToString("X"));
                    sw.WriteLine("Processor Maximum Speed: 0x" + t4.usMaxSpeed.ToString("X"));

                    hpSMBIOS.BIOSINFO_TYPE_0 t0 = smbios.BIOSdata;
                    sw.WriteLine();

                    // Each processor is a numbered subkey under this key ("0", "1", …). The loop
                    // below opens them in order and stops at the first index that cannot be
                    // opened.
                    RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor");
                    if(null != rk) {
                        sw.WriteLine();
                        sw.WriteLine("Registry Information");
                        RegistryKey rkThisCpu = null;
                        int iCpu = 0;
                        // These are the value names read for each CPU. A name that a CPU does not
                        // have gives a null value and is skipped, so the list can hold optional
                        // names.
                        string[] sValueNames = new string[10] {
                                "~MHz",
                                "Component Information",
                                "FeatureSet", "Identifier",
                                "Platform ID",
                                "Previous Update Signature",
                                "ProcessorNameString",
                                "Update Signature",
                                "Update Status",
                                "VendorIdentifier" };
                        object oRegValue = null;
                        while(true) {
                            try {
                                // With two processors, subkeys "0" and "1" open and "2" returns
                                // null, which ends the loop after two CPU sections.
                                rkThisCpu = rk.OpenSubKey(iCpu.ToString());
                            } catch {
                                rkThisCpu = null;
                            }
                            if(null == rkThisCpu) {
                                break;
                            }

                            sw.WriteLine();
                            sw.WriteLine("CPU " + iCpu.ToString());

                            foreach(string sValue in sValueNames) {
                                //if this regkey doesn't exist, oRegValue will be null
                                try {
                                    oRegValue = rkThisCpu.GetValue(sValue);
                                } catch {
                                    oRegValue = null;
                                }

                                if(null != oRegValue) {
                                    // The value's registry kind decides the format: binary as
                                    // spaced hex bytes, DWORD as hex, string as is. Any other kind
                                    // is reported by name rather than printed.
                                    RegistryValueKind vk = rkThisCpu.GetValueKind(sValue);
                                    switch(vk) {
                                        case RegistryValueKind.Binary:
                                            byte[] buf = (byte[])oRegValue;
                                            sw.Write(sValue + ": ");
                                            string tmp = string.Empty;
                                            foreach(byte b in buf) {
                                                // Each byte is left-padded to two hex digits, so 10
                                                // becomes "A" and then "0A". A buffer of {0x0A,
                                                // 0xFF} prints as "0A FF ".
                                                tmp = b.ToString("X");
                                                if(tmp.Length < 2) {
                                                    for(int i = tmp.Length; i < 2; i++) {
                                                        tmp = "0" + tmp;
                                                    }
                                                }
                                                sw.Write(tmp);
                                                sw.Write(" ");
                                            }
                                            sw.Write("\r\n");
                                            break;
                                        case RegistryValueKind.DWord:
                                            // A DWORD arrives boxed as int. ToString("X") on a
                                            // negative int prints its full 32-bit pattern, so
                                            // 0xFFFFFFFF shows as FFFFFFFF.
                                            int iValue = (int)oRegValue;
                                            sw.WriteLine(sValue + ": 0x" + iValue.ToString("X"));
                                            break;
                                        case RegistryValueKind.String:
                                            sw.WriteLine(sValue + ": " + oRegValue);
                                            break;
                                        default:
                                            sw.WriteLine("Found RegistryValueKind: " + vk + " for value, " + sValue);
                                            break;
                                    }
                                }

                            }

                            rkThisCpu.Close();
                            iCpu++;
                        }
                        rk.Close();
                    }

                    if(bString) {
                        // Flush must come before the rewind; otherwise text still buffered in the
                        // writer would be missing from the bytes read back.
                        sw.Flush();
                        stream.Position = 0;
                        byte[] buf = new byte[stream.Length];
                        stream.Read(buf, 0, buf.Length);
                        // The bytes are decoded with the writer's own encoding, so the string
                        // matches what was written.
                        sResult = sw.Encoding.GetString(buf);
                    }
                }

                // Closing the writer also closes its stream, and the later stream.Close is wrapped
                // in the same swallowed try so neither call can throw out of the dump.
                try {
                    sw.Close();
                    stream.Close();
                } catch { }
            }

            return sResult;
        }
        #endregion /===================internal use only debugging methods===================
        #region ================Private Properties====================




        /// <summary>
        /// Caches the namespace-qualified type name on first use. Every log call in this class
        /// passes it as the identity, which groups its entries together.
        /// </summary>
        private static string PowerType {
            get {
                if(null == m_sType) {
                    m_sType = typeof(PowerDataInstaller).ToString();
                }

                return m_sType;
            }
        }

        private static string m_sType = null;

        /// <summary>
        /// Reading the flag before it has been set stores false permanently. The setter accepts
        /// only the first value, so a later assignment in the same process has no effect once the
        /// flag has been read or set.
        /// </summary>
        private static bool SilentInstall {
            get {
                bool bResult = false;

                if(false == m_bSilentInstall.HasValue) {
                    m_bSilentInstall = false;
                    bResult = (bool)m_bSilentInstall;
                } else {
                    bResult = (bool)m_bSilentInstall;
                }

                return bResult;
            }

            set {
                // Because the backing field is static and set only once, the first constructor
                // that runs in a process decides whether message boxes are shown for every later
                // instance.
                if(false == m_bSilentInstall.HasValue) {
                    m_bSilentInstall = value;
                }
            }
        }

        private static bool? m_bSilentInstall = null;

        /// <summary>
        /// A single logger is shared by all instances. CreateLogger creates it lazily, so a logging
        /// call made before any constructor still works.
        /// </summary>
        private static PowerLogger m_logger = null;
        private static string HPPA_SERVICE_NAME = "HPPA_Service";

        /// <summary>
        /// Names of environment variables. GetEnvironmentVariable resolves them and strips any
        /// trailing backslash.
        /// </summary>
        private static string PROGRAMFILES = "ProgramFiles";
        private static string APPDATA = "APPDATA";
        private static string ALLUSERSPROFILE = "ALLUSERSPROFILE";

        private static string APPNAME = "IXVEVO Power Data";
        private static string HPPA_APPNAME = "IXVEVO Power Assistant";
        private static string COMPANYNAME = "MellaDor";

        /// <summary>
        /// Relative subfolders. HPPASUBFOLDER is used both under Program Files for the DAT file and
        /// under the application data root for the log; HPPOWERDATASUBFOLDER holds the evidence
        /// XML, the candidate DAT files and the backup.
        /// </summary>
        private static string HPPASUBFOLDER = COMPANYNAME + "\\" + HPPA_APPNAME;
        private static string HPPOWERDATASUBFOLDER = COMPANYNAME + "\\" + APPNAME;

        /// <summary>
        /// LOGFILE sits in the HPPA data folder, DATFILENAME in the HPPA install folder, and
        /// EVIDENCEFILENAME and BAKFILENAME in the power data install folder.
        /// </summary>
        private static string LOGFILE = "HPPowerDataLog.xml";
        private static string DATFILENAME = "HPPA_DAT.xml";
        private static string EVIDENCEFILENAME = "HPPowerData.xml";
        private static string BAKFILENAME = "HPPA_DAT.BAK";

        /// <summary>
        /// Example: "C:\Program Files (x86)\" loses its trailing backslash in
        /// GetEnvironmentVariable and its " (x86)" here, giving "C:\Program Files". Both
        /// install-directory properties therefore resolve to the same folder whether the process is
        /// 32-bit or 64-bit.
        /// </summary>
        private static string ProgramFiles {
            get {
                LogTraceInMessage(PowerType, "ProgramFiles", "Entered");

                string sResult = GetEnvironmentVariable(PROGRAMFILES);

                // Remove any erroneous 64-bit designations like (x86):
                sResult = sResult.Replace(" (x86)", string.Empty);
                sResult = sResult.Trim();

                LogTraceOutMessage(PowerType, "ProgramFiles", "Exited, result: " + sResult);
                return sResult;
            }

        }

        /// <summary>
        /// Returns an empty string, never null: for a null name, an unset or empty variable, or an
        /// exception. At most one trailing backslash is removed, so "C:\Data\" becomes "C:\Data"
        /// and callers can always append '\\'.
        /// </summary>
        private static string GetEnvironmentVariable(string sVariable) {
            LogTraceInMessage(PowerType, "GetEnvironmentVariable", "Entered");
            string sResult = string.Empty;

            if(null != sVariable) {
                try {
                    sResult = Environment.GetEnvironmentVariable(sVariable);

                    if(string.IsNullOrEmpty(sResult)) {
                        sResult = string.Empty;
                    } else if('\\' == sResult[sResult.Length - 1]) {
                        // Only the last character is checked and removed, so a value ending in two
                        // backslashes keeps one of them.
                        sResult = sResult.Substring(0, sResult.Length - 1);
                    }
                } catch(Exception ex) {
                    LogWarningMessage(PowerType, "GetEnvironmentVariable", "Failed to retrieve Environment variable, " + sVariable + ". Exception: " + CynotroException.GetMessages(ex));
                }
            } else {
                LogWarningMessage(PowerType, "GetEnvironmentVariable", "Attempted to retrieve value for a null environment variable");
            }

            LogTraceOutMessage(PowerType, "GetEnvironmentVariable", "Exited, Result: " + sResult);
            return sResult;
        }

        private static string AppData {
            get {
                return GetEnvironmentVariable(APPDATA);
            }
        }

        private static string AllUsersProfile {
            get {
                return GetEnvironmentVariable(ALLUSERSPROFILE);
            }
        }

        /// <summary>
        /// The live DAT file sits in the HPPA install folder. Commit and HPITInstall overwrite it,
        /// and RemoveBakFile restores it.
        /// </summary>
        private static string DatFileName {
            get {
                StringBuilder sbResult = new StringBuilder(HPPAInstallationDirectory);
                sbResult.Append('\\');
                sbResult.Append(DATFILENAME);
                return sbResult.ToString();
            }
        }

        /// <summary>
        /// Example: a SystemRoot of "C:\Windows" gives "C:\Windows\Installer", and a value that
        /// already ends in a backslash gets no second one. If SystemRoot is unset, indexing the
        /// empty builder throws and an empty string is returned.
        /// </summary>
        private static string WindowsInstallerDir {
            get {
                string sResult = string.Empty;
                try {
                    StringBuilder sbResult = new StringBuilder();

                    sbResult.Append(System.Environment.GetEnvironmentVariable("SystemRoot"));
                    if('\\' != sbResult[sbResult.Length - 1])
                        sbResult.Append('\\');
                    sbResult.Append("Installer");

                    sResult = sbResult.ToString();
                } catch(Exception ex) {
                    LogErrorMessage(PowerType, "WindowsInstallerDir", "Exception rretrieving Windows installer directory: " + CynotroException.GetMessages(ex));
                    sResult = string.Empty;
                }

                return sResult;
            }
        }

        /// <summary>
        /// The evidence XML is read from the power data install folder unless a local directory is
        /// in use.
        /// </summary>
        private static string EvidenceFileName {
            get {
                StringBuilder sbResult = new StringBuilder(HPPowerDataInstallationDirectory);
                sbResult.Append('\\');
                sbResult.Append(EVIDENCEFILENAME);
                return sbResult.ToString();
            }
        }

        /// <summary>
        /// The backup lives in the power data folder, not beside the DAT file it copies. Cleanup
        /// deletes only *.xml, *.xml.hpsign and *.tmp files from that folder, so this .BAK file is
        /// removed only by RemoveBakFile.
        /// </summary>
        private static string BakFileName {
            get {
                StringBuilder sbResult = new StringBuilder(HPPowerDataInstallationDirectory);
                sbResult.Append('\\');
                sbResult.Append(BAKFILENAME);
                return sbResult.ToString();
            }
        }

        /// <summary>
        /// The root falls back from APPDATA to ALLUSERSPROFILE to "C:". Example: with APPDATA unset
        /// and ALLUSERSPROFILE "C:\ProgramData", the result is "C:\ProgramData\" + HPPASUBFOLDER +
        /// "\HPPowerDataLog.xml".
        /// </summary>
        internal static string LogFileName {
            get {
                string sRoot = AppData;

                // GetEnvironmentVariable never returns null, so comparing with string.Empty is
                // enough to detect an unset variable.
                if(string.Empty == sRoot) {
                    sRoot = AllUsersProfile;
                }

                if(string.Empty == sRoot) {
                    sRoot = "C:";
                }

                StringBuilder sbResult = new StringBuilder(sRoot);

                // Until HPPD utilizes a separate Log file, or we stop using it, 
                // we need to place it's Log file in the same directory the HPPA uses:
                sbResult.Append('\\');
                sbResult.Append(HPPASUBFOLDER);

                // Add the logfile name:
                sbResult.Append('\\');
                sbResult.Append(LOGFILE);

                return sbResult.ToString();
            }
        }

        /// <summary>
        /// Program Files plus HPPASUBFOLDER. This folder holds the live DAT file, and
        /// CheckAndDeleteHPPADirectory removes it only when it is empty.
        /// </summary>
        private static string HPPAInstallationDirectory {
            get {
                string sProgramFiles = ProgramFiles;





                StringBuilder sbResult = new StringBuilder(sProgramFiles);
                sbResult.Append('\\');
                sbResult.Append(HPPASUBFOLDER);
                return sbResult.ToString();

            }
        }

        /// <summary>
        /// Program Files plus HPPOWERDATASUBFOLDER. It is the default source for the evidence XML
        /// and the DAT candidates, and the target of the XML copies.
        /// </summary>
        public static string HPPowerDataInstallationDirectory {
            get {
                string sProgramFiles = ProgramFiles;


                StringBuilder sbResult = new StringBuilder(sProgramFiles);
                sbResult.Append('\\');
                sbResult.Append(HPPOWERDATASUBFOLDER);
                return sbResult.ToString();

            }
        }

        #endregion /============Private Properties=====================

        #region ================messg box helpers=============?

        /// <summary>
        /// Every failure that reaches this helper is also logged, so suppressing the box in silent
        /// mode loses no information.
        /// </summary>
        private static void ShowMessageBox(string sText, string sCaption) {
            if(false == SilentInstall) {
                MessageBox.Show(sText, sCaption);
            }
        }
        #endregion !==============================
        #region *******Constructors ********
        /// <summary>
        /// Set by ManualInstall and HPITInstall, and read by HpPowerDataExists and
        /// GetDatFileBasedOnEvidence when bUseLocal is true. It is joined directly to file names
        /// with no separator, so it must end in a backslash to form a valid path.
        /// </summary>
        private string m_sLocalDir = string.Empty;

        public PowerDataInstaller(bool bSilentInstall) {
            LogTraceInMessage(PowerType, "PowerDataInstaller", "Constructor(bool)");
            // SilentInstall is set only once per process, so this value counts only if no earlier
            // instance or read has fixed the flag.
            SilentInstall = bSilentInstall;
            Init();
            LogTraceOutMessage(PowerType, "PowerDataInstaller", "Constructor(bool)");
        }

        public PowerDataInstaller() {
            LogTraceInMessage(PowerType, "PowerDataInstaller", "Default Constructor");
            // If we're calling the default ctor, it's because we're running under msiexec
            SilentInstall = false;
            Init();
            LogTraceOutMessage(PowerType, "PowerDataInstaller", "Default Constructor");
        }

        /// <summary>
        /// Both constructors call this so the shared logger exists before InitializeComponent
        /// creates the components container.
        /// </summary>
        private void Init() {
            CreateLogger();
            LogTraceInMessage(PowerType, "Init", "Entered");
            InitializeComponent();
            LogTraceOutMessage(PowerType, "Init", "Exited");
        }
#endregion *******End of constructors section*************
        #region +++++++++manual install test+++++++++++
        /// <summary>
        /// Optionally copies the XML and signature files from the assembly's folder into the power
        /// data install folder, then looks for a matching DAT file. It only reports the result;
        /// unlike HPITInstall it does not copy the DAT into place or restart the service.
        /// </summary>
        public bool ManualInstall(bool bUseLocalDatFile, string sLocalDir) {
            bool bResult = false;

            LogTraceInMessage(PowerType, "ManualInstall", "Entered");

            // The copy step runs whenever sLocalDir is non-empty, even when bUseLocalDatFile is
            // false, in which case the lookup then reads from the install folder.
            if(false == string.IsNullOrEmpty(sLocalDir)) {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                if(null != executingAssembly) {
                    DirectoryInfo source = new FileInfo(executingAssembly.Location).Directory;
                    if(null != source) {
                        // The copy is skipped when the assembly path and the install folder
                        // contain one another, which happens when the code already runs from
                        // inside the target, so files are not copied onto themselves.
                        if(
                            (false == executingAssembly.Location.ToLower().Contains(HPPowerDataInstallationDirectory.ToLower()))
                            && (false == HPPowerDataInstallationDirectory.ToLower().Contains(executingAssembly.Location.ToLower()))
                         ) {
                            this.CopyInstallationFiles(source, "*.xml", HPPowerDataInstallationDirectory);
                            this.CopyInstallationFiles(source, "*.xml.hpsign", HPPowerDataInstallationDirectory);
                        }
                    } else {
                        LogWarningMessage(PowerType, "ManualInstall", "null DirectoryInfo object");
                    }

                }
            }

            // Figure out how we're looking for the DAT file first:
            if(bUseLocalDatFile) {
                // sLocalDir is stored exactly as given. Because it is prefixed directly to file
                // names later, the caller must include a trailing backslash.
                m_sLocalDir = sLocalDir;
            } else {
                m_sLocalDir = string.Empty;
            }

            string sPath = string.Empty;
            bool bDatFile = false;

            bDatFile = CheckDatFile(out sPath, bUseLocalDatFile);
            if(true == bDatFile) {
                bResult = true;
            } else {
                ShowMessageBox(Constants.NOHPPOWERDATA, Constants.HPPOWERDATA);
                bResult = false;
            }

            LogTraceOutMessage(PowerType, "ManualInstall", "Exited");

            return bResult;
        }

        /// <summary>
        /// Lists the file names matching SearchPattern in source and deletes files with the same
        /// names in dest. Example: source holding a.xml and b.xml removes dest\a.xml and
        /// dest\b.xml. The first exception stops the loop, and later files are left behind.
        /// </summary>
        private void DeleteInstallationFiles(DirectoryInfo source, DirectoryInfo dest, string SearchPattern) {
            LogTraceInMessage(PowerType, "DeleteInstallationFiles", "Entered");
            FileInfo[] filesToDelete = null;
            String sDest = string.Empty;
            String filePath = string.Empty;
            try {
                filesToDelete = source.GetFiles(SearchPattern);
                sDest = dest.FullName;
                // dest.FullName may or may not end in a separator, so one is added when missing
                // before names are appended.
                if(sDest[sDest.Length - 1] != '\\') {
                    sDest = sDest + "\\";
                }

                filePath = string.Empty;
                foreach(FileInfo file in filesToDelete) {
                    filePath = sDest + file.Name;

                    File.Delete(filePath);
                }
            } catch(Exception ex) {
                LogWarningMessage(PowerType, "DeleteInstallationFiles", "Exception copying XML files: " + CynotroException.GetMessages(ex));
            }
            LogTraceOutMessage(PowerType, "DeleteInstallationFiles", "Exited");
        }


        /// <summary>
        /// Creates Destination if needed, then copies every matching file into it, overwriting
        /// existing copies. An exception, including one from a single file, is logged as a warning
        /// and stops the remaining copies without propagating.
        /// </summary>
        private void CopyInstallationFiles(DirectoryInfo info, string SearchPattern, string Destination) {
            LogTraceInMessage(PowerType, "CopyInstallationFiles", "Entered");
            FileInfo[] filesToCopy = null;
            try {

                if(false == Directory.Exists(Destination)) {
                    Directory.CreateDirectory(Destination);
                }


                filesToCopy = info.GetFiles(SearchPattern);

                foreach(FileInfo file in filesToCopy) {
                    // Copy the documents to the "to be installed directory".
                    file.CopyTo(Destination + "\\" + file.Name, true);
                }
            } catch(Exception ex) {
                LogWarningMessage(PowerType, "CopyInstallationFiles", "Exception copying XML files: " + CynotroException.GetMessages(ex));
            }
            LogTraceOutMessage(PowerType, "CopyInstallationFiles", "Exited");
        }


        #endregion *******Manual install test+++++++++++++++++
        #region @@@O@@@HPIT mod 

        /// <summary>
        /// Direct install path that needs no installer context. It copies the files from the
        /// assembly's folder to the install folder, picks the DAT file from that local folder,
        /// backs up and replaces the live DAT, and then restarts the service. It returns false when
        /// no matching DAT is found. A copy failure throws InstallException after logging and
        /// showing a message.
        /// </summary>
        public bool HPITInstall() {
            LogTraceInMessage(PowerType, "HPITInstall", "Entered");
            bool bResult = false;


            // Copy the source DAT file to the installation location:

            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            if(null != executingAssembly) {
                FileInfo fiSource = new FileInfo(executingAssembly.Location);
                if(null != fiSource) {
                    DirectoryInfo diSource = fiSource.Directory;
                    if(null != diSource) {


                        // The assembly's folder becomes the local directory, with the trailing
                        // backslash that HpPowerDataExists and GetDatFileBasedOnEvidence rely on
                        // when they append file names.
                        m_sLocalDir = diSource.FullName;
                        if((false == string.IsNullOrEmpty(m_sLocalDir)) && ('\\' != m_sLocalDir[m_sLocalDir.Length - 1])) {
                            m_sLocalDir += "\\";
                        }

                        try {
                            // First make sure the directory exists:
                            if(false == Directory.Exists(HPPowerDataInstallationDirectory)) {
                                Directory.CreateDirectory(HPPowerDataInstallationDirectory);
                            }

                            // Failures here are only logged. The local lookup below still runs
                            // against the assembly's folder, so it can succeed even if the copy
                            // did not.
                            this.CopyInstallationFiles(diSource, "*.xml", HPPowerDataInstallationDirectory);
                            this.CopyInstallationFiles(diSource, "*.xml.hpsign", HPPowerDataInstallationDirectory);
                        } catch(Exception ex) {
                            LogWarningMessage(PowerType, "HPITInstall", "Exception copying source DAT files: " + CynotroException.GetMessages(ex));
                        }
                    } else {
                        LogErrorMessage(PowerType, "HPITInstall", "DirectoryInfo class instance for currently executing assembly location is NULL");
                    }
                } else {
                    LogErrorMessage(PowerType, "HPITInstall", "FileInfo class instance for currently executing assembly location is NULL");
                }
            } else {
                LogErrorMessage(PowerType, "HPITInstall", "Currently executing assembly location is NULL");
            }


            string sXMLPath = string.Empty;
            bool bDatFile = false;

            // true selects the local directory, so both the evidence file and the chosen DAT name
            // are resolved under m_sLocalDir.
            bDatFile = CheckDatFile(out sXMLPath, true);
            if(true == bDatFile) {
                // Copy the file into place:

                try {
                    // m_bRepair is false unless Install or Commit ran on this same instance, so a
                    // standalone HPITInstall call always creates the folders and takes a backup.
                    if(!m_bRepair) {
                        // Make sure the directory exists
                        if(false == Directory.Exists(HPPAInstallationDirectory)) {
                            Directory.CreateDirectory(HPPAInstallationDirectory);
                        }


                        // Make sure the directory exists
                        if(false == Directory.Exists(HPPowerDataInstallationDirectory)) {
                            Directory.CreateDirectory(HPPowerDataInstallationDirectory);
                        }

                        if(true == File.Exists(DatFileName)) {
                            // Backup the existing DAT file if it does exist, and only perform this on fresh installs:
                            File.Copy(DatFileName, BakFileName, true);

                        } else {
                            LogInformationMessage(PowerType, "HPITInstall", "DAT File does ot exist. No backup will be made: " + DatFileName);
                        }
                    }

                    // The chosen file overwrites the live DAT whether or not a backup was made.
                    File.Copy(sXMLPath, DatFileName, true);

                    bResult = true;
                } catch(Exception ex) {
                    LogErrorMessage(PowerType, "HPITInstall", "Error updating the DAT file, DatFileName == " + DatFileName + " BakFileName == " + BakFileName + ". Error: " + CynotroException.GetMessages(ex));
                    ShowMessageBox(Constants.NOHPPOWERDATA, Constants.HPPOWERDATA);
                    bResult = false;
                    // Rethrowing ends the method here, so the service restart below does not run
                    // on this path.
                    throw new InstallException(CynotroException.GetMessages(ex));
                }
            } else {
                LogErrorMessage(PowerType, "HPITInstall", "Null reference attempting to find updated IXVEVO Power Data.");
                bResult = false;
                ShowMessageBox(Constants.NOHPPOWERDATA, Constants.HPPOWERDATA);
            }

            // This also runs when no DAT was found: the service is restarted with the unchanged
            // DAT file.
            try {
                this.TryRestartService();
            } catch(Exception ex) {
                LogWarningMessage(PowerType, "HPITInstall", "Could not restart the IXVEVO Power Assistant service. Error: " + CynotroException.GetMessages(ex));
            }

            LogTraceOutMessage(PowerType, "HPITInstall", "Exited");
            return bResult;
        }

        #endregion @@@O@@@ customAction

        #region <<<<<Install/Commit/Rollback/Uninstall section

        /// <summary>
        /// The Install phase only checks that a matching DAT exists and runs the base install.
        /// Copying the DAT into place is left to Commit. With no match it throws InstallException,
        /// which fails the Install phase so the DAT is never replaced.
        /// </summary>
        public override void Install(IDictionary stateSaver) {
            LogTraceInMessage(PowerType, "Install", "Entered");

            // The repair flag is stored on the instance so that HPITInstall calls on this same
            // object skip the backup.
            m_bRepair = IsRepair;

            // On repair the XML and signature files are refreshed from the assembly's folder,
            // using the same self-copy guard as ManualInstall, before the lookup reads them.
            if(IsRepair) {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                if(null != executingAssembly) {
                    DirectoryInfo source = new FileInfo(executingAssembly.Location).Directory;

                    if(null != source) {
                        if(
                            (false == executingAssembly.Location.ToLower().Contains(HPPowerDataInstallationDirectory.ToLower()))
                            && (false == HPPowerDataInstallationDirectory.ToLower().Contains(executingAssembly.Location.ToLower()))
                         ) {
                            this.CopyInstallationFiles(source, "*.xml", HPPowerDataInstallationDirectory);
                            this.CopyInstallationFiles(source, "*.xml.hpsign", HPPowerDataInstallationDirectory);
                        }
                    }
                }
            }

            LogInformationMessage(PowerType, "Install", "m_bRepair == " + m_bRepair.ToString());
            ShowContext("Install");

            // Make sure a DAT file exists:
            string sDatFile = string.Empty;
            bool bGotDat = false;

            try {
                // false means the evidence XML and the DAT candidates must already be in the power
                // data install folder. Any exception from the lookup counts as "no DAT".
                bGotDat = this.CheckDatFile(out sDatFile, false);
            } catch(Exception ex) {
                bGotDat = false;
                LogWarningMessage(PowerType, "Install", "Exception looking for DAT file: " + CynotroException.GetMessages(ex));
            }

            if(false == bGotDat) {
                // we don't want the install to complete in this case:
                ShowMessageBox(Constants.NOHPPOWERDATA, Constants.HPPOWERDATA);
                throw new InstallException(Constants.NOHPPOWERDATA);
            }

            // Perform the installation:
            try {
                base.Install(stateSaver);
            } catch(Exception ex) {
                LogWarningMessage(PowerType, "Install", "Exception running base class install: " + CynotroException.GetMessages(ex));
                // A bare throw keeps the original stack trace, and the installer framework sees
                // the base class failure unchanged.
                throw;
            }

            // Earlier builds of the installer left an unexpected SOURCEDIR behind,
            // this code will detect it and remove it.
            this.RemoveSOURCEDIR();

            LogTraceOutMessage(PowerType, "Install", "Exited");
        }

        /// <summary>
        /// True when the "isrepair" parameter is "yes" in any case. It is also true when "isrepair"
        /// is present with another value and both "reinstall" and "reinstallmode" are present and
        /// non-empty. Example: isrepair=No with both reinstall parameters set gives true. With no
        /// "isrepair" key at all the result is false, whatever the reinstall parameters hold.
        /// </summary>
        private bool IsRepair {
            get {
                LogTraceInMessage(PowerType, "IsRepair", "Entered");

                bool bResult = false;
                if(null == Context) {
                    bResult = false;
                } else if(null == Context.Parameters) {
                    bResult = false;
                } else if(true == Context.Parameters.ContainsKey("isrepair")) {
                    if(Context.Parameters["isrepair"].ToLower() == "yes") {
                        bResult = true;
                    } else if(
                        (Context.Parameters.ContainsKey("reinstall") && Context.Parameters.ContainsKey("reinstallmode"))
                        && ((false == string.IsNullOrEmpty(Context.Parameters["reinstall"])) && (false == string.IsNullOrEmpty(Context.Parameters["reinstallmode"])))
                      ) {

                        bResult = true;
                    } else {
                        bResult = false;
                    }
                } else {
                    bResult = false;
                }

                LogTraceOutMessage(PowerType, "IsRepair", "Exited, Result: " + bResult.ToString());
                return bResult;
            }
        }


        /// <summary>
        /// Logs every context parameter as one entry per line, prefixed by the phase name. It is
        /// used only for diagnostics and does not change installer state.
        /// </summary>
        private void ShowContext(string sInstallationMode) {
            LogTraceInMessage(PowerType, "ShowContext", "Entered");
            string sData = string.Empty;
            if(null == Context) {
                sData = sInstallationMode + "\nContext is null.";
            } else if(null == Context.Parameters) {
                sData = sInstallationMode + "\nNo parameters (at least not yet)...";
            } else {
                foreach(DictionaryEntry oEntry in Context.Parameters) {
                    sData = sData
                        + "Parameters[\""
                        + oEntry.Key.ToString()
                        + "\"] == "
                        + oEntry.Value
                        + "\n";
                }

                // Remove last trailing newline
                sData = sData.Substring(0, sData.Length - 1);

                sData = sInstallationMode + "\n" + sData;
            }

            LogInformationMessage(PowerType, "ShowContext", "Context: " + sData);
            LogTraceOutMessage(PowerType, "ShowContext", "Exited");
        }

        /// <summary>
        /// Removes the cached XML copies from the Windows installer folder, restores the DAT
        /// backup, deletes the installed files, restarts the service and runs the base uninstall.
        /// Errors in the restore, cleanup or restart are logged, not thrown.
        /// </summary>
        public override void Uninstall(IDictionary savedState) {
            LogTraceInMessage(PowerType, "Uninstall", "Entered");
            DirectoryInfo dest = new DirectoryInfo(WindowsInstallerDir);
            DirectoryInfo source = new DirectoryInfo(HPPowerDataInstallationDirectory);
            // Remove the installer's XML files from the Windows installer directory
            this.DeleteInstallationFiles(source, dest, "*.xml");
            this.DeleteInstallationFiles(source, dest, "*.xml.hpsign");


            ShowContext("Uninstall");

            try {
                // The backup is restored before Cleanup. If RemoveBakFile throws, Cleanup is
                // skipped because both calls share one try.
                this.RemoveBakFile();
                this.Cleanup();
            } catch(Exception ex) {
                LogErrorMessage(PowerType, "Uninstall", "Exception received attempting to uninstall: " + CynotroException.GetMessages(ex));
            }

            try {
                this.TryRestartService();
            } catch(Exception ex) {
                LogWarningMessage(PowerType, "Uninstall", "Could not restart the IXVEVO Power Assistant service. Error: " + CynotroException.GetMessages(ex));
            }

            // The base uninstall runs last, after the custom files are handled and the service
            // restart has been tried.
            base.Uninstall(savedState);

            LogTraceOutMessage(PowerType, "Uninstall", "Exited");
        }

        /// <summary>
        /// Restarts the service on a separate thread and waits up to 40000 milliseconds (40
        /// seconds). If the wait runs out, Join just returns and the thread keeps running. The
        /// restart is skipped while IsOobe reports that setup is in progress. Exceptions are
        /// logged, so callers never see one from here.
        /// </summary>
        private void TryRestartService() {
            if(true == IsOobe()) {
                LogInformationMessage(PowerType, "TryRestartService", "OOBE is in progress. Service will NOT be restarted.");
                return;
            }

            // Call the thread start to start a new thread that we can stop waiting on if we get bogged down

            ThreadStart startHPPAService = null;
            try {
                startHPPAService = new ThreadStart(this.RestartService);
            } catch {
                startHPPAService = null;
            }

            try {
                if(null == startHPPAService) {
                    throw new CynotroException("Could not instantiate a new ThreadStart object to start the service.");
                }

                // The worker thread is started through PTObject.StartThread. A null return is
                // turned into an exception so that it is logged the same way as other failures.
                Thread tHPPAService = PTObject.StartThread(startHPPAService);

                if(null == tHPPAService) {
                    throw new CynotroException("Could not instantiate Thread object to start the service.");
                }

                tHPPAService.Join(40000);
            } catch(Exception ex) {
                LogWarningMessage(PowerType, "TryRestartService", "Exception attempting to restart the service: " + CynotroException.GetMessages(ex));
            }
        }

        /// <summary>
        /// Removes the signature files from the power data install folder through DeleteFiles.
        /// </summary>
        private void DeleteXmlHpsignFiles() {
            LogTraceInMessage(PowerType, "DeleteXmlHpsignFiles", "Entered");
            DeleteFiles("*.xml.hpsign");
            LogTraceOutMessage(PowerType, "DeleteXmlHpsignFiles", "Exited");
        }

        private void DeleteTmpFiles() {
            LogTraceInMessage(PowerType, "DeleteTmpFiles", "Entered");
            DeleteFiles("*.tmp");
            LogTraceOutMessage(PowerType, "DeleteTmpFiles", "Exited");
        }

        private void DeleteXmlFiles() {
            LogTraceInMessage(PowerType, "DeleteXmlFiles", "Entered");
            DeleteFiles("*.xml");
            LogTraceOutMessage(PowerType, "DeleteXmlFiles", "Exited");
        }

        /// <summary>
        /// Deletes the files in the top level of the power data install folder that match the
        /// pattern. Each failure is logged and the loop moves on to the next file. If the folder
        /// itself is missing, GetFiles throws to the caller.
        /// </summary>
        private void DeleteFiles(string sSearchPattern) {
            LogTraceInMessage(PowerType, "Uninstall", "Entered");

            DirectoryInfo di = new DirectoryInfo(HPPowerDataInstallationDirectory);
            if(null != di) {
                FileInfo[] afi = di.GetFiles(sSearchPattern, SearchOption.TopDirectoryOnly);

                if(null != afi) {
                    foreach(FileInfo fi in afi) {
                        LogInformationMessage(PowerType, "DeleteFiles", "Preparing to delete file, " + fi.FullName);
                        try {
                            fi.Delete();
                            LogInformationMessage(PowerType, "DeleteFiles", "Successfully deleted file, " + fi.FullName);
                        } catch(Exception ex) {
                            LogErrorMessage(PowerType, "DeleteFiles", "Failed to delete file, " + fi.FullName + ". Exception: " + CynotroException.GetMessages(ex));
                        }
                    }
                }
            }

            LogTraceOutMessage(PowerType, "Uninstall", "Exited");
        }

        /// <summary>
        /// Copies the chosen DAT into place after the base install succeeds. Unless repairing, it
        /// backs up the existing DAT first. It then restarts the service, runs the base commit,
        /// deletes temporary files and SOURCEDIR, and caches the XML files in the Windows installer
        /// folder. A copy failure throws InstallException; a missing DAT is only logged and shown,
        /// and the commit continues.
        /// </summary>
        public override void Commit(IDictionary savedState) {
            LogTraceInMessage(PowerType, "Commit", "Entered");

            // Recomputed from the commit-time context rather than reusing the value from Install,
            // because the framework may call each phase on its own.
            m_bRepair = IsRepair;

            LogInformationMessage(PowerType, "Commit", "m_bRepair == " + m_bRepair.ToString());

            ShowContext("Commit");

            string sFileName = string.Empty;
            bool bResult = false;

            bResult = this.CheckDatFile(out sFileName, false);
            if(true == bResult) {
                // Copy the file into place:

                try {
                    // A repair skips the backup, so the backup kept from the earlier install is
                    // not overwritten with data this installer itself placed.
                    if(!m_bRepair) {
                        // Make sure the directory exists
                        if(false == Directory.Exists(HPPAInstallationDirectory)) {
                            Directory.CreateDirectory(HPPAInstallationDirectory);
                        }

                        // Backup the existing DAT file if it exists:

                        if(true == File.Exists(DatFileName)) {
                            // Backup the existing DAT file if it does exist, and only perform this on fresh installs:
                            File.Copy(DatFileName, BakFileName, true);

                        } else {
                            LogInformationMessage(PowerType, "Commit", "DAT File does ot exist. No backup will be made: " + DatFileName);
                        }
                    }

                    // Here the source path comes from the power data install folder, because
                    // CheckDatFile was called with false.
                    File.Copy(sFileName, DatFileName, true);
                } catch(Exception ex) {
                    LogErrorMessage(PowerType, "Commit", "Error updating the DAT file, DatFileName == " + DatFileName + " BakFileName == " + BakFileName + ". Error: " + CynotroException.GetMessages(ex));
                    ShowMessageBox(Constants.NOHPPOWERDATA, Constants.HPPOWERDATA);
                    throw new InstallException(CynotroException.GetMessages(ex));
                }
            } else {
                LogErrorMessage(PowerType, "Commit", "Null reference attempting to find updated IXVEVO Power Data.");
                // Unlike Install, no exception is thrown, so the commit finishes with the DAT file
                // unchanged.
                ShowMessageBox(Constants.NOHPPOWERDATA, Constants.HPPOWERDATA);
            }

            try {
                this.TryRestartService();
            } catch(Exception ex) {
                LogWarningMessage(PowerType, "Commit", "Could not restart the IXVEVO Power Assistant service. Error: " + CynotroException.GetMessages(ex));
            }

            // Perform the commit
            base.Commit(savedState);

            // Temporary files are deleted only after the base commit has run.
            DeleteTmpFiles();

            RemoveSOURCEDIR();

            // The install folder's XML and signature files are cached in the Windows installer
            // folder. Uninstall and Rollback later delete these copies by matching names against
            // the install folder.
            DirectoryInfo diSource = new DirectoryInfo(HPPowerDataInstallationDirectory);

            // Copy the installation images to cache
            if(null != diSource) {
                this.CopyInstallationFiles(diSource, "*.xml", WindowsInstallerDir);
                this.CopyInstallationFiles(diSource, "*.xml.hpsign", WindowsInstallerDir);
            }


            LogTraceOutMessage(PowerType, "Commit", "Exited");
        }


        /// <summary>
        /// Returns true with the full path of the matching DAT file, or false with an empty path.
        /// If the evidence cannot be loaded, hppdXML stays null, and the exception from the second
        /// step is also caught, so every failure ends as false rather than an exception.
        /// </summary>
        private bool CheckDatFile(out string sDatFile, bool bUseLocal) {
            bool bResult = false;
            IXVEVO.PowerData.Xml.HPPowerData hppdXML = null;
            sDatFile = string.Empty;

            try {
                hppdXML = this.CheckHpPowerData(bUseLocal);
            } catch(Exception ex) {
                LogErrorMessage(PowerType, "CheckDatFile", "Exception calling CheckHpPowerData. Error: " + CynotroException.GetMessages(ex));
                sDatFile = string.Empty;
                bResult = false;
            }

            try {
                // bUseLocal is passed on so that the DAT name is resolved against the same
                // directory the evidence came from.
                bResult = this.GetDatFile(hppdXML, out sDatFile, bUseLocal);
            } catch(Exception ex) {
                LogErrorMessage(PowerType, "CheckDatFile", "Exception calling GetDatFile. Error: " + CynotroException.GetMessages(ex));
                sDatFile = string.Empty;
                bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// Wraps every failure in InstallException: a missing file gets the standard "no data"
        /// message, an XML failure the validation text, and anything else a generic message. The
        /// original exception is kept as the inner exception.
        /// </summary>
        private IXVEVO.PowerData.Xml.HPPowerData CheckHpPowerData(bool bUseLocal) {
            IXVEVO.PowerData.Xml.HPPowerData hppdXML = null;

            try {
                hppdXML = this.HpPowerDataExists(bUseLocal);
            } catch(FileNotFoundException ex) {
                hppdXML = null;
                throw new InstallException(Constants.NOHPPOWERDATA, ex);
            } catch(CynotroXmlException ex) {
                hppdXML = null;
                throw new InstallException(("Failed to validate input HPPowerData.xmlFile: " + ex.Message), ex);
            } catch(Exception ex) {
                hppdXML = null;
                throw new InstallException("Other exception received attempting to check for updated IXVEVO Power Data", ex);
            }

            return hppdXML;
        }

        /// <summary>
        /// Loads the evidence XML into an HPPowerData object and checks it against its schema.
        /// Failures are logged here and rethrown so that CheckHpPowerData can classify them. A
        /// document that loads but fails validation throws the object's ValidationException.
        /// </summary>
        private IXVEVO.PowerData.Xml.HPPowerData HpPowerDataExists(bool bUseLocal) {
            IXVEVO.PowerData.Xml.HPPowerData hppdXML = null;
            // Check for the existance of HPPowerData.xml:
            string sEvidenceFile = string.Empty;
            try {
                LogInformationMessage(PowerType, "HpPowerDataExists", "Looking for evidence file.");
                if(true == bUseLocal) {

                    // m_sLocalDir is concatenated directly, so "C:\Src\" gives
                    // "C:\Src\HPPowerData.xml", while a directory without a trailing backslash
                    // would merge into the file name.
                    sEvidenceFile = m_sLocalDir + EVIDENCEFILENAME;
                } else {

                    sEvidenceFile = EvidenceFileName;
                }
                LogInformationMessage(PowerType, "HpPowerDataExists", "Found evidence file: " + sEvidenceFile);

                XmlReader vr = XmlReader.Create(sEvidenceFile);

                LogInformationMessage(PowerType, "HpPowerDataExists", "Successfully created an XmlReader based on evidence file, " + sEvidenceFile);

                // The HPPowerData constructor reads from the reader, so the reader can be closed
                // right after. Its CynotroException is logged as the evidence not being signed.
                hppdXML = new IXVEVO.PowerData.Xml.HPPowerData(vr);
                vr.Close();
                LogInformationMessage(PowerType, "HpPowerDataExists", "Successfully instantiated an XML data object based on evidence file, " + sEvidenceFile);
            } catch(FileNotFoundException ex) {
                LogErrorMessage(PowerType, "HpPowerDataExists", "FileNotFoundException received attempting to open evidence file, " + sEvidenceFile + ". Exception: " + CynotroException.GetMessages(ex));
                throw ex;
            } catch(CynotroException ex) {
                LogErrorMessage(PowerType, "HpPowerDataExists", "Evidence file is not signed, " + sEvidenceFile + ". Exception: " + CynotroException.GetMessages(ex));
                throw ex;
            } catch(Exception ex) {
                LogErrorMessage(PowerType, "HpPowerDataExists", "Other exception received attempting to open evidence file, " + sEvidenceFile + ". Exception: " + CynotroException.GetMessages(ex));
                throw ex;
            }

            // Loading alone is not enough: the document must also pass Validate before the DAT
            // lookup may query it with XPath.
            if(false == hppdXML.Validate()) {
                LogErrorMessage(PowerType, "HpPowerDataExists", "The evidence file, " + EvidenceFileName + ", does not conform to the required XSD schema definition. Error: " + hppdXML.ValidationError);
                throw hppdXML.ValidationException;
            }

            return hppdXML;
        }

        /// <summary>
        /// Runs on the worker thread started by TryRestartService. It stops the service, waits up
        /// to 30 seconds for it to report Stopped, then starts it. A failure in Stop or Start sets
        /// sc to null, which skips the later steps and the success event-log entry. No exception
        /// leaves this method.
        /// </summary>
        private void RestartService() {
            LogTraceInMessage(PowerType, "RestartService", "Entered");

            ServiceController sc = null;

            try {
                // An InvalidOperationException is logged as the service being absent; any failure
                // leaves sc null, and nothing else is attempted.
                sc = new ServiceController(Constants.HPPASERVICE);
            } catch(InvalidOperationException ex) {
                LogInformationMessage(PowerType, "RestartService", "Service, " + Constants.HPPASERVICE + " does not exist on the system. Could not connect to the service, InvalidOperationException: " + CynotroException.GetMessages(ex));
                sc = null;
            } catch(Exception ex) {
                LogInformationMessage(PowerType, "RestartService", "Unknown exception trying to connect to the " + Constants.HPPASERVICE + " service: " + CynotroException.GetMessages(ex));
                sc = null;
            }

            if(null != sc) {


                try {
                    sc.Stop();
                } catch(InvalidOperationException ex) {
                    LogInformationMessage(PowerType, "RestartService", "Service, " + Constants.HPPASERVICE + " does not exist on the system. Could not stop the service, InvalidOperationException: " + CynotroException.GetMessages(ex));
                    sc = null;
                } catch(Exception ex) {
                    LogInformationMessage(PowerType, "RestartService", "Unknown exception trying to stop the " + Constants.HPPASERVICE + " service: " + CynotroException.GetMessages(ex));
                    sc = null;
                }

                if(null != sc) {
                    Log.LogToEventLog("Successfully stopped IXVEVO Power Assistant Service", EventLogEntryType.Information, 0);
                    // Thirty seconds is the upper bound on waiting for the stop, and
                    // TryRestartService's 40-second join covers this wait plus the start.
                    TimeSpan ts = new TimeSpan(0, 0, 30);

                    try {
                        // A timeout or other wait failure is only logged, and the Start attempt
                        // below still goes ahead.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, ts);
                    } catch(System.ServiceProcess.TimeoutException ex) {
                        LogErrorMessage(PowerType, "RestartService", "Timeout attempting to wait for the IXVEVO Power Assistant Service to start: " + CynotroException.GetMessages(ex));
                    } catch(Exception ex) {
                        LogErrorMessage(PowerType, "RestartService", "Other exception attempting to wait for the IXVEVO Power Assistant Service to start: " + CynotroException.GetMessages(ex));
                    }


                    try {
                        sc.Start();
                    } catch(InvalidOperationException ex) {
                        LogInformationMessage(PowerType, "RestartService", "Service, " + Constants.HPPASERVICE + " does not exist on the system. Could not start the service, InvalidOperationException: " + CynotroException.GetMessages(ex));
                        sc = null;
                    } catch(Exception ex) {
                        LogInformationMessage(PowerType, "RestartService", "Unknown exception trying to start the " + Constants.HPPASERVICE + " service: " + CynotroException.GetMessages(ex));
                        sc = null;
                    }

                    if(null != sc) {
                        Log.LogToEventLog("Successfully restarted IXVEVO Power Assistant Service", EventLogEntryType.Information, 0);
                    }
                }
            }


            LogTraceOutMessage(PowerType, "RestartService", "Exited");
        }

        /// <summary>
        /// Turns GetDatFileBasedOnEvidence's path into a success flag: any non-empty path counts as
        /// found, without checking whether the file exists.
        /// </summary>
        private bool GetDatFile(IXVEVO.PowerData.Xml.HPPowerData data, out string sFileName, bool bUseLocal) {
            bool bResult = false;

            sFileName = GetDatFileBasedOnEvidence(data, bUseLocal);

            if(string.IsNullOrEmpty(sFileName)) {
                bResult = false;
            } else {
                bResult = true;
            }

            return bResult;
        }

        /// <summary>
        /// Walks the target-platform nodes in document order. A node is accepted when its SystemID
        /// matches and either it has no CPUID or its CPUID matches too. Example: two nodes share
        /// SystemID "X", the first with CPUID "A" and the second with "B", and the machine reports
        /// "b". The first sets DAT1, fails the CPUID check and clears it; the second sets DAT2,
        /// matches and stops, so DAT2 wins.
        /// </summary>
        private string GetDatFileBasedOnEvidence(IXVEVO.PowerData.Xml.HPPowerData data, bool bUseLocal) {
            LogTraceInMessage(PowerType, "GetDatFileBasedOnEvidence", "Entered");
            string sDatFile = string.Empty;
            XmlNodeList xnl = null;
            XmlNode xnSystemID = null;
            XmlNode xnCPUID = null;
            XmlNode xnHPData = null;

            string sSystemID = string.Empty;
            string sCPUID = string.Empty;

            // All the XPath strings and the namespace manager come from the validated HPPowerData
            // object, so this method does not depend on the document's namespaces.
            xnl = data.Document.SelectNodes(data.TargetPlatformXPath, data.NSMgr);

            if(null != xnl) {
                foreach(XmlNode xn in xnl) {

                    xnSystemID = xn.SelectSingleNode(data.SystemIDFromTargetPlatformXPath, data.NSMgr);
                    xnCPUID = xn.SelectSingleNode(data.CPUIDFromTargetPlatformXPath, data.NSMgr);

                    if(null != xnSystemID) {
                        sSystemID = xnSystemID.InnerText;
                    } else {
                        // A platform without a SystemID can never match, so it is skipped and not
                        // treated as a wildcard.
                        continue;
                    }

                    if(this.EvidenceMatches(sSystemID, enNodes.SystemID)) {
                        // A matching platform that has no DAT node leaves sDatFile empty. If it
                        // then stops the loop, through a missing or matching CPUID, the result is
                        // "not found".
                        xnHPData = xn.SelectSingleNode(data.HPPA_DATFromTargetPlatformXPath, data.NSMgr);
                        if(null != xnHPData) {
                            sDatFile = xnHPData.InnerText;
                            LogInformationMessage(PowerType, "GetDatFileBasedOnEvidence", "Found a matching DAT file based on evidence provided: " + sDatFile);
                        }

                        // Without a CPUID node the SystemID match alone is final, and the first
                        // such platform wins.
                        if(null == xnCPUID) {
                            // Then they don't support CPUID, and we'll just make the DAT file reference we found the
                            // legal reference.
                            break;
                        }

                        // The full CPU dump is logged only when a CPUID comparison is about to
                        // happen, which keeps the log small for SystemID-only data.
                        LogInformationMessage(PowerType, "GetDatFileBasedOnEvidence", DumpCPUInfo(true));

                        sCPUID = xnCPUID.InnerText;
                        if(this.EvidenceMatches(sCPUID, enNodes.CPUID)) {
                            // Then we're done:
                            break;
                        } else {
                            // Clearing the name lets the loop go on to later platforms. If none
                            // matches, the result stays empty.
                            sDatFile = string.Empty;
                        }
                    }
                }
            }

            if(string.IsNullOrEmpty(sDatFile)) {
                sDatFile = string.Empty;
            } else {
                // The bare file name from the XML is resolved against the local directory, which
                // already ends in a backslash, or against the install folder with an added one.
                if(true == bUseLocal) {
                    sDatFile = m_sLocalDir + sDatFile;
                } else {
                    sDatFile = HPPowerDataInstallationDirectory + "\\" + sDatFile;
                }
            }

            LogTraceOutMessage(PowerType, "GetDatFileBasedOnEvidence", "Exited, sDatFile == " + sDatFile);
            return sDatFile;
        }

        /// <summary>
        /// Creates a new SMBIOS helper on every call and compares the evidence text
        /// case-insensitively with the baseboard product for SystemID or with ProcessorTypeExternal
        /// for CPUID. It returns false for null evidence, a null SMBIOS value, a failed SMBIOS
        /// connection or an unknown kind. Example: evidence "AbC1" and a product of "abc1" match.
        /// </summary>
        private bool EvidenceMatches(object Evidence, enNodes eEvidence) {
            LogTraceInMessage(PowerType, "GetDatFileBasedOnEvidence", "Entered");

            bool bResult = false;

            hpSMBIOS smBios = null;
            try {
                smBios = new hpSMBIOS();
            } catch(Exception ex) {
                smBios = null;
                LogErrorMessage(PowerType, "GetDatFileBasedOnEvidence", "Error retrieving SMBIOS connection, exception: " + CynotroException.GetMessages(ex));
            }

            if(null == smBios) {
                LogErrorMessage(PowerType, "GetDatFileBasedOnEvidence", "SMBIOS connection is null");
            } else {

                string sEvidenceFromCasl = string.Empty;
                hpSMBIOS.BASEBOARDINFO_TYPE_2 t2;
                string sEvidenceLowerCase = null;
                hpSMBIOS.PROCESSORINFO_TYPE_4 t4;
                string sProcessorTypeExternal = null;

                switch(eEvidence) {
                    case enNodes.SystemID:
                        if(null != Evidence) {
                            t2 = new hpSMBIOS.BASEBOARDINFO_TYPE_2();
                            sEvidenceLowerCase = Evidence.ToString().ToLower();

                            LogInformationMessage(PowerType, "GetDatFileBasedOnEvidence", "Examining " + eEvidence.ToString() + ": " + sEvidenceLowerCase);

                            // GetBaseBoardInfo fills the struct passed by ref, and only its
                            // sProduct field is used in the comparison.
                            smBios.GetBaseBoardInfo(ref t2);

                            LogInformationMessage(PowerType, "GetDatFileBasedOnEvidence", "GetBaseBoardInfo() t2.sProduct: " + t2.sProduct);

                            sEvidenceFromCasl = t2.sProduct;

                            if(null != sEvidenceFromCasl) {
                                sEvidenceFromCasl = sEvidenceFromCasl.ToLower();
                                LogInformationMessage(PowerType, "GetDatFileBasedOnEvidence", "CASL identifies this system as ID: " + sEvidenceFromCasl);
                                // Both sides are lowercased before the equality test, so the XML
                                // and the firmware may differ only in case. Surrounding spaces are
                                // not trimmed and therefore count.
                                if(sEvidenceFromCasl.ToLower() == sEvidenceLowerCase) {
                                    LogInformationMessage(PowerType, "GetDatFileBasedOnEvidence", "The unit matches the input evidence");
                                    bResult = true;
                                }
                            } else {
                                bResult = false;
                                LogWarningMessage(PowerType, "GetDatFileBasedOnEvidence", "CASL returned a null SystemID for this unit");
                            }
                        } else {
                            bResult = false;
                        }
                        break;

                    case enNodes.CPUID:
                        if(null != Evidence) {
                            t4 = new hpSMBIOS.PROCESSORINFO_TYPE_4();
                            sEvidenceLowerCase = Evidence.ToString().ToLower();

                            LogInformationMessage(PowerType, "GetDatFileBasedOnEvidence", "Examining " + eEvidence.ToString() + ": " + sEvidenceLowerCase);

                            // GetProcessorInfo fills t4, and the comparison uses
                            // ProcessorTypeExternal, not the manufacturer, version and socket text
                            // logged just below.
                            smBios.GetProcessorInfo(ref t4);

                            LogInformationMessage(
                                PowerType,
                                "GetDatFileBasedOnEvidence",
                                "GetProcessorInfo(): "
                                + t4.sProcessorManuf
                                + " "
                                + t4.sProcessorVersion
                                + " "
                                + t4.sSocketDesignation
                            );

                            sProcessorTypeExternal = t4.ProcessorTypeExternal;

                            if(null != sProcessorTypeExternal) {
                                sProcessorTypeExternal = sProcessorTypeExternal.ToLower();
                                LogInformationMessage(PowerType, "GetDatFileBasedOnEvidence", "CASL identifies this processor as: " + sProcessorTypeExternal);

                                if(sProcessorTypeExternal.ToLower() == sEvidenceLowerCase) {
                                    LogInformationMessage(PowerType, "GetDatFileBasedOnEvidence", "The unit matches the input evidence.");
                                    bResult = true;
                                } else {
                                    LogInformationMessage(PowerType, "GetDatFileBasedOnEvidence", "The unit does NOT match the input evidence.");
                                    bResult = false;
                                }
                            } else {
                                bResult = false;
                                LogWarningMessage(PowerType, "GetDatFileBasedOnEvidence", "CASL returned a null CPUID for this unit");
                            }
                        } else {
                            bResult = false;
                        }
                        break;
                    // Only the SystemID and CPUID node kinds are compared. Any other enNodes value
                    // gives false.
                    default:
                        bResult = false;
                        LogInformationMessage(PowerType, "GetDatFileBasedOnEvidence", "Unknown evidence request made.");
                        break;
                }
            }

            LogTraceOutMessage(PowerType, "GetDatFileBasedOnEvidence", "Exited: bResult == " + bResult.ToString());
            return bResult;
        }


        /// <summary>
        /// Restores the DAT backup, deletes the cached XML copies from the Windows installer
        /// folder, runs the base rollback, and then deletes the installed files. A failure to
        /// restore the backup is logged and the rest of the rollback continues.
        /// </summary>
        public override void Rollback(IDictionary savedState) {
            LogTraceInMessage(PowerType, "Rollback", "Entered");

            try {
                RemoveBakFile();
            } catch(Exception ex) {
                LogErrorMessage(PowerType, "Rollback", "Exception rolling back the DAT file to its original state: " + CynotroException.GetMessages(ex));
            }

            DirectoryInfo dest = new DirectoryInfo(WindowsInstallerDir);
            DirectoryInfo source = new DirectoryInfo(HPPowerDataInstallationDirectory);

            // Remove the installer's XML files from the Windows installer directory
            this.DeleteInstallationFiles(source, dest, "*.xml");
            this.DeleteInstallationFiles(source, dest, "*.xml.hpsign");
            base.Rollback(savedState);
            this.Cleanup();

            LogTraceOutMessage(PowerType, "Rollback", "Exited");
        }

        /// <summary>
        /// Copies the backup over the live DAT and then deletes the backup. If the copy throws, the
        /// delete is never reached and the backup survives for a later try. Exceptions go to the
        /// caller; Uninstall and Rollback both catch them.
        /// </summary>
        private void RemoveBakFile() {
            // Restore the old DAT file from the backup, if such a backup exists:
            if(true == File.Exists(BakFileName)) {
                File.Copy(BakFileName, DatFileName, true);
                LogInformationMessage(PowerType, "RemoveBakFile", "Successfully rolled back file, " + BakFileName + " to " + DatFileName);
                File.Delete(BakFileName);
                LogInformationMessage(PowerType, "RemoveBakFile", "Successfully deleted file, " + BakFileName);
            }
        }

        /// <summary>
        /// Deletes the temporary, XML and signature files from the power data install folder. It
        /// then removes the HPPA install folder only if it is empty, and finally deletes SOURCEDIR.
        /// The backup file and the live DAT are left alone, so an existing DAT keeps the HPPA
        /// folder in place.
        /// </summary>
        private void Cleanup() {
            LogTraceInMessage(PowerType, "Cleanup", "Entered");



            DeleteTmpFiles();
            DeleteXmlFiles();
            DeleteXmlHpsignFiles();
            // This checks the HPPA folder, not the power data folder that the three deletions
            // above emptied.
            CheckAndDeleteHPPADirectory();

            this.RemoveSOURCEDIR();

            LogTraceOutMessage(PowerType, "Cleanup", "Exited");
        }

        /// <summary>
        /// Deletes a SOURCEDIR folder under the power data install folder if one exists. Any
        /// exception is logged and not thrown, so Install, Commit and Cleanup continue even if the
        /// folder cannot be removed.
        /// </summary>
        private void RemoveSOURCEDIR() {
            LogTraceInMessage(PowerType, "RemoveSOURCEDIR", "Entered");

            DirectoryInfo diSource = null;
            string sSOURCEDIR = string.Empty;
            try {
                sSOURCEDIR = HPPowerDataInstallationDirectory + @"\SOURCEDIR";
                if(false == string.IsNullOrEmpty(sSOURCEDIR)) {
                    diSource = new DirectoryInfo(sSOURCEDIR);
                } else {
                    diSource = null;
                }

                if((null != diSource) && (diSource.Exists)) {
                    LogInformationMessage(PowerType, "RemoveSOURCEDIR", "Found an unexpected SOURCEDIR directory at path, " + sSOURCEDIR);
                    // true deletes recursively, including every file and subfolder beneath
                    // SOURCEDIR.
                    diSource.Delete(true);
                    LogInformationMessage(PowerType, "RemoveSOURCEDIR", "Successfully deleted unexpected SOURCEDIR directory at path, " + sSOURCEDIR);
                }

            } catch(Exception ex) {
                LogErrorMessage(PowerType, "RemoveSOURCEDIR", "Exception finding or deleting unexpected SOURCEDIR directory: " + CynotroException.GetMessages(ex));
            }

            LogTraceOutMessage(PowerType, "RemoveSOURCEDIR", "Exited");


        }
        /// <summary>
        /// Deletes the HPPA install folder only when it holds no files and no subfolders. A missing
        /// folder or any other error is logged as a warning and the method returns normally.
        /// </summary>
        private void CheckAndDeleteHPPADirectory() {
            LogTraceInMessage(PowerType, "CheckAndDeleteHPPADirectory", "Entered");

            DirectoryInfo di = null;

            try {
                di = new DirectoryInfo(HPPAInstallationDirectory);

                if(null != di) {
                    FileInfo[] afi = di.GetFiles();
                    DirectoryInfo[] adi = di.GetDirectories();

                    if((null != afi) && (null != adi)) {
                        if(0 == afi.Length && 0 == adi.Length) {
                            // The Delete overload without arguments would also refuse a non-empty
                            // folder; the explicit count check avoids that exception in the common
                            // case.
                            di.Delete();
                        }
                    }
                }
            } catch(Exception ex) {
                LogWarningMessage(PowerType, "CheckAndDeleteHPPADirectory", "Exception: " + CynotroException.GetMessages(ex));
            }

            LogTraceOutMessage(PowerType, "CheckAndDeleteHPPADirectory", "Exited");
        }



        /// <summary>
        /// True means repair. Install and Commit set it from the installer context, and when it is
        /// true Commit and HPITInstall skip the backup and the folder creation.
        /// </summary>
        private bool m_bRepair = false; // Do copy old dat file to .bak
        #endregion >>>>>>>>Install/commit/rollback/Uninstall section

        #region --------logging helpers section--------

        private static void LogTraceInMessage(string sIdentity, string sSubIdentity, string sMessage) {
            LogMessage(enLogLevel.TraceIn, sIdentity, sSubIdentity, sMessage);
        }

        private static void LogTraceOutMessage(string sIdentity, string sSubIdentity, string sMessage) {
            LogMessage(enLogLevel.TraceOut, sIdentity, sSubIdentity, sMessage);
        }

        private static void LogInformationMessage(string sIdentity, string sSubIdentity, string sMessage) {
            LogMessage(enLogLevel.Information, sIdentity, sSubIdentity, sMessage);
        }

        private static void LogWarningMessage(string sIdentity, string sSubIdentity, string sMessage) {
            LogMessage(enLogLevel.Warning, sIdentity, sSubIdentity, sMessage);
        }

        private static void LogErrorMessage(string sIdentity, string sSubIdentity, string sMessage) {
            LogMessage(enLogLevel.Error, sIdentity, sSubIdentity, sMessage);
        }

        private static void LogCriticalMessage(string sIdentity, string sSubIdentity, string sMessage) {
            LogMessage(enLogLevel.Critical, sIdentity, sSubIdentity, sMessage);
        }


        /// <summary>
        /// Drops the message when any of the three strings is null. It creates the logger if needed
        /// and sends the message to the matching format method; the NoLogging and User levels
        /// produce no output.
        /// </summary>
        private static void LogMessage(enLogLevel eLogLevel, string sIdentity, string sSubIdentity, string sMessage) {
            if(
                    (null != sMessage)
                && (null != sIdentity)
                && (null != sSubIdentity)
            ) {
                // Calling CreateLogger here lets the static logging helpers work before any
                // constructor has run, for example from the static DumpCPUInfo.
                CreateLogger();
                if(null != m_logger) {
                    // Log the message:
                    switch(eLogLevel) {
                        case enLogLevel.NoLogging:
                            break;
                        case enLogLevel.User:
                            break;
                        case enLogLevel.TraceIn:

                            m_logger.FormatTraceInMessage(sIdentity, sSubIdentity, sMessage);
                            break;
                        case enLogLevel.TraceOut:

                            m_logger.FormatTraceOutMessage(sIdentity, sSubIdentity, sMessage);
                            break;
                        case enLogLevel.Information:

                            m_logger.FormatInformationMessage(sIdentity, sSubIdentity, sMessage);
                            break;
                        case enLogLevel.Warning:
                            m_logger.FormatWarningMessage(sIdentity, sSubIdentity, sMessage);
                            break;
                        case enLogLevel.Error:
                            m_logger.FormatErrorMessage(sIdentity, sSubIdentity, sMessage);
                            break;
                        case enLogLevel.Critical:
                            m_logger.FormatCriticalMessage(sIdentity, sSubIdentity, sMessage);
                            break;
                        default:
                            break;

                    }
                }
            }
        }

        /// <summary>
        /// Lazily creates the shared static logger once. Later calls keep the same instance, and
        /// nothing in this class disposes of it.
        /// </summary>
        private static void CreateLogger() {
            if(m_logger == null) {
                // Create a logger by default
                m_logger = new PowerLogger();
            }
        }
        #endregion ---------Helpers end with the logging ---------

        #region /////// Formerly auto-generated/wizard generated code. 

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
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

        #endregion /////// Formerly auto-generated/wizard generated code.
    }
}
