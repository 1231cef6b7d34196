/*
 * Loads a sibling assembly from the install directory at construction, creates a logger and an
 * installer object from it by type name, and forwards calls to them through reflection. Each
 * forwarding method binds one of the private delegate types at the bottom to a named instance
 * method on the stored object, then invokes it. The logging methods take null-terminated UTF-16
 * character pointers, copy them into strings, and return the logger's bool, or false when no
 * logger exists. The silent-install flag is static, so every instance and the static
 * ShowMessageBox share whichever value the last constructor stored.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Configuration.Install;
using IXVEVO;

namespace IXVEVO
{
    public class Client
    {
        private Assembly m_hppowerdata;
        /// <summary>
        /// Held as object because its type is only known at run time; stays null when
        /// CreateInstance finds no type of that name, which makes every Log method return false.
        /// </summary>
        private object m_logger;
        /// <summary>
        /// Set only if GetType and the constructor call succeed, since either failure throws out of
        /// the constructor instead of leaving this null.
        /// </summary>
        private object m_installer;

        private string InstallDirectory;
        /// <summary>
        /// Static so ShowMessageBox can read it without an instance; each new Client overwrites it.
        /// </summary>
        private static bool m_bSilentInstall;

        #region Constructors

        public Client(string sInstallDirectory, bool bSilentInstall)
        {
            InstallDirectory = sInstallDirectory;
            m_bSilentInstall = bSilentInstall;

            // LoadFrom throws when the file is missing or cannot be loaded, so construction fails
            // outright; for example "C:\App" combines to "C:\App\IXVEVO.dll".
            m_hppowerdata = Assembly.LoadFrom(System.IO.Path.Combine(InstallDirectory, "IXVEVO.dll"));
            if (null != m_hppowerdata)
            {
                // Assembly.CreateInstance calls the parameterless constructor and returns null
                // when the type name is not found.
                m_logger = m_hppowerdata.CreateInstance("IXVEVO.PowerData.PowerLogger");
                // Passing true makes GetType throw if the type is absent, and the one-element
                // argument array selects a constructor that takes a single bool.
                m_installer = Activator.CreateInstance(m_hppowerdata.GetType("IXVEVO.PowerData.PowerDataInstaller", true), new object[] { m_bSilentInstall });
            }
        }
        #endregion

        #region Functions

        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool LogTraceInMessage(char* lpszIdentity, char* lpszSubIdentity, char* lpszMessage)
        {
            bool bResult = false;

            if (null != m_logger)
            {
                // The delegate is bound again on every call; CreateDelegate throws
                // ArgumentException if the logger has no instance method of this name whose
                // signature matches the delegate.
                TraceInMessageDelegate method = (TraceInMessageDelegate)Delegate.CreateDelegate(typeof(TraceInMessageDelegate), m_logger, "FormatTraceInMessage");

                if (null != method)
                {
                    // new string(char*) copies characters up to the first null character, so each
                    // pointer must reference a valid null-terminated UTF-16 buffer for the length
                    // of the copy.
                    string sIdentity = new string(lpszIdentity);
                    string sSubIdentity = new string(lpszSubIdentity);
                    string sMessage = new string(lpszMessage);

                    // The bound method's bool becomes the result, marshalled as one byte for
                    // native callers by the U1 attribute.
                    bResult = method(sIdentity, sSubIdentity, sMessage);
                }
                else
                {
                    bResult = false;
                }
            }
            return bResult;
        }

        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool LogTraceOutMessage(char* lpszIdentity, char* lpszSubIdentity, char* lpszMessage)
        {
            bool bResult = false;

            if (null != m_logger)
            {
                // Same binding and copying as LogTraceInMessage, aimed at FormatTraceOutMessage.
                TraceOutMessageDelegate method = (TraceOutMessageDelegate)Delegate.CreateDelegate(typeof(TraceOutMessageDelegate), m_logger, "FormatTraceOutMessage");

                if (null != method)
                {
                    string sIdentity = new string(lpszIdentity);
                    string sSubIdentity = new string(lpszSubIdentity);
                    string sMessage = new string(lpszMessage);

                    bResult = method(sIdentity, sSubIdentity, sMessage);
                }
                else
                {
                    bResult = false;
                }
            }
            return bResult;
        }

        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool LogInformationMessage(char* lpszIdentity, char* lpszSubIdentity, char* lpszMessage)
        {
            bool bResult = false;

            if (null != m_logger)
            {
                // Binds FormatInformationMessage with the same signature rules.
                InformationMessageDelegate method = (InformationMessageDelegate)Delegate.CreateDelegate(typeof(InformationMessageDelegate), m_logger, "FormatInformationMessage");

                if (null != method)
                {
                    string sIdentity = new string(lpszIdentity);
                    string sSubIdentity = new string(lpszSubIdentity);
                    string sMessage = new string(lpszMessage);

                    bResult = method(sIdentity, sSubIdentity, sMessage);
                }
                else
                {
                    bResult = false;
                }
            }
            return bResult;
        }

        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool LogWarningMessage(char* lpszIdentity, char* lpszSubIdentity, char* lpszMessage)
        {
            bool bResult = false;

            if (null != m_logger)
            {
                // Binds FormatWarningMessage with the same signature rules.
                WarningMessageDelegate method = (WarningMessageDelegate)Delegate.CreateDelegate(typeof(WarningMessageDelegate), m_logger, "FormatWarningMessage");

                if (null != method)
                {
                    string sIdentity = new string(lpszIdentity);
                    string sSubIdentity = new string(lpszSubIdentity);
                    string sMessage = new string(lpszMessage);

                    bResult = method(sIdentity, sSubIdentity, sMessage);
                }
                else
                {
                    bResult = false;
                }
            }
            return bResult;
        }

        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool LogErrorMessage(char* lpszIdentity, char* lpszSubIdentity, char* lpszMessage)
        {
            bool bResult = false;

            if (null != m_logger)
            {
                // Binds FormatErrorMessage with the same signature rules.
                ErrorMessageDelegate method = (ErrorMessageDelegate)Delegate.CreateDelegate(typeof(ErrorMessageDelegate), m_logger, "FormatErrorMessage");

                if (null != method)
                {
                    string sIdentity = new string(lpszIdentity);
                    string sSubIdentity = new string(lpszSubIdentity);
                    string sMessage = new string(lpszMessage);

                    bResult = method(sIdentity, sSubIdentity, sMessage);
                }
                else
                {
                    bResult = false;
                }
            }
            return bResult;
        }

        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool LogCriticalInMessage(char* lpszIdentity, char* lpszSubIdentity, char* lpszMessage)
        {
            bool bResult = false;

            if (null != m_logger)
            {
                // The method name here is FormatCriticalMessage, although the public method is
                // called LogCriticalInMessage.
                CriticalMessageDelegate method = (CriticalMessageDelegate)Delegate.CreateDelegate(typeof(CriticalMessageDelegate), m_logger, "FormatCriticalMessage");

                if (null != method)
                {
                    string sIdentity = new string(lpszIdentity);
                    string sSubIdentity = new string(lpszSubIdentity);
                    string sMessage = new string(lpszMessage);

                    bResult = method(sIdentity, sSubIdentity, sMessage);
                }
                else
                {
                    bResult = false;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Returns nothing, so a failure inside the installer reaches the caller only as an
        /// exception; with no installer the call does nothing.
        /// </summary>
        public void Install(IDictionary stateSaver)
        {
            if (null != m_installer)
            {
                InstallDelegate method = (InstallDelegate)Delegate.CreateDelegate(typeof(InstallDelegate), m_installer, "Install");

                if (null != method)
                {
                    // The state dictionary is handed through unchanged, so whatever the installer
                    // stores in it is visible to the caller afterwards.
                    method(stateSaver);
                }
            }
        }

        /// <summary>
        /// Returns false when no installer exists, otherwise the installer's own bool.
        /// </summary>
        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public bool ManualInstall([MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool bUseLocalFile, string sInstallDirectory)
        {
            bool bResult = false;

            if (null != m_installer)
            {
                ManualInstallDelegate method = (ManualInstallDelegate)Delegate.CreateDelegate(typeof(ManualInstallDelegate), m_installer, "ManualInstall");

                if (null != method)
                {
                    // The directory passed here is the caller's argument, not the InstallDirectory
                    // used to load the assembly.
                    bResult = method(bUseLocalFile, sInstallDirectory);
                }
            }
            return bResult;
        }
        #endregion

        #region static Functions

        /// <summary>
        /// Suppresses the dialog whenever the most recently constructed Client was created with
        /// bSilentInstall true.
        /// </summary>
        public static void ShowMessageBox(string sText, string sCaption)
        {
            if (!m_bSilentInstall)
            {
                MessageBox.Show(sText, sCaption);
            }
        }

        private IntPtr GetPtr(string s)
        {
            // Allocates unmanaged memory holding a null-terminated UTF-16 copy of s; the memory
            // stays allocated until released with FreePtr.
            return System.Runtime.InteropServices.Marshal.StringToHGlobalUni(s);
        }

        /// <summary>
        /// Takes the pointer by ref so it can be reset to zero after freeing, which turns a second
        /// call on the same variable into a no-op.
        /// </summary>
        private void FreePtr(ref IntPtr p)
        {
            if (IntPtr.Zero != p)
            {
                try
                {
                    // Any exception from FreeHGlobal is swallowed, and the pointer is still zeroed
                    // afterwards.
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(p);
                }
                catch (Exception)
                {
                }
                p = IntPtr.Zero;
            }
        }
        #endregion

        #region delegates

        /// <summary>
        /// Each delegate's parameter and return types must match the target method exactly, or the
        /// CreateDelegate call that uses it throws.
        /// </summary>
        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        private delegate bool CriticalMessageDelegate(string sIdentity, string sSubIdentity, string sMessage);

        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        private delegate bool ErrorMessageDelegate(string sIdentity, string sSubIdentity, string sMessage);

        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        private delegate bool InformationMessageDelegate(string sIdentity, string sSubIdentity, string sMessage);

        private delegate void InstallDelegate(IDictionary stateSaver);

        /// <summary>
        /// U1 marshals the bool parameter and the return value as single bytes when the delegate
        /// crosses to native code.
        /// </summary>
        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        private delegate bool ManualInstallDelegate(
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        bool bUseLocalFile, string sInstallDirectory);

        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        private delegate bool TraceInMessageDelegate(string sIdentity, string sSubIdentity, string sMessage);

        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        private delegate bool TraceOutMessageDelegate(string sIdentity, string sSubIdentity, string sMessage);

        [return: MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        private delegate bool WarningMessageDelegate(string sIdentity, string sSubIdentity, string sMessage);
        #endregion
    }
}
