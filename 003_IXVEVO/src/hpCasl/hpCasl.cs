/*
 * Declares the hardware-access contracts used by the power code: diagnostics, event registration,
 * PMC data and configuration, system identity and capabilities, power source, panel brightness,
 * ALS state, desktop notifications and wireless devices. Each method reports its outcome as an
 * enReturnCode. Bulk data travels as XmlDocument instances, and simple values as strings or
 * unsigned integers, with results returned through out parameters.
 */
using System;
using System.Xml;
using System.Management;
using System.ServiceProcess; 

namespace hpCasl
{
    public enum enReturnCode
    {
        e_OK = 0,
        e_GENERAL_EXCEPTION,
        e_INVALID_PARAMETER,
        e_MISSING_COMPONENT,
        e_INVALID_HP_SIGNATURE
    };

    public enum enEventType
    {
        Default		= 0,
        Exclusive	= 1,
        Shared		= 2
    };

    public enum enEventID
    {
        /// <summary>
        /// The only event ID defined, so it is the only value Register and UnRegister can name
        /// here.
        /// </summary>
        WirelessEvent = 5
    };

    #region CASL Interface Definitions

    public interface IhpCaslDiagnostics
    {
        enReturnCode Get(out XmlDocument xDoc);
        enReturnCode Set(XmlDocument xDoc);
    }

    public interface IhpCaslEvents
    {
        /// <summary>
        /// The handler uses the System.Management delegate for WMI event arrival, so callbacks
        /// receive EventArrivedEventArgs.
        /// </summary>
        enReturnCode Register(hpCasl.enEventType eEventType, hpCasl.enEventID eEventID, EventArrivedEventHandler onEventHandler);
        /// <summary>
        /// Unregistering takes only the event ID, not the type or the handler given at
        /// registration.
        /// </summary>
        enReturnCode UnRegister(hpCasl.enEventID eEventID);
    }

    public interface IhpCaslPMC
    {
        enReturnCode GetPMCCalibrationData(out XmlDocument xdocPMCCalibrationData);
        enReturnCode GetPMCCapabilities(out XmlDocument xdocPMCCapabilities);
        enReturnCode GetPMCData(out XmlDocument xdocPMCData);
        enReturnCode SetPMCConfiguration(XmlDocument xdocSetPMCConfiguration);
    }

    public interface IhpCaslSystem
    {
        enReturnCode GetCapabilities(out XmlDocument xdocCapabilities);
        enReturnCode GetFeatures(out XmlDocument xdocFeatures);
        enReturnCode GetSystemID(out string sSystemID);
        enReturnCode GetCaslVersion(out string sCaslVersion);
        enReturnCode GetPowerSource(out string sDataSource);
        enReturnCode SetPowerSource(string sDataSource);
        enReturnCode GetPanelBrightness(UInt32 uiType, out UInt32 uiValue);
        enReturnCode SetPanelBrightness(UInt32 uiType, UInt32 uiValue);
        enReturnCode GetPanelBrightnessTables(out XmlDocument xDocTables);
        enReturnCode GetALSState(out UInt32 uiState);
        enReturnCode SetALSState(UInt32 uiState);
    }

    public interface IhpCaslToaster
    {
        /// <summary>
        /// The identity is passed by ref, so an implementation can both read it and write a new
        /// value back to the caller.
        /// </summary>
        enReturnCode SendDesktopNotification(ref UInt32 uiIdentity, XmlDocument xDocIn);
        enReturnCode SendMultiIcon(ref UInt32 uiIdentity, XmlDocument xDocIn);
        enReturnCode SendProgressBar(ref UInt32 uiIdentity, XmlDocument xDocIn);
    }

    public interface IhpCaslWireless
    {
        enReturnCode GetDeviceInfo(out XmlDocument xdocDeviceInfo);
        enReturnCode SetDeviceState(XmlDocument xdocSetDeviceState);
    }

    #endregion
}
