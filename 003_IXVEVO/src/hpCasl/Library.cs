/*
 * Loads the hardware-access assembly hpCaslLibrary by its full strong name and implements six
 * interfaces (wireless, events, notifications, diagnostics, power meter, system) by forwarding
 * each call to an object of a matching class in that assembly. Objects are created lazily, one per
 * area, and cached in fields, so all calls in an area share one instance. Each call binds a
 * delegate to the library method by name and invokes it. Failures before the call come back as
 * return codes: a missing assembly, or an object that could not be created, mapped through a
 * registry policy value. ValidateSignature and GetPolicyValue are standalone checks.
 */
using System;
using System.Xml;
using System.Management;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using IXVEVO.SigCheck;
using Microsoft.Win32;
using System.Security.Cryptography.Pkcs;
using System.ServiceProcess;
using System.Runtime.Caching;
using System.Configuration.Install;

namespace hpCasl
{
    /// <summary>
    /// Every interface member is implemented explicitly, so callers reach it only through an
    /// interface reference, not through a Library reference.
    /// </summary>
    internal class Library : IhpCaslWireless, IhpCaslEvents, IhpCaslToaster, IhpCaslDiagnostics, IhpCaslPMC, IhpCaslSystem
    {
        /// <summary>
        /// Namespace-qualified class names inside the loaded assembly, passed by InitializeObject
        /// to Assembly.GetType.
        /// </summary>
        const string caslWirelessClass    = "hpCASL.ChpCaslWireless";
        const string caslEventsClass      = "hpCASL.ChpCaslEvents";
        const string caslToasterClass     = "hpCASL.ChpCaslToaster";
        const string caslDiagnosticsClass = "hpCASL.ChpCaslDiagnostics";
        const string caslPMCClass         = "hpCASL.ChpCaslPMC";
        const string caslSystemClass      = "hpCASL.ChpCaslSystem";
        
        /// <summary>
        /// Stays null when loading failed; every forwarding method then returns
        /// e_MISSING_COMPONENT.
        /// </summary>
        private Assembly            caslAssembly = null;
        /// <summary>
        /// Lazily created library objects, one per class name above. InitializeObject fills them
        /// through a ref parameter, and later calls reuse them.
        /// </summary>
        private object              hpCaslWireless = null;
        private object              hpCaslEvents = null;
        private object              hpCaslToaster = null;
        private object              hpCaslDiagnostics = null;
        private object              hpCaslPMC = null;
        private object              hpCaslSystem = null;

        /// <summary>
        /// Delegate shapes must match the library methods exactly, including out and ref parameters
        /// and the enReturnCode return type, or binding by name fails.
        /// </summary>
        private delegate enReturnCode GetXmlDocumentDelegate( out XmlDocument xdoc );
        private delegate enReturnCode SetXmlDocumentDelegate( XmlDocument xdoc );

        private delegate enReturnCode SetUInt32XmlDocumentDelegate( ref UInt32 uint32, XmlDocument xdoc );

        private delegate enReturnCode RegisterDelegate( enEventType eEventType, enEventID   eEventID, EventArrivedEventHandler onEventHandler );
        private delegate enReturnCode UnRegisterDelegate( enEventID eEventID );

        private delegate enReturnCode GetPanelBrightessDelegate( uint uiType, out uint uiValue );
        private delegate enReturnCode SetPanelBrightessDelegate( uint uiType, uint uiValue );

        private delegate enReturnCode SetStringDelegate( string String );
        private delegate enReturnCode GetStringDelegate( out string String );

        private delegate enReturnCode SetUInt32Delegate( UInt32 Value );
        private delegate enReturnCode GetUInt32Delegate( out UInt32 Value );

        /// <summary>
        /// The display name carries version, culture and public key token, so only an assembly with
        /// that exact identity is loaded. Any load failure is swallowed and leaves caslAssembly
        /// null. The constructor therefore never throws for a missing library; the failure shows up
        /// later as e_MISSING_COMPONENT or as false from ValidateSignature.
        /// </summary>
        public Library()
        {
            try
            {
                caslAssembly = Assembly.Load("hpCaslLibrary, Version=3.0.1.1, Culture=neutral, PublicKeyToken=67b8d1b5179ba5f8");
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Picks the 32-bit Program Files folder. A 64-bit process (8-byte pointers), or a 32-bit
        /// process under WOW64 where Windows sets PROCESSOR_ARCHITEW6432, reads ProgramFiles(x86).
        /// A 32-bit process on 32-bit Windows has only ProgramFiles.
        /// </summary>
        private string ProgramFilesx86 
        {            
            get
            {
                if ((8 == IntPtr.Size) || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                {
                    return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                }

                return Environment.GetEnvironmentVariable("ProgramFiles");
            }
        }

        /// <summary>
        /// Checks the loaded assembly file against a signature file, trying first the one beside it
        /// (the assembly path plus a suffix) and then a copy in a shared folder under the 32-bit
        /// Program Files folder. Returns false when the assembly did not load. Nothing else in this
        /// class depends on the result.
        /// </summary>
        public bool ValidateSignature()
        {
            bool    bValidSignature = false;

            if (caslAssembly != null)
            {
                string  sAssemblyFilename = caslAssembly.Location;
                string  sCertificateFilename = caslAssembly.Location + ".hpsign";

                bValidSignature = SignatureValidator.IsValidSignature(sAssemblyFilename, sCertificateFilename);

                if (!bValidSignature)
                {
                    sCertificateFilename = ProgramFilesx86 + @"\MellaDor\Shared\hpCaslLibrary.dll.hpsign";
                    bValidSignature = SignatureValidator.IsValidSignature(sAssemblyFilename, sCertificateFilename);
                }
            }

            return bValidSignature;
        }
        
        /// <summary>
        /// Reads a named value from the machine-wide policy key for the library. Returns null when
        /// the key or value is absent, when the value is not a string (a DWORD fails the as cast),
        /// or when reading throws.
        /// </summary>
        public string GetPolicyValue( string Policy )
        {
            string strReturnValue = null;
            RegistryKey  rkTargetSubKey = null;

            try
            {
                rkTargetSubKey = Registry.LocalMachine.OpenSubKey(@"Software\Policies\MellaDor\IXVEVO Common Access Service Library");

                if (rkTargetSubKey != null)
                {
                    object o = rkTargetSubKey.GetValue(Policy);
                    strReturnValue = o as string;
                    rkTargetSubKey.Close();
                }
            }
            catch
            { 
            }

            return strReturnValue;
        }

        public Assembly GetAssembly()
        {
            return caslAssembly;
        }

        /// <summary>
        /// Creates the object only while the field passed by ref is still null, so the first call
        /// in an area pays the reflection cost and later calls reuse the instance. Callers discard
        /// this code and rely on ValidateObject, which derives the same code from the field still
        /// being null.
        /// </summary>
        private enReturnCode InitializeObject( ref object CaslObject, string CaslClass )
        {
            enReturnCode    Result = enReturnCode.e_OK;
            
            if (caslAssembly == null)
            {
                Result = enReturnCode.e_MISSING_COMPONENT;
            }
            else if (String.IsNullOrEmpty(CaslClass))
            {
                Result = enReturnCode.e_INVALID_PARAMETER;
            }

            if (Result == enReturnCode.e_OK)
            {
                try
                {
                    if (CaslObject == null)
                    {
                        // GetType returns null for an unknown class name, and CreateInstance then
                        // throws, so a missing class is reported like any other creation failure.
                        Type Type = caslAssembly.GetType(CaslClass);

                        CaslObject = Activator.CreateInstance(Type);
                    }
                }
                catch (Exception)
                {
                    // Only the exact string "True" counts. Anything else, including an absent
                    // value, reports e_INVALID_HP_SIGNATURE, while "True" reports
                    // e_GENERAL_EXCEPTION.
                    if (GetPolicyValue("AllowUnsignedAssemblies") != "True")
                    {
                        Result = enReturnCode.e_INVALID_HP_SIGNATURE;
                    }
                    else
                    {
                        Result = enReturnCode.e_GENERAL_EXCEPTION;
                    }
                }
            }

            return Result;
        }

        /// <summary>
        /// Turns the state left by InitializeObject into a code. A missing assembly is checked
        /// first. A null object is then mapped through the same AllowUnsignedAssemblies policy as a
        /// creation failure.
        /// </summary>
        private enReturnCode ValidateObject(object ClassObject)
        {
            enReturnCode Result = enReturnCode.e_OK;

            if (caslAssembly == null)
            {
                Result = enReturnCode.e_MISSING_COMPONENT;
            }

            if ((Result == enReturnCode.e_OK) && (ClassObject == null))
            {
                if (GetPolicyValue("AllowUnsignedAssemblies") != "True")
                {
                    Result = enReturnCode.e_INVALID_HP_SIGNATURE;
                }
                else
                {
                    Result = enReturnCode.e_GENERAL_EXCEPTION;
                }
            }

            return Result;
        }

        /// <summary>
        /// This is the pattern all the helpers below share: validate the cached object, bind the
        /// named instance method into a typed delegate, invoke it and return its code. The out
        /// value is set first, so callers get null on every early return. Exceptions from binding,
        /// or from the library method itself, are not caught here and reach the caller.
        /// </summary>
        private enReturnCode GetXmlDocument(object ClassObject, string MethodName, out XmlDocument xdoc)
        {
            enReturnCode    Result = enReturnCode.e_OK;
            xdoc = null;

            Result = ValidateObject(ClassObject);

            if (Result == enReturnCode.e_OK)
            {
                // Binding looks up the method by name on the object's runtime type, and the
                // delegate type supplies the parameter list it must match.
                GetXmlDocumentDelegate	ClassDelegate = (GetXmlDocumentDelegate)Delegate.CreateDelegate(typeof(GetXmlDocumentDelegate), ClassObject, MethodName);

                if (ClassDelegate != null)
                {
                    Result = ClassDelegate(out xdoc);
                }
                else
                {
                    Result = enReturnCode.e_GENERAL_EXCEPTION;
                }
            }

            return Result;
        }

        private enReturnCode SetString(object ClassObject, string MethodName, string String)
        {
            enReturnCode    Result = enReturnCode.e_OK;

            Result = ValidateObject(ClassObject);

            if (Result == enReturnCode.e_OK)
            {
                SetStringDelegate ClassDelegate = (SetStringDelegate)Delegate.CreateDelegate(typeof(SetStringDelegate), ClassObject, MethodName);

                if (ClassDelegate != null)
                {
                    Result = ClassDelegate(String);
                }
                else
                {
                    Result = enReturnCode.e_GENERAL_EXCEPTION;
                }
            }

            return Result;
        }
        
        /// <summary>
        /// The same pattern for string results, so String is null on every path that does not reach
        /// the library.
        /// </summary>
        private enReturnCode GetString(object ClassObject, string MethodName, out string String)
        {
            enReturnCode    Result = enReturnCode.e_OK;
            String = null;

            Result = ValidateObject(ClassObject);

            if (Result == enReturnCode.e_OK)
            {
                GetStringDelegate ClassDelegate = (GetStringDelegate)Delegate.CreateDelegate(typeof(GetStringDelegate), ClassObject, MethodName);

                if (ClassDelegate != null)
                {
                    Result = ClassDelegate(out String);
                }
                else
                {
                    Result = enReturnCode.e_GENERAL_EXCEPTION;
                }
            }

            return Result;
        }

        private enReturnCode SetXmlDocument(object ClassObject, string MethodName, XmlDocument xdoc)
        {
            enReturnCode    Result = enReturnCode.e_OK;

            Result = ValidateObject(ClassObject);

            if (Result == enReturnCode.e_OK)
            {
                SetXmlDocumentDelegate ClassDelegate = (SetXmlDocumentDelegate)Delegate.CreateDelegate(typeof(SetXmlDocumentDelegate), ClassObject, MethodName);

                if (ClassDelegate != null)
                {
                    Result = ClassDelegate(xdoc);
                }
                else
                {
                    Result = enReturnCode.e_GENERAL_EXCEPTION;
                }
            }

            return Result;
        }

        /// <summary>
        /// uint32 is passed straight through by ref, so a value the library writes into it reaches
        /// the caller's variable.
        /// </summary>
        private enReturnCode SetUInt32XmlDocument(object ClassObject, string MethodName, ref UInt32 uint32, XmlDocument xdoc)
        {
            enReturnCode    Result = enReturnCode.e_OK;

            Result = ValidateObject(ClassObject);

            if (Result == enReturnCode.e_OK)
            {
                SetUInt32XmlDocumentDelegate Class = (SetUInt32XmlDocumentDelegate)Delegate.CreateDelegate(typeof(SetUInt32XmlDocumentDelegate), ClassObject, MethodName);

                if (Class != null)
                {
                    Result = Class(ref uint32, xdoc);
                }
                else
                {
                    Result = enReturnCode.e_GENERAL_EXCEPTION;
                }
            }

            return Result;
        }

        private enReturnCode SetUInt32(object ClassObject, string MethodName, UInt32 Value)
        {
            enReturnCode    Result = enReturnCode.e_OK;

            Result = ValidateObject(ClassObject);

            if (Result == enReturnCode.e_OK)
            {
                SetUInt32Delegate ClassDelegate = (SetUInt32Delegate)Delegate.CreateDelegate(typeof(SetUInt32Delegate), ClassObject, MethodName);

                if (ClassDelegate != null)
                {
                    Result = ClassDelegate(Value);
                }
                else
                {
                    Result = enReturnCode.e_GENERAL_EXCEPTION;
                }
            }

            return Result;
        }

        /// <summary>
        /// Value starts at 0, so a failed validation returns its code with 0 rather than an unset
        /// value.
        /// </summary>
        private enReturnCode GetUInt32(object ClassObject, string MethodName, out UInt32 Value)
        {
            enReturnCode    Result = enReturnCode.e_OK;
            Value = 0;

            Result = ValidateObject(ClassObject);

            if (Result == enReturnCode.e_OK)
            {
                GetUInt32Delegate ClassDelegate = (GetUInt32Delegate)Delegate.CreateDelegate(typeof(GetUInt32Delegate), ClassObject, MethodName);

                if (ClassDelegate != null)
                {
                    Result = ClassDelegate(out Value);
                }
                else
                {
                    Result = enReturnCode.e_GENERAL_EXCEPTION;
                }
            }

            return Result;
        }

        /// <summary>
        /// Each interface member takes the same two steps: make sure the area's object exists, then
        /// forward by method name. The InitializeObject code is discarded because the helper's
        /// ValidateObject reports the same failure.
        /// </summary>
        enReturnCode IhpCaslWireless.GetDeviceInfo(out XmlDocument xdocDeviceInfo)
        {
            InitializeObject(ref hpCaslWireless, caslWirelessClass);

            return GetXmlDocument(hpCaslWireless, "GetDeviceInfo", out xdocDeviceInfo);
        }

        enReturnCode IhpCaslWireless.SetDeviceState(System.Xml.XmlDocument xdocSetDeviceState)
        {
            InitializeObject(ref hpCaslWireless, caslWirelessClass);

            return SetXmlDocument(hpCaslWireless, "SetDeviceState", xdocSetDeviceState);
        }

        /// <summary>
        /// Register and UnRegister share the cached hpCaslEvents object, so a handler registered
        /// here is removed on the same library instance. The handler is passed through untouched.
        /// </summary>
        enReturnCode IhpCaslEvents.Register(enEventType eEventType, enEventID eEventID, EventArrivedEventHandler onEventHandler)
        {
            enReturnCode    Result = enReturnCode.e_OK;

            InitializeObject(ref hpCaslEvents, caslEventsClass);

            Result = ValidateObject(hpCaslEvents);

            if (Result == enReturnCode.e_OK)
            {
                RegisterDelegate ClassDelegate = (RegisterDelegate)Delegate.CreateDelegate(typeof(RegisterDelegate), hpCaslEvents, "Register");

                if (ClassDelegate != null)
                {
                    Result = ClassDelegate(eEventType, eEventID, onEventHandler);
                }
                else
                {
                    Result = enReturnCode.e_GENERAL_EXCEPTION;
                }
            }

            return Result;
        }

        enReturnCode IhpCaslEvents.UnRegister(enEventID eEventID)
        {
            enReturnCode    Result = enReturnCode.e_OK;

            InitializeObject(ref hpCaslEvents, caslEventsClass);

            Result = ValidateObject(hpCaslEvents);

            if (Result == enReturnCode.e_OK)
            {
                UnRegisterDelegate ClassDelegate = (UnRegisterDelegate)Delegate.CreateDelegate(typeof(UnRegisterDelegate), hpCaslEvents, "UnRegister");

                if (ClassDelegate != null)
                {
                    Result = ClassDelegate(eEventID);
                }
                else
                {
                    Result = enReturnCode.e_GENERAL_EXCEPTION;
                }
            }

            return Result;
        }
        
        /// <summary>
        /// The three notification calls share hpCaslToaster and pass uiIdentity by ref, so whatever
        /// the library writes to it comes back to the caller.
        /// </summary>
        enReturnCode IhpCaslToaster.SendDesktopNotification(ref UInt32 uiIdentity, XmlDocument xDocIn)
        {
            InitializeObject(ref hpCaslToaster, caslToasterClass);

            return SetUInt32XmlDocument(hpCaslToaster, "SendDesktopNotification", ref uiIdentity, xDocIn);
        }

        enReturnCode IhpCaslToaster.SendMultiIcon(ref UInt32 uiIdentity, XmlDocument xDocIn)
        {
            InitializeObject(ref hpCaslToaster, caslToasterClass);

            return SetUInt32XmlDocument(hpCaslToaster, "SendMultiIcon", ref uiIdentity, xDocIn);
        }

        enReturnCode IhpCaslToaster.SendProgressBar(ref UInt32 uiIdentity, XmlDocument xDocIn)
        {
            InitializeObject(ref hpCaslToaster, caslToasterClass);

            return SetUInt32XmlDocument(hpCaslToaster, "SendProgressBar", ref uiIdentity, xDocIn);
        }
        
        enReturnCode IhpCaslDiagnostics.Get(out XmlDocument xDoc )
        {
            InitializeObject(ref hpCaslDiagnostics, caslDiagnosticsClass);

            return GetXmlDocument(hpCaslDiagnostics, "Get", out xDoc);
        }

        enReturnCode IhpCaslDiagnostics.Set(XmlDocument xDoc)
        {
            InitializeObject(ref hpCaslDiagnostics, caslDiagnosticsClass);

            return SetXmlDocument(hpCaslDiagnostics, "Set", xDoc);
        }

        /// <summary>
        /// All power-meter calls go to one hpCaslPMC instance, created by whichever of them runs
        /// first.
        /// </summary>
        enReturnCode IhpCaslPMC.GetPMCCalibrationData(out XmlDocument xdocPMCCalibrationData)
        {
            InitializeObject(ref hpCaslPMC, caslPMCClass);

            return GetXmlDocument(hpCaslPMC, "GetPMCCalibrationData", out xdocPMCCalibrationData);
        }

        enReturnCode IhpCaslPMC.GetPMCCapabilities(out XmlDocument xdocPMCCapabilities)
        {
            InitializeObject(ref hpCaslPMC, caslPMCClass);

            return GetXmlDocument(hpCaslPMC, "GetPMCCapabilities", out xdocPMCCapabilities);
        }

        enReturnCode IhpCaslPMC.GetPMCData(out XmlDocument xdocPMCData)
        {
            InitializeObject(ref hpCaslPMC, caslPMCClass);

            return GetXmlDocument(hpCaslPMC, "GetPMCData", out xdocPMCData);
        }

        enReturnCode IhpCaslPMC.SetPMCConfiguration(XmlDocument xdocSetPMCConfiguration)
        {
            InitializeObject(ref hpCaslPMC, caslPMCClass);

            return SetXmlDocument(hpCaslPMC, "SetPMCConfiguration", xdocSetPMCConfiguration);
        }

        /// <summary>
        /// Every system call, brightness and ALS included, shares hpCaslSystem, created by
        /// whichever of them runs first.
        /// </summary>
        enReturnCode IhpCaslSystem.GetCapabilities(out XmlDocument xdocCapabilities)
        {
            InitializeObject(ref hpCaslSystem, caslSystemClass);

            return GetXmlDocument(hpCaslSystem, "GetCapabilities", out xdocCapabilities);
        }

        enReturnCode IhpCaslSystem.GetFeatures(out XmlDocument xdocFeatures)
        {
            InitializeObject(ref hpCaslSystem, caslSystemClass);

            return GetXmlDocument(hpCaslSystem, "GetFeatures", out xdocFeatures);
        }

        enReturnCode IhpCaslSystem.GetSystemID(out string sSystemID)
        {
            InitializeObject(ref hpCaslSystem, caslSystemClass);

            return GetString(hpCaslSystem, "GetSystemID", out sSystemID);
        }

        enReturnCode IhpCaslSystem.GetCaslVersion(out string sCaslVersion)
        {
            InitializeObject(ref hpCaslSystem, caslSystemClass);

            return GetString(hpCaslSystem, "GetCaslVersion", out sCaslVersion);
        }

        enReturnCode IhpCaslSystem.GetPowerSource(out string sDataSource)
        {
            InitializeObject(ref hpCaslSystem, caslSystemClass);

            return GetString(hpCaslSystem, "GetPowerSource", out sDataSource);
        }

        enReturnCode IhpCaslSystem.SetPowerSource(string sDataSource)
        {
            InitializeObject(ref hpCaslSystem, caslSystemClass);

            return SetString(hpCaslSystem, "SetPowerSource", sDataSource);
        }

        /// <summary>
        /// Written inline because the call takes an input and returns an output, a shape none of
        /// the generic helpers covers. uiValue is 0 after any failure before the call.
        /// </summary>
        enReturnCode IhpCaslSystem.GetPanelBrightness(uint uiType, out uint uiValue)
        {
            enReturnCode    Result = enReturnCode.e_OK;
            uiValue = 0;

            InitializeObject(ref hpCaslSystem, caslSystemClass);

            Result = ValidateObject(hpCaslSystem);                            

            if (Result == enReturnCode.e_OK)
            {
                GetPanelBrightessDelegate ClassDelegate = (GetPanelBrightessDelegate)Delegate.CreateDelegate(typeof(GetPanelBrightessDelegate), hpCaslSystem, "GetPanelBrightness");

                if (ClassDelegate != null)
                {
                    Result = ClassDelegate(uiType, out uiValue);
                }
                else
                {
                    Result = enReturnCode.e_GENERAL_EXCEPTION;
                }
            }

            return Result;
        }

        /// <summary>
        /// Same inline pattern with two inputs and no output.
        /// </summary>
        enReturnCode IhpCaslSystem.SetPanelBrightness(uint uiType, uint uiValue)
        {
            enReturnCode    Result = enReturnCode.e_OK;

            InitializeObject(ref hpCaslSystem, caslSystemClass);

            Result = ValidateObject(hpCaslSystem);

            if (Result == enReturnCode.e_OK)
            {
                SetPanelBrightessDelegate ClassDelegate = (SetPanelBrightessDelegate)Delegate.CreateDelegate(typeof(SetPanelBrightessDelegate), hpCaslSystem, "SetPanelBrightness");

                if (ClassDelegate != null)
                {
                    Result = ClassDelegate(uiType, uiValue);
                }
                else
                {
                    Result = enReturnCode.e_GENERAL_EXCEPTION;
                }
            }

            return Result;
        }

        enReturnCode IhpCaslSystem.GetPanelBrightnessTables(out XmlDocument xDocTables)
        {
            InitializeObject(ref hpCaslSystem, caslSystemClass);
            return GetXmlDocument(hpCaslSystem, "GetPanelBrightnessTables", out xDocTables);
        }

        enReturnCode IhpCaslSystem.GetALSState(out UInt32 uiState)
        {
            InitializeObject(ref hpCaslSystem, caslSystemClass);

            return GetUInt32(hpCaslSystem, "GetALSState", out uiState);
        }

        enReturnCode IhpCaslSystem.SetALSState(UInt32 uiState)
        {
            InitializeObject(ref hpCaslSystem, caslSystemClass);

            return SetUInt32(hpCaslSystem, "SetALSState", uiState);
        }
    }
}
