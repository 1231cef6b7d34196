/*
 * Gives each test its own environment: a fresh folder under the temp path that ProgramFiles,
 * APPDATA and SystemRoot point to, SMBIOS variables that decide the platform, and helpers that
 * write an evidence file with its DAT. These are process-wide environment variables, so parallel
 * test runs are turned off for the whole assembly.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.Tests
{
    /// <summary>
    /// Points ProgramFiles, APPDATA and SystemRoot at a new temporary folder, clears the SMBIOS
    /// settings, and removes the evidence files a test left beside IXVEVO.dll.
    /// </summary>
    public class TestFolders : IDisposable
    {
        public static readonly string Ns = "schemas-hp-com.HPPA.HPPowerData";
        /// <summary>
        /// The GUID in "N" format (32 hex digits, no dashes) gives each instance its own folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ixvevo-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This is the folder of the loaded library, where tests may place package files that
        /// Dispose then deletes.
        /// </summary>
        public readonly string BinDir = Path.GetDirectoryName(typeof(IXVEVO.PowerData.PowerDataInstaller).Assembly.Location);

        public TestFolders()
        {
            foreach (string sName in new[] { "ProgramFiles", "APPDATA", "SystemRoot" })
            {
                Directory.CreateDirectory(Path.Combine(Root, sName));
                Environment.SetEnvironmentVariable(sName, Path.Combine(Root, sName));
            }
            // Passing null deletes both variables, so the SMBIOS reader leaves sProduct and
            // ProcessorTypeExternal empty.
            Platform(null, null);
        }

        public string PowerDataDir { get { return Path.Combine(Root, "ProgramFiles", "MellaDor", "IXVEVO Power Data"); } }
        public string AssistantDir { get { return Path.Combine(Root, "ProgramFiles", "MellaDor", "IXVEVO Power Assistant"); } }
        /// <summary>
        /// The path places the logger's file under APPDATA in the assistant folder.
        /// </summary>
        public string LogFile { get { return Path.Combine(Root, "APPDATA", "MellaDor", "IXVEVO Power Assistant", "HPPowerDataLog.xml"); } }

        public static void Platform(string sSystemID, string sCPUID)
        {
            Environment.SetEnvironmentVariable("HPSMBIOS_sProduct", sSystemID);
            Environment.SetEnvironmentVariable("HPSMBIOS_ProcessorTypeExternal", sCPUID);
        }

        public static string Evidence(string sSystemID, string sCPUID, string sDat)
        {
            // A null CPUID leaves out the CPUID element. Values are concatenated without escaping,
            // so callers pass plain text.
            return "<HPPowerData xmlns=\"" + Ns + "\"><TargetPlatform><Evidence><SystemID>" + sSystemID + "</SystemID>"
                + (null == sCPUID ? "" : "<CPUID>" + sCPUID + "</CPUID>") + "</Evidence><HPPA_DAT>" + sDat + "</HPPA_DAT></TargetPlatform></HPPowerData>";
        }

        /// <summary>Writes an evidence file naming one platform, and its DAT, into sDir.</summary>
        public static void WritePackage(string sDir, string sSystemID, string sCPUID, string sDatContent)
        {
            Directory.CreateDirectory(sDir);
            // The evidence always names P1_DAT.xml, which is the file written next.
            File.WriteAllText(Path.Combine(sDir, "HPPowerData.xml"), Evidence(sSystemID, sCPUID, "P1_DAT.xml"));
            File.WriteAllText(Path.Combine(sDir, "P1_DAT.xml"), sDatContent);
        }

        public void Dispose()
        {
            foreach (string sFile in new[] { "HPPowerData.xml", "P1_DAT.xml" })
            {
                // File.Delete does not throw when the file is missing, so this runs safely after
                // tests that wrote nothing to BinDir.
                File.Delete(Path.Combine(BinDir, sFile));
            }
            // IOException is ignored so that a file still held open does not fail the test during
            // disposal.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
