/*
 * Checks how CapabilityInfoManager splits and joins backup files made of a header, the backup
 * bytes and capability XML. SplitFile is run against five tool headers. Each time it must leave
 * only the backup bytes in the file and put the XML in the file whose path it returns. A file too
 * short for a header, or whose size field runs past the end, gives null and is left as it was.
 * JoinFile must write a 46-byte ASM300V100BACKUP header, then the backup bytes, then the XML.
 */
using System.IO;
using System.Linq;
using System.Text;
using Lorvolin.Bus.Asx.FW.Equipments;
using Xunit;

namespace Tests
{
    public class CapabilityInfoManagerTests
    {
        /// <summary>
        /// Seven bytes, so every header built by Version ends in the size "0000000007".
        /// </summary>
        private static readonly byte[] Data = { 0x32, 0x30, 0x30, 0x0A, 0x00, 0xFF, 0x10 };
        private const string Xml = "<CapabilityInfo />";

        private static string Write(string header, byte[] data, string tail)
        {
            string path = Path.Combine(FwSandbox.NewFolder(), "temp.bak");
            byte[] head = Encoding.ASCII.GetBytes(header);
            File.WriteAllBytes(path, head.Concat(data).Concat(Encoding.ASCII.GetBytes(tail)).ToArray());
            return path;
        }

        private static string Version(string tool)
        {
            // Tool name, a 20-digit field and the data length as 10 digits. The ASM200V140BACKUP
            // case appends a further 20-digit SQL Server version itself.
            return tool + "00001000020000300004" + Data.Length.ToString("0000000000");
        }

        [Fact]
        public void SplitFileSeparatesBackupAndXmlForEachHeaderLayout()
        {
            string[] headers =
            {
                Version("ASM200V140BACKUP") + "00011000000210000060",
                Version("ASM200BACKUP"),
                Version("ASM100BACKUP"),
                Version("ASM200REPORT"),
                Version("ASM300V100BACKUP"),
            };
            foreach (string header in headers)
            {
                string path = Write(header, Data, Xml);

                string xmlPath = CapabilityInfoManager.Instance.SplitFile(path);

                Assert.Equal(Data, File.ReadAllBytes(path));
                Assert.Equal(Xml, File.ReadAllText(xmlPath));
                // Only the ASM200V140 layout carries a SQL Server version, which SplitFile stores
                // as four 5-digit groups in the static SQLServerVersionBackup.
                if (header.StartsWith("ASM200V140"))
                {
                    Assert.Equal(new[] { "00011", "00000", "02100", "00060" }, CapabilityInfoManager.SQLServerVersionBackup);
                }
            }
        }

        [Fact]
        public void SplitFileLeavesFilesTooShortOrWithSizePastTheEnd()
        {
            string tooShort = Write("ASM200BACKUP0000", new byte[0], "");
            // The size field claims 1000 bytes, but only 7 bytes of data and 18 of XML follow.
            string pastEnd = Write("ASM200BACKUP00001000020000300004" + "0000001000", Data, Xml);
            byte[] pastEndBefore = File.ReadAllBytes(pastEnd);

            Assert.Null(CapabilityInfoManager.Instance.SplitFile(tooShort));
            Assert.Null(CapabilityInfoManager.Instance.SplitFile(pastEnd));
            Assert.Equal("ASM200BACKUP0000", File.ReadAllText(tooShort));
            Assert.Equal(pastEndBefore, File.ReadAllBytes(pastEnd));
        }

        [Fact]
        public void JoinFileWritesAsm300HeaderBackupAndXml()
        {
            string path = Write("", Data, "");
            string xmlPath = Path.Combine(Path.GetDirectoryName(path), "temp.tempXml");
            File.WriteAllText(xmlPath, Xml);

            Assert.True(CapabilityInfoManager.Instance.JoinFile(path, xmlPath));

            byte[] joined = File.ReadAllBytes(path);
            // 46 = 16-character tool name + 20-digit field + 10-digit size, and the size forms the
            // header's last characters.
            string header = Encoding.ASCII.GetString(joined, 0, 46);
            Assert.StartsWith("ASM300V100BACKUP", header);
            Assert.EndsWith(Data.Length.ToString("0000000000"), header);
            Assert.Equal(Data.Concat(Encoding.ASCII.GetBytes(Xml)), joined.Skip(46));
        }
    }
}
