/*
 * Each test writes the aplxml file a library singleton reads, runs static code through
 * FwSandbox.Run so that singleton loads the file inside a fresh AppDomain, and then checks what
 * that code left behind. The logging tests read the log folder named in ApLog.xml. The constants,
 * registry and connection tests compare one string that the sandboxed code built from its values
 * and caught exception type names and stored with Put.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lorvolin.Bus.Asx.FW.APLogLib;
using Lorvolin.Bus.Asx.FW.Common;
using Lorvolin.Bus.Asx.FW.DBConnectionLib;
using Lorvolin.Bus.Asx.FW.RegistryLib;
using Xunit;

namespace Tests
{
    public class FwSettingsTests
    {
        private const string USER = "A39B1D78641C8037";                   // "sa"
        private const string PASSWORD = "FDACA96E5F7B6824F0BA438F4AEE7F2E"; // "standin"

        [Fact]
        public void APLogWritesOnlyLevelsUpToApLogLevel()
        {
            string dir = FwSandbox.NewFolder();
            string log = Path.Combine(dir, "log");
            // ApLogLevel 1, ApLogSize 10 and ApLogFileNumber 5: the test expects the ERR and
            // Warning lines kept and the INFO and TRACE lines dropped, and Single requires all
            // kept lines to be in one file.
            FwSandbox.Run(dir, new Dictionary<string, string> { { "ApLog.xml", FwSandbox.ApLogXml(1, 10, 5, log) } }, PrintEachLevel);

            string text = File.ReadAllText(Directory.GetFiles(log).Single());
            // The leading bar checks that the message follows a field separator in the written
            // line, not just that the text appears somewhere in it.
            Assert.Contains("|error-line", text);
            Assert.Contains("|warning-line", text);
            Assert.DoesNotContain("info-line", text);
            Assert.DoesNotContain("trace-line", text);
        }

        private static void PrintEachLevel()
        {
            APLog.Print("T", APLog.LogLevel.ERR, "error-line");
            APLog.Print("T", APLog.LogLevel.Warning, "warning-line");
            APLog.Print("T", APLog.LogLevel.INFO, "info-line");
            APLog.Print(APLog.TRACE_LOG, APLog.LogLevel.TRACE, "trace-line");
        }

        [Fact]
        public void APLogRotatesPastApLogSizeAndKeepsApLogFileNumber()
        {
            // ApLogSize 0 rotates before every line; with ApLogFileNumber 2 the oldest rotated
            // file goes once two are kept.
            string dir = FwSandbox.NewFolder();
            string log = Path.Combine(dir, "log");
            // ApLogLevel 3 lets the Error lines through. Traced with size 0, line1 goes to the
            // live file and is rotated away before line2, and line2 is rotated away before line3,
            // which leaves two rotated files and only line3 in the live file.
            FwSandbox.Run(dir, new Dictionary<string, string> { { "ApLog.xml", FwSandbox.ApLogXml(3, 0, 2, log) } }, PrintThreeLinesSecondsApart);

            // An underscore in the name separates rotated files from the live one, and sorting by
            // name is expected to put the older rotation first, so index 0 holds line1.
            string[] rotated = Directory.GetFiles(log, "*_*.log").OrderBy(f => f).ToArray();
            string live = Directory.GetFiles(log).Except(rotated).Single();
            Assert.Equal(2, rotated.Length);
            Assert.Contains("line1", File.ReadAllText(rotated[0]));
            Assert.Contains("line2", File.ReadAllText(rotated[1]));
            Assert.Contains("line3", File.ReadAllText(live));
            Assert.DoesNotContain("line2", File.ReadAllText(live));
        }

        [Fact]
        public void APLogKeepsWritingWhenApLogFileNumberIsZeroAndNoRotatedFileExists()
        {
            string dir = FwSandbox.NewFolder();
            string log = Path.Combine(dir, "log");
            // With ApLogFileNumber 0 and size 0, the only check is that rotation does not stop the
            // writing: line3 must still reach the one non-rotated file.
            FwSandbox.Run(dir, new Dictionary<string, string> { { "ApLog.xml", FwSandbox.ApLogXml(3, 0, 0, log) } }, PrintThreeLinesSecondsApart);

            string[] rotated = Directory.GetFiles(log, "*_*.log");
            Assert.Contains("line3", File.ReadAllText(Directory.GetFiles(log).Except(rotated).Single()));
        }

        private static void PrintThreeLinesSecondsApart()
        {
            for (int i = 1; i <= 3; i++)
            {
                APLog.Print("T", APLog.LogLevel.Error, "line" + i);
                // Waiting just over a second puts each line, and so each rotation, in a later
                // second than the one before.
                System.Threading.Thread.Sleep(1100);
            }
        }

        [Fact]
        public void ConstantManagerForcesAndDefaultsLimits()
        {
            string xml = "<constants>"
                + "<constant name=\"CapabilityVersionDigit\" value=\"5\" />"
                + "<constant name=\"MaxRecorder\" value=\"5\" />"
                + "<constant name=\"MaxPOS\" value=\"7\" />"
                + "<constant name=\"MaxIndependenceDecoder\" value=\"101\" />"
                + "<constant name=\"MaxFaceServer\" value=\"3\" />"
                + "<constant name=\"GroupSearch\" value=\"1\" />"
                + "<constant name=\"Text\" value=\"abc\" /></constants>";
            string result = FwSandbox.Run(FwSandbox.NewFolder(), new Dictionary<string, string> { { "constants.xml", xml } }, ReadConstants);

            // Traced against the file, MaxRecorder 5 reads as 100, MaxPOS 7 as 1,
            // MaxIndependenceDecoder 101 as 10, and MaxFaceServer 3 stays 3. The absent
            // MaxCameraGroup, MaxAlarmLinkage and MaxIndependenceEncoder read as 2000, 512 and 64.
            // An unknown name and a non-numeric value each raise ArgumentException.
            Assert.Equal("100,1,10,3,2000,512,64,ArgumentException,ArgumentException", result);
        }

        private static void ReadConstants()
        {
            ConstantManager c = ConstantManager.Instance;
            string missing = Catch(() => c.GetAsString("Nothing"));
            string notInt = Catch(() => c.GetAsInt("Text"));
            // The values are joined into one string because Run casts the stored result to string
            // when it reads it back from the sandbox domain.
            FwSandbox.Put(string.Join(",", c.GetAsInt("MaxRecorder"), c.GetAsInt("MaxPOS"), c.GetAsInt("MaxIndependenceDecoder"),
                c.GetAsInt("MaxFaceServer"), c.GetAsInt("MaxCameraGroup"), c.GetAsInt("MaxAlarmLinkage"),
                c.GetAsInt("MaxIndependenceEncoder"), missing, notInt));
        }

        /// <summary>
        /// Returns "none" when the action completes and otherwise the short type name of the
        /// exception, so an expected failure can sit inside the joined result.
        /// </summary>
        private static string Catch(Action action)
        {
            try
            {
                action();
                return "none";
            }
            catch (Exception ex)
            {
                return ex.GetType().Name;
            }
        }

        [Fact]
        public void RegistryFolderTakesRegistryValuesBeforeFileDefaults()
        {
            // The real HKCU key gets a FromRegistry value that differs from the file's default, so
            // the result shows which source won. The SQLServer entry points at an HKLM subkey that
            // is never created.
            Microsoft.Win32.RegistryKey reg = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\DBToolTest");
            reg.SetValue("FromRegistry", "registry value");
            reg.Close();
            string xml = "<registry>"
                + "<key name=\"Present\" type=\"HKCU\" subkey=\"Software\\DBToolTest\">"
                + "<string_value name=\"FromRegistry\" value=\"file value\" />"
                + "<string_value name=\"FileOnly\" value=\"file only\" /></key>"
                + "<key name=\"SQLServer\" type=\"HKLM\" subkey=\"Software\\DBToolTest\\Missing\">"
                + "<string_value name=\"SQLPath\" value=\"C:\\Data\" /></key></registry>";
            string result = FwSandbox.Run(FwSandbox.NewFolder(), new Dictionary<string, string> { { "RegistryLib.xml", xml } }, ReadRegistry);

            // The registry value beats the file value, a value found only in the file falls back
            // to it, and the missing HKLM key still gives its file default. An unknown value name
            // raises ArgumentException and an unknown key name raises KeyNotFoundException.
            Assert.Equal("registry value|file only|C:\\Data|ArgumentException|KeyNotFoundException", result);
        }

        private static void ReadRegistry()
        {
            RegistryKey present = RegistryFolder.Instance.GetKey("Present");
            FwSandbox.Put(string.Join("|", present.GetStringValue("FromRegistry"), present.GetStringValue("FileOnly"),
                RegistryFolder.Instance.GetKey("SQLServer").GetStringValue("SQLPath"),
                Catch(() => present.GetStringValue("Nothing")), Catch(() => RegistryFolder.Instance.GetKey("Nothing"))));
        }

        [Fact]
        public void DBConnectStringBuildsBothLayoutsAndBothAuthentications()
        {
            string xml = "<Connections>"
                + Connection("Sql", "DataSource", "(local)\\ASM200", "master", "0")
                + Connection("Sspi", "DataSource", "(local)\\ASM200", "ASDB_conv", "1")
                + Connection("Server", "Server", "host", "master", "0") + "</Connections>";
            string result = FwSandbox.Run(FwSandbox.NewFolder(), new Dictionary<string, string> { { "connection.xml", xml } }, ReadConnections);

            // Access 0 gives Integrated Security=false followed by User ID and Password, and
            // Access 1 gives SSPI with no credentials. The Server layout is expected to come back
            // with "\ASM200" appended to the plain host. An unknown connection name raises
            // ArgumentException.
            Assert.Equal(
                "Data Source=(local)\\ASM200;Initial Catalog=master;Integrated Security=false;User ID=sa;Password=standin;"
                + "|Data Source=(local)\\ASM200;Initial Catalog=ASDB_conv;Integrated Security=SSPI;"
                + "|Server=host\\ASM200;Initial Catalog=master;Integrated Security=false;User ID=sa;Password=standin;"
                + "|ArgumentException", result);
        }

        [Fact]
        public void ExecTransCommandThrowsWhenTheDatabaseDoesNotOpen()
        {
            string dir = FwSandbox.NewFolder();
            string xml = "<Connections>"
                + Connection("Default", "DataSource", "(local)\\ASM200", "NoSuchDatabase", "0")
                + Connection("Missing", "DataSource", "(local)\\ASM200", "NoSuchDatabase", "0") + "</Connections>";
            string result = FwSandbox.Run(dir, new Dictionary<string, string>
            {
                { "connection.xml", xml }, { "ApLog.xml", FwSandbox.ApLogXml(0, 10, 5, Path.Combine(dir, "log")) },
            }, ExecTransOnMissingDatabase);

            // Both overloads, with and without a connection name, are expected to raise
            // InvalidOperationException when NoSuchDatabase cannot be opened, and False shows that
            // neither callback ran.
            Assert.Equal("InvalidOperationException|InvalidOperationException|False", result);
        }

        private static void ExecTransOnMissingDatabase()
        {
            bool called = false;
            FwSandbox.Put(string.Join("|", Catch(() => DBConnection.ExecTransCommand(c => called = true)),
                Catch(() => DBConnection.ExecTransCommand("Missing", c => called = true)), called));
        }

        private static string Connection(string name, string sourceTag, string source, string catalog, string access)
        {
            // sourceTag sets the element name, DataSource or Server, and the connection string
            // test checks that name to tell the two layouts apart.
            return "<Connection name=\"" + name + "\"><" + sourceTag + " value=\"" + source + "\" />"
                + "<InitialCatalog value=\"" + catalog + "\" /><Access value=\"" + access + "\" />"
                + "<UserID value=\"" + USER + "\" /><Password value=\"" + PASSWORD + "\" /></Connection>";
        }

        private static void ReadConnections()
        {
            FwSandbox.Put(string.Join("|",
                SecureStringConverter.Decode(DBConnection.GetConnectionString("Sql")),
                SecureStringConverter.Decode(DBConnection.GetConnectionString("Sspi")),
                SecureStringConverter.Decode(DBConnection.GetConnectionString("Server")),
                Catch(() => DBConnection.GetConnectionString("Nothing"))));
        }
    }
}
