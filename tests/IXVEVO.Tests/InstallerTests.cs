/*
 * Exercises PowerDataInstaller against files under a temporary folder. It covers platform matching
 * in ManualInstall, where the package files are copied, and the Install, Commit, Rollback and
 * Uninstall sequence. That sequence replaces the DAT in the assistant folder, keeps the previous
 * DAT as a .BAK and caches the evidence under SystemRoot\Installer. The platform comes from the
 * SMBIOS environment variables that TestFolders.Platform sets.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using IXVEVO.PowerData;
using Xunit;

namespace IXVEVO.Tests
{
    public class InstallerTests : IDisposable
    {
        private readonly TestFolders m_folders = new TestFolders();
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets a fresh installer
        /// and its own folder set.
        /// </summary>
        private readonly PowerDataInstaller m_installer = new PowerDataInstaller(true);

        public InstallerTests()
        {
            // InstallContext parses "/name=value" arguments into Parameters, which the actions
            // read (for example isrepair). A logtoconsole value of false keeps the context's
            // LogMessage from writing to the console.
            m_installer.Context = new InstallContext(null, new string[] { "/logtoconsole=false" });
        }

        public void Dispose()
        {
            m_folders.Dispose();
        }

        /// <summary>
        /// This is where the matched DAT is placed, under a fixed name whatever the package calls
        /// it.
        /// </summary>
        private string DatFile { get { return Path.Combine(m_folders.AssistantDir, "HPPA_DAT.xml"); } }
        /// <summary>
        /// This is the DAT that was in place before the install, kept beside the package.
        /// </summary>
        private string BakFile { get { return Path.Combine(m_folders.PowerDataDir, "HPPA_DAT.BAK"); } }

        [Fact]
        public void ManualInstallMatchesTheSystemIDAloneOrTogetherWithTheCPUID()
        {
            // ManualInstall is given a folder path that ends in a separator.
            string sLocal = Path.Combine(m_folders.Root, "local") + Path.DirectorySeparatorChar;
            TestFolders.Platform("8000", "Intel");

            TestFolders.WritePackage(sLocal, "8000", null, "dat");
            Assert.True(m_installer.ManualInstall(true, sLocal));

            // CPUID matching ignores case: "intel" in the evidence matches the platform's "Intel".
            TestFolders.WritePackage(sLocal, "8000", "intel", "dat");
            Assert.True(m_installer.ManualInstall(true, sLocal));

            // A matching system ID with a different CPUID fails, and so does a different system ID
            // with no CPUID.
            TestFolders.WritePackage(sLocal, "8000", "AMD", "dat");
            Assert.False(m_installer.ManualInstall(true, sLocal));

            TestFolders.WritePackage(sLocal, "9000", null, "dat");
            Assert.False(m_installer.ManualInstall(true, sLocal));
        }

        [Fact]
        public void ManualInstallCopiesTheFilesBesideTheLibrary()
        {
            TestFolders.Platform("8000", null);
            TestFolders.WritePackage(m_folders.BinDir, "8000", null, "dat");

            // The package is read from BinDir, yet the assertions look for it in PowerDataDir.
            Assert.True(m_installer.ManualInstall(false, m_folders.BinDir));

            Assert.Equal("dat", File.ReadAllText(Path.Combine(m_folders.PowerDataDir, "P1_DAT.xml")));
            Assert.True(File.Exists(Path.Combine(m_folders.PowerDataDir, "HPPowerData.xml")));
        }

        [Fact]
        public void InstallRefusesAnUnknownPlatformAndOnlyARepairCopiesTheFilesBesideTheLibrary()
        {
            TestFolders.WritePackage(m_folders.PowerDataDir, "8000", null, "dat");
            TestFolders.WritePackage(m_folders.BinDir, "8000", null, "repaired dat");
            TestFolders.Platform("9000", null);

            // No evidence names system 9000, so Install fails with the no-data message that
            // TheNoPowerDataMessageFollowsTheUICulture checks for localisation.
            InstallException e = Assert.Throws<InstallException>(() => m_installer.Install(new Hashtable()));
            Assert.Equal(Constants.NOHPPOWERDATA, e.Message);

            TestFolders.Platform("8000", null);
            // A plain install uses the package already in PowerDataDir, so the DAT stays "dat"
            // even though BinDir holds another one.
            m_installer.Install(new Hashtable());
            Assert.Equal("dat", File.ReadAllText(Path.Combine(m_folders.PowerDataDir, "P1_DAT.xml")));

            // Only with isrepair=yes are the files beside the library copied over first, so
            // "repaired dat" replaces "dat".
            m_installer.Context.Parameters["isrepair"] = "yes";
            m_installer.Install(new Hashtable());
            Assert.Equal("repaired dat", File.ReadAllText(Path.Combine(m_folders.PowerDataDir, "P1_DAT.xml")));
        }

        /// <summary>
        /// Puts an old DAT in the assistant folder and a new package in place, then runs Install
        /// and Commit on one shared state dictionary, as the installer framework does.
        /// </summary>
        private void InstallAndCommit()
        {
            TestFolders.WritePackage(m_folders.PowerDataDir, "8000", null, "new dat");
            TestFolders.Platform("8000", null);
            Directory.CreateDirectory(m_folders.AssistantDir);
            File.WriteAllText(DatFile, "old dat");

            Hashtable state = new Hashtable();
            m_installer.Install(state);
            m_installer.Commit(state);
        }

        [Fact]
        public void CommitPlacesTheDatAndCachesTheEvidence()
        {
            InstallAndCommit();

            Assert.Equal("new dat", File.ReadAllText(DatFile));
            Assert.Equal("old dat", File.ReadAllText(BakFile));
            string sCache = Path.Combine(m_folders.Root, "SystemRoot", "Installer");
            Assert.True(File.Exists(Path.Combine(sCache, "HPPowerData.xml")));
            Assert.True(File.Exists(Path.Combine(sCache, "P1_DAT.xml")));
        }

        [Fact]
        public void RollbackRestoresTheOldDatAndCleansUp()
        {
            InstallAndCommit();

            // Rollback gets a new, empty dictionary rather than the committed state, so whatever
            // it restores cannot come from that dictionary.
            m_installer.Rollback(new Hashtable());

            Assert.Equal("old dat", File.ReadAllText(DatFile));
            // The restore consumes the .BAK, leaving the power data folder empty as well.
            Assert.False(File.Exists(BakFile));
            Assert.Empty(Directory.GetFiles(m_folders.PowerDataDir));
            Assert.Empty(Directory.GetFiles(Path.Combine(m_folders.Root, "SystemRoot", "Installer")));
        }

        [Fact]
        public void UninstallRestoresTheOldDatAndCleansUp()
        {
            InstallAndCommit();

            // Uninstall also gets an empty dictionary, and it must still put "old dat" back and
            // remove both the copied files and the cached evidence.
            m_installer.Uninstall(new Hashtable());

            Assert.Equal("old dat", File.ReadAllText(DatFile));
            Assert.Empty(Directory.GetFiles(m_folders.PowerDataDir));
            Assert.Empty(Directory.GetFiles(Path.Combine(m_folders.Root, "SystemRoot", "Installer")));
        }
    }
}
