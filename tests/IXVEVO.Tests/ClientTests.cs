/*
 * Tests that Client passes calls through to the logger and the installer. A message given as raw
 * char pointers ends up as a LogEntry in the log file, and Install and ManualInstall succeed or
 * fail according to the platform set in the SMBIOS environment variables.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Xml;
using Xunit;

namespace IXVEVO.Tests
{
    public class ClientTests : IDisposable
    {
        private readonly TestFolders m_folders = new TestFolders();

        public void Dispose()
        {
            m_folders.Dispose();
        }

        [Fact]
        public unsafe void MessagesLoggedThroughTheClientLandInTheLogFile()
        {
            Client client = new Client(m_folders.BinDir, true);
            // fixed pins the three string literals, so their char pointers stay valid for the
            // whole call.
            fixed (char* pIdentity = "native", pSubIdentity = "caller", pMessage = "hello")
            {
                Assert.True(client.LogCriticalInMessage(pIdentity, pSubIdentity, pMessage));
            }

            XmlDocument xd = new XmlDocument();
            xd.Load(m_folders.LogFile);
            // The entry is found by its Identity value, so the test does not depend on how many
            // entries the file already holds.
            XmlNode entry = xd.SelectSingleNode("/LogFile/LogEntry[Identity='native']");
            Assert.Equal("hello", entry["Message"].InnerText);
            Assert.Equal("Critical", entry["LogLevel"].InnerText);
        }

        [Fact]
        public void InstallAndManualInstallAreHandedOnToTheInstaller()
        {
            TestFolders.WritePackage(m_folders.PowerDataDir, "8000", null, "dat");
            Client client = new Client(m_folders.BinDir, true);

            // System 9000 matches no package, so Install throws; system 8000 matches the package
            // written to PowerDataDir above.
            TestFolders.Platform("9000", null);
            Assert.Throws<InstallException>(() => client.Install(new Hashtable()));

            TestFolders.Platform("8000", null);
            client.Install(new Hashtable());
            // The folder is handed over with a trailing separator.
            Assert.True(client.ManualInstall(true, m_folders.PowerDataDir + Path.DirectorySeparatorChar));
        }
    }
}
