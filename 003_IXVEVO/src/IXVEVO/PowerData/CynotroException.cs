/*
 * Defines the application's exception type and helpers that render any exception as XML or as
 * plain text. The instance and static ProcessException methods build the same document: an Error
 * root with the message in an Exception element, and the stack trace split into Trace elements
 * under a StackTrace element. The ref overload parses that string into a new XmlDocument.
 * GetMessages walks the inner-exception chain and numbers each message.
 */
using System;
using System.Xml.XPath;
using System.Xml;
using System.Runtime.InteropServices;

namespace IXVEVO.PowerData
{
    /// <summary>
    /// Adds no fields, so the four constructors only hand the message and inner exception to
    /// ApplicationException.
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public class CynotroException : ApplicationException
    {
        public CynotroException()
            : base()
        {
        }
        public CynotroException( string sMessage, System.Exception inner )
            : base( sMessage, inner )
        {
        }
        public CynotroException( System.Exception inner )
            : base( "", inner )
        {
        }
        public CynotroException( string sMessage )
            : base( sMessage )
        {
        }

        /// <summary>
        /// A Trace element is added each time a newline or the end is reached, holding the characters
        /// gathered since the previous one, without carriage returns. An exception that was never
        /// thrown has a null StackTrace, which leaves the StackTrace element without children.
        /// </summary>
        public string ProcessException()
        {
            XmlNode node;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Error></Error>");
        
            node = doc.CreateNode(XmlNodeType.Element, "Exception", "");
            // InnerText escapes markup characters, so a message containing < or & stays plain
            // text.
            node.InnerText = this.Message;
        
            XmlElement root = doc.DocumentElement;
            root.AppendChild(node);

            node = doc.CreateNode(XmlNodeType.Element, "StackTrace", "");
            root.AppendChild(node);

            int i;
            string resultstr = "";
            // LastChild is the StackTrace element that was just appended.
            XmlNode traces = root.LastChild;
            if (this.StackTrace != null)
            {
                for (i = 0; i <= this.StackTrace.Length; i++)
                {
                    if (i == this.StackTrace.Length || this.StackTrace[i] == '\n')
                    {
                        XmlNode line = doc.CreateNode(XmlNodeType.Element, "Trace", "");
                        line.InnerText = resultstr;
                        resultstr = "";
                        traces.AppendChild(line);
                    }

                    else if (this.StackTrace[i] != '\r')
                        resultstr += this.StackTrace[i];
                }
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Static counterpart of the method above for any exception; E must not be null because its
        /// Message is read first.
        /// </summary>
        public static string ProcessException(System.Exception E)
        {
            XmlNode node;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Error></Error>");

            node = doc.CreateNode(XmlNodeType.Element, "Exception", "");
            node.InnerText = E.Message;

            XmlElement root = doc.DocumentElement;
            root.AppendChild(node);

            node = doc.CreateNode(XmlNodeType.Element, "StackTrace", "");
            root.AppendChild(node);

            int i;
            string resultstr = "";
            XmlNode traces = root.LastChild;
            if (E.StackTrace != null)
            {
                for (i = 0; i <= E.StackTrace.Length; i++)
                {
                    if (i == E.StackTrace.Length || E.StackTrace[i] == '\n')
                    {
                        XmlNode line = doc.CreateNode(XmlNodeType.Element, "Trace", "");
                        line.InnerText = resultstr;
                        resultstr = "";
                        traces.AppendChild(line);
                    }
                    else if (E.StackTrace[i] != '\r')
                        resultstr += E.StackTrace[i];
                }
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Replaces the caller's reference with a new document instead of filling the existing one.
        /// </summary>
        public void ProcessException(ref XmlDocument xDoc)
        {
            xDoc = null;
            xDoc = new XmlDocument();

            xDoc.LoadXml(ProcessException());
        }

        /// <summary>
        /// Numbers the outer message 0 and each inner one after it in hexadecimal, so the eleventh
        /// message is numbered A. An outer "Failed" wrapping "Timeout" gives "0 ) Failed\n1 )
        /// Timeout\n". A null argument gives "0 ) No messages. Null exception." with no trailing
        /// newline.
        /// </summary>
        public static string GetMessages(System.Exception E)
        {
            int index = 0;
            string resultstr = index.ToString("X") + " ) ";
            System.Exception Traverse = null;

            if (E != null)
            {
                resultstr += E.Message + "\n";

                for (Traverse = E.InnerException; Traverse != null; Traverse = Traverse.InnerException)
                {
                    index++;
                    resultstr += index.ToString("X") + " ) " + Traverse.Message + "\n";
                }
            }
            else
            {
                resultstr += "No messages. Null exception.";
            }

            return resultstr;
        }
    }

    /// <summary>
    /// Raised by the XML classes when a document cannot be loaded, normalized or validated.
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    public class CynotroXmlException : CynotroException
    {
        public CynotroXmlException( string sMessage, System.Exception inner )
            : base( sMessage, inner )
        {
        }
        public CynotroXmlException( System.Exception inner )
            : base( inner )
        {
        }
        public CynotroXmlException( string sMessage )
            : base( sMessage )
        {
        }
    }
}
