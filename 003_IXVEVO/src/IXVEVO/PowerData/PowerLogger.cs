/*
 * Appends log entries to the XML log file named by PowerDataInstaller.LogFileName. The file holds
 * one LogFile root; each entry is a LogEntry element whose children are named after enNodeLogName.
 * Identity, sub-identity and user are escaped with entities and the message is kept in a CDATA
 * section. Each Format...Message method returns false when the entry could not be written.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;

namespace IXVEVO.PowerData
{
    /// <summary>
    /// Instances hold no state of their own: every entry, from any instance, goes through the same
    /// static lock and the same per-thread flag.
    /// </summary>
    public class PowerLogger
    {
        /// <summary>
        /// Serialises the open, seek and write steps across this process's threads, so two entries
        /// never interleave or overwrite the same closing tag; writers in other processes are kept
        /// out only by the share mode.
        /// </summary>
        private static readonly object m_lock = new object();

        /// <summary>
        /// Building the file name logs through the installer, which logs here again; an entry
        /// started while another one is being written on the same thread is dropped.
        /// </summary>
        [ThreadStatic]
        private static bool m_bLogging;

        public PowerLogger()
        {
        }

        #region Functions

        /// <summary>
        /// Each of these passes its level on unchanged, and the level's name, such as Warning,
        /// becomes the LogLevel element's text.
        /// </summary>
        public bool FormatTraceInMessage(string sIdentity, string sSubIdentity, string sMessage)
        {
            return LogMessage(enLogLevel.TraceIn, sIdentity, sSubIdentity, sMessage);
        }

        public bool FormatTraceOutMessage(string sIdentity, string sSubIdentity, string sMessage)
        {
            return LogMessage(enLogLevel.TraceOut, sIdentity, sSubIdentity, sMessage);
        }

        public bool FormatInformationMessage(string sIdentity, string sSubIdentity, string sMessage)
        {
            return LogMessage(enLogLevel.Information, sIdentity, sSubIdentity, sMessage);
        }

        public bool FormatWarningMessage(string sIdentity, string sSubIdentity, string sMessage)
        {
            return LogMessage(enLogLevel.Warning, sIdentity, sSubIdentity, sMessage);
        }

        public bool FormatErrorMessage(string sIdentity, string sSubIdentity, string sMessage)
        {
            return LogMessage(enLogLevel.Error, sIdentity, sSubIdentity, sMessage);
        }

        public bool FormatCriticalMessage(string sIdentity, string sSubIdentity, string sMessage)
        {
            return LogMessage(enLogLevel.Critical, sIdentity, sSubIdentity, sMessage);
        }
        #endregion

        #region private Functions

        private bool LogMessage(enLogLevel eLevel, string sIdentity, string sSubIdentity, string sMessage)
        {
            bool bResult = false;

            // A nested call on the same thread returns false at once instead of recursing through
            // the file-name lookup.
            if (m_bLogging)
            {
                return bResult;
            }

            m_bLogging = true;
            try
            {
                string sLogFile = PowerDataInstaller.LogFileName;
                string sEndTag = "</" + enNodeLogName.LogFile + ">";

                // Concatenating an enum member writes its name, so LogEntry gives "<LogEntry>".
                // The whole entry is built before the lock is taken, so the locked section does
                // only file work.
                StringBuilder sbEntry = new StringBuilder("<" + enNodeLogName.LogEntry + ">");
                AppendNode(sbEntry, enNodeLogName.ApplicationName, Constants.HPPOWERDATA, enXmlEscape.Ampersand);
                AppendNode(sbEntry, enNodeLogName.LogLevel, eLevel.ToString(), enXmlEscape.None);
                AppendNode(sbEntry, enNodeLogName.TimeStamp, DateTime.Now.ToString("o"), enXmlEscape.None);
                AppendNode(sbEntry, enNodeLogName.Process, Process.GetCurrentProcess().Id.ToString(), enXmlEscape.None);
                AppendNode(sbEntry, enNodeLogName.ThreadId, Thread.CurrentThread.ManagedThreadId.ToString(), enXmlEscape.None);
                AppendNode(sbEntry, enNodeLogName.User, Environment.UserName, enXmlEscape.Ampersand);
                AppendNode(sbEntry, enNodeLogName.Identity, sIdentity, enXmlEscape.Ampersand);
                AppendNode(sbEntry, enNodeLogName.SubIdentity, sSubIdentity, enXmlEscape.Ampersand);
                AppendNode(sbEntry, enNodeLogName.Message, sMessage, enXmlEscape.CData);
                sbEntry.Append("</" + enNodeLogName.LogEntry + ">" + Environment.NewLine);

                lock (m_lock)
                {
                    // Only a backslash is looked for; when there is none, or it is the first
                    // character, no folder is created.
                    int iSeparator = sLogFile.LastIndexOf('\\');
                    if (0 < iSeparator)
                    {
                        Directory.CreateDirectory(sLogFile.Substring(0, iSeparator));
                    }

                    // OpenOrCreate keeps the earlier entries, and FileShare.Read lets others read
                    // the log meanwhile; another writer's open fails, and that call returns false
                    // through the catch.
                    using (FileStream stream = new FileStream(sLogFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
                    {
                        byte[] abyEndTag = Encoding.UTF8.GetBytes(sEndTag);

                        if (0 == stream.Length)
                        {
                            byte[] abyStart = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Environment.NewLine
                                + "<" + enNodeLogName.LogFile + ">" + Environment.NewLine);
                            stream.Write(abyStart, 0, abyStart.Length);
                        }
                        else
                        {
                            // Otherwise the position moves back by the length of "</LogFile>", 10
                            // bytes, so the entry overwrites the closing tag and the tag is
                            // written again after it; Math.Min keeps the seek inside a file
                            // shorter than the tag.
                            stream.Seek(-Math.Min(stream.Length, abyEndTag.Length), SeekOrigin.End);
                        }

                        byte[] abyEntry = Encoding.UTF8.GetBytes(sbEntry.ToString());
                        stream.Write(abyEntry, 0, abyEntry.Length);
                        stream.Write(abyEndTag, 0, abyEndTag.Length);
                    }
                }
                bResult = true;
            }
            catch (Exception)
            {
                // Any failure, from the file-name lookup to a locked file, ends as false rather
                // than an exception.
                bResult = false;
            }
            finally
            {
                // Cleared in finally so that a failed write does not leave the thread unable to
                // log again.
                m_bLogging = false;
            }
            return bResult;
        }

        private static void AppendNode(StringBuilder sbEntry, enNodeLogName eNode, string sValue, enXmlEscape eEscape)
        {
            // A null value writes an empty element rather than failing.
            if (null == sValue)
            {
                sValue = string.Empty;
            }

            switch (eEscape)
            {
                case enXmlEscape.CData:
                    // Each "]]>" in the text ends the section early and opens a new one, so
                    // "a]]>b" becomes "<![CDATA[a]]]]><![CDATA[>b]]>", which parses back to
                    // "a]]>b".
                    sValue = "<![CDATA[" + sValue.Replace("]]>", "]]]]><![CDATA[>") + "]]>";
                    break;
                case enXmlEscape.Ampersand:
                    // The ampersand goes first; replaced later, it would turn the "&lt;" just
                    // written into "&amp;lt;".
                    sValue = sValue.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                    break;
            }
            sbEntry.Append("<" + eNode + ">" + sValue + "</" + eNode + ">");
        }
        #endregion
    }
}
