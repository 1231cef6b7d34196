/*
 * Unit tests for the library's smaller pieces: the XML logger, schema validation of the evidence
 * document, signature checks of files against .hpsign files, exception formatting, the localised
 * no-data message, placement of the XML declaration, and the CPU dump fed from the SMBIOS
 * environment variables. Each test gets its own temporary folders from TestFolders, so the log
 * file starts out absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using IXVEVO.PowerData;
using IXVEVO.PowerData.Xml;
using IXVEVO.SigCheck;
using Xunit;

namespace IXVEVO.Tests
{
    public class LibraryTests : IDisposable
    {
        private readonly TestFolders m_folders = new TestFolders();

        public void Dispose()
        {
            m_folders.Dispose();
        }

        [Fact]
        public void LoggerAppendsWellFormedEntriesToTheLogFile()
        {
            PowerLogger logger = new PowerLogger();
            // The inputs carry the characters each escaping path must survive: < and & in the
            // entity-escaped fields, and ]]> and < in the CDATA message.
            Assert.True(logger.FormatWarningMessage("id <1>", "sub & co", "first ]]> <message>"));
            Assert.True(logger.FormatErrorMessage("id", "sub", "second"));

            XmlDocument xd = new XmlDocument();
            // Loading fails unless every append left the file well-formed, end tag included.
            xd.Load(m_folders.LogFile);
            XmlNodeList entries = xd.SelectNodes("/LogFile/LogEntry");
            Assert.Equal(2, entries.Count);
            Assert.Equal("first ]]> <message>", entries[0]["Message"].InnerText);
            Assert.Equal("id <1>", entries[0]["Identity"].InnerText);
            Assert.Equal("sub & co", entries[0]["SubIdentity"].InnerText);
            Assert.Equal("Warning", entries[0]["LogLevel"].InnerText);
            Assert.Equal("Error", entries[1]["LogLevel"].InnerText);
        }

        [Fact]
        public void EvidenceIsValidatedAgainstTheSchema()
        {
            // This is a complete, namespaced evidence document naming one platform with a CPUID
            // and a DAT.
            Assert.True(new HPPowerData(TestFolders.Evidence("8000", "Intel", "a.xml")).Validate());

            // Without a namespace the root gets the schema's namespace before validation.
            Assert.True(new HPPowerData("<HPPowerData><TargetPlatform><Evidence><SystemID>1</SystemID></Evidence><HPPA_DAT>a.xml</HPPA_DAT></TargetPlatform></HPPowerData>").Validate());

            HPPowerData missingDat = new HPPowerData("<HPPowerData xmlns=\"" + TestFolders.Ns + "\"><TargetPlatform><Evidence><SystemID>1</SystemID></Evidence></TargetPlatform></HPPowerData>");
            // A TargetPlatform without its HPPA_DAT fails validation, and the cause is kept in
            // ValidationException rather than thrown.
            Assert.False(missingDat.Validate());
            Assert.IsType<CynotroXmlException>(missingDat.ValidationException);

            // An empty root fails validation, because the schema requires content in it.
            Assert.False(new HPPowerData("<HPPowerData xmlns=\"" + TestFolders.Ns + "\"/>").Validate());
            // A root in another namespace keeps it.
            Assert.Equal("urn:other", new HPPowerData("<HPPowerData xmlns=\"urn:other\"/>").Document.DocumentElement.NamespaceURI);
            // Malformed XML throws from the constructor, not from Validate.
            Assert.Throws<CynotroXmlException>(() => new HPPowerData("<HPPowerData>"));
        }

        [Fact]
        public void SignaturesAreRefusedForMissingFilesAndForeignKeys()
        {
            string sFile = Path.Combine(m_folders.Root, "signed.dll");
            File.WriteAllText(sFile, "payload");
            // The first call has no signature file and the second has no data file; both return
            // false without throwing.
            Assert.False(SignatureValidator.IsValidSignature(sFile, sFile + ".hpsign"));
            Assert.False(SignatureValidator.IsValidSignature(sFile + ".missing", sFile));

            string sOther = Path.Combine(m_folders.Root, "other.dll");
            File.WriteAllText(sOther, "payload");
            // A freshly generated key is not among the validator's keys, so even a correct
            // signature made with it is refused.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
            {
                WriteSignature(sOther, rsa);
            }
            Assert.False(SignatureValidator.IsValidSignature(sOther, sOther + ".hpsign"));
        }

        /// <summary>Writes sFile's signature by rsa, reversed as the validator reads it, to sFile + ".hpsign".</summary>
        private static void WriteSignature(string sFile, RSACryptoServiceProvider rsa)
        {
            // SignData with SHA-1 yields a PKCS#1 v1.5 signature as long as the modulus, which is
            // 128 bytes for a 1024-bit key.
            byte[] abySignature = rsa.SignData(File.ReadAllBytes(sFile), new SHA1CryptoServiceProvider());
            Array.Reverse(abySignature);
            File.WriteAllBytes(sFile + ".hpsign", abySignature);
        }

        [Fact]
        public void ASignatureIsCheckedAgainWhenItsFileIsReplaced()
        {
            string sFile = Path.Combine(m_folders.Root, "signed.dll");
            File.WriteAllText(sFile, "payload");
            // The test reaches the private static key list by reflection so that its own key is
            // accepted. The field must keep this name and hold a List<byte[]> of CSP key blobs.
            FieldInfo keys = typeof(SignatureValidator).GetField("m_lstKeys", BindingFlags.NonPublic | BindingFlags.Static);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
            {
                WriteSignature(sFile, rsa);
                // ExportCspBlob(false) exports only the public key, which is all that verification
                // needs.
                keys.SetValue(null, new List<byte[]> { rsa.ExportCspBlob(false) });
            }
            try
            {
                Assert.True(SignatureValidator.IsValidSignature(sFile, sFile + ".hpsign"));
                File.WriteAllText(sFile, "replaced");
                // The same .hpsign now fails because the data changed, so a success for this path
                // is not reused.
                Assert.False(SignatureValidator.IsValidSignature(sFile, sFile + ".hpsign"));
            }
            finally
            {
                // The list is cleared in finally, so the injected key does not outlast this test
                // even when an assertion fails.
                keys.SetValue(null, null);
            }
        }

        [Fact]
        public void ExceptionsAreWrittenWithEveryStackFrame()
        {
            try
            {
                throw new CynotroException("a < b");
            }
            catch (CynotroException e)
            {
                // Carriage returns are dropped before splitting, so each stack frame line is
                // compared with exactly one Trace element on either line-ending convention.
                string[] asFrames = e.StackTrace.Replace("\r", "").Split('\n');
                // The instance form and the static form must produce the same XML; "a < b" checks
                // that the message is escaped in both.
                foreach (string sXml in new[] { e.ProcessException(), CynotroException.ProcessException(e) })
                {
                    XmlDocument xd = new XmlDocument();
                    xd.LoadXml(sXml);
                    Assert.Equal("a < b", xd.SelectSingleNode("/Error/Exception").InnerText);
                    Assert.Equal(asFrames, xd.SelectNodes("/Error/StackTrace/Trace").Cast<XmlNode>().Select(n => n.InnerText));
                }
            }
        }

        [Fact]
        public void TheNoPowerDataMessageFollowsTheUICulture()
        {
            // The UI culture is thread-wide, so it is saved here and restored in finally for later
            // tests.
            CultureInfo ui = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
                // NOHPPOWERDATA is read at call time, so it follows whatever CurrentUICulture is
                // set at that moment.
                Assert.Equal("目前没有针对此平台的 IXVEVO Power Data 更新版本。", Constants.NOHPPOWERDATA);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = ui;
            }
        }

        [Fact]
        public void TheXmlDeclarationGoesAheadOfWhatPrecedesTheRoot()
        {
            // A comment comes before the root, so the declaration has to go in as the document's
            // first child, not just before the root element.
            HPPowerData data = new HPPowerData("<!--evidence--><HPPowerData xmlns=\"" + TestFolders.Ns + "\"/>");
            data.SetXmlDeclaration();
            // The second call replaces the declaration the first one wrote.
            data.SetXmlDeclaration();
            // Exactly one declaration remains, and it comes first, followed by the comment and
            // then the root.
            Assert.Equal(new[] { XmlNodeType.XmlDeclaration, XmlNodeType.Comment, XmlNodeType.Element },
                data.Document.ChildNodes.Cast<XmlNode>().Select(n => n.NodeType).ToArray());
        }

        [Fact]
        public void DumpCPUInfoPrintsTheFirmwareValues()
        {
            // TestFolders resets only sProduct and ProcessorTypeExternal, so these two variables
            // are cleared in finally.
            Environment.SetEnvironmentVariable("HPSMBIOS_ProcessorType", "Core i7");
            // The value 198 is given in decimal and printed in hex as 0xC6.
            Environment.SetEnvironmentVariable("HPSMBIOS_byProcessorFamily", "198");
            try
            {
                string sInfo = PowerDataInstaller.DumpCPUInfo(true);
                Assert.Contains("Processor is Core i7", sInfo);
                Assert.Contains("Processor family: 0xC6", sInfo);
                // sProcessorManuf is unset and reads as empty, so its line ends straight after the
                // label.
                Assert.Contains("Processor manufacturer: " + Environment.NewLine, sInfo);
            }
            finally
            {
                Environment.SetEnvironmentVariable("HPSMBIOS_ProcessorType", null);
                Environment.SetEnvironmentVariable("HPSMBIOS_byProcessorFamily", null);
            }
        }
    }
}
