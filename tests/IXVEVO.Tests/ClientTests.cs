using System;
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
            fixed (char* pIdentity = "native", pSubIdentity = "caller", pMessage = "hello")
            {
                Assert.True(client.LogCriticalInMessage(pIdentity, pSubIdentity, pMessage));
            }

            XmlDocument xd = new XmlDocument();
            xd.Load(m_folders.LogFile);
            XmlNode entry = xd.SelectSingleNode("/LogFile/LogEntry[Identity='native']");
            Assert.Equal("hello", entry["Message"].InnerText);
            Assert.Equal("Critical", entry["LogLevel"].InnerText);
        }

        [Fact]
        public void InstallAndManualInstallAreHandedOnToTheInstaller()
        {
            TestFolders.Platform("8000", null);
            TestFolders.WritePackage(m_folders.BinDir, "8000", null, "dat");
            Client client = new Client(m_folders.BinDir, true);

            client.Install(new System.Collections.Hashtable());
            Assert.Equal("dat", File.ReadAllText(Path.Combine(m_folders.PowerDataDir, "P1_DAT.xml")));

            Assert.True(client.ManualInstall(true, m_folders.BinDir + Path.DirectorySeparatorChar));
        }
    }
}
