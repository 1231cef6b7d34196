/*
 * Specializes XmlBase so that every instance validates only against one schema held as an embedded
 * resource string. Each constructor lets the base load the document first and then adds that
 * schema. The public AddSchema overloads all throw, so callers cannot extend the set; the
 * protected string-array helper reaches the base XmlDocument overload through base., which
 * bypasses those throwing overrides.
 */
using System.Xml;
using System.Xml.Schema;
using System.IO;
using System.Runtime.InteropServices;

using IXVEVO.PowerData.Xml;

namespace IXVEVO.PowerData.Xml
{
    [ComVisible(false)]
    public class HPPowerData : XmlBase
    {
        //Protected members

        /// <summary>
        /// Adds the embedded default schema
        /// </summary>
        protected void AddSchema()
        {
            //Add them from names, which allows embedded resources
            string[] saSchemae = { Properties.Resources.HPPowerData};
            AddSchema(saSchemae);
        }

        protected void ResetDefaultSchema()
        {
            // Replaces the schema set with a new one holding only the embedded schema, dropping
            // any compiled state left by an earlier Validate.
            m_xSchemaSet = null;
            m_xSchemaSet = new XmlSchemaSet();
            AddSchema();
        }

        /// <summary>
        /// Builds the same single-schema set as ResetDefaultSchema.
        /// </summary>
        protected void SetSchemaForAddUser()
        {
            m_xSchemaSet = null;
            m_xSchemaSet = new XmlSchemaSet();
            string[] saSchemae = { Properties.Resources.HPPowerData };
            AddSchema(saSchemae);
        }

        protected void AddSchema(string[] saSchemae)
        {
            XmlDocument xd = null;
            foreach (string s in saSchemae)
            {
                xd = new XmlDocument();
                xd.LoadXml(s);
                // base. is required here, because a plain call would dispatch to this class's
                // override and throw.
                base.AddSchema(xd);
            }
        }

        public HPPowerData()
        {
            AddSchema();
        }

        //Accepts entire XML document
        public HPPowerData(XmlDocument xmlDoc)
            : base(xmlDoc)
        {
            // Runs after the base constructor has loaded the document, so a load failure throws
            // before any schema is added.
            AddSchema();
        }

        //Accepts entire XML document
        public HPPowerData(XmlReader xmlReader)
            : base(xmlReader)
        {
            AddSchema();
        }

        //Accepts entire XML document
        public HPPowerData(Stream xmlStream)
            : base(xmlStream)
        {
            AddSchema();
        }

        //Accepts entire XML document
        public HPPowerData(string xmlString)
            : base(xmlString)
        {
            AddSchema();
        }

        //Accepts entire XML document
        public HPPowerData(TextReader xmlTextReader)
            : base(xmlTextReader)
        {
            AddSchema();
        }




        //
        //Public methods
        public override void AddSchema(XmlDocument xsd)
        {
            // All five public overloads throw unconditionally; schemas come only from the
            // protected helpers.
            throw new CynotroXmlException("Invalid to AddSchema() to CHPPowerData() derived from XmlBase(). Instantiate XmlBase() instead");
        }

        public override void AddSchema(XmlReader xsdReader)
        {
            throw new CynotroXmlException("Invalid to AddSchema() to CHPPowerData() derived from XmlBase(). Instantiate XmlBase() instead");
        }

        public override void AddSchema(Stream xsdStream)
        {
            throw new CynotroXmlException("Invalid to AddSchema() to CHPPowerData() derived from XmlBase(). Instantiate XmlBase() instead");
        }

        public override void AddSchema(string xsdString)
        {
            throw new CynotroXmlException("Invalid to AddSchema() to CHPPowerData() derived from XmlBase(). Instantiate XmlBase() instead");
        }

        public override void AddSchema(TextReader xsdReader)
        {
            throw new CynotroXmlException("Invalid to AddSchema() to CHPPowerData() derived from XmlBase(). Instantiate XmlBase() instead");
        }

    }
}
