/*
 * Enums for log levels, XML escaping modes, log destinations, log node names and policy return
 * codes; they carry names and numbers only, no behaviour.
 */
using IXVEVO.PowerData;

namespace IXVEVO.PowerData
{
    /// <summary>
    /// LogConstants
    /// </summary>
    public enum enLogLevel
    {
        TraceIn = 0,
        TraceOut,
        Information,
        Warning,
        Error,
        /// <summary>
        /// NoLogging, Critical and User sit apart at 99 to 101, so a numeric comparison places them
        /// above Error, which is 4.
        /// </summary>
        NoLogging = 99,
        Critical = 100,
        User = 101,
    }

    public enum enXmlEscape
    {
        None = 0,
        CData,
        Ampersand
    }

    public enum enLogType
    {
        XmlFile = 0,
        EventLog
    }

    public enum enNodeLogName
    {
        ApplicationName = 0,
        Identity,
        SubIdentity,
        TimeStamp,
        Process,
        User,
        Message,
        LogEntry,
        LogLevel,
        LogFile,
        ThreadId
    }

    /// <summary>
    /// Enums
    /// </summary>
    public enum enPolicyReturnCode
    {
        /// <summary>
        /// Zero means success; the codes after it count up from 1 in declaration order.
        /// </summary>
        e_OK = 0,			//OK
        
        e_GENERAL_EXCEPTION,		//CYNOTROException
        e_INVALID_PARAMETER,		//UserArgumentException
        e_ACCESS_DENIED,	//UserAccessDenied
        e_NODE_NOT_FOUND,	//UserDataNotFound
        e_VALUE_OUT_OF_RANGE,	//UserDataOutOfRange
    };
}
