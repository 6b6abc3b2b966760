using System;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using DBTool;
using Lorvolin.Bus.Asx.FW.Common;
using Lorvolin.Bus.Asx.FW.DBConnectionLib;
using Lorvolin.Bus.Asx.FW.Equipments;
using Xunit;

namespace Tests
{
    /// <summary>
    /// DBTool's jobs through the SQL Server stand-in (started by tests/run.sh).
    /// </summary>
    public class DBToolJobTests
    {
        private static object Scalar(string connectionName, string sql)
        {
            // The named connection string is stored encoded and is decoded before use. SQL
            // Server's COUNT(*) comes back as int, so callers compare with plain ints.
            using (SqlConnection conn = new SqlConnection(SecureStringConverter.Decode(DBConnection.GetConnectionString(connectionName))))
            {
                conn.Open();
                return new SqlCommand(sql, conn).ExecuteScalar();
            }
        }

        private static string WriteServerBackup(string name, int maps)
        {
            string path = Path.Combine(FwSandbox.NewFolder(), "temp.bak");
            File.WriteAllBytes(path, Backups.ServerBackup(name, maps));
            return path;
        }

        private static SqlMaintenance ImportConv(string name, int maps)
        {
            SqlMaintenance sqlm = new SqlMaintenance();
            // The conversion procedures are created first. Each step's outcome is read from
            // Result, where 0 is what these tests expect on success.
            sqlm.CreateSPASDBconv();
            Assert.Equal(0, sqlm.Result);
            sqlm.FilePath = WriteServerBackup(name, maps);
            sqlm.DataFilePath = @"C:\Data";
            sqlm.ImportConvDBData();
            // Clears pooled SqlClient connections after the restore, so connections opened
            // afterwards are not reused from before it.
            SqlConnection.ClearAllPools();
            return sqlm;
        }

        [Fact]
        public void GetSqlServerVersionReadsTheServersProductVersion()
        {
            Assert.Equal(new[] { "00011", "00000", "02100", "00060" }, CapabilityInfoManager.Instance.GetSqlServerVersion());
        }

        [Fact]
        public void ImportConvDBDataRestoresTheBackupAsAsdbConvAndReplacesIt()
        {
            // The first import has two maps and the second has one; finding a single row shows
            // that the second restore replaces the Conv database rather than adding to it.
            Assert.Equal(0, ImportConv("200-511", 2).Result);
            Assert.Equal(2, Scalar("Conv", "SELECT COUNT(*) FROM T_MMAP"));

            Assert.Equal(0, ImportConv("200-511", 1).Result);
            Assert.Equal(1, Scalar("Conv", "SELECT COUNT(*) FROM T_MMAP"));
        }

        [Fact]
        public void GetVersionExecTransSplitsTheBackupName()
        {
            SqlMaintenance good = new SqlMaintenance { FilePath = WriteServerBackup("200-511", 1) };
            DBConnection.ExecTransCommand(good.GetVersionExecTrans);
            Assert.Equal(0, good.Result);
            Assert.Equal("200", good.BackupExeDistinction);
            Assert.Equal("511", good.BackupDBVersion);

            // A name with a third part is reported as a failure with Result 9 rather than as an
            // exception.
            SqlMaintenance malformed = new SqlMaintenance { FilePath = WriteServerBackup("200-511-1", 1) };
            DBConnection.ExecTransCommand(malformed.GetVersionExecTrans);
            Assert.Equal(9, malformed.Result);

            string notBackup = Path.Combine(FwSandbox.NewFolder(), "temp.bak");
            File.WriteAllBytes(notBackup, new byte[] { 0, 1, 2 });
            SqlMaintenance none = new SqlMaintenance { FilePath = notBackup };
            // A file with no name line throws ArgumentException out of ExecTransCommand instead of
            // setting Result.
            Assert.Throws<ArgumentException>(() => DBConnection.ExecTransCommand(none.GetVersionExecTrans));
        }

        [Fact]
        public void DelVersionInfoThenAddVersionInfoLeavesOneVersionRow()
        {
            // The 190-500 import gives the Conv database one version row. DelVersionInfo must
            // remove it before AddVersionInfo writes 290-50, and a count of 1 shows nothing stayed
            // behind.
            ImportConv("190-500", 1);
            DatabaseMaintenance dbTool = new DatabaseMaintenance();

            dbTool.DelVersionInfo();
            dbTool.AddVersionInfo("290", "50");

            Assert.Equal(1, Scalar("Conv", "SELECT COUNT(*) FROM T_MVERSION"));
            Assert.Equal("290-50", Scalar("Conv", "SELECT EXE_DISTINCTION + '-' + DB_VERSION FROM T_MVERSION"));
        }

        private static string Resource(string name)
        {
            // Expected status texts come from DBTool's own resource strings, looked up by names
            // such as Msg4 or Err15.
            return new ResourceManager("DBTool.Properties.Resources", typeof(DBToolForm).Assembly).GetString(name);
        }

        private static T Field<T>(Form form, string name)
        {
            // Reads a private instance field of DBToolForm by reflection. If the field is renamed,
            // GetField returns null and this call throws.
            return (T)typeof(DBToolForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// As Program.Main: creates the procedures, then the form, and runs it once.
        /// </summary>
        private static string Execute(string source, string target)
        {
            new SqlMaintenance().CreateSPASDBconv();
            using (DBToolForm form = new DBToolForm(11))
            {
                form.Show();
                string state = Run(form, source, target, false);
                // After each run the Execute button must be enabled again, whether the run
                // succeeded or stopped on an error.
                Assert.True(Field<Button>(form, "btnExecute").Enabled);
                return state;
            }
        }

        /// <summary>
        /// Puts the paths in the form, presses Execute, asks to close the window when close is set,
        /// answers its message boxes with OK or Yes and returns the status ("closed" once the
        /// window is gone) when both workers are done.
        /// </summary>
        private static string Run(DBToolForm form, string source, string target, bool close)
        {
            // A Windows Forms timer ticks on the UI thread only while messages are pumped, which
            // the wait loop below does with DoEvents. Every 100 ms it presses the first OK or Yes
            // button on each open form other than the main window, so the dialogs shown during a
            // run do not block it.
            using (Timer answer = new Timer { Interval = 100 })
            {
                Field<TextBox>(form, "txtBefore").Text = source;
                Field<TextBox>(form, "txtAfter").Text = target;
                answer.Tick += delegate
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                    {
                        box.Controls.OfType<Button>().First(b => b.Text == "OK" || b.Text == "Yes").PerformClick();
                    }
                };
                answer.Start();
                Field<Button>(form, "btnExecute").PerformClick();
                if (close)
                {
                    // The close must arrive while the load worker is still running; the enlarged
                    // source in the closing test keeps that worker busy.
                    Assert.True(Field<System.ComponentModel.BackgroundWorker>(form, "_loadBGWorker").IsBusy);
                    form.Close();
                }
                // Waits at most 90 seconds, polling every 20 ms. DoEvents lets queued handlers
                // such as the timer's run on this thread.
                DateTime end = DateTime.Now.AddSeconds(90);
                while (Field<System.ComponentModel.BackgroundWorker>(form, "_loadBGWorker").IsBusy
                    || Field<System.ComponentModel.BackgroundWorker>(form, "_setBGWorker").IsBusy)
                {
                    Assert.True(DateTime.Now < end, "the conversion did not finish");
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(20);
                }
                // A window closed during the run is disposed, so its label is not read and
                // "closed" is returned instead.
                return form.IsDisposed ? "closed" : Field<Label>(form, "lblState").Text;
            }
        }

        /// <summary>Checks the ASM300V100BACKUP header and XML, and opens the SQLite file between them.</summary>
        private static SQLiteConnection OpenOutput(string target)
        {
            byte[] output = File.ReadAllBytes(target);
            string header = Encoding.ASCII.GetString(output, 0, 46);
            Assert.StartsWith("ASM300V100BACKUP", header);
            // The header is 46 characters, and its last 10, from index 36, give the database
            // length. For example, 20480 means bytes 46 to 20525 are the SQLite file and
            // everything after them is the XML.
            int size = int.Parse(header.Substring(36));
            Assert.Equal(Backups.CapabilityXml, Encoding.ASCII.GetString(output, 46 + size, output.Length - 46 - size));
            string db = Path.Combine(FwSandbox.NewFolder(), "out.db");
            File.WriteAllBytes(db, output.Skip(46).Take(size).ToArray());
            // The caller owns this open connection and disposes it.
            SQLiteConnection conn = new SQLiteConnection("Data Source=" + db + ";Version=3;");
            conn.Open();
            return conn;
        }

        private static object Query(SQLiteConnection conn, string sql)
        {
            // SQLite returns integers as long, hence 2L in the asserts, and blobs as byte arrays.
            return new SQLiteCommand(sql, conn).ExecuteScalar();
        }

        [Fact]
        public void ExecuteConvertsASetupdataBackupIntoConvertdata()
        {
            string source = Backups.Setupdata("200-511");
            string target = Path.Combine(FwSandbox.NewFolder(), "Convertdata_test.bak");

            Assert.Equal(Resource("Msg4"), Execute(source, target));

            using (SQLiteConnection conn = OpenOutput(target))
            {
                // Both map images, the map name and the update time must come through unchanged,
                // and the camera row with a null icon must stay null.
                Assert.Equal(Backups.Map1, Query(conn, "SELECT MAP_IMAGE FROM T_MMAP WHERE MAP_SEQ = 1"));
                Assert.Equal(Backups.Map2, Query(conn, "SELECT MAP_IMAGE FROM T_MMAP WHERE MAP_SEQ = 2"));
                Assert.Equal("map2", Query(conn, "SELECT MAP_NAME FROM T_MMAP WHERE MAP_SEQ = 2"));
                Assert.Equal(Backups.Inserted, Convert.ToDateTime(Query(conn, "SELECT UPD_DATETIME FROM T_MMAP WHERE MAP_SEQ = 2")));
                Assert.Equal(Backups.Icon, Query(conn, "SELECT CAMERA_ICON_IMAGE FROM T_MCAMERA_ARRANGE WHERE CAMERA_ARRANGE_SEQ = 1"));
                Assert.Equal(DBNull.Value, Query(conn, "SELECT CAMERA_ICON_IMAGE FROM T_MCAMERA_ARRANGE WHERE CAMERA_ARRANGE_SEQ = 2"));
                Assert.Equal(2L, Query(conn, "SELECT CAMERA_ICON_STATUS FROM T_MCAMERA_ARRANGE WHERE CAMERA_ARRANGE_SEQ = 1"));
                Assert.Equal("audio", Query(conn, "SELECT COMMAND_CATEGORY_NAME FROM T_MENABLE_COMMAND_INFO WHERE OPERATE_LEVEL = 1"));
                // GROUP_CONCAT joins every version row with commas, so matching "300-50" proves
                // there is exactly one version row and that 200-511 became 300-50.
                Assert.Equal("300-50", Query(conn, "SELECT GROUP_CONCAT(EXE_DISTINCTION || '-' || DB_VERSION) FROM T_MVERSION"));
            }
        }

        [Fact]
        public void ExecuteCopiesTheTablesOfAnOlderKind190Backup()
        {
            string source = Backups.Setupdata("190-500");
            string target = Path.Combine(FwSandbox.NewFolder(), "Convertdata_test.bak");

            Assert.Equal(Resource("Msg4"), Execute(source, target));

            using (SQLiteConnection conn = OpenOutput(target))
            {
                Assert.Equal(2L, Query(conn, "SELECT COUNT(*) FROM T_MMAP"));
                Assert.Equal(Backups.Icon, Query(conn, "SELECT CAMERA_ICON_IMAGE FROM T_MCAMERA_ARRANGE WHERE CAMERA_ARRANGE_SEQ = 1"));
                // The version row of a 190 backup becomes 290-50 instead.
                Assert.Equal("290-50", Query(conn, "SELECT GROUP_CONCAT(EXE_DISTINCTION || '-' || DB_VERSION) FROM T_MVERSION"));
            }
        }

        [Fact]
        public void ExecuteRefusesNewerDbVersionOtherKindAndNewerSqlServer()
        {
            string target = Path.Combine(FwSandbox.NewFolder(), "Convertdata_test.bak");

            // 200-512 gives Err15, 100-511 gives Err14, and a backup claiming SQL Server 00012
            // instead of 00011 gives Err16; none of the three runs writes the target.
            Assert.Equal(Resource("Err15"), Execute(Backups.Setupdata("200-512"), target));
            Assert.Equal(Resource("Err14"), Execute(Backups.Setupdata("100-511"), target));
            Assert.Equal(Resource("Err16"), Execute(Backups.Setupdata("200-511", "00012000000210000060"), target));
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void ExecuteWritesNoTargetWhenNoneIsChosenOrATableCopyFails()
        {
            // With no target the run stops at the write check, before anything is converted.
            Assert.Equal("", Execute(Backups.Setupdata("200-511"), ""));

            string target = Path.Combine(FwSandbox.NewFolder(), "Convertdata_test.bak");
            // A null UPD_DATETIME in map 2 makes a table copy fail with Err17, and no target file
            // is left.
            string nullDate = Backups.Setupdata("200-511", sql: "UPDATE T_MMAP SET UPD_DATETIME = NULL WHERE MAP_SEQ = 2");
            Assert.Equal(Resource("Err17"), Execute(nullDate, target));
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void ClosingTheWindowWhileLoadingClosesItWithoutSaving()
        {
            new SqlMaintenance().CreateSPASDBconv();
            string target = Path.Combine(FwSandbox.NewFolder(), "Convertdata_test.bak");
            string slow = Backups.Setupdata("200-511");
            // 64 << 20 adds 67,108,864 bytes after the XML.
            using (FileStream file = new FileStream(slow, FileMode.Open))
            {
                // A long tail keeps the load busy while the close is asked for and answered.
                file.SetLength(file.Length + (64 << 20));
            }
            // A new window ends the cancelled load with code 0; one whose last run failed keeps
            // that run's code.
            foreach (bool failedBefore in new[] { false, true })
            {
                using (DBToolForm form = new DBToolForm(11))
                {
                    bool saved = false;
                    // An extra DoWork handler on the save worker flags any start of it; saved
                    // staying false shows that the close skipped saving.
                    Field<System.ComponentModel.BackgroundWorker>(form, "_setBGWorker").DoWork += delegate { saved = true; };
                    form.Show();
                    if (failedBefore)
                    {
                        // Gives the window a failed run (Err15) before the closing run.
                        Assert.Equal(Resource("Err15"), Run(form, Backups.Setupdata("200-512"), target, false));
                    }
                    Assert.Equal("closed", Run(form, slow, target, true));
                    Assert.False(saved);
                }
            }
            // Removes the enlarged source so the extra 64 MiB does not stay in the sandbox.
            File.Delete(slow);
        }
    }
}
