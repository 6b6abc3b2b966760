/*
 * Builds old-format backup files on disk for the tests. ServerBackup makes an SQLite database in a
 * fresh sandbox folder with four old tables and fills them. It can run one more statement on that
 * database, then returns a name line followed by the database bytes. Setupdata wraps that result
 * in the ASM200V140BACKUP header and appends the capability XML. Exec runs each statement for
 * both, binding its values to @1, @2 and so on in order.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;

namespace Tests
{
    /// <summary>
    /// Makes old backup files as the old product wrote them, with the SQL Server stand-in's backup
    /// inside: the ASM200V140BACKUP header, the server backup (a line with its name, then the
    /// database) and the capability XML.
    /// </summary>
    internal static class Backups
    {
        public const string CapabilityXml = "<CapabilityInfo version=\"1\" />";
        public static readonly byte[] Map1 = { 0x89, 0x50, 0x4E, 0x47, 0x00, 0x0D, 0x0A, 0xFF };
        /// <summary>
        /// 5000 bytes whose values run from 0 to 255 and then wrap, so an image much larger than
        /// Map1 is also carried through a conversion.
        /// </summary>
        public static readonly byte[] Map2 = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        public static readonly byte[] Icon = { 1, 2, 3, 0, 4 };
        /// <summary>
        /// Stored as text with milliseconds; the conversion tests read UPD_DATETIME back and
        /// compare it with this value.
        /// </summary>
        public static readonly DateTime Inserted = new DateTime(2019, 4, 1, 9, 30, 15);

        /// <summary>The server backup: its name line, then an SQLite database with the old tables, changed by sql.</summary>
        public static byte[] ServerBackup(string name, int maps, string sql = null)
        {
            string db = Path.Combine(FwSandbox.NewFolder(), "old.db");
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + db + ";Version=3;"))
            {
                conn.Open();
                Exec(conn, "CREATE TABLE T_MMAP (MAP_SEQ int PRIMARY KEY, MAP_NAME nvarchar(50), MAP_IMAGE image, INS_DATETIME datetime, UPD_DATETIME datetime)");
                Exec(conn, "CREATE TABLE T_MCAMERA_ARRANGE (CAMERA_ARRANGE_SEQ int PRIMARY KEY, PARENT_MAP_SEQ int, ORIGIN_CAMERA_ID int, CAMERA_ICON_STATUS tinyint, CAMERA_X_COORDINATES int, CAMERA_Y_COORDINATES int, INS_DATETIME datetime, UPD_DATETIME datetime, CAMERA_ICON_IMAGE image)");
                Exec(conn, "CREATE TABLE T_MVERSION (EXE_DISTINCTION nvarchar(100), DB_VERSION nvarchar(100), MAX_EQUIPMENT_NUM int, MAX_CAMERA_NUM int, MAX_ENCORDER_NUM int, VERSION_UP_NUM int)");
                Exec(conn, "CREATE TABLE T_MENABLE_COMMAND_INFO (OPERATE_LEVEL int, COMMAND_CATEGORY_NAME nvarchar(50))");
                // Map 1 gets Map1 and every later map gets Map2. With maps = 0, T_MMAP stays empty
                // while both camera rows still point at map 1.
                for (int i = 1; i <= maps; i++)
                {
                    Exec(conn, "INSERT INTO T_MMAP VALUES (@1, @2, @3, @4, @4)", i, "map" + i, i == 1 ? Map1 : Map2, Inserted.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                }
                // Row 1 carries the Icon image and row 2 a null image, so both a blob and a null
                // blob go through a conversion.
                Exec(conn, "INSERT INTO T_MCAMERA_ARRANGE VALUES (1, 1, 101, 2, 10, 20, @1, @1, @2)", Inserted.ToString("yyyy-MM-dd HH:mm:ss.fff"), Icon);
                Exec(conn, "INSERT INTO T_MCAMERA_ARRANGE VALUES (2, 1, 102, 0, 30, 40, @1, @1, NULL)", Inserted.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                // The version row comes from the name split on '-': "200-511" gives
                // EXE_DISTINCTION "200" and DB_VERSION "511". A name without '-' makes index 1
                // throw. Extra parts, such as "-1" in "200-511-1", are dropped here but stay in
                // the name line.
                Exec(conn, "INSERT INTO T_MVERSION VALUES (@1, @2, 0, 0, 0, 0)", name.Split('-')[0], name.Split('-')[1]);
                Exec(conn, "INSERT INTO T_MENABLE_COMMAND_INFO VALUES (1, 'audio')");
                if (sql != null)
                {
                    Exec(conn, sql);
                }
            }
            // Closes pooled connections so none still has the database file open when its bytes
            // are read below.
            SQLiteConnection.ClearAllPools();
            // The name line is ASCII ending in "\n", and the database bytes follow it directly.
            return Encoding.ASCII.GetBytes(name + "\n").Concat(File.ReadAllBytes(db)).ToArray();
        }

        /// <summary>Writes Setupdata_test.bak in a new folder and returns its path.</summary>
        public static string Setupdata(string name, string sqlServerVersion = "00011000000210000060", int maps = 2, string sql = null)
        {
            byte[] server = ServerBackup(name, maps, sql);
            string header = "ASM200V140BACKUP" + "00001000040000000000" + server.Length.ToString("0000000000") + sqlServerVersion;
            string path = Path.Combine(FwSandbox.NewFolder(), "Setupdata_test.bak");
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(header).Concat(server).Concat(Encoding.ASCII.GetBytes(CapabilityXml)).ToArray());
            return path;
        }

        public static void Exec(SQLiteConnection conn, string sql, params object[] values)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // The i-th value binds to @(i+1), so the SQL names its parameters @1, @2 in
                    // the order the values are passed. One value may appear several times, as @4
                    // does in the T_MMAP insert.
                    cmd.Parameters.AddWithValue("@" + (i + 1), values[i]);
                }
                cmd.ExecuteNonQuery();
            }
        }
    }
}
