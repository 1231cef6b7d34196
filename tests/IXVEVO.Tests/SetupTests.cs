/*
 * End-to-end tests that run setup.exe under Mono in a copy of the build output, with msiexec.exe
 * and HPPowerDataInstall.exe beside it. They check exit codes, the DAT placed in the assistant
 * folder, the evidence cached under SystemRoot\Installer and the repair copy under APPDATA. A
 * Version value under VersionKey equal to setup's own version makes setup treat the product as
 * installed, and Dispose deletes that key after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace IXVEVO.Tests
{
    /// <summary>Runs setup.exe under Mono, with the Windows Installer stand-ins beside it.</summary>
    public class SetupTests : IDisposable
    {
        private const string VersionKey = @"Software\MellaDor\HP Power Data";
        private readonly TestFolders m_folders = new TestFolders();
        private readonly string m_sApp;

        public SetupTests()
        {
            m_sApp = Path.Combine(m_folders.Root, "app");
            Directory.CreateDirectory(m_sApp);
            // Setup and both installer executables look for IXVEVO.dll and the package beside
            // themselves, so all of them are copied into one folder.
            foreach (string sFile in new[] { "setup.exe", "IXVEVO.dll", "HPPowerDataInstall.exe", "msiexec.exe" })
            {
                File.Copy(Path.Combine(m_folders.BinDir, sFile), Path.Combine(m_sApp, sFile));
            }
            TestFolders.Platform("8000", null);
            TestFolders.WritePackage(m_sApp, "8000", null, "dat");
        }

        public void Dispose()
        {
            // With false, DeleteSubKeyTree does not throw when the key was never created.
            Registry.LocalMachine.DeleteSubKeyTree(VersionKey, false);
            m_folders.Dispose();
        }

        private string DatFile { get { return Path.Combine(m_folders.AssistantDir, "HPPA_DAT.xml"); } }

        /// <summary>Where setup copies its folder before it repairs through msiexec.</summary>
        private string RepairCopy { get { return Path.Combine(m_folders.Root, "APPDATA", "MellaDor", "HP Power Data", "HPPOWERDATAINSTALL", "IXVEVO.dll"); } }

        private string Cached(string sFile)
        {
            return Path.Combine(m_folders.Root, "SystemRoot", "Installer", sFile);
        }

        private int Setup(string sArguments)
        {
            // setup.exe is named relative to WorkingDirectory, so it runs from the app copy rather
            // than from BinDir.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "setup.exe " + sArguments) { WorkingDirectory = m_sApp, UseShellExecute = false };
            using (Process process = Process.Start(psi))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>Records setup's own version as the installed one, as the package does.</summary>
        private void MarkInstalled()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(VersionKey))
            {
                // This stores the ProductVersion from setup.exe's own version resource, so the
                // next run sees the same version as installed.
                key.SetValue("Version", FileVersionInfo.GetVersionInfo(Path.Combine(m_sApp, "setup.exe")).ProductVersion);
            }
        }

        [Fact]
        public void HpitInstallPlacesTheMatchedDatOrFails()
        {
            Assert.Equal(0, Setup("/hpit"));
            Assert.Equal("dat", File.ReadAllText(DatFile));

            File.Delete(DatFile);
            TestFolders.Platform("9000", null);
            // The switch is matched without regard to case or to a leading / or -. An unmatched
            // system exits with 1 and leaves no DAT behind.
            Assert.Equal(1, Setup("-HPIT"));
            Assert.False(File.Exists(DatFile));
        }

        [Fact]
        public void SetupRunsThePackageThenTheHpitInstall()
        {
            Assert.Equal(0, Setup("/quiet"));

            Assert.True(File.Exists(Cached("HPPowerData.xml")));
            Assert.Equal("dat", File.ReadAllText(DatFile));
        }

        [Fact]
        public void UninstallOfTheInstalledVersionIsPassedOn()
        {
            Setup("/quiet");
            MarkInstalled();

            foreach (string sSwitch in new[] { "/x", "/uninstall" })
            {
                // The second switch runs after the first has already uninstalled, and it is still
                // expected to exit with 0 and leave neither cached evidence nor a repair copy.
                Assert.Equal(0, Setup("/quiet " + sSwitch));

                Assert.False(File.Exists(Cached("HPPowerData.xml")));
                Assert.False(File.Exists(RepairCopy));
            }
        }

        [Fact]
        public void QuietSetupOfTheInstalledVersionRepairsThroughMsiexec()
        {
            Setup("/quiet");
            MarkInstalled();
            // Changing the DAT beside setup shows that the repair copies the folder again: the
            // cached P1_DAT.xml takes the new content.
            File.WriteAllText(Path.Combine(m_sApp, "P1_DAT.xml"), "new dat");

            Assert.Equal(0, Setup("/quiet"));

            Assert.Equal("new dat", File.ReadAllText(Cached("P1_DAT.xml")));
            Assert.True(File.Exists(RepairCopy));
        }
    }
}
