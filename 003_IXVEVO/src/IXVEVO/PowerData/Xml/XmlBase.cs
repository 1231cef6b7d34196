/*
 * Wraps an XmlDocument loaded from a document, reader, stream, string or text reader, and checks
 * it against a set of XSD schemas. Every constructor runs Init first to build the reader settings,
 * an empty document and an empty schema set. It then copies the input into m_xDoc through
 * SetXmlDocument, which normalizes the root namespace and builds the namespace manager. Schemas
 * are added with AddSchema, and Validate then reads the document back through a validating reader
 * whose events land in ValidationCallback and fill the result fields. The XPath helpers put the
 * current prefix before enNodes names so queries can run with NameSpaceMgr.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.IO;
using System.Runtime.InteropServices;
using IXVEVO.PowerData.Xml;

namespace IXVEVO.PowerData.Xml
{
    /// <summary>
    /// Not exposed to COM; subclasses reach the document, schema set and reader settings directly
    /// through the protected fields below.
    /// </summary>
    [ComVisible(false)]
    public class XmlBase
    {
        //Protected members
        protected XmlNamespaceManager m_xNameSpaceMgr;
        /// <summary>
        /// The working copy of the loaded document. Init sets an empty one, SetXmlDocument replaces
        /// it with a reparsed copy of the caller's document, and a null input leaves it null so
        /// Validate throws.
        /// </summary>
        protected XmlDocument m_xDoc;
        /// <summary>
        /// Schemas gathered by AddSchema; Validate compiles it, may swap it for an uncompiled copy,
        /// and then hands it to m_settings.
        /// </summary>
        protected XmlSchemaSet m_xSchemaSet;
        /// <summary>
        /// Reader settings built once in Init and reused by every Validate call; SetValidationFlags
        /// rebuilds its flags whenever a flag property changes.
        /// </summary>
        protected XmlReaderSettings m_settings;
        /// <summary>
        /// Result of the last Validate: set true just before reading, then cleared by
        /// ValidationCallback on the first event or by a read failure. ResetValidationFlags sets it
        /// false for each newly loaded document.
        /// </summary>
        protected bool m_bValidationSuccessful;
        /// <summary>
        /// Exception built from the first validation event or read failure; null until one occurs
        /// or after a reset.
        /// </summary>
        protected CynotroXmlException m_eValidationException;
        /// <summary>
        /// Severity of that first event; a reset puts it back to Error.
        /// </summary>
        protected XmlSeverityType m_severity;
        /// <summary>
        /// Prefix that GetNamespaceMgr binds to the root element's namespace and that
        /// InsertDefaultNameSpacePrefix puts before node names.
        /// </summary>
        protected string m_sNameSpacePrefix = XmlConstants.sDefaultNamespacePrefix;
        protected string m_sValidationError = string.Empty;
        /// <summary>
        /// These two and the three flags further down are combined by SetValidationFlags. With the
        /// initial values, the reader reports warnings, allows xml: attributes and processes
        /// identity constraints, but ignores inline schemas and schemaLocation hints.
        /// </summary>
        protected bool bReportValidationWarnings = true;
        protected bool bAllowXmlAttributes = true;

        //Accepts entire XML document
        public XmlBase()
        {
            // The empty document from Init stays in place, and no namespace manager exists until a
            // document is set.
            Init();
        }

        //Accepts entire XML document
        public XmlBase(XmlDocument xmlDoc)
        {
            // Init must run before loading so that SetXmlDocument finds the settings and fields
            // ready; a null argument keeps the empty document.
            Init();
            if (xmlDoc != null)
            {
                try
                {
                    SetXmlDocument(xmlDoc);
                }
                catch (Exception e)
                {
                    // Any failure while copying, normalizing or building the manager is wrapped,
                    // with the original kept as the inner exception.
                    throw new CynotroXmlException("Bad XML data passed in XmlBase(XmlDocument xmlDoc)", e);
                }
            }
        }

        //Accepts entire XML document
        public XmlBase(XmlReader xmlReader)
        {
            Init();
            if (xmlReader != null)
            {
                try
                {
                    XmlDocument xDoc = new XmlDocument();
                    // A null resolver keeps Load from fetching external DTDs or entities that the
                    // input refers to; every load in this class does the same.
                    xDoc.XmlResolver = null;
                    xDoc.Load(xmlReader);
                    SetXmlDocument(xDoc);
                }
                catch (Exception e)
                {
                    throw new CynotroXmlException("Bad XML reader data passed in XmlBase(XmlReader xmlReader)", e);
                }
            }
        }

        //Accepts entire XML document
        public XmlBase(Stream xmlStream)
        {
            Init();
            if (xmlStream != null)
            {
                try
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.XmlResolver = null;
                    xDoc.Load(xmlStream);
                    SetXmlDocument(xDoc);
                }
                catch (Exception e)
                {
                    throw new CynotroXmlException("Bad XML reader data passed in XmlBase(Stream xmlStream)", e);
                }
            }
        }

        //Accepts entire XML document
        public XmlBase(string xmlString)
        {
            Init();
            // Null and empty strings both keep the empty document from Init. Whitespace-only text
            // does reach LoadXml, fails there for lack of a root element, and is wrapped by the
            // catch.
            if (xmlString != null && xmlString != string.Empty)
            {
                try
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.XmlResolver = null;
                    xDoc.LoadXml(xmlString);
                    SetXmlDocument(xDoc);
                }
                catch (Exception e)
                {
                    throw new CynotroXmlException("Bad XML reader data passed in XmlBase(string xmlString)", e);
                }
            }
        }

        //Accepts entire XML document
        public XmlBase(TextReader xmlTextReader)
        {
            Init();
            if (xmlTextReader != null)
            {
                try
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.XmlResolver = null;
                    xDoc.Load(xmlTextReader);
                    SetXmlDocument(xDoc);
                }
                catch (Exception e)
                {
                    throw new CynotroXmlException("Bad XML reader data passed in XmlBase(TextReader xmlTextReader)", e);
                }
            }
        }




        //
        //Public properties
        public string NameSpacePrefix
        {
            get { return m_sNameSpacePrefix; }
            set
            {
                // Empty values are ignored, so the prefix is never set to an empty string. Null
                // passes this test, is stored, and makes GetNamespaceMgr return null.
                if (value != string.Empty)
                {
                    //Set the prefix
                    m_sNameSpacePrefix = value;
                    // The manager is rebuilt so later queries use the new prefix; if no document
                    // root is loaded it becomes null.
                    m_xNameSpaceMgr = GetNamespaceMgr(value);
                }
            }
        }
        public string NameSpacePrefixWithColon
        {
            get
            {
                // With the prefix "hppa" this yields "hppa:". A null prefix yields an empty
                // string, so paths stay unprefixed.
                if (NameSpacePrefix != null)
                {
                    return m_sNameSpacePrefix + ":";
                }
                else
                {
                    return string.Empty;
                }
            }
        }
        public XmlNamespaceManager NameSpaceMgr { get { return m_xNameSpaceMgr; } }
        //Alias for NameSpaceMgr
        public XmlNamespaceManager NSMgr { get { return m_xNameSpaceMgr; } }
        /// <summary>
        /// Text of the first recorded validation problem, starting with "Validation error: "; empty
        /// when nothing was recorded.
        /// </summary>
        [ComVisible(false)]
        public string ValidationError
        {
            get
            {
                return m_sValidationError;
            }
        }
        [ComVisible(false)]
        public CynotroXmlException ValidationException
        {
            get
            {
                return m_eValidationException;
            }
        }
        [ComVisible(false)]
        public XmlSeverityType Severity
        {
            get
            {
                return m_severity;
            }
        }




        //
        //Protected methods
        [ComVisible(false)]
        protected void Init()
        {
            // Each step is wrapped on its own so that the thrown message names the statement that
            // failed.
            try
            {
                m_settings = new XmlReaderSettings();
            }
            catch (Exception e)
            {
                throw new CynotroXmlException("settings = new XmlReaderSettings(); " + e.Message, e);
            }
            try
            {
                m_settings.ValidationType = ValidationType.Schema;
            }
            catch (Exception e)
            {
                throw new CynotroXmlException("settings.ValidationType = ValidationType.Schema; " + e.Message, e);
            }
            try
            {
                // With a handler attached, schema errors and warnings arrive as events rather than
                // exceptions from the validating reader, which is how Validate collects them.
                m_settings.ValidationEventHandler += new ValidationEventHandler(ValidationCallback);
            }
            catch (Exception e)
            {
                throw new CynotroXmlException("settings.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(ValidationCallback); " + e.Message, e);
            }
            try
            {
                // Cleared here, then rebuilt from the boolean fields by SetValidationFlags; their
                // initializers have already run by the time a constructor calls Init.
                m_settings.ValidationFlags = XmlSchemaValidationFlags.None;
            }
            catch (Exception e)
            {
                throw new CynotroXmlException("settings.ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None; " + e.Message, e);
            }
            try
            {
                SetValidationFlags();
            }
            catch (Exception e)
            {
                throw new CynotroXmlException("SetValidationFlags(); " + e.Message, e);
            }
            try
            {
                // An empty document, so that Document and the XPath helpers have a target before
                // any data is set.
                m_xDoc = new XmlDocument();
                m_xDoc.XmlResolver = null;
            }
            catch (Exception e)
            {
                throw new CynotroXmlException("m_xDoc = new XmlDocument(); " + e.Message, e);
            }
            try
            {
                m_xSchemaSet = new XmlSchemaSet();
            }
            catch (Exception e)
            {
                throw new CynotroXmlException("xSchemaSet = new System.Xml.Schema.XmlSchemaSet(); " + e.Message, e);
            }
        }

        [ComVisible(false)]
        protected void SetValidationFlags()
        {
            // Starts from None and adds one flag per true field. For example, with the initial
            // field values the result is ReportValidationWarnings, AllowXmlAttributes and
            // ProcessIdentityConstraints.
            XmlSchemaValidationFlags xFlags = XmlSchemaValidationFlags.None;
            if (bReportValidationWarnings)
            { xFlags |= XmlSchemaValidationFlags.ReportValidationWarnings; }
            if (bAllowXmlAttributes)
            { xFlags |= XmlSchemaValidationFlags.AllowXmlAttributes; }
            if (bProcessIdentityConstraints)
            { xFlags |= XmlSchemaValidationFlags.ProcessIdentityConstraints; }
            if (bProcessInlineSchema)
            { xFlags |= XmlSchemaValidationFlags.ProcessInlineSchema; }
            if (bProcessSchemaLocation)
            { xFlags |= XmlSchemaValidationFlags.ProcessSchemaLocation; }
            m_settings.ValidationFlags = xFlags;
        }

        /// <summary>
        /// No setter exists, so this flag keeps its initial true unless a subclass writes the field
        /// and calls SetValidationFlags.
        /// </summary>
        [ComVisible(false)]
        public bool ReportValidationWarnings
        {
            get
            {
                return bReportValidationWarnings;
            }
        }
        [ComVisible(false)]
        public bool AllowXmlAttributes
        {
            get
            {
                return bAllowXmlAttributes;
            }
            set
            {
                // Each of these setters rebuilds m_settings.ValidationFlags at once, so the change
                // applies to the next Validate.
                bAllowXmlAttributes = value;
                SetValidationFlags();
            }
        }
        protected bool bProcessIdentityConstraints = true;
        [ComVisible(false)]
        public bool ProcessIdentityConstraints
        {
            get
            {
                return bProcessIdentityConstraints;
            }
            set
            {
                bProcessIdentityConstraints = value;
                SetValidationFlags();
            }
        }
        /// <summary>
        /// This flag and ProcessSchemaLocation start off, so schemas named inside the document are
        /// not loaded and only those given to AddSchema are used.
        /// </summary>
        protected bool bProcessInlineSchema = false;
        [ComVisible(false)]
        public bool ProcessInlineSchema
        {
            get
            {
                return bProcessInlineSchema;
            }
            set
            {
                bProcessInlineSchema = value;
                SetValidationFlags();
            }
        }
        protected bool bProcessSchemaLocation = false;
        [ComVisible(false)]
        public bool ProcessSchemaLocation
        {
            get
            {
                return bProcessSchemaLocation;
            }
            set
            {
                bProcessSchemaLocation = value;
                SetValidationFlags();
            }
        }

        [ComVisible(false)]
        protected void SetXmlDocument(XmlDocument xmlDoc)
        {
            // Cleared first, so a null argument leaves no document at all.
            m_xDoc = null;
            if (xmlDoc != null)
            {
                m_xDoc = new XmlDocument();
                m_xDoc.XmlResolver = null;
                // An empty source leaves a fresh empty document. It also keeps the earlier
                // namespace manager and validation results, since the steps below are skipped.
                if (xmlDoc.OuterXml != "")
                {
                    //Load
                    m_xDoc.LoadXml(xmlDoc.OuterXml);
                    // Normalize must come before the manager is built, because GetNamespaceMgr
                    // reads the root's namespace URI, which Normalize may change.
                    Normalize();
                    m_xNameSpaceMgr = GetNamespaceMgr(NameSpacePrefix);
                    // A new document has not been validated, so results from any earlier document
                    // are cleared.
                    ResetValidationFlags();
                }
            }
        }

        /// <summary>
        /// Returns the validation results to the state before any Validate call: not successful, no
        /// exception, no message, severity Error.
        /// </summary>
        [ComVisible(false)]
        protected void ResetValidationFlags()
        {
            m_bValidationSuccessful = false;
            m_eValidationException = null;
            m_severity = XmlSeverityType.Error;
            m_sValidationError = string.Empty;
        }

        [ComVisible(false)]
        public XmlDocument Document
        {
            get
            {
                return m_xDoc;
            }
            set
            {
                try
                {
                    // Follows the same path as the constructors, so a null value leaves Document
                    // null and Validate will throw.
                    SetXmlDocument(value);
                }
                catch (Exception e)
                {
                    throw new CynotroXmlException("Bad XML data passed in XmlBase(XmlDocument xmlDoc)", e);
                }
            }
        }
        [ComVisible(false)]
        public bool ValidationSuccessful
        {
            get
            {
                return m_bValidationSuccessful;
            }
        }

        #region AddSchema members
        //
        //AddSchema() variants
        //
        [ComVisible(false)]
        public virtual void AddSchema(XmlDocument xsd)
        {
            //XmlDocument targetNamespace attribute
            string sNameSpace = string.Empty;
            // A missing root, a missing attribute or any other read failure lands in the catch and
            // counts as an empty namespace, which is then rejected.
            try
            {
                sNameSpace = xsd.DocumentElement.Attributes["targetNamespace"].Value;
            }
            catch (Exception)
            {
                sNameSpace = string.Empty;
            }
            if (sNameSpace == string.Empty)
            {
                throw new CynotroXmlException("targetNamespace attribute must be set in all schema passed for validation!!!");
            }

            //xsd is OK here
            //Get reader from xsd
            XmlNodeReader xmlNodeReader = new XmlNodeReader(xsd);
            //Add reader to xSchemaSet
            try
            {
                // The schema is registered under its own target namespace. If the set cannot parse
                // it, the error is wrapped, and the node reader is only closed on success.
                m_xSchemaSet.Add(sNameSpace, xmlNodeReader);
            }
            catch (Exception e)
            {
                throw new CynotroXmlException("Error adding XML schema to XmlBase object", e);
            }
            xmlNodeReader.Close();
        }

        /// <summary>
        /// Each overload below parses its input into an XmlDocument and hands it to the virtual
        /// XmlDocument overload, so a subclass that overrides that one changes these too. Any
        /// failure, including the missing targetNamespace error, comes back wrapped again in
        /// CynotroXmlException.
        /// </summary>
        [ComVisible(false)]
        public virtual void AddSchema(XmlReader xsdReader)
        {
            try
            {
                //Load the xDoc
                XmlDocument xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                xDoc.Load(xsdReader);

                //Add the XML document
                AddSchema(xDoc);
            }
            catch (Exception e)
            {
                throw new CynotroXmlException(e);
            }
        }

        [ComVisible(false)]
        public virtual void AddSchema(Stream xsdStream)
        {
            try
            {
                //Load the xDoc
                XmlDocument xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                xDoc.Load(xsdStream);

                //Add the XML document
                AddSchema(xDoc);
            }
            catch (Exception e)
            {
                throw new CynotroXmlException(e);
            }
        }

        /// <summary>
        /// AddSchema()
        /// </summary>
        /// <param name="xsdString"></param>
        [ComVisible(false)]
        public virtual void AddSchema(string xsdString)
        {
            try
            {
                //Load the xDoc
                XmlDocument xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                xDoc.LoadXml(xsdString);
                AddSchema(xDoc);
            }
            catch (Exception e)
            {
                throw new CynotroXmlException(e);
            }
        }

        [ComVisible(false)]
        public virtual void AddSchema(TextReader xsdReader)
        {
            try
            {
                //Load the xDoc
                XmlDocument xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                xDoc.Load(xsdReader);

                //Add the XML document
                AddSchema(xDoc);
            }
            catch (Exception e)
            {
                throw new CynotroXmlException(e);
            }
        }
        #endregion AddSchema members

        /// <summary>
        /// Validate()
        /// </summary>
        [ComVisible(false)]
        public virtual bool Validate()
        {
            //xDoc is OK here
            if (m_xDoc == null)
            {
                //Not good
                throw new CynotroXmlException("Must set valid XML data into the class instance before you can Validate()");
            }

            // A null document, an empty document, a null schema set and an empty schema set each
            // throw rather than return false, so callers must set data and add schemas first.
            if (m_xDoc.OuterXml == "")
            {
                //Not good
                throw new CynotroXmlException("Must set valid XML data into the class instance before you can Validate(). An empty XML document is invalid");
            }

            if (m_xSchemaSet == null)
            {
                //Not good
                throw new CynotroXmlException("Must set valid XML schema data into the class instance before you can Validate()");
            }

            if (m_xSchemaSet.Count <= 0)
            {
                //Not good
                throw new CynotroXmlException("Must add valid XML schema data into the class instance before you can Validate()");
            }

            if (m_xSchemaSet != null)
            {
                //Need to save a copy before exception here
                XmlSchemaSet xss = new XmlSchemaSet(m_xSchemaSet.NameTable);
                // A copy of the schemas is taken before compiling. If Compile throws, the set is
                // replaced by this copy and validation still goes ahead with the same schemas
                // uncompiled.
                foreach (XmlSchema schema in m_xSchemaSet.Schemas())
                {
                    xss.Add(schema);
                }

                try
                {
                    //Compile the parsable schemas
                    if (!m_xSchemaSet.IsCompiled)
                    {
                        // Compiling is skipped when the set is already compiled from an earlier
                        // call.
                        m_xSchemaSet.Compile();
                    }
                }
                catch (ArgumentOutOfRangeException)
                {
                    //Fallback
                    m_xSchemaSet = xss;
                }
                catch (Exception)
                {
                    //Fallback
                    m_xSchemaSet = xss;
                }
            }

            // The settings now carry the schemas, so the reader created below validates as it
            // reads.
            m_settings.Schemas = m_xSchemaSet;

            //
            //Validate the current document against the XSD
            StringReader sTextReader = null;
            XmlReader xReader = null;
            {
                // This document is thrown away afterwards; loading it only drives the validating
                // reader through every node of the serialized text.
                XmlDocument xDoc = new XmlDocument();

                //Convert the read XML to a string since XmlReader.Create() fails sometimes for documents loaded from files
                sTextReader = new StringReader(m_xDoc.OuterXml);

                //Get the XmlReader
                xReader = XmlReader.Create(sTextReader, m_settings);

                //Read, Validate() the XML string, signals the validation callback if there is an error
                try
                {
                    // Set true just before reading, so only events or exceptions raised during
                    // this load can turn it false.
                    m_bValidationSuccessful = true;
                    xDoc.Load(xReader);
                }
                catch (Exception)
                {
                    // Any exception while reading, from malformed text or otherwise, is recorded
                    // as one generic error and not rethrown, so the caller sees only false.
                    m_bValidationSuccessful = false;
                    m_sValidationError = "Validation error: Mal-formed XML provided.";
                    m_eValidationException = new CynotroXmlException(m_sValidationError);
                    m_severity = XmlSeverityType.Error;
                }
                finally
                {
                    // Both readers are closed here whether or not the load failed.
                    if (xReader != null)
                    {
                        xReader.Close();
                        xReader = null;
                    }
                    if (sTextReader != null)
                    {
                        sTextReader.Close();
                        sTextReader = null;
                    }
                }
            }

            // On false, the details of the first problem are in ValidationError,
            // ValidationException and Severity.
            return m_bValidationSuccessful;
        }

        /// <summary>
        /// ValidationCallback()
        /// </summary>
        [ComVisible(false)]
        protected void ValidationCallback(Object sender, ValidationEventArgs args)
        {
            // Acts only while the flag is still true, so after the first event later ones are
            // ignored and the stored message is always the first. For example, a document with two
            // invalid elements reports only the first.
            if (m_bValidationSuccessful)
            {
                switch (args.Severity)
                {
                    case XmlSeverityType.Error:
                        m_bValidationSuccessful = false;
                        break;

                    case XmlSeverityType.Warning:
                        if (bReportValidationWarnings)
                        {
                            m_severity = XmlSeverityType.Error;
                            m_bValidationSuccessful = false;
                        }
                        break;

                    default:
                        m_bValidationSuccessful = false;
                        break;
                }
                // Message, exception and severity are all taken from the event itself, so the
                // severity set inside the switch is replaced here.
                m_sValidationError = "Validation error: " + args.Message;
                m_eValidationException = new CynotroXmlException(args.Message, args.Exception);
                m_severity = args.Severity;
                m_bValidationSuccessful = false;
            }
        }

        //Public members
        public bool SetRootNamespaceAndReload()
        {
            // Returns true whenever a non-empty document is present, whether or not an attribute
            // was added, and false when there is no document or it is empty.
            bool bRet = false;
            if (m_xDoc != null)
            {
                if (m_xDoc.OuterXml != "")
                {
                    //If no root namespace exists
                    if (m_xDoc.DocumentElement.NamespaceURI == "")
                    {
                        //Create a default namespace to be able to access and manipulate the doc
                        XmlAttribute xAttrib = m_xDoc.CreateAttribute(XmlConstants.sXmlns);
                        xAttrib.Value = XmlConstants.sNameSpaceUri;
                        m_xDoc.DocumentElement.Attributes.Append(xAttrib);
                        // An xmlns attribute added through the DOM does not change the namespace
                        // of elements already parsed, so the text is reparsed to put every
                        // unprefixed element into the new default namespace.
                        m_xDoc.LoadXml(m_xDoc.OuterXml);
                    }
                    bRet = true;
                }
                else
                {
                    bRet = false;
                }
            }
            else
            {
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Removes every copy of one fixed inline default-namespace declaration from the serialized
        /// text, reparses, and then gives the root a default namespace; it returns
        /// SetRootNamespaceAndReload's result. m_xDoc must not be null. Only text matching exactly,
        /// with one leading space and double quotes, is removed.
        /// </summary>
        [ComVisible(false)]
        public bool Normalize()
        {
            //
            //Remove any inline namespaces and drop it into the 
            //  document root namespace attribute
            string s = m_xDoc.OuterXml.Replace(" xmlns=\"schemas-hp-com.ProtectTools.PluginTemplate\"", "");
            m_xDoc.LoadXml(s);

            return SetRootNamespaceAndReload();
        }

        /// <summary>
        /// Namespace manager
        /// </summary>
        /// <returns></returns>
        public XmlNamespaceManager GetNamespaceMgr(string sNamespacePrefix)
        {
            // Returns null when there is no document, no root element or no prefix.
            XmlNamespaceManager mgr = null;
            if (m_xDoc != null && m_xDoc.DocumentElement != null
                && sNamespacePrefix != null && sNamespacePrefix != string.Empty)
            {
                mgr = new XmlNamespaceManager(m_xDoc.NameTable);
                // Both the given prefix and the empty prefix are bound to the root's namespace.
                // With prefix "hppa" and a root in the library namespace, a path such as
                // "hppa:Evidence" then matches elements in that namespace.
                mgr.AddNamespace(sNamespacePrefix, m_xDoc.DocumentElement.NamespaceURI);
                mgr.AddNamespace("", m_xDoc.DocumentElement.NamespaceURI);
            }
            return mgr;
        }

        /// <summary>
        /// Inserts the provided namspace prefix as the default namespace
        /// </summary>
        /// <param name="sXpath"></param>
        /// <returns></returns>
        public string InsertDefaultNameSpacePrefix(string sXpath)
        {
            // Null input returns null. Only the exact string "//" gets the prefix after the
            // slashes, giving "//hppa:"; any other input gets it at the front, so "Evidence"
            // becomes "hppa:Evidence".
            string sRet = null;
            if (sXpath != null)
            {
                //Allows double forward slashes to appear in an XPath expression
                if (sXpath == XmlConstants.sDoubleForwardSlash)
                {
                    sRet = sXpath.Insert(2, NameSpacePrefixWithColon);
                }
                else
                {
                    sRet = sXpath.Insert(0, NameSpacePrefixWithColon);
                }
            }
            return sRet;
        }
        /// <summary>
        /// alias
        /// </summary>
        /// <param name="sXPath"></param>
        /// <returns></returns>
        public string hppa(string sXPath)
        {
            return InsertDefaultNameSpacePrefix(sXPath);
        }

        /// <summary>
        /// xPath Helpers
        /// </summary>
        #region xPath Helpers
        public string DefaultNamespace
        {
            get
            {
                // Returns an empty string when there is no root. Otherwise it first asks for an
                // xmlns attribute in the root element's own namespace, then falls back to the
                // plain xmlns attribute.
                string s = string.Empty;
                if (m_xDoc != null && m_xDoc.DocumentElement != null)
                {
                    s = m_xDoc.DocumentElement.GetAttribute(XmlConstants.sXmlns, m_xDoc.DocumentElement.NamespaceURI);
                    if (s == string.Empty)
                    {
                        s = m_xDoc.DocumentElement.GetAttribute(XmlConstants.sXmlns);
                    }
                }
                return s;
            }
        }

        public void SetXmlDeclaration()
        {
            //Pre-created document containing schema tags doesn't appear to have an xml declaration node
            if (m_xDoc != null)
            {
                {
                    XmlDeclaration xmldecl;
                    // A version 1.0, utf-8 declaration with no standalone value.
                    xmldecl = m_xDoc.CreateXmlDeclaration(XmlConstants.sVersion, XmlConstants.sDefaultEncoding, null);
                    // Add it to the document.
                    if (m_xDoc.DocumentElement != null)
                    {
                        // An old declaration is replaced by the new one. Without one, the
                        // declaration is inserted before the first node, ahead of any comment,
                        // processing instruction or doctype before the root.
                        XmlNode node = m_xDoc.FirstChild as XmlDeclaration;
                        if (node != null)
                        {
                            m_xDoc.ReplaceChild(xmldecl, node);
                        }
                        else
                        {
                            m_xDoc.InsertBefore(xmldecl, m_xDoc.FirstChild);
                        }

                        //Re-create the document to ensure changes are apparent
                        m_xDoc.LoadXml(m_xDoc.OuterXml);
                    }
                    else
                    {
                        // Without a root element, the declaration is appended after any existing
                        // children; text without a root element cannot be reparsed.
                        m_xDoc.AppendChild(xmldecl);
                    }
                }
            }
        }
        /// <summary>
        /// xPath Helpers
        /// </summary>
        public string SystemIDFromTargetPlatformXPath
        {
            get
            {
                // With the default prefix this builds "hppa:Evidence/hppa:SystemID". The path is
                // relative, so it selects from whatever context node it is evaluated against, with
                // NameSpaceMgr resolving the prefix.
                string sRet = hppa(enNodes.Evidence.ToString())
                + XmlConstants.sForwardSlash + hppa(enNodes.SystemID.ToString());
                return sRet;
            }
        }
        public string CPUIDFromTargetPlatformXPath
        {
            get
            {
                // Same shape as the SystemID path, ending in the CPUID node:
                // "hppa:Evidence/hppa:CPUID".
                string sRet = hppa(enNodes.Evidence.ToString())
                + XmlConstants.sForwardSlash + hppa(enNodes.CPUID.ToString());
                return sRet;
            }
        }
        public string HPPA_DATFromTargetPlatformXPath
        {
            get
            {
                // Only the prefixed node name, for example "hppa:HPPA_DAT", again relative to the
                // context node.
                string sRet = hppa(enNodes.HPPA_DAT.ToString());
                return sRet;
            }
        }

        public string TargetPlatformXPath
        {
            get
            {
                string s = string.Empty;
                try
                {
                    // Uses the root's actual name, so a root named HPPowerData gives
                    // "hppa:HPPowerData/hppa:TargetPlatform".
                    s = hppa(Document.DocumentElement.Name) + XmlConstants.sForwardSlash
                        + hppa(enNodes.TargetPlatform.ToString());
                }
                catch
                {
                    // When Document or its root is null, the access above throws, and this
                    // fallback joins "//" and the prefixed TargetPlatform name.
                    s = XmlConstants.sDoubleForwardSlash + hppa(enNodes.TargetPlatform.ToString());
                }
                return s;
            }
        }
    }
        #endregion
}
